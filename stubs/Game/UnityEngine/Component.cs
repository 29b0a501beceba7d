// Stand-in for UnityEngine.Component: a part of a GameObject.
namespace UnityEngine
{
    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }

        public T GetComponent<T>() where T : class => gameObject.GetComponent<T>();
    }
}
