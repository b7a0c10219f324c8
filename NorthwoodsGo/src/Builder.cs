namespace Northwoods.Go;

using System;
using System.Collections.Generic;
using System.Linq;
using Northwoods.Go.Models;
using Northwoods.Go.PanelLayouts;

/// <summary>
/// Makes <see cref="GraphObject"/>s out of named templates.
/// Each template is a sub-procedure that takes any number of arguments and returns a new <see cref="GraphObject"/>.
/// The sub-procedures are assigned to a name through the "DefineBuilder"/"Make" protocol.
/// </summary>
public static class Builder
{
    /// <summary>
    /// Assigns a named template to a sub-procedure that takes an arbitrary number of arguments and returns a new <see cref="GraphObject"/>.
    /// </summary>
    /// <param name="name">The template name.</param>
    /// <param name="func">The function that takes some number of arguments and creates a new <see cref="GraphObject"/>.</param>
    public static void DefineBuilder(string name, Func<object[], GraphObject> func)
    {
        // Replaces any template already under this name, including the built-in ones. The other
        // built-in buttons call Make<Panel>("Button") each time they are built, so redefining
        // "Button" changes all of them.
        _Makers[name] = func;
    }

    /// <summary>
    /// A convenience function for the common case of a sub-procedure expecting a first argument that is a string.
    /// </summary>
    /// <param name="args">The array of arguments.</param>
    /// <returns>The first argument as a string.</returns>
    public static string TakeBuilderArgument(ref object[] args)
    {
        if (args.Length < 1)
        {
            Trace.ArgumentError("args", "no string argument for builder");
        }
        if (args[0] is string str)
        {
            // The string is consumed: the caller's array is replaced by a shorter copy, so the
            // next Take call sees the following argument. For example, ("A", 5) becomes (5) and
            // "A" is returned.
            args = args.Skip(1).ToArray();
            return str;
        }
        else
        {
            Trace.ArgumentError("args", "no string argument for builder");
            return null!;  // make compiler happy
        }
    }

    /// <summary>
    /// A convenience function for the common case of a sub-procedure expecting a first argument that is a string.
    /// If there are no arguments left, or the first argument is not a string, returns the default value.
    /// </summary>
    /// <param name="args">The array of arguments.</param>
    /// <param name="defval">A string to return if no arguments are left.</param>
    /// <returns>The first argument as a string, or <paramref name="defval"/>.</returns>
    public static string? TakeBuilderArgument(ref object[] args, string? defval)
    {
        if (args.Length < 1)
        {
            return defval;
        }
        // A first argument that is not a string is left in place, so a later Take call or the
        // builder can still use it.
        if (args[0] is string str)
        {
            args = args.Skip(1).ToArray();
            return str;
        }
        else
        {
            return defval;
        }
    }

    /// <summary>
    /// A convenience function for the common case of a sub-procedure expecting a first argument that is a string.
    /// If there are no arguments left, or the first argument is not a string, returns the default value.
    /// </summary>
    /// <param name="args">The array of arguments.</param>
    /// <param name="defval">A default value to return if no arguments are left.</param>
    /// <param name="pred">A predicate to apply to the first argument.</param>
    /// <returns>The first argument if it satisfies the predicate, or <paramref name="defval"/>.</returns>
    public static object TakeBuilderArgument(ref object[] args, object defval, Predicate<object> pred)
    {
        if (args.Length < 1)
        {
            return defval;
        }
        var arg = args[0];
        // A null predicate falls back to accepting only strings, like the other overloads.
        if (pred != null ? pred(arg) : arg is string)
        {
            args = args.Skip(1).ToArray();
            return arg;
        }
        else
        {
            return defval;
        }
    }

    /// <summary>
    /// Builds a new <see cref="GraphObject"/> based on a named template.
    /// </summary>
    /// <param name="name">The name of a defined builder.</param>
    /// <param name="args">Arguments to pass to the builder.</param>
    /// <returns>A new initialized <see cref="GraphObject"/>.</returns>
    /// 
    /// <example>
    /// <code>
    /// part.Add(
    ///   Builder.Make&lt;Shape&gt;("TransitionShape", null).Set(
    ///     Shape.SetFigure("TriangleRight")));
    /// </code>
    /// </example>
    public static T Make<T>(string name, params object[] args) where T : GraphObject
    {
        if (_Makers.TryGetValue(name, out var mkr))
        {
            var it = mkr(args);
            // This compares exact runtime types, so a builder that returns a subclass of T is
            // still reported here before the cast.
            if (it.GetType() != typeof(T))
            {
                Trace.Error(name + "'s return type didn't match provided type parameter " + typeof(T).Name);
            }
            return (T)it;
        }
        else
        {
            Trace.ArgumentError("name", "Couldn't find a builder with name: " + name);
            return null!;  // Make compiler happy
        }
    }

    /// <summary>
    /// Templates are looked up only when Make runs, so one entry can build another (for example
    /// Make&lt;Panel&gt;("Button")) whatever their order here.
    /// </summary>
    private static readonly Dictionary<string, Func<object[], GraphObject>> _Makers = new Dictionary<string, Func<object[], GraphObject>>()
    {
        ["Button"] = args =>
        {
            var _ButtonFillNormal = "#f5f5f5";
            var _ButtonStrokeNormal = "#737373";
            var _ButtonFillOver = "#d4d4d4";
            var _ButtonStrokeOver = "#737373";
            var _ButtonFillDisabled = "#a3a3a3";
            var _ButtonMargin = 2.76142374915397;
            var _ButtonMarginVertical = 2.761423749153969;

            // The normal fill and stroke are left unset here on purpose. InitBtn copies them from
            // ButtonBorder the first time they are needed, so templates that restyle the border
            // afterwards keep their own normal look.
            var btn = new Panel(PanelLayoutAuto.Instance)
            {
                IsActionable = true,
                EnabledChanged = (btn, enabled) =>
                {
                    if (btn is Panel p)
                    {
                        if (p.FindElement("ButtonBorder") is Shape bb)
                        {
                            // Capture the normal look before Fill is overwritten below.
                            InitBtn(p, bb);
                            if (enabled)
                            {
                                // control is now enabled, but might not be showing the desired appearance
                                // MouseEnter/Leave may not be called, need to set Fill according to location
                                GraphObject? over = null;
                                var diagram = p.Diagram;
                                if (p.Layer != null && diagram != null && p.IsVisibleElement())
                                {
                                    // if mouse is currently over the button, set bb.Fill accordingly
                                    if (diagram.LastInput.DocumentPoint.IsReal())
                                    {
                                        over = p.Layer.FindElementAt<GraphObject>(
                                            diagram.LastInput.DocumentPoint,
                                            null, null);
                                    }
                                }
                                // The element under the pointer may be a child of the button, such
                                // as its icon, so containment counts as over.
                                if (over != null && (over == p || over.IsContainedBy(p)))
                                {
                                    bb.Fill = p["_ButtonFillOver"].ToBrush();
                                }
                                else
                                {
                                    bb.Fill = p["_ButtonFillNormal"].ToBrush();
                                }
                            }
                            else
                            {
                                bb.Fill = p["_ButtonFillDisabled"].ToBrush();
                            }
                        }
                    }
                },
                Cursor = "Pointer",
            }.Set(new { _ButtonFillOver, _ButtonStrokeOver, _ButtonFillDisabled });
            // "ButtonBorder" is the name every handler and every derived template uses to find
            // this shape.
            var button = btn.Add(new Shape()
            {
                Name = "ButtonBorder",
                Figure = "RoundedRectangle",
                Spot1 = new Spot(0, 0, _ButtonMargin, _ButtonMarginVertical),
                Spot2 = new Spot(1, 1, -_ButtonMargin, -_ButtonMarginVertical),
                Parameter1 = 2.0,
                Fill = _ButtonFillNormal,
                Stroke = _ButtonStrokeNormal,
            });
            // `button` refers to the panel and not the shape. The handlers cast obj to Panel, and
            // this template is built with Make<Panel>.
            button.MouseEnter = (e, obj, prev) =>
            {
                if (!obj.IsEnabledElement()) return;
                if (obj is not Panel btn) return;
                if (btn.FindElement("ButtonBorder") is Shape bb)
                {
                    // Capture the normal fill and stroke first so MouseLeave can restore them.
                    InitBtn(btn, bb);
                    bb.Fill = btn["_ButtonFillOver"].ToBrush();
                    bb.Stroke = btn["_ButtonStrokeOver"].ToBrush();
                }
            };
            button.MouseLeave = (e, obj, prev) =>
            {
                if (!obj.IsEnabledElement()) return;
                if (obj is not Panel btn) return;
                if (btn.FindElement("ButtonBorder") is Shape bb)
                {
                    // A null entry, such as the null strokes set by PanelExpanderButton, leaves
                    // that property of the border unchanged.
                    if (btn["_ButtonFillNormal"] != null) bb.Fill = btn["_ButtonFillNormal"].ToBrush();
                    if (btn["_ButtonStrokeNormal"] != null) bb.Stroke = btn["_ButtonStrokeNormal"].ToBrush();
                }
            };
            return button;
        },

        // a Button with a minus or plus sign that is hidden when the node is a leaf
        ["TreeExpanderButton"] = args =>
        {
            // The figures are stored on the button and read when the binding converts, so callers
            // can override them with Set after Make.
            var button = Make<Panel>("Button").Set(new
            {
                _TreeExpandedFigure = "MinusLine",
                _TreeCollapsedFigure = "PlusLine",
                _AlwaysShowButton = false
            }).Add(
                new Shape()
                {
                    Name = "ButtonIcon",
                    Figure = "MinusLine",
                    Stroke = "#0a0a0a",
                    StrokeWidth = 2.0,
                    DesiredSize = Size.EightSize,
                }.Bind(new Binding("Figure", "IsTreeExpanded", (exp, shape) =>
                {
                    var btn = ((Shape)shape).Panel;
                    return (bool)exp ? btn["_TreeExpandedFigure"] : btn["_TreeCollapsedFigure"];
                }).OfElement()))
            .Bind(new Binding("Visible", "IsTreeLeaf", (leaf, obj) => !(bool)leaf).OfElement());
            button.Click = (e, btn) =>
            {
                Part? part = btn.Part;
                // When the button sits in an adornment, it acts on the part being adorned.
                if (part is Adornment adorn) part = adorn.AdornedPart;
                if (part is not Node node) return;
                Diagram? diagram = node.Diagram;
                if (diagram == null) return;
                var cmd = diagram.CommandHandler;
                // Permission is checked before Handled is set, so a refused click is left
                // unhandled.
                if (node.IsTreeExpanded)
                {
                    if (!cmd.CanCollapseTree(node)) return;
                }
                else
                {
                    if (!cmd.CanExpandTree(node)) return;
                }
                e.Handled = true;
                if (node.IsTreeExpanded)
                {
                    cmd.CollapseTree(node);
                }
                else
                {
                    cmd.ExpandTree(node);
                }
            };
            return button;
        },

        // a Button that collapses/expands and shows/hides the Group.memberParts
        ["SubGraphExpanderButton"] = args =>
        {
            var button = Make<Panel>("Button").Set(new
            {
                _SubGraphExpandedFigure = "MinusLine",
                _SubGraphCollapsedFigure = "PlusLine"
            }).Add(
                new Shape()
                {
                    Name = "ButtonIcon",
                    Figure = "MinusLine",
                    Stroke = "#0a0a0a",
                    StrokeWidth = 2.0,
                    DesiredSize = Size.EightSize,
                }.Bind(new Binding("Figure", "IsSubGraphExpanded", (exp, shape) =>
                {
                    var btn = ((Shape)shape).Panel;
                    return (bool)exp ? btn["_SubGraphExpandedFigure"] : btn["_SubGraphCollapsedFigure"];
                }).OfElement()));
            button.Click = (e, btn) =>
            {
                Part? part = btn.Part;
                if (part is Adornment adorn) part = adorn.AdornedPart;
                if (part is not Group group) return;
                Diagram? diagram = group.Diagram;
                if (diagram == null) return;
                var cmd = diagram.CommandHandler;
                if (group.IsSubGraphExpanded)
                {
                    if (!cmd.CanCollapseSubGraph(group)) return;
                }
                else
                {
                    if (!cmd.CanExpandSubGraph(group)) return;
                }
                e.Handled = true;
                if (group.IsSubGraphExpanded)
                {
                    cmd.CollapseSubGraph(group);
                }
                else
                {
                    cmd.ExpandSubGraph(group);
                }
            };
            return button;
        },

        // A ToolTip implemented a simple Adornment
        ["ToolTip"] = args =>
        {
            return new Adornment(PanelLayoutAuto.Instance)
            {
                IsShadowed = true,
                ShadowColor = "rgba(0, 0, 0, .4)",
                ShadowOffset = new Point(0, 2),
                MouseOver = (e, obj) =>
                {
                    var tm = e.Diagram.ToolManager;
                    // While the mouse is over the tooltip, it keeps the tooltip from timing out.
                    tm.ExtendToolTip(tm.ToolTipDuration);
                },
            }.Add(new Shape()
            {
                Name = "Border",
                Figure = "RoundedRectangle",
                Parameter1 = 1.0,
                Spot1 = new Spot(0, 0, 4, 6),
                Spot2 = new Spot(1, 1, -4, -4),
                Fill = "#f5f5f5",
                StrokeWidth = 0,
            });
        },

        // A ContextMenu implemented a simple Adornment
        ["ContextMenu"] = args =>
        {
            return new Adornment(PanelLayoutVertical.Instance)
            {
                Background = "#f5f5f5",
                IsShadowed = true,
                ShadowColor = "rgba(0, 0, 0, .4)",
                ShadowOffset = new Point(0, 2),
            }.Bind(new Binding("Background", "", (obj, x) =>
            {
                if (obj is not Adornment adorn)
                {
                    return null;
                }
                // An adornment that has a placeholder around an adorned part gets no background,
                // so the part stays visible through it.
                if (adorn.AdornedPart != null && adorn.HasPlaceholder())
                {
                    return null;
                }
                return "#f5f5f5";
            }).OfElement());
        },

        // A small button for use in ContextMenus
        ["ContextMenuButton"] = args =>
        {
            var button = Make<Panel>("Button");
            button.Stretch = Stretch.Horizontal;
            // The border is only restyled here. InitBtn later records these values as the normal
            // look, so hover and leave return to them.
            if (button.FindElement("ButtonBorder") is Shape bb)
            {
                bb.Figure = "Rectangle";
                bb.StrokeWidth = 0;
                bb.Spot1 = new Spot(0, 0, 4, 6);
                bb.Spot2 = new Spot(1, 1, -4, -4);
            }
            return button;
        },

        // a Button that collapses or expands a named element whose visible property is then toggled
        ["PanelExpanderButton"] = args =>
        {
            // The element name defaults to "COLLAPSIBLE" when the first argument is missing or is
            // not a string.
            var eltname = Builder.TakeBuilderArgument(ref args, "COLLAPSIBLE");
            // A transparent normal fill and no strokes leave only the icon visible. Hovering
            // darkens the fill slightly.
            var button = Make<Panel>("Button").Set(new
            {
                _ButtonExpandedFigure = "M0 0 M0 6 L4 2 8 6 M8 8",
                _ButtonCollapsedFigure = "M0 0 M0 2 L4 6 8 2 M8 8",
                _ButtonFillNormal = "rgba(0, 0, 0, 0)",
                _ButtonStrokeNormal = (Brush?)null,
                _ButtonFillOver = "rgba(0, 0, 0, .2)",
                _ButtonStrokeOver = (Brush?)null
            }).Add(
                new Shape()
                {
                    Name = "ButtonIcon",
                    StrokeWidth = 2.0,
                    GeometryString = "M0 0 M0 6 L4 2 8 6 M8 8",
                }.Bind(new Binding("GeometryString", "Visible", (vis, obj) =>
                {
                    var btn = ((Shape)obj).Panel;
                    return (bool)vis ? btn["_ButtonExpandedFigure"] : btn["_ButtonCollapsedFigure"];
                }).OfElement(eltname)));
            if (button.FindElement("ButtonBorder") is Shape bb)
            {
                bb.Stroke = null;
                bb.Fill = "rgba(0, 0, 0, 0)";
            }
            button.Click = (e, btn) =>
            {
                var d = btn.Diagram;
                if (d == null) return;
                if (d.IsReadOnly) return;
                // The nearest binding panel is searched first (for example an item panel), so the
                // named element is found in the same item. The whole part is the fallback.
                var panel = btn.FindBindingPanel();
                if (panel == null) panel = btn.Part;
                if (panel != null)
                {
                    GraphObject? elt = panel.FindElement(eltname);
                    if (elt != null)
                    {
                        e.Handled = true;
                        // The toggle runs inside a transaction so it can be undone and is recorded
                        // as one change.
                        d.StartTransaction("Collapse/Expand Panel");
                        elt.Visible = !elt.Visible;
                        d.CommitTransaction("Collapse/Expand Panel");
                    }
                }
            };
            return button;
        },

        // checkbox logic for panel based Checkboxes
        ["CheckBoxButton"] = args =>
        {
            // Without a default, a missing or non-string first argument is reported as an argument
            // error.
            var propname = Builder.TakeBuilderArgument(ref args);
            var button = Make<Panel>("Button").Set(new
            {
                // different size to provide for visibility of checkmark icon within border
                DesiredSize = new Size(14.0, 14.0)
            }).Add(
                new Shape()
                {
                    Name = "ButtonIcon",
                    GeometryString = "M0 0 M0 8.85 L4.9 13.75 16.2 2.45 M16.2 16.2",
                    StrokeWidth = 2.0,
                    Stretch = Stretch.Fill,
                    GeometryStretch = GeometryStretch.Uniform,
                    Visible = false,
                }.Bind(propname != "" ? new Binding("Visible", propname).MakeTwoWay() : null)
            );
            if (button.FindElement("ButtonBorder") is Shape bb)
            {
                // add a little margin
                bb.Spot1 = new Spot(0, 0, 1, 1);
                bb.Spot2 = new Spot(1, 1, -1, -1);
            }
            button.Click = (e, obj) =>
            {
                var btn = obj as Panel;
                if (btn == null) return;
                var d = e.Diagram;
                if (d == null || d.IsReadOnly) return;
                // A read-only model blocks the click only when the check is bound to data, because
                // only then would the toggle write to the model.
                if (propname != "" && d.Model.IsReadOnly) return;
                e.Handled = true;
                var icon = btn.FindElement("ButtonIcon");
                // The toggle and the optional _DoClick action share one transaction, with the
                // action running after the toggle.
                d.StartTransaction("checkbox");
                if (icon != null)
                {
                    icon.Visible = !icon.Visible;  // toggle the check
                }
                if (btn["_DoClick"] is Action<InputEvent, GraphObject> act)
                {
                    act(e, btn);
                }
                d.CommitTransaction("checkbox");
            };
            return button;
        },

        // a CheckBox composed of a CheckBoxButton and an optional TextBlock label
        ["CheckBox"] = args =>
        {
            var propname = Builder.TakeBuilderArgument(ref args);
            var button = Make<Panel>("CheckBoxButton", propname).Set(new
            {
                Name = "Button",
                IsActionable = false,  // the outer panel is the actionable one
                Padding = new Margin(0, 1, 0, 0)
            });
            // The handlers move to the outer panel, so the whole checkbox area reacts, including
            // any label added later.
            var result = new Panel(PanelLayoutHorizontal.Instance)  // main CheckBox panel
            {
                IsActionable = true,
                Cursor = button.Cursor,
                Margin = 1,
                MouseEnter = button.MouseEnter,
                MouseLeave = button.MouseLeave,
                Click = button.Click,
            }.Set(new
            {
                _ButtonFillNormal = button["_ButtonFillNormal"],
                _ButtonStrokeNormal = button["_ButtonStrokeNormal"],
                _ButtonFillOver = button["_ButtonFillOver"],
                _ButtonStrokeOver = button["_ButtonStrokeOver"],
                _ButtonFillDisabled = button["_ButtonFillDisabled"],
                // the user's action, not the toggle itself, which would then call itself again
                _DoClick = button["_DoClick"]
            }).Add(button);
            // They are cleared on the inner button so one click is not handled by both panels.
            button.MouseEnter = null;
            button.MouseLeave = null;
            button.Click = null;
            return result;
        }
    };

    // common initialization for most buttons
    internal static void InitBtn(Panel btn, Shape bb)
    {
        // The value is recorded only while unset, so a value set explicitly through Set, or one
        // captured earlier, always wins.
        if (btn["_ButtonFillNormal"] == null)
        {
            btn["_ButtonFillNormal"] = bb.Fill;
        }
        if (btn["_ButtonStrokeNormal"] == null)
        {
            btn["_ButtonStrokeNormal"] = bb.Stroke;
        }
    }

    /// <summary>
    /// Strings become brushes through the implicit conversion from string. Any other type, or null,
    /// gives null.
    /// </summary>
    internal static Brush? ToBrush(this object? b) => b switch
    {
        Brush b1 => b1,
        string s => s,
        _ => null
    };
}
