// Stand-in for UnityEngine.Events.UnityEvent: an event with no argument whose listeners run on Invoke.
namespace UnityEngine.Events
{
    public class UnityEvent : UnityEventBase
    {
        public void AddListener(UnityAction call) => Add(call);

        public void RemoveListener(UnityAction call) => Remove(call);

        public void Invoke()
        {
            foreach (var call in Snapshot()) ((UnityAction)call)();
        }
    }
}
