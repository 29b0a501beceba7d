// Stand-in for UnityEngine.UI.Selectable: a UI control that can be turned off and chosen, with its neighbours for the pad.
using System.Collections.Generic;
using UnityEngine.EventSystems;

namespace UnityEngine.UI
{
    public class Selectable : UIBehaviour
    {
        public enum Transition
        {
            None = 0,
            ColorTint = 1,
            SpriteSwap = 2,
            Animation = 3
        }

        /// <summary>Every selectable made, in order; the destroyed ones are dropped as they are found.</summary>
        private static readonly List<Selectable> s_made = new List<Selectable>();

        private bool m_Interactable = true;

        protected Selectable()
        {
            s_made.Add(this);
        }

        /// <summary>The selectables that are up and on.</summary>
        public static Selectable[] allSelectablesArray
        {
            get
            {
                s_made.RemoveAll(s => !s);
                return s_made.FindAll(s => s.isActiveAndEnabled && s.gameObject.activeInHierarchy).ToArray();
            }
        }

        public static int allSelectableCount => allSelectablesArray.Length;

        public bool interactable
        {
            get => m_Interactable;
            // The setter only stores the flag here; Unity's also refreshes the transition and
            // clears the event system's choice when a chosen control is turned off.
            set => m_Interactable = value;
        }

        public ColorBlock colors { get; set; } = ColorBlock.defaultColorBlock;

        public SpriteState spriteState { get; set; }

        public Navigation navigation { get; set; } = Navigation.defaultNavigation;

        public Transition transition { get; set; } = Transition.ColorTint;

        public Graphic targetGraphic { get; set; }

        public Image image
        {
            get => targetGraphic as Image;
            set => targetGraphic = value;
        }

        /// <summary>
        /// Canvas groups are ignored here; Unity's also gives false when a parent CanvasGroup
        /// blocks interaction.
        /// </summary>
        public virtual bool IsInteractable() => m_Interactable;

        /// <summary>Makes this the event system's choice.</summary>
        public virtual void Select()
        {
            var events = EventSystem.current;
            if (events == null || events.alreadySelecting) return;
            events.SetSelectedGameObject(gameObject);
        }

        public virtual Selectable FindSelectableOnUp()
        {
            var nav = navigation;
            if (nav.mode == Navigation.Mode.Explicit) return nav.selectOnUp;
            return (nav.mode & Navigation.Mode.Vertical) != 0 ? FindSelectable(transform.rotation * Vector3.up) : null;
        }

        public virtual Selectable FindSelectableOnDown()
        {
            var nav = navigation;
            if (nav.mode == Navigation.Mode.Explicit) return nav.selectOnDown;
            return (nav.mode & Navigation.Mode.Vertical) != 0 ? FindSelectable(transform.rotation * Vector3.down) : null;
        }

        public virtual Selectable FindSelectableOnLeft()
        {
            var nav = navigation;
            if (nav.mode == Navigation.Mode.Explicit) return nav.selectOnLeft;
            return (nav.mode & Navigation.Mode.Horizontal) != 0 ? FindSelectable(transform.rotation * Vector3.left) : null;
        }

        public virtual Selectable FindSelectableOnRight()
        {
            var nav = navigation;
            if (nav.mode == Navigation.Mode.Explicit) return nav.selectOnRight;
            return (nav.mode & Navigation.Mode.Horizontal) != 0 ? FindSelectable(transform.rotation * Vector3.right) : null;
        }

        /// <summary>
        /// The nearest other control that lies the given way from this one: the one whose
        /// offset has the most along the way for its squared length.
        /// </summary>
        public Selectable FindSelectable(Vector3 dir)
        {
            dir = dir.normalized;
            var here = transform.position;
            Selectable best = null;
            float bestScore = 0f;
            foreach (var other in allSelectablesArray)
            {
                if (other == this || !other.IsInteractable() || other.navigation.mode == Navigation.Mode.None) continue;
                // Measures between transform positions here, where Unity measures from this
                // control's rect edge to the other's rect centre and may wrap around.
                var offset = other.transform.position - here;
                float along = Vector3.Dot(dir, offset);
                if (along <= 0f) continue;
                float score = along / offset.sqrMagnitude;
                if (score > bestScore)
                {
                    bestScore = score;
                    best = other;
                }
            }
            return best;
        }

        public virtual void OnSelect(BaseEventData eventData) { }

        public virtual void OnDeselect(BaseEventData eventData) { }
    }
}
