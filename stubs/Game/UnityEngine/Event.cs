// Stand-in for UnityEngine.Event: the immediate-mode GUI's current event; no input arrives, so it is a Repaint.
namespace UnityEngine
{
    public sealed class Event
    {
        /// <summary>
        /// Never null here; outside OnGUI, Unity's is null.
        /// </summary>
        public static Event current { get; set; } = new Event();

        public EventType type { get; set; } = EventType.Repaint;
        public Vector2 mousePosition { get; set; }
        public KeyCode keyCode { get; set; }
        public int button { get; set; }
        public char character { get; set; }
        public bool shift { get; set; }
        public bool control { get; set; }
        public bool alt { get; set; }
        public bool isKey => type == EventType.KeyDown || type == EventType.KeyUp;
        public bool isMouse => type == EventType.MouseDown || type == EventType.MouseUp || type == EventType.MouseMove || type == EventType.MouseDrag;

        public void Use() => type = EventType.Used;
    }
}
