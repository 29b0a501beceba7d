/*
 * Gives test worlds a vc_scarecrow command that looks up the field marker's registered prefab and
 * prints one line about its model, material, texture, icon, colliders, wear, cost, recipe and
 * enabled state. InHammer answers the last part by running the game's own availability update on
 * the hammer's piece table with the local player's known recipes. It then checks both the
 * resulting list and the mod's hidden pieces. The player's private recipe set and update method
 * are reached through Harmony reflection handles held in static fields.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;
using VikingColonies.Buildings;
using VikingColonies.Construction;
using VikingColonies.Core;
using Object = UnityEngine.Object;

namespace VikingColonies.DevTools
{
    /// <summary>
    /// <c>vc_scarecrow</c> (no arguments) says what the game made of the field
    /// marker's look, the scarecrow, read from its registered prefab: the mesh
    /// and its triangle count, the material and the shader behind it, the
    /// texture's size and scale, whether a normal map and the value noise are
    /// there, the icon, the colliders, the wear material and health, the cost,
    /// whether the recipe is known and the piece enabled, and whether the
    /// hammer offers it.
    /// </summary>
    internal sealed class ScarecrowCommand : ConsoleCommand
    {
        public override string Name => "vc_scarecrow";

        public override string Help => "VikingColonies (test worlds): says what the game made of the field marker's look, the scarecrow, the mod's own model";

        public override bool IsCheat => true;

        public override void Run(string[] args)
        {
            if (DevHelpers.RefuseOutsideTestWorld(Name)) return;
            BuildCommand.Print("vc_scarecrow: " + Describe("vc_field_marker"));
        }

        private static string Describe(string key)
        {
            GameObject prefab = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(key) : null;
            if (prefab == null) return "not registered";
            Piece piece = prefab.GetComponent<Piece>();
            // Only the first MeshFilter and MeshRenderer are used, inactive children included, so
            // a prefab with several meshes reports just one.
            MeshFilter mesh = prefab.GetComponentInChildren<MeshFilter>(true);
            Renderer renderer = prefab.GetComponentInChildren<MeshRenderer>(true);
            Material material = renderer != null ? renderer.sharedMaterial : null;
            // Triangles are the index count over three, so 1200 indices give 400.
            int triangles = mesh != null && mesh.sharedMesh != null ? mesh.sharedMesh.triangles.Length / 3 : 0;
            // Only box colliders are counted.
            int colliders = prefab.GetComponentsInChildren<BoxCollider>(true).Length;
            WearNTear wear = prefab.GetComponent<WearNTear>();
            // Each resource prints as amount and item name, with '?' for a missing item; a prefab
            // without a Piece gives an empty cost.
            string cost = piece != null
                ? string.Join(" ", piece.m_resources.Select(r => r.m_amount + " " + (r.m_resItem != null ? r.m_resItem.name : "?"))) : "";
            // Each part says 'none' when its material, property or texture is missing, so a prefab
            // without a renderer still yields a full line.
            return "registered, model '" + (mesh != null ? mesh.sharedMesh?.name : "none") + "' " + triangles + " triangles, "
                + "material '" + (material != null ? material.name : "none") + "' on '" + (material != null && material.shader != null ? material.shader.name : "none")
                + "', texture " + (material != null && material.mainTexture != null ? material.mainTexture.width + " px" : "none")
                + " at " + (material != null && material.HasProperty("_MainTex") ? material.GetTextureScale("_MainTex").ToString() : "none")
                + ", normal map " + (material != null && material.HasProperty("_BumpMap") && material.GetTexture("_BumpMap") != null ? material.GetTexture("_BumpMap").width + " px" : "none")
                + ", value noise " + (material != null && material.HasProperty("_ValueNoise") ? material.GetFloat("_ValueNoise").ToString("0.0#", CultureInfo.InvariantCulture) : "none")
                + ", " + "icon " + (piece != null && piece.m_icon != null ? piece.m_icon.name : "none") + ", " + colliders + " colliders, "
                + "wear " + (wear != null ? wear.m_materialType + " " + wear.m_health : "none") + ", cost " + cost + ", "
                + "recipe known " + (Player.m_localPlayer != null && piece != null && Player.m_localPlayer.IsRecipeKnown(piece.m_name))
                + ", enabled " + (piece != null && piece.m_enabled) + ", no-cost mode " + (Player.m_localPlayer != null && Player.m_localPlayer.NoCostCheat())
                + ", " + "in the hammer: " + (InHammer(piece) ? "yes" : "no");
        }

        // --- what the hammer would offer, asked the game's own way -----------

        private static readonly MethodInfo s_updatePieces = AccessTools.Method(typeof(Player), "UpdateAvailablePiecesList");
        /// <summary>
        /// Reflection handle on the player's private known-recipe set, read fresh on each InHammer
        /// call.
        /// </summary>
        private static readonly AccessTools.FieldRef<Player, System.Collections.Generic.HashSet<string>> s_known =
            AccessTools.FieldRefAccess<Player, System.Collections.Generic.HashSet<string>>("m_knownRecipes");

        /// <summary>
        /// True if the hammer would offer the piece to the local player right
        /// now: the game's own update of the available pieces runs against the
        /// hammer's table, and the mod's hidden pieces count too; the player's
        /// own piece list is rebuilt afterwards.
        /// </summary>
        internal static bool InHammer(Piece piece)
        {
            Player player = Player.m_localPlayer;
            if (player == null || piece == null) return false;
            GameObject hammer = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab("Hammer") : null;
            // The build table comes from the hammer item prefab's shared data; any missing link
            // gives null and the answer false.
            PieceTable table = hammer != null ? hammer.GetComponent<ItemDrop>()?.m_itemData?.m_shared?.m_buildPieces : null;
            System.Collections.Generic.HashSet<string> known = s_known != null ? s_known(player) : null;
            if (table == null || known == null) return false;
            // This rewrites the table's available-piece list for this player and no-cost state,
            // and that list is read just below.
            table.UpdateAvailable(known, player, false, player.NoCostCheat());
            // Pieces are matched by prefab name, in the available list or in any category of the
            // mod's hidden pieces for this table; a null hidden set counts as not listed.
            bool listed = table.m_availablePieces.Any(p => p != null && p.name == piece.name)
                || (BuildingPieces.HiddenPieces.ByCategory(table)?.Any(tab => tab != null
                    && tab.Any(p => p != null && p.name == piece.name)) ?? false);
            // Skipped when the reflected method could not be found.
            s_updatePieces?.Invoke(player, null);
            return listed;
        }
    }
}
