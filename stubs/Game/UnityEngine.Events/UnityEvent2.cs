// Stand-in for UnityEngine.Events.UnityEvent<T0, T1>: an event with two arguments whose listeners run on Invoke.
namespace UnityEngine.Events
{
    public class UnityEvent<T0, T1> : UnityEventBase
    {
        public void AddListener(UnityAction<T0, T1> call) => Add(call);

        public void RemoveListener(UnityAction<T0, T1> call) => Remove(call);

        public void Invoke(T0 arg0, T1 arg1)
        {
            foreach (var call in Snapshot()) ((UnityAction<T0, T1>)call)(arg0, arg1);
        }
    }
}
