// Stand-in for UnityEngine.EventSystems.UIBehaviour: the base of every UI component.
namespace UnityEngine.EventSystems
{
    public abstract class UIBehaviour : MonoBehaviour
    {
        public virtual bool IsActive() => isActiveAndEnabled;

        public bool IsDestroyed() => !this;
    }
}
