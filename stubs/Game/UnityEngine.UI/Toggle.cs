// Stand-in for UnityEngine.UI.Toggle: an on/off control telling onValueChanged's listeners each change.
using System;
using UnityEngine.EventSystems;
using UnityEngine.Events;

namespace UnityEngine.UI
{
    public class Toggle : Selectable, IPointerClickHandler, ISubmitHandler
    {
        public enum ToggleTransition
        {
            None = 0,
            Fade = 1
        }

        [Serializable]
        public class ToggleEvent : UnityEvent<bool> { }

        private bool m_IsOn;

        public ToggleTransition toggleTransition = ToggleTransition.Fade;

        /// <summary>The tick mark.</summary>
        public Graphic graphic;

        private ToggleEvent m_OnValueChanged;

        public ToggleEvent onValueChanged
        {
            get
            {
                if (m_OnValueChanged == null || m_OnValueChanged.owner != this) m_OnValueChanged = new ToggleEvent { owner = this };
                return m_OnValueChanged;
            }
            set
            {
                m_OnValueChanged = value;
                if (value != null) value.owner = this;
            }
        }

        public bool isOn
        {
            get => m_IsOn;
            set => Set(value, true);
        }

        public void SetIsOnWithoutNotify(bool value) => Set(value, false);

        /// <summary>
        /// Unlike Unity's Toggle, a change neither shows nor hides graphic and tells no toggle
        /// group; only the flag and the callback change.
        /// </summary>
        private void Set(bool value, bool sendCallback)
        {
            if (m_IsOn == value) return;
            m_IsOn = value;
            if (sendCallback) onValueChanged.Invoke(m_IsOn);
        }

        private void Flip()
        {
            if (!IsActive() || !IsInteractable()) return;
            isOn = !isOn;
        }

        public virtual void OnPointerClick(PointerEventData eventData)
        {
            if (eventData != null && eventData.button != PointerEventData.InputButton.Left) return;
            Flip();
        }

        public virtual void OnSubmit(BaseEventData eventData) => Flip();
    }
}
