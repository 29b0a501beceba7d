/*
 * Recolours a settler's chestwear to the dye of its outfit whenever the game puts a chest item on
 * a body. ChestHook first checks that the body is a settler's: either it has a Citizen component,
 * or it is a ragdoll that RagdollHook flagged in its ZDO. It then reads the dye from the item
 * prefab's name, and Recolour swaps the body's chest texture and every chest-instance renderer
 * material for dyed copies. DyedMaterial and Dyed cache those copies for the whole run, keyed by
 * source instance ID and dye, and they pass their own output through unchanged. If a texture can't
 * be recoloured, the current look stays and a warning is logged once per tunic. An exception in
 * the hook is warned about once overall.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;
using VikingColonies.Core;

namespace VikingColonies.Citizens
{
    /// <summary>
    /// A settler's chestwear wears the dye chosen for its outfit: the body
    /// material's chest texture and the cloth materials of every chest item
    /// instance are recoloured by a remap of the texture <b>itself</b>, every
    /// pixel run through <see cref="VikingColonies.Core.DyeTones" />. The new
    /// pixels land in copies of the textures and materials, owned here: a
    /// source material is never written, and a copy of a copy is never
    /// re-copied. <see cref="DyeTones.Changes" /> says which dyes act.
    /// </summary>
    internal static class OutfitDyes
    {
        /// <summary>
        /// "This ZDO is a settler's body that has fallen over": stamped on
        /// the ragdoll by <see cref="RagdollHook" />, so that
        /// <see cref="IsSettlers" /> knows the fallen body as a settler's.
        /// </summary>
        private const string RagdollKey = "vc_settler_ragdoll";

        /// <summary>
        /// Property IDs are resolved once. The body material must have _ChestTex and instance
        /// materials must have _MainTex before either is touched.
        /// </summary>
        private static readonly int s_chestTex = Shader.PropertyToID("_ChestTex");
        private static readonly int s_mainTex = Shader.PropertyToID("_MainTex");

        /// <summary>
        /// <c>VisEquipment.m_chestItemInstances</c>, the list holding every
        /// GameObject currently showing a chestwear item.
        /// </summary>
        private static readonly AccessTools.FieldRef<VisEquipment, List<GameObject>> s_chestInstances =
            AccessTools.FieldRefAccess<VisEquipment, List<GameObject>>("m_chestItemInstances");

        /// <summary>
        /// One recoloured copy per source texture × dye, kept for the rest of
        /// the run.
        /// </summary>
        private static readonly Dictionary<string, Texture2D> s_textures =
            new Dictionary<string, Texture2D>();

        /// <summary>
        /// One copy per source material × dye, pointed at the recoloured
        /// texture. They share the recoloured textures.
        /// </summary>
        private static readonly Dictionary<string, Material> s_materials =
            new Dictionary<string, Material>();

        /// <summary>
        /// Tunics whose texture the pixel pass could not recolour, warned
        /// about once per tunic.
        /// </summary>
        private static readonly HashSet<string> s_unreadable = new HashSet<string>();

        /// <summary>A failed dye is warned about once.</summary>
        private static bool s_failLogged;

        /// <summary>Textures currently held — a test's witness.</summary>
        internal static int CopiesForTest => s_textures.Count;

        /// <summary>
        /// A settler's own body — the townsfolk, or a body that has fallen
        /// over (<see cref="RagdollKey" />).
        /// </summary>
        private static bool IsSettlers(VisEquipment vis)
        {
            // A living settler carries a Citizen component. A ragdoll does not, so it is
            // recognised only by the flag RagdollHook wrote into its ZDO, which can only be read
            // through a valid ZNetView.
            if (vis.GetComponent<Citizen>() != null) return true;
            ZNetView view = vis.GetComponent<ZNetView>();
            return vis.GetComponent<Ragdoll>() != null
                && view != null && view.IsValid()
                && view.GetZDO().GetBool(RagdollKey, false);
        }

        private static void Recolour(VisEquipment vis, string tunic, Dye dye)
        {
            // Unity's Renderer.material gives this renderer its own material instance, so setting
            // the chest texture changes only this body.
            Material body = vis.m_bodyModel.material;
            if (body.HasProperty(s_chestTex))
            {
                // A null result (a missing or unreadable texture) leaves the current chest texture
                // in place.
                Texture2D tinted = Dyed(body.GetTexture(s_chestTex), dye, tunic);
                if (tinted != null) body.SetTexture(s_chestTex, tinted);
            }

            // A null list leaves only the body recoloured.
            List<GameObject> instances = s_chestInstances(vis);
            if (instances == null) return;
            foreach (GameObject instance in instances)
            {
                if (instance == null) continue;
                // The cloth parts may be children, not only the instance's
                // own renderer.
                foreach (Renderer part in instance.GetComponentsInChildren<Renderer>())
                {
                    // In Unity, sharedMaterials hands back a copy of the array. It is edited
                    // locally and assigned back only if some slot changed.
                    Material[] old = part.sharedMaterials;
                    bool changed = false;
                    for (int i = 0; i < old.Length; i++)
                    {
                        Material dyed = DyedMaterial(old[i], dye, tunic);
                        // Slots are skipped when DyedMaterial returned them as they were: nulls,
                        // materials without a main texture, this class's own copies, and failed
                        // recolours.
                        if (dyed == null || dyed == old[i]) continue;
                        old[i] = dyed;
                        changed = true;
                    }
                    if (changed) part.sharedMaterials = old;
                }
            }
        }

        /// <summary>
        /// An instance's material with its main texture recoloured, copied
        /// once per source material × dye. A material without a main
        /// texture, or one that could not be recoloured, is returned as is.
        /// </summary>
        private static Material DyedMaterial(Material source, Dye dye, string tunic)
        {
            if (source == null || !source.HasProperty(s_mainTex)) return source;
            // Our own output: a copy is never copied again.
            if (s_materials.ContainsValue(source)) return source;

            // Example: a material with instance ID 4120 keys as "4120/" followed by the dye's enum
            // name, so each source object gets its own copy per dye.
            string key = source.GetInstanceID().ToString() + "/" + dye;
            // A cached copy that Unity has destroyed compares equal to null, so it is rebuilt and
            // its entry overwritten below.
            if (s_materials.TryGetValue(key, out Material dyed) && dyed != null) return dyed;

            Texture2D texture = Dyed(source.GetTexture(s_mainTex), dye, tunic);
            if (texture == null) return source;

            // The copy keeps the source's shader and properties, and only its main texture is
            // replaced. The source material is never written.
            dyed = new Material(source) { name = source.name + " (" + dye + ")" };
            dyed.SetTexture(s_mainTex, texture);
            s_materials[key] = dyed;
            return dyed;
        }

        /// <summary>
        /// One source texture coloured as the dye dictates: copied through a
        /// render texture and every pixel remapped by
        /// <see cref="DyeTones.Apply" />, computed once per texture × dye. A
        /// missing or unreadable texture is warned about once per tunic and
        /// gives null.
        /// </summary>
        private static Texture2D Dyed(Texture source, Dye dye, string tunic)
        {
            if (source == null)
                return Unreadable(tunic, "no texture");
            // Our copy: recolouring a copy again is not the same change.
            if (source is Texture2D twin && s_textures.ContainsValue(twin)) return twin;

            // The key is per texture, not per material, so two materials that share one texture
            // also share one recoloured copy.
            string key = source.GetInstanceID().ToString() + "/" + dye;
            if (s_textures.TryGetValue(key, out Texture2D texture) && texture != null) return texture;

            // Warmth and vividness are read once here and then reused for every pixel.
            DyeTones.Of(dye, out float warmth, out float vividness);

            // Blitting into a temporary render texture lets the pixels be read back even from a
            // texture whose CPU copy isn't available.
            RenderTexture scratch = RenderTexture.GetTemporary(source.width, source.height, 0,
                RenderTextureFormat.ARGB32, RenderTextureReadWrite.sRGB);
            // The previously active render texture is restored in finally. ReadPixels needs
            // scratch to be active only for this call.
            RenderTexture previous = RenderTexture.active;
            try
            {
                Graphics.Blit(source, scratch);
                RenderTexture.active = scratch;

                // The copy takes over the source's wrap, filter and aniso settings so that it
                // samples like the original, and it carries mipmaps that are rebuilt after the
                // remap.
                texture = new Texture2D(source.width, source.height, TextureFormat.RGBA32, true, false)
                {
                    name = source.name + " (" + dye + ")",
                    wrapMode = source.wrapMode,
                    filterMode = source.filterMode,
                    anisoLevel = source.anisoLevel,
                };

                // ReadPixels copies from the active render texture, which is why scratch was made
                // active just above.
                texture.ReadPixels(new Rect(0f, 0f, source.width, source.height), 0, 0);
                Color32[] pixels = texture.GetPixels32();
                for (int i = 0; i < pixels.Length; i++)
                {
                    Color32 px = pixels[i];
                    // Each channel goes to 0..1 and back with rounding, and alpha is kept.
                    // Example: byte 128 becomes 0.50196. If Apply leaves it unchanged, 0.50196 ×
                    // 255 + 0.5 = 128.5, which truncates back to 128.
                    DyeTones.Apply(px.r / 255f, px.g / 255f, px.b / 255f,
                        warmth, vividness, out float r, out float g, out float b);
                    pixels[i] = new Color32(
                        (byte)(r * 255f + 0.5f),
                        (byte)(g * 255f + 0.5f),
                        (byte)(b * 255f + 0.5f),
                        px.a);
                }
                texture.SetPixels32(pixels);
                // Mipmaps are rebuilt from the new pixels and the CPU-side copy is dropped. The
                // ContainsValue check above keeps this texture from ever being read as a source
                // again.
                texture.Apply(updateMipmaps: true, makeNoLongerReadable: true);
                // Kept only once it is complete.
                s_textures[key] = texture;
                return texture;
            }
            catch (Exception ex)
            {
                // A copy that was partly built when the exception hit is destroyed, so the cache
                // only ever holds complete textures.
                if (texture != null) UnityEngine.Object.Destroy(texture);
                return Unreadable(tunic, ex.Message);
            }
            finally
            {
                RenderTexture.active = previous;
                RenderTexture.ReleaseTemporary(scratch);
            }
        }

        /// <summary>One per-tunic warning, returning the null the caller checks.</summary>
        private static Texture2D Unreadable(string tunic, string why)
        {
            // HashSet.Add returns false for a tunic already warned about, so each tunic produces
            // at most one warning per run.
            if (s_unreadable.Add(tunic))
                Log.Warn("The " + tunic + " on settlers shows its own dye: its texture couldn't be "
                    + "recoloured (" + why + ").");
            return null;
        }

        /// <summary>
        /// After a chestwear item is put on a settler, recolours it with the
        /// dye of its outfit. Runs only when the original returned true.
        /// </summary>
        [HarmonyPatch]
        private static class ChestHook
        {
            [HarmonyPatch(typeof(VisEquipment), "SetChestEquipped")]
            [HarmonyPostfix]
            private static void Dyed(VisEquipment __instance, int hash, bool __result)
            {
                // Nothing happens unless the original call succeeded, the hash is non-zero, and a
                // body model and ObjectDB exist.
                if (!__result || hash == 0 || __instance == null
                    || __instance.m_bodyModel == null || ObjectDB.instance == null) return;
                try
                {
                    if (!IsSettlers(__instance)) return;

                    GameObject prefab = ObjectDB.instance.GetItemPrefab(hash);
                    // A prefab that can't be found falls back to Dye.Default. DyeTones.Changes
                    // then decides whether that dye recolours anything.
                    Dye dye = prefab != null ? Outfits.DyeOf(prefab.name) : Dye.Default;
                    if (!DyeTones.Changes(dye)) return;

                    Recolour(__instance, prefab.name, dye);
                }
                catch (Exception ex)
                {
                    // Only the first exception is logged. Every later one, for any settler, is
                    // swallowed.
                    if (!s_failLogged)
                        Log.Warn("A settler's tunic wasn't dyed: " + ex.Message);
                    s_failLogged = true;
                }
            }
        }

        /// <summary>
        /// Marks each settler's ragdoll's <see cref="ZNetView" /> when its body
        /// falls over, so <see cref="IsSettlers" />'s <c>Ragdoll</c> branch
        /// finds it.
        /// </summary>
        [HarmonyPatch]
        private static class RagdollHook
        {
            [HarmonyPatch(typeof(Humanoid), "OnRagdollCreated")]
            [HarmonyPostfix]
            private static void Marked(Humanoid __instance, Ragdoll ragdoll)
            {
                if (__instance == null || ragdoll == null) return;
                // Only ragdolls of bodies carrying a Citizen component are flagged.
                if (__instance.GetComponent<Citizen>() == null) return;
                ZNetView view = ragdoll.GetComponent<ZNetView>();
                // Only the owner of the ragdoll's ZDO writes the flag.
                if (view == null || !view.IsValid() || !view.IsOwner()) return;
                view.GetZDO().Set(RagdollKey, true);
            }
        }
    }
}
