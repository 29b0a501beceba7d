// Stand-in for UnityEngine.MonoBehaviour: a script component whose Awake the host calls when it is added.
using System.Reflection;

namespace UnityEngine
{
    public class MonoBehaviour : Behaviour
    {
        internal void Started()
        {
            GetType().GetMethod("Awake", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)
                ?.Invoke(this, null);
        }
    }
}
