// Stand-in for UnityEngine.Events.UnityEvent<T0>: an event with one argument whose listeners run on Invoke.
namespace UnityEngine.Events
{
    public class UnityEvent<T0> : UnityEventBase
    {
        public void AddListener(UnityAction<T0> call) => Add(call);

        public void RemoveListener(UnityAction<T0> call) => Remove(call);

        public void Invoke(T0 arg0)
        {
            foreach (var call in Snapshot()) ((UnityAction<T0>)call)(arg0);
        }
    }
}
