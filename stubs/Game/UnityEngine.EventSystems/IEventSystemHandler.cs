// Stand-in for UnityEngine.EventSystems.IEventSystemHandler: the mark of a component that answers UI events.
namespace UnityEngine.EventSystems
{
    public interface IEventSystemHandler
    {
    }
}
