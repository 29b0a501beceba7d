// Stand-in for UnityEngine.Object: a named engine object that can be destroyed.
namespace UnityEngine
{
    public class Object
    {
        public string name { get; set; }

        internal bool destroyed;

        public static implicit operator bool(Object o) => o is not null && !o.destroyed;
    }
}
