// Stand-in for UnityEngine.EventSystems.IPointerClickHandler: a component that acts when clicked.
namespace UnityEngine.EventSystems
{
    public interface IPointerClickHandler : IEventSystemHandler
    {
        void OnPointerClick(PointerEventData eventData);
    }
}
