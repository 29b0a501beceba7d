// Stand-in for UnityEngine.EventSystems.EventSystem: the UI's current selection, pointer raycasts and pad navigation.
using System.Collections.Generic;
using UnityEngine.InputSystem;
using UnityEngine.UI;

namespace UnityEngine.EventSystems
{
    public class EventSystem : UIBehaviour
    {
        private static readonly List<EventSystem> s_systems = new List<EventSystem>();

        private static EventSystem s_current;

        private GameObject m_CurrentSelected;

        private bool m_SelectionGuard;

        /// <summary>The stick's way on the last frame (-1, 0 or 1 on each axis), so a held stick moves the choice once.</summary>
        private int m_LastStickX;

        private int m_LastStickY;

        /// <summary>
        /// The scene's event system. The game's scene always holds one; when nothing has made one
        /// yet, the first ask makes it.
        /// </summary>
        public static EventSystem current
        {
            // Unlike Unity, whose current is null until a scene holds an event system, this stub
            // makes one on a new GameObject when none exists.
            get
            {
                if (s_current == null && s_systems.Count == 0)
                {
                    new GameObject("EventSystem").AddComponent<EventSystem>();
                }
                return s_current != null ? s_current : null;
            }
            set
            {
                s_current = value;
                if (value != null && !s_systems.Contains(value)) s_systems.Add(value);
            }
        }

        public bool sendNavigationEvents { get; set; } = true;

        public int pixelDragThreshold { get; set; } = 10;

        public GameObject firstSelectedGameObject { get; set; }

        public GameObject currentSelectedGameObject => m_CurrentSelected != null ? m_CurrentSelected : null;

        public bool alreadySelecting => m_SelectionGuard;

        private void Awake()
        {
            OnEnable();
        }

        private void OnEnable()
        {
            if (!s_systems.Contains(this)) s_systems.Add(this);
            if (s_current == null) s_current = this;
        }

        private void OnDisable()
        {
            s_systems.Remove(this);
            if (s_current == this) s_current = s_systems.Count > 0 ? s_systems[0] : null;
        }

        private void OnDestroy() => OnDisable();

        public void SetSelectedGameObject(GameObject selected) => SetSelectedGameObject(selected, new BaseEventData(this));

        public void SetSelectedGameObject(GameObject selected, BaseEventData pointer)
        {
            // Unity logs an error on a nested select and sends deselect and select to every
            // handler through ExecuteEvents; this stub drops a nested call silently and reaches
            // only EventTrigger components.
            if (m_SelectionGuard || selected == m_CurrentSelected) return;
            m_SelectionGuard = true;
            var previous = m_CurrentSelected;
            m_CurrentSelected = selected;
            if (previous != null) previous.GetComponent<EventTrigger>()?.OnDeselect(pointer);
            if (selected != null) selected.GetComponent<EventTrigger>()?.OnSelect(pointer);
            m_SelectionGuard = false;
        }

        /// <summary>
        /// Every active graphic that takes raycasts and whose rect holds the point, the last drawn
        /// (the last made) first.
        /// </summary>
        public void RaycastAll(PointerEventData eventDataCurrentPosition, List<RaycastResult> raycastResults)
        {
            // Unity asks each raycaster and sorts the hits by depth; this stub tests every
            // graphic's world rect against the screen point directly, with no camera.
            raycastResults.Clear();
            var corners = new Vector3[4];
            var at = eventDataCurrentPosition.position;
            var graphics = Graphic.Alive();
            for (int i = graphics.Count - 1; i >= 0; i--)
            {
                var graphic = graphics[i];
                if (!graphic.raycastTarget || !graphic.isActiveAndEnabled || !graphic.gameObject.activeInHierarchy) continue;
                var rect = graphic.rectTransform;
                if (rect == null) continue;
                rect.GetWorldCorners(corners);
                if (at.x < corners[0].x || at.x > corners[2].x || at.y < corners[0].y || at.y > corners[2].y) continue;
                raycastResults.Add(new RaycastResult
                {
                    gameObject = graphic.gameObject,
                    distance = 0f,
                    index = raycastResults.Count,
                    screenPosition = at,
                    worldPosition = graphic.transform.position
                });
            }
        }

        public bool IsPointerOverGameObject()
        {
            var mouse = Mouse.current;
            if (mouse == null) return false;
            var hits = new List<RaycastResult>();
            RaycastAll(new PointerEventData(this) { position = mouse.position.ReadValue() }, hits);
            return hits.Count > 0;
        }

        /// <summary>
        /// The pad's navigation: the d-pad or the stick moves the choice along the selectables'
        /// neighbours, the south button submits the chosen one.
        /// </summary>
        private void Update()
        {
            // Unity leaves pad navigation to an input module; here the event system reads the
            // current pad itself.
            if (!sendNavigationEvents || s_current != this) return;
            var pad = Gamepad.current;
            if (pad == null) return;
            var stick = pad.leftStick.ReadValue();
            int wayX = stick.x > 0.5f ? 1 : stick.x < -0.5f ? -1 : 0;
            int wayY = stick.y > 0.5f ? 1 : stick.y < -0.5f ? -1 : 0;
            bool stickMoved = (wayX != m_LastStickX || wayY != m_LastStickY) && (wayX != 0 || wayY != 0);
            m_LastStickX = wayX;
            m_LastStickY = wayY;
            var chosen = currentSelectedGameObject;
            if (chosen == null) return;
            var selectable = chosen.GetComponent<Selectable>();
            Selectable next = null;
            if (pad.dpad.up.wasPressedThisFrame || (stickMoved && wayY > 0)) next = selectable?.FindSelectableOnUp();
            else if (pad.dpad.down.wasPressedThisFrame || (stickMoved && wayY < 0)) next = selectable?.FindSelectableOnDown();
            else if (pad.dpad.left.wasPressedThisFrame || (stickMoved && wayX < 0)) next = selectable?.FindSelectableOnLeft();
            else if (pad.dpad.right.wasPressedThisFrame || (stickMoved && wayX > 0)) next = selectable?.FindSelectableOnRight();
            if (next != null)
            {
                SetSelectedGameObject(next.gameObject);
                return;
            }
            if (pad.buttonSouth.wasPressedThisFrame)
            {
                foreach (var handler in chosen.GetComponents<ISubmitHandler>())
                    handler.OnSubmit(new BaseEventData(this));
            }
        }
    }
}
