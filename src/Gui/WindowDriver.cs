using UnityEngine;

namespace VikingColonies.Gui
{
    /// <summary>
    /// Rides along with each window's panel: runs its per-frame work and notices when the panel is destroyed
    /// without the window having closed first.
    /// </summary>
    internal sealed class WindowDriver : MonoBehaviour
    {
        public WindowBase Window;

        private void Update()
        {
            // Null until OpenOn assigns it, just after AddComponent.
            Window?.Tick(Time.deltaTime);
        }

        private void OnDestroy()
        {
            Window?.OnPanelDestroyed();
        }
    }
}
