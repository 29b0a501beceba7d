// Stand-in for UnityEngine.EventSystems.ISubmitHandler: a component that acts when the submit button is pressed on it.
namespace UnityEngine.EventSystems
{
    public interface ISubmitHandler : IEventSystemHandler
    {
        void OnSubmit(BaseEventData eventData);
    }
}
