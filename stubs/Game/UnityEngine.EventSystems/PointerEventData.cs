// Stand-in for UnityEngine.EventSystems.PointerEventData: a pointer's place and what it is over or pressing.
namespace UnityEngine.EventSystems
{
    public class PointerEventData : BaseEventData
    {
        public enum InputButton
        {
            Left = 0,
            Right = 1,
            Middle = 2
        }

        /// <summary>
        /// Here pointerId starts at 0; Unity's constructor sets it to -1.
        /// </summary>
        public PointerEventData(EventSystem eventSystem) : base(eventSystem) { }

        public Vector2 position { get; set; }

        public Vector2 delta { get; set; }

        public Vector2 pressPosition { get; set; }

        public GameObject pointerEnter { get; set; }

        public GameObject pointerPress { get; set; }

        public InputButton button { get; set; }

        public int clickCount { get; set; }

        public int pointerId { get; set; }

        public RaycastResult pointerCurrentRaycast { get; set; }
    }
}
