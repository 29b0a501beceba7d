// Stand-in for UnityEngine.Avatar: a rig description; a placeholder.
namespace UnityEngine
{
    public class Avatar : Object
    {
        public bool isHuman { get; set; }
        public bool isValid => true;
    }
}
