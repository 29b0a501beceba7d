/*
 * Loads one asset bundle from an embedded resource whose name ends in ".vc_assets", reading the
 * whole stream into memory. The load is tried once; later reads return the cached bundle, or null
 * after a failure. Prefab and Icon look up named assets in it, Painted builds game-style materials
 * from the bundle's textures, and Release unloads the bundle.
 */
using System.IO;
using System.Linq;
using System.Reflection;
using UnityEngine;

namespace VikingColonies.Visuals
{
    /// <summary>
    /// The mod's own models, loaded once from the asset bundle embedded in
    /// the assembly.
    /// </summary>
    internal static class ModAssets
    {
        private const string BundleName = "vc_assets";
        private static AssetBundle s_bundle;
        /// <summary>
        /// Set before the attempt, so a failed load is never retried. Release does not clear it, so
        /// Bundle stays null after Release.
        /// </summary>
        private static bool s_tried;

        public static AssetBundle Bundle
        {
            get
            {
                if (s_tried)
                {
                    return s_bundle;
                }
                s_tried = true;
                try
                {
                    Assembly mine = typeof(ModAssets).Assembly;
                    // Ordinal suffix match, because embedded resource names carry a namespace
                    // prefix; the first match wins.
                    string key = mine.GetManifestResourceNames()
                        .FirstOrDefault(n => n.EndsWith("." + BundleName, System.StringComparison.Ordinal));
                    if (key != null)
                    {
                        using (Stream stream = mine.GetManifestResourceStream(key))
                        {
                            byte[] bytes = new byte[stream.Length];
                            int got = 0;
                            // Read may return fewer bytes than asked, so it is looped. It stops
                            // early if the stream ends, and any unread bytes stay zero.
                            while (got < bytes.Length)
                            {
                                int n = stream.Read(bytes, got, bytes.Length - got);
                                if (n <= 0)
                                {
                                    break;
                                }
                                got += n;
                            }
                            s_bundle = AssetBundle.LoadFromMemory(bytes);
                        }
                    }
                }
                catch (System.Exception e)
                {
                    Log.Error("The mod's own models (vc_assets) couldn't be loaded: " + e.Message);
                }
                // Reached after a caught exception as well, so a failure logs both errors.
                if (s_bundle == null)
                {
                    Log.Error("The mod's own models (vc_assets) are missing from the DLL.");
                }
                return s_bundle;
            }
        }

        public static GameObject Prefab(string name)
        {
            // With no bundle it returns null without an extra log, because Bundle has already
            // reported the problem.
            GameObject found = Bundle != null ? Bundle.LoadAsset<GameObject>(name) : null;
            if (found == null && Bundle != null)
            {
                Log.Error("The mod's models have no '" + name + "'.");
            }
            return found;
        }

        /// <summary>
        /// A copy of one of the game's own materials, given the colour and
        /// normal textures of ours.
        /// </summary>
        public static Material Painted(Material template, Material ours, string name)
        {
            Material material = new Material(template) { name = name };
            Texture colour = ours != null && ours.HasProperty("_MainTex") ? ours.GetTexture("_MainTex") : null;
            Texture normal = ours != null && ours.HasProperty("_BumpMap") ? ours.GetTexture("_BumpMap") : null;
            if (colour != null)
            {
                material.SetTexture("_MainTex", colour);
            }
            // One sheet across the whole piece.
            if (material.HasProperty("_MainTex"))
            {
                material.SetTextureScale("_MainTex", Vector2.one);
                material.SetTextureOffset("_MainTex", Vector2.zero);
            }
            // Cleared so the template's own maps don't show through ours; only our normal is put
            // back below.
            foreach (string clear in new[] { "_BumpMap", "_MetallicGlossMap", "_MetallicTex", "_EmissionMap" })
            {
                if (material.HasProperty(clear))
                {
                    material.SetTexture(clear, null);
                }
            }
            // A flat, unmarked normal is no relief at all.
            if (normal != null && normal.name != "bump" && material.HasProperty("_BumpMap"))
            {
                material.SetTexture("_BumpMap", normal);
                // The keyword makes the shader sample the normal map that was just set.
                material.EnableKeyword("_NORMALMAP");
                if (material.HasProperty("_BumpScale"))
                {
                    material.SetFloat("_BumpScale", 1f);
                }
            }
            if (material.HasProperty("_Color"))
            {
                material.SetColor("_Color", Color.white);
            }
            // The game's value noise evened out, its vertex noise turned off.
            if (material.HasProperty("_ValueNoise"))
            {
                material.SetFloat("_ValueNoise", 0.5f);
            }
            if (material.HasProperty("_ValueNoiseVertex"))
            {
                material.SetFloat("_ValueNoiseVertex", 0f);
            }
            return material;
        }

        public static Sprite Icon(string name)
        {
            // Icons are looked up as the asset name with "-icon" appended; a missing one gives
            // null with no log.
            return Bundle != null ? Bundle.LoadAsset<Sprite>(name + "-icon") : null;
        }

        public static void Release()
        {
            if (s_bundle != null)
            {
                // Unload(false) keeps assets already loaded from the bundle alive.
                s_bundle.Unload(false);
            }
            s_bundle = null;
        }
    }
}
