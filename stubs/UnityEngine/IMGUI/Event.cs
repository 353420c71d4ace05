// Stand-in for Unity's IMGUI Event and EventType: the event that OnGUI is handling (Unity is not available here).
namespace UnityEngine
{
    public enum EventType
    {
        MouseDown,
        MouseUp,
        MouseMove,
        MouseDrag,
        KeyDown,
        KeyUp,
        ScrollWheel,
        Repaint,
        Layout,
        Used
    }

    // The host makes input events (type, mousePosition in GUI pixels from the top-left corner,
    // button, delta, shift, keyCode) and hands them to GUIStandIn.Queue.
    public sealed class Event
    {
        // Set while OnGUI runs, null otherwise.
        public static Event current { get; internal set; }

        EventType kind, raw;
        public EventType type { get { return kind; } set { kind = raw = value; } }
        // Keeps the type the event came in with, also after Use().
        public EventType rawType => raw;
        public Vector2 mousePosition { get; set; }
        public Vector2 delta { get; set; }
        public int button { get; set; }
        public bool shift { get; set; }
        public KeyCode keyCode { get; set; }

        public bool isMouse => type == EventType.MouseDown || type == EventType.MouseUp
            || type == EventType.MouseMove || type == EventType.MouseDrag;
        public bool isKey => type == EventType.KeyDown || type == EventType.KeyUp;

        // A used event is seen as Used by every later control and OnGUI.
        public void Use()
        {
            kind = EventType.Used;
        }
    }
}
