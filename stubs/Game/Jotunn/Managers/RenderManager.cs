// Stand-in for Jotunn.Managers.RenderManager: renders a prefab into an icon (nothing is drawn here: a blank placeholder).
using UnityEngine;

namespace Jotunn.Managers
{
    public class RenderManager
    {
        private static RenderManager s_instance;

        public static RenderManager Instance => s_instance ??= new RenderManager();

        /// <summary>The angle icons are rendered at: an isometric view, tipped 30 degrees and turned 45.</summary>
        public static readonly Quaternion IsometricRotation = Quaternion.Euler(30f, 45f, 0f);

        /// <summary>An icon of the prefab; with no renderer here it is a blank sprite. Null when there is no prefab.</summary>
        public Sprite Render(GameObject target, Quaternion rotation)
        {
            if (target == null) return null;
            var sprite = Sprite.Create(new Texture2D(64, 64), new Rect(0f, 0f, 64f, 64f), new Vector2(0.5f, 0.5f));
            sprite.name = target.name;
            return sprite;
        }
    }
}
