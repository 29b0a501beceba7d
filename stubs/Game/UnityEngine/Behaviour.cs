// Stand-in for UnityEngine.Behaviour: a component that can be turned on and off.
namespace UnityEngine
{
    public class Behaviour : Component
    {
        public bool enabled { get; set; } = true;
    }
}
