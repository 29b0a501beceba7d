// Stand-in for UnityEngine.UI.Button: a control whose onClick listeners run when it is clicked or submitted while interactable.
using System;
using UnityEngine.EventSystems;
using UnityEngine.Events;

namespace UnityEngine.UI
{
    public class Button : Selectable, IPointerClickHandler, ISubmitHandler
    {
        [Serializable]
        public class ButtonClickedEvent : UnityEvent { }

        private ButtonClickedEvent m_OnClick;

        public ButtonClickedEvent onClick
        {
            get
            {
                if (m_OnClick == null || m_OnClick.owner != this) m_OnClick = new ButtonClickedEvent { owner = this };
                return m_OnClick;
            }
            set
            {
                m_OnClick = value;
                if (value != null) value.owner = this;
            }
        }

        private void Press()
        {
            if (!IsActive() || !IsInteractable()) return;
            onClick.Invoke();
        }

        public virtual void OnPointerClick(PointerEventData eventData)
        {
            // A null event counts as a left click here, while Unity's Button reads
            // eventData.button without a null check.
            if (eventData != null && eventData.button != PointerEventData.InputButton.Left) return;
            Press();
        }

        public virtual void OnSubmit(BaseEventData eventData) => Press();
    }
}
