/*
 * Holds the data for diagram-level notifications (DiagramEvent) and for pointer, wheel and
 * keyboard input (InputEvent). Both classes have a constructor that resets the fields and a copy
 * constructor, and InputEvent.Clone copies every field onto an existing instance. InputEvent packs
 * modifier keys into bit flags in Modifiers and pressed buttons into bit flags in Buttons, and
 * exposes them through boolean properties. The Button setter keeps Buttons in step whenever no
 * native Event object is attached.
 */
using System;

namespace Northwoods.Go {
    public class DiagramEvent {

        public Diagram? Diagram { get; set; }
        public DiagramEventName Name { get; set; }
        public object? Subject { get; set; }
        public object? Parameter { get; set; }

        public DiagramEvent() {
            this.Diagram = null;
            Name = DiagramEventName.None;
            Subject = null;
            Parameter = null;
        }

        /// <summary>
        /// Copies the references only, so Diagram, Subject and Parameter are shared with evt.
        /// </summary>
        public DiagramEvent(DiagramEvent evt) {
            this.Diagram = evt.Diagram;
            Name = evt.Name;
            Subject = evt.Subject;
            Parameter = evt.Parameter;
        }

        [Undocumented]
        public override string ToString() {
            var str = "*" + Name.ToString();
            if (Subject != null) str += ":" + Subject.ToString();
            if (Parameter != null) str += "(" + Parameter.ToString() + ")";
            return str;
        }
    }

    public class InputEvent {
        public InputEvent() {
            this.Diagram = null;
            ViewPoint = new Point(0, 0);
            DocumentPoint = new Point(0, 0);
            Modifiers = 0;
            Button = 0;
            Buttons = 1;
            Key = "";
            Down = false;
            Up = false;
            ClickCount = 0;
            Delta = 0;
            IsMultiTouch = false;
            Handled = false;
            Bubbles = false;
            Event = null;
            // The timestamp defaults to the Unix epoch, not to the current time.
            Timestamp = DateTimeOffset.FromUnixTimeMilliseconds(0L).DateTime;
            TargetDiagram = null;
            TargetElement = null;

            DeltaMode = 0;
            DeltaX = 0;
            DeltaY = 0;
        }

        /// <summary>
        /// Button is assigned before Buttons, so any value the Button setter derives for Buttons is
        /// then overwritten by the copied Buttons.
        /// </summary>
        public InputEvent(InputEvent evt) {
            this.Diagram = evt.Diagram;
            ViewPoint = evt.ViewPoint;
            DocumentPoint = evt.DocumentPoint;
            Modifiers = evt.Modifiers;
            Button = evt.Button;
            Buttons = evt.Buttons;
            Key = evt.Key;
            Down = evt.Down;
            Up = evt.Up;
            ClickCount = evt.ClickCount;
            Delta = evt.Delta;
            DeltaX = evt.DeltaX;
            DeltaY = evt.DeltaY;
            DeltaMode = evt.DeltaMode;
            IsMultiTouch = evt.IsMultiTouch;
            Handled = evt.Handled;
            Bubbles = evt.Bubbles;
            Event = evt.Event;
            Timestamp = evt.Timestamp;
            TargetDiagram = evt.TargetDiagram;
            TargetElement = evt.TargetElement;
            EventType = evt.EventType;
        }

        [Undocumented]
        public InputEvent Clone(InputEvent copy) {
            copy.Diagram = this.Diagram;
            copy.ViewPoint = ViewPoint;
            copy.DocumentPoint = DocumentPoint;
            copy.Modifiers = Modifiers;
            copy.Button = Button;
            copy.Buttons = Buttons;
            copy.Key = Key;
            copy.Down = Down;
            copy.Up = Up;
            copy.ClickCount = ClickCount;
            copy.Delta = Delta;
            copy.DeltaX = DeltaX;
            copy.DeltaY = DeltaY;
            copy.DeltaMode = DeltaMode;
            copy.IsMultiTouch = IsMultiTouch;
            copy.Handled = Handled;
            copy.Bubbles = Bubbles;
            copy.Event = Event;
            copy.Timestamp = Timestamp;
            copy.TargetDiagram = TargetDiagram;
            copy.TargetElement = TargetElement;
            copy.EventType = EventType;
            return copy;
        }

        [Undocumented]
        public override string ToString() {
            string str = "^";
            if (Modifiers != 0) str += "M:" + Modifiers.ToString();
            if (Button != 0) str += "B:" + Button.ToString();
            if (Key != "") str += "K:" + Key;
            if (ClickCount != 0) str += "C:" + ClickCount.ToString();
            if (Delta != 0) str += "D:" + Delta.ToString();
            if (Handled) str += "h";
            if (Bubbles) str += "b";
            str += "@" + DocumentPoint.ToString();
            return str;
        }

        public Diagram? Diagram { get; set; }
        public Point ViewPoint { get; set; }
        public Point DocumentPoint { get; set; }

        /// <summary>
        /// Ignores n and returns p unchanged.
        /// </summary>
        internal Point GetMultiTouchViewPoint(double n, Point p) {
            return p;
        }

        /// <summary>
        /// Converts a view point to document coordinates through the diagram, or returns p as given
        /// when no diagram is set.
        /// </summary>
        internal Point GetMultiTouchDocumentPoint(double n, Point p) {
            var diagram = this.Diagram;
            if (diagram == null) return p;
            return diagram.TransformViewToDoc(p);
        }

        public int Modifiers { get; set; }

        private int _button = 0;
        public int Button {
            get => _button;
            set {
                _button = value;

                // set corresponding button state when Event is not set.
                if (Event != null) return;
                // Maps the button index to its bit in Buttons: 0 sets 1, 1 sets 4 and 2 sets 2.
                // Any other index leaves Buttons unchanged.
                switch (value) {
                    case 0: Buttons = 1; break;
                    case 1: Buttons = 4; break;
                    case 2: Buttons = 2; break;
                }
            }
        }

        /// <summary>
        /// Bit mask of pressed buttons: 1 is left, 2 is right and 4 is middle, matching the Left,
        /// Right and Middle properties.
        /// </summary>
        public long Buttons { get; set; }
        public string Key { get; set; }
        public bool Down { get; set; }
        public bool Up { get; set; }
        public int ClickCount { get; set; }
        public double Delta { get; set; }

        [Undocumented]
        public double DeltaX { get; set; }

        [Undocumented]
        public double DeltaY { get; set; }

        [Undocumented]
        public int DeltaMode { get; set; }

        public bool IsMultiTouch { get; set; }
        public bool Handled { get; set; }

        [Undocumented]
        public bool Bubbles { get; set; }

        public object? Event { get; set; }
        /// <summary>
        /// Always false here.
        /// </summary>
        public bool IsTouchEvent => false;
        public DateTime Timestamp { get; set; }

        public Diagram? TargetDiagram { get; set; }
        public GraphObject? TargetElement { get; set; }

        // Properties
        public bool Control {
            // Control is bit 1 of Modifiers. Each setter below sets or clears only its own bit and
            // keeps the others.
            get => (Modifiers & 1) != 0;
            set => Modifiers = value ? Modifiers | 1 : Modifiers & ~1;
        }

        public bool Shift {
            // Shift is bit 4, so Control together with Shift gives Modifiers 5.
            get => (Modifiers & 4) != 0;
            set => Modifiers = value ? Modifiers | 4 : Modifiers & ~4;
        }

        public bool Alt {
            // Alt is bit 2.
            get => (Modifiers & 2) != 0;
            set => Modifiers = value ? Modifiers | 2 : Modifiers & ~2;
        }

        public bool Meta {
            // Meta is bit 8.
            get => (Modifiers & 8) != 0;
            set => Modifiers = value ? Modifiers | 8 : Modifiers & ~8;
        }

        public bool Left {
            get {
                // For pointer down and up, the button that changed is read from Button. For other
                // event types, the held state is read from Buttons.
                if (EventType == InputEventType.PointerDown || EventType == InputEventType.PointerUp) {
                    return Button == 0;
                }
                return (Buttons & 1L) != 0L;
            }
            set {
                // The setter changes only Buttons, so during a PointerDown or PointerUp event it
                // does not affect what the getter returns.
                if (value) Buttons |= 1L;
                else Buttons &= ~1L;
            }
        }

        public InputEventType EventType { get; set; }

        public bool Right {
            get {
                if (EventType == InputEventType.PointerDown || EventType == InputEventType.PointerUp) {
                    // The right button has index 2 in Button and bit 2 in Buttons.
                    return Button == 2;
                }
                return (Buttons & 2L) != 0L;
            }
            set {
                if (value) Buttons |= 2L;
                else Buttons &= ~2L;
            }
        }

        public bool Middle {
            get {
                if (EventType == InputEventType.PointerDown || EventType == InputEventType.PointerUp) {
                    // The middle button has index 1 in Button but bit 4 in Buttons.
                    return Button == 1;
                }
                return (Buttons & 4L) != 0L;
            }
            set {
                if (value) Buttons |= 4L;
                else Buttons &= ~4L;
            }
        }
    }
}
