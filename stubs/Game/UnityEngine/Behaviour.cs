// Stand-in for UnityEngine.Behaviour: a component that can be turned on and off.
namespace UnityEngine
{
    public class Behaviour : Component
    {
        private bool isEnabled = true;

        public bool enabled
        {
            get => isEnabled;
            set
            {
                if (isEnabled == value) return;
                isEnabled = value;
                (this as MonoBehaviour)?.EnabledChanged();
            }
        }

        internal void SetEnabledRaw(bool value) => isEnabled = value;

        public bool isActiveAndEnabled => isEnabled && gameObject != null && gameObject.activeInHierarchy && !destroyed;
    }
}
