using System.Collections.Generic;
using Northwoods.Go.Models;
using Northwoods.Go.PanelLayouts;

namespace Northwoods.Go.Tools;

/// <summary>
/// Support relinking of links.
/// This tool works only if a relink handle on the Adornment of a selected Link has been clicked.
/// </summary>
public class RelinkingTool : LinkingBaseTool
{
    public RelinkingTool()
    {
        Name = "Relinking";

        _FromHandleArchetype = new Shape
        {
            Figure = "Diamond",
            DesiredSize = Size.EightSize,
            Fill = (Brush)"lightblue",
            Stroke = (Brush)"dodgerblue",
            Cursor = LinkingCursor,
            SegmentIndex = 0
        };
        _FromAdornmentTemplate = MakeAdornmentTemplate(_FromHandleArchetype);

        _ToHandleArchetype = new Shape
        {
            Figure = "Diamond",
            DesiredSize = Size.EightSize,
            Fill = (Brush)"lightblue",
            Stroke = (Brush)"dodgerblue",
            Cursor = LinkingCursor,
            SegmentIndex = -1
        };
        _ToAdornmentTemplate = MakeAdornmentTemplate(_ToHandleArchetype);

        _Handle = null;
        _OriginalLinkBounds = new Rect();
    }

    /// <summary>
    /// Show an <see cref="Adornment"/> with a relink handle at each end of a selected <see cref="Link"/>,
    /// if that end may be relinked.
    /// </summary>
    public override void UpdateAdornments(Part part)
    {
        if (part is not Link link) return;

        var category = "RelinkFrom";
        Adornment adornment = null;
        // Relink handles appear only on a selected link in an editable diagram, and only for an
        // end that may be relinked.
        if (part.IsSelected && !Diagram.IsReadOnly)
        {
            var selelt = part.SelectionElement;
            if (selelt != null && link.CanRelinkFrom() &&
                part.ActualBounds.IsReal() && part.IsVisible() &&
                selelt.ActualBounds.IsReal() && selelt.IsVisibleElement())
            {
                adornment = part.FindAdornment(category);
                if (adornment == null)
                {
                    adornment = MakeAdornment(selelt, false);
                    part.AddAdornment(category, adornment);
                }
            }
        }
        // Removes a stale handle after deselection, a change to read-only, or when that end may no
        // longer be relinked.
        if (adornment == null) part.RemoveAdornment(category);

        category = "RelinkTo";
        adornment = null;
        if (part.IsSelected && !Diagram.IsReadOnly)
        {
            var selelt = part.SelectionElement;
            if (selelt != null && link.CanRelinkTo() &&
                part.ActualBounds.IsReal() && part.IsVisible() &&
                selelt.ActualBounds.IsReal() && selelt.IsVisibleElement())
            {
                adornment = part.FindAdornment(category);
                if (adornment == null)
                {
                    adornment = MakeAdornment(selelt, true);
                    part.AddAdornment(category, adornment);
                }
                else
                {
                    // A reused "RelinkTo" adornment is remeasured rather than recreated.
                    adornment.InvalidateMeasure(false);
                }
            }
        }
        if (adornment == null) part.RemoveAdornment(category);
    }

    /// <summary>
    /// Make a copy of the "RelinkFrom" or "RelinkTo" adornment template for the given selection element.
    /// </summary>
    [Undocumented]
    public virtual Adornment MakeAdornment(GraphObject selelt, bool toend)
    {
        var template = toend ? _ToAdornmentTemplate : _FromAdornmentTemplate;
        if (template == null) return null;
        var adornment = (Adornment)template.Copy();
        adornment.AdornedElement = selelt;
        return adornment;
    }

    private static Adornment MakeAdornmentTemplate(GraphObject handle)
    {
        if (handle == null) return null;
        var adornment = new Adornment { Type = PanelLayoutLink.Instance };
        // An archetype that already sits in a panel is copied rather than added, so that panel
        // keeps its own element.
        adornment.Add(handle.Panel == null ? handle : handle.Copy());
        adornment.FreezeBindings();
        return adornment;
    }

    /// <summary>
    /// Gets or sets the temporary "handle" Shape used for relinking the ends of a Link.
    /// </summary>
    /// <remarks>
    /// <para>This defaults to a small diamond-shaped <see cref="Shape"/>
    /// whose position is at the start of the first link segment, and whose Cursor is the <see cref="LinkingBaseTool.LinkingCursor"/>.</para>
    /// <para>When relinking, this tool adds a temporary "RelinkFrom" <see cref="Adornment"/> to the selectable (non-temporary) <see cref="Link"/>.
    /// <see cref="MakeAdornment"/> copies this handle archetype in that Adornment.</para>
    /// <para>See also <see cref="ToHandleArchetype"/>.</para>
    /// </remarks>
    public GraphObject FromHandleArchetype
    {
        get => _FromHandleArchetype;
        set
        {
            // Setting the same archetype again rebuilds the template only if the template is
            // missing.
            if (value == _FromHandleArchetype && _FromAdornmentTemplate != null) return;
            _FromHandleArchetype = value;
            _FromAdornmentTemplate = MakeAdornmentTemplate(value);
        }
    }

    private GraphObject _FromHandleArchetype;
    private Adornment _FromAdornmentTemplate;

    /// <summary>
    /// Gets or sets the temporary "handle" Shape used for relinking the ends of a Link.
    /// </summary>
    /// <remarks>
    /// <para>This defaults to a small diamond-shaped <see cref="Shape"/>
    /// whose position is at the last link segment, and whose Cursor is the <see cref="LinkingBaseTool.LinkingCursor"/>.</para>
    /// <para>When relinking, this tool adds a temporary "RelinkTo" <see cref="Adornment"/> to the selectable (non-temporary) <see cref="Link"/>.
    /// <see cref="MakeAdornment"/> copies this handle archetype in that Adornment.</para>
    /// <para>See also <see cref="FromHandleArchetype"/>.</para>
    /// </remarks>
    public GraphObject ToHandleArchetype
    {
        get => _ToHandleArchetype;
        set
        {
            if (value == _ToHandleArchetype && _ToAdornmentTemplate != null) return;
            _ToHandleArchetype = value;
            _ToAdornmentTemplate = MakeAdornmentTemplate(value);
        }
    }

    private GraphObject _ToHandleArchetype;
    private Adornment _ToAdornmentTemplate;

    /// <summary>
    /// Gets or sets the handle on the Adornment that the user is manipulating.
    /// </summary>
    public GraphObject Handle
    {
        get => _Handle;
        set
        {
            if (value != null && value.Part is not Adornment)
                Trace.ArgumentError("value", "new handle is not in an Adornment: " + value);
            _Handle = value;
        }
    }

    private GraphObject _Handle;

    private Rect _OriginalLinkBounds;

    /// <summary>
    /// This tool can start when relinking is allowed and the left mouse button was pressed on a relink handle.
    /// </summary>
    public override bool CanStart()
    {
        if (!IsEnabled) return false;
        var diagram = Diagram;
        if (diagram.IsReadOnly || diagram.IsModelReadOnly) return false;
        if (!diagram.AllowRelink) return false;
        if (diagram.Model is not ILinkModel) return false;
        if (!diagram.LastInput.Left) return false;  // this tool only cares about left mouse button clicks
        var pt = diagram.FirstInput.DocumentPoint;
        // The "RelinkFrom" handle is checked first, so where both handles overlap on a very short
        // link, the from end is the one dragged.
        var handle = FindToolHandleAt(pt, "RelinkFrom");
        handle ??= FindToolHandleAt(pt, "RelinkTo");
        return handle != null;
    }

    public override void DoActivate()
    {
        var diagram = Diagram;
        // If OriginalLink was already set before activation, the handle search is skipped, and
        // Handle and IsForwards keep their earlier values.
        if (OriginalLink == null)
        {
            // A preset Handle takes priority. Otherwise the from handle is searched first, as in
            // CanStart.
            var handle = Handle ?? FindToolHandleAt(diagram.FirstInput.DocumentPoint, "RelinkFrom") ?? FindToolHandleAt(diagram.FirstInput.DocumentPoint, "RelinkTo");
            if (handle == null) return; // didn't click on a "link relink" handle
            var h = handle.Part;
            if (h is not Adornment) return;
            if ((h as Adornment).AdornedPart is not Link) return;
            Handle = handle;
            // Dragging a "RelinkTo" handle moves the to end; any other handle category moves the
            // from end.
            IsForwards = h == null || h.Category == "RelinkTo";
            OriginalLink = (h as Adornment).AdornedPart as Link;
        }
        // Opened before any change so the whole relink is one step; DoDeactivate stops it.
        StartTransaction(Name);

        // Captures the mouse so drags outside the control still reach this tool until DoDeactivate
        // releases it.
        diagram.IsMouseCaptured = true;
        diagram.CurrentCursor = LinkingCursor;
        // Recorded before mouse-up changes the link, for the relinked event and for restoring the
        // preview ends.
        OriginalFromPort = OriginalLink.FromPort;
        OriginalFromNode = OriginalLink.FromNode;
        OriginalToPort = OriginalLink.ToPort;
        OriginalToNode = OriginalLink.ToNode;
        _OriginalLinkBounds = OriginalLink.ActualBounds;
        if (OriginalLink != null && OriginalLink.PointsCount > 0)
        {
            // if this is a dangling link, give the temporary node and port nominal size
            if (OriginalLink.FromNode == null)
            {
                if (TemporaryFromPort != null) TemporaryFromPort.DesiredSize = Size.ZeroSize;
                if (TemporaryFromNode != null) TemporaryFromNode.Location = OriginalLink.GetPoint(0);
            }
            if (OriginalLink.ToNode == null)
            {
                if (TemporaryToPort != null) TemporaryToPort.DesiredSize = Size.ZeroSize;
                if (TemporaryToNode != null) TemporaryToNode.Location = OriginalLink.GetPoint(OriginalLink.PointsCount - 1);
            }
        }
        // set up the temporary nodes and link to track the mouse
        CopyPortProperties(OriginalFromNode, OriginalFromPort, TemporaryFromNode, TemporaryFromPort, false);
        CopyPortProperties(OriginalToNode, OriginalToPort, TemporaryToNode, TemporaryToPort, true);
        diagram.Add(TemporaryFromNode);
        diagram.Add(TemporaryToNode);
        if (TemporaryLink != null)
        {
            if (TemporaryFromNode != null) TemporaryLink.FromNode = TemporaryFromNode;
            if (TemporaryToNode != null) TemporaryLink.ToNode = TemporaryToNode;
            CopyLinkProperties(OriginalLink, TemporaryLink);
            // Points were copied from the real link; the route is recomputed against the temporary
            // nodes.
            TemporaryLink.InvalidateRoute();
            diagram.Add(TemporaryLink);
        }

        IsActive = true;
    }

    /// <summary>
    /// Copy properties from <see cref="Link"/> <paramref name="reallink"/>
    /// to <paramref name="templink"/>.
    /// </summary>
    /// <remarks>
    /// This is called when the user attempts to relink an end of an existing <paramref name="reallink"/>.
    /// </remarks>
    protected virtual void CopyLinkProperties(Link reallink, Link templink)
    {
        if (reallink == null || templink == null) return;
        templink.Adjusting = reallink.Adjusting;
        templink.Corner = reallink.Corner;
        var curve = reallink.Curve;
        // The preview is drawn without jumps over or gaps at other links.
        if (curve == LinkCurve.JumpOver || curve == LinkCurve.JumpGap) curve = LinkCurve.None;
        templink.Curve = curve;
        templink.Curviness = reallink.Curviness;
        templink.IsTreeLink = reallink.IsTreeLink;
        // A new list, so changing the preview's points never touches the real link's list.
        templink.Points = new List<Point>(reallink.Points);
        templink.Routing = reallink.Routing;
        templink.Smoothness = reallink.Smoothness;
        templink.FromSpot = reallink.FromSpot;
        templink.FromEndSegmentLength = reallink.FromEndSegmentLength;
        templink.FromShortLength = reallink.FromShortLength;
        templink.ToSpot = reallink.ToSpot;
        templink.ToEndSegmentLength = reallink.ToEndSegmentLength;
        templink.ToShortLength = reallink.ToShortLength;
    }

    /// <summary>
    /// After calling the inherited method, remove the reference to the GraphObject that serves as the "handle" for drawing the temporary link.
    /// </summary>
    [Undocumented]
    public override void DoStop()
    {
        base.DoStop();
        // Cleared after the base stop, so the next start has to find a handle again.
        Handle = null;
    }

    /// <summary>
    /// This is called when the mouse button is released.
    /// </summary>
    public override void DoMouseUp()
    {
        if (IsActive)
        {
            var diagram = Diagram;
            // Stays null unless a relink actually happens below.
            TransactionResult = null;
            // Start from the original ends; only the dragged end is replaced below.
            Node? fromnode = OriginalFromNode;
            GraphObject? fromport = OriginalFromPort;
            Node? tonode = OriginalToNode;
            GraphObject? toport = OriginalToPort;
            var link = OriginalLink;
            try
            {
                TargetPort = FindTargetPort(IsForwards);
                if (TargetPort != null)
                {
                    // A target port whose part is not a Node leaves both ends as they were, so the
                    // link is reconnected to its original node and port.
                    var newnode = TargetPort.Part as Node;
                    if (newnode != null)
                    {
                        if (IsForwards)
                        {
                            tonode = newnode;
                            toport = TargetPort;
                        }
                        else
                        {
                            fromnode = newnode;
                            fromport = TargetPort;
                        }
                    }
                }
                else if (IsUnconnectedLinkValid)
                {
                    if (IsForwards)
                    {
                        tonode = null;
                        toport = null;
                    }
                    else
                    {
                        fromnode = null;
                        fromport = null;
                    }
                }
                else
                {
                    // No valid port and unconnected ends not allowed: the link is left unchanged
                    // and only DoNoRelink is called.
                    link = null;
                }

                if (link != null)
                {
                    // The ends not being dragged keep their original node and port. When the end
                    // is left unattached, the node passed here is null.
                    ReconnectLink(link, (IsForwards ? tonode : fromnode)!, IsForwards ? toport : fromport, IsForwards);
                    // With no target port, the dragged end is pinned where the mouse was released,
                    // and the route is recomputed from that point.
                    if (TargetPort == null)
                    {
                        // may only need to reroute the link
                        if (IsForwards)
                            link.DefaultToPoint = diagram.LastInput.DocumentPoint;
                        else
                            link.DefaultFromPoint = diagram.LastInput.DocumentPoint;
                        link.InvalidateRoute();
                    }
                    TransactionResult = Name;
                    // Reports the port that the dragged end had before the relink, so handlers can
                    // see the old connection.
                    diagram.RaiseLinkRelinked(link, IsForwards ? OriginalToPort : OriginalFromPort);
                }
                else
                {
                    DoNoRelink(OriginalLink, IsForwards);
                }

                // Uses the bounds recorded at activation so that jump-overs of other links
                // crossing the old route are recomputed, whether or not the relink happened.
                OriginalLink.InvalidateOtherJumpOvers(_OriginalLinkBounds);
            }
            finally
            {
                // StopTool runs even if reconnecting throws, so the temporary parts are removed,
                // the mouse is released and the transaction is stopped.
                StopTool();
            }
        }
    }

    /// <summary>
    /// Connect a <see cref="Link"/> to a new <see cref="Node"/> and <see cref="GraphObject"/>.
    /// </summary>
    public virtual bool ReconnectLink(Link existinglink, Node newnode, GraphObject? newport, bool toend)
    {
        // A missing port or a port without an id gives an empty string, never null.
        var portid = newport != null && newport.PortId != null ? newport.PortId : "";
        if (toend)
        {
            existinglink.ToNode = newnode;
            existinglink.ToPortId = portid;
        }
        else
        {
            existinglink.FromNode = newnode;
            existinglink.FromPortId = portid;
        }
        // This implementation always reports success.
        return true;
    }

    /// <summary>
    /// Do something if <see cref="RelinkingTool"/> did not complete the link relinking.
    /// </summary>
    public virtual void DoNoRelink(Link existinglink, bool toend)
    {
    }

    /// <summary>
    /// A temporary end node is shown only while there is a node for that end, and removed
    /// otherwise.
    /// </summary>
    internal void DoDraggingMouseMove(Node? fromnode, GraphObject? fromport, Node? tonode, GraphObject? toport)
    {
        if (fromnode != null)
        {
            CopyPortProperties(fromnode, fromport, TemporaryFromNode, TemporaryFromPort, false);
            Diagram.Add(TemporaryFromNode);
        }
        else
        {
            Diagram.Remove(TemporaryFromNode);
        }
        if (tonode != null)
        {
            CopyPortProperties(tonode, toport, TemporaryToNode, TemporaryToPort, true);
            Diagram.Add(TemporaryToNode);
        }
        else
        {
            Diagram.Remove(TemporaryToNode);
        }
    }

    internal void StopDraggingMouseMove()
    {
        Diagram.Remove(TemporaryFromNode);
        Diagram.Remove(TemporaryToNode);
    }
}
