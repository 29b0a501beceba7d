/*
 * Holds a fixed list of the game's fields and methods that the mod reads by name, each paired with
 * the feature that depends on it, and looks each one up by reflection at start-up. Run clears
 * Missing and records every part the lookup cannot find as a readable subject, logging each as a
 * warning. It then logs as errors the start-up failures that Plugin.Awake put into StartupFailures
 * beforehand, and ends with one summary line. Both lists stay filled after the run, so a bug
 * report can read them.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;

namespace VikingColonies
{
    // A game update can rename or remove something the mod reads from the game without breaking the
    // build - Harmony only reports that at start-up. This checks, at start-up, that every such member
    // still exists, and logs the part it belongs to when one does not.
    internal static class GameCheck
    {
        // One part the mod reads from outside itself.
        private struct Part
        {
            public Type Type;      // the game's type, where it is a compile-time reference
            public string TypeName; // ...or just its name, when it was looked up at run time
            /// <summary>
            /// The member's name, looked up on Type by this exact spelling.
            /// </summary>
            public string Name;
            /// <summary>
            /// Chooses between AccessTools.Method and AccessTools.Field in ExistsOnVersion; a wrong
            /// flag makes an existing member count as missing.
            /// </summary>
            public bool IsMethod;
            public string Feature; // for the report, in words
            public Type FieldType; // where the mod reads it through a typed variable (m_instances)
        }

        /// <summary>
        /// Field and Method leave TypeName and FieldType unset, so the report names the part by
        /// Type.Name and only the member's existence is checked.
        /// </summary>
        private static Part Field(Type type, string name, string feature) => new Part { Type = type, Name = name, IsMethod = false, Feature = feature };

        private static Part Method(Type type, string name, string feature) => new Part { Type = type, Name = name, IsMethod = true, Feature = feature };

        /// <summary>
        /// Resolves the type by name when the list is built, at the class's first use. If no such
        /// type is loaded, Type stays null, the part always counts as missing, and TypeName gives
        /// the name for the report.
        /// </summary>
        private static Part Named(string typeName, string name, bool isMethod, string feature) => new Part {
            Type = AccessTools.TypeByName(typeName), TypeName = typeName,
            Name = name, IsMethod = isMethod, Feature = feature
        };

        /// <summary>
        /// Like Field, but ExistsOnVersion also demands that the field's declared type equals
        /// FieldType exactly, so a field kept under the same name with a changed type counts as
        /// missing.
        /// </summary>
        private static Part Typed(Type type, string name, Type fieldType, string feature) => new Part {
            Type = type, Name = name, IsMethod = false, Feature = feature, FieldType = fieldType
        };

        // What the mod reads, and what breaks when it disappears. The report counts whatever is here.
        private static readonly Part[] s_parts = {
            // How settlers find the way.
            Field(typeof(BaseAI), "m_path", "settlers looking ahead for doors and getting unstuck"),
            Field(typeof(BaseAI), "m_lastFindPathTime", "settlers finding a new way at once"),
            // Falling and what killed a settler, as the game records it.
            Field(typeof(Character), "m_maxAirAltitude", "no fall damage when a settler is moved out or recalled"),
            Field(typeof(Character), "m_lastHit", "the cause of a settler's death"),
            Field(typeof(Humanoid), "m_rightItem", "what a settler holds when they fight off a weak creature"),
            // Private areas: doors and permissions.
            Field(typeof(PrivateArea), "m_allAreas", "doors in warded areas and colony permissions"),
            Method(typeof(PrivateArea), "IsEnabled", "doors in warded areas"),
            Method(typeof(PrivateArea), "IsInside", "doors in warded areas and colony permissions"),
            Method(typeof(PrivateArea), "IsPermitted", "doors in warded areas and colony permissions"),
            Field(typeof(PrivateArea), "m_piece", "doors in warded areas and colony permissions"),
            Field(typeof(Inventory), "m_height", "hut chests growing with their level"),
            Method(typeof(Container), "Load", "settlers' deliveries in multiplayer"),
            // Chat and the map, as the game keeps them.
            Field(typeof(Chat), "m_hideTimer", "settler deaths shown in chat"),
            Field(typeof(InventoryGui), "m_currentContainer", "settler cairns"),
            Field(typeof(Minimap), "m_pins", "map pins for settler cairns"),
            // The structure placement currently holds and how its status is given.
            Field(typeof(Player), "m_placementGhost", "the placement outline and colony rings"),
            Field(typeof(Player), "m_placementStatus", "the placement colour of huts"),
            Method(typeof(Player), "SetPlacementGhostValid", "the placement colour of huts"),
            Field(typeof(Player), "m_buildPieces", "the placement outline"),
            // How support is checked while the builder lays a piece down.
            Field(typeof(WearNTear), "s_rayMask", "the builder's support check"),
            Field(typeof(WearNTear), "s_terrainLayer", "the builder's support check"),
            Field(typeof(WearNTear), "m_support", "the builder's support check"),
            Method(typeof(WearNTear), "GetMaterialProperties", "the builder's support check"),
            Field(typeof(Pickable), "m_nview", "the forager"),
            Field(typeof(Game), "m_timeScale", "vc_speed (a test tool)"),
            // A settler's body: poses, tools and guarding.
            Field(typeof(Character), "m_animator", "settlers sitting, lying and gesturing"),
            Field(typeof(Character), "m_zanim", "settlers sitting, lying and gesturing"),
            Method(typeof(Humanoid), "ShowHandItems", "settlers taking their tool out again after sitting"),
            Field(typeof(Character), "m_blocking", "guards holding their shield up"),
            Field(typeof(Humanoid), "m_attackDrawTime", "guards drawing their bow"),
            // The world's instances, read typed: the type the field holds is checked as well.
            Typed(typeof(ZNetScene), "m_instances", typeof(Dictionary<ZDO, ZNetView>), "fast world scans (the slow way is used instead: settlers may make the game stutter)"),
            Field(typeof(Pathfinding), "m_tiles", "vc_perf's walking map (a test tool)"),
            // A test tool's naming of a popup, looked up by name.
            Named("UnifiedPopup", "IsVisible", true, "the test runner naming a popup (a test tool)"),
            Named("UnifiedPopup", "instance", false, "the test runner naming a popup (a test tool)"),
            Named("UnifiedPopup", "headerText", false, "the test runner naming a popup (a test tool)"),
            Named("UnifiedPopup", "bodyText", false, "the test runner naming a popup (a test tool)")
        };

        /// <summary>
        /// The number of parts checked; with the list as it stands, 36.
        /// </summary>
        public static int Count => s_parts.Length;

        // The members recorded as gone, in the order the report names them, kept after the run.
        public static readonly List<string> Missing = new List<string>();

        // The pieces of the start-up that failed and were skipped, as StartupSteps.Run gave them back.
        public static readonly List<string> StartupFailures = new List<string>();

        /// <summary>
        /// Only reports StartupFailures, so that list must be filled first, as Plugin.Awake does
        /// just before calling this. A second call rebuilds Missing from scratch.
        /// </summary>
        public static void Run()
        {
            Missing.Clear();
            foreach (Part part in s_parts)
            {
                if (ExistsOnVersion(part))
                {
                    continue;
                }
                // For example "BaseAI.m_path (settlers looking ahead for doors and getting
                // unstuck)"; for a Named part whose type was not found, TypeName is used instead,
                // giving "UnifiedPopup.IsVisible (...)".
                string subject = (part.Type != null ? part.Type.Name : part.TypeName) + "." + part.Name + " (" + part.Feature + ")";
                Missing.Add(subject);
                Log.Warn("Game check: " + subject + " is missing — a Valheim update? That part of the mod won't work until it is updated.");
            }
            foreach (string failure in StartupFailures)
            {
                Log.Error("Game check: a part of the start-up failed: " + failure + " — a Valheim update? That part of the mod won't work until it is updated; the rest runs.");
            }
            // With nothing missing and no failures this reads "all 36 game parts the mod reads
            // were found, and every part of the start-up ran". With two missing it is instead a
            // warning, "2 of 36 game parts missing; see the lines above", and start-up failures
            // then appear only in their own error lines.
            if (Missing.Count == 0)
            {
                Log.Event("Game check: " + string.Format("all {0} game parts the mod reads were found", s_parts.Length)
                    + (StartupFailures.Count == 0 ? ", and every part of the start-up ran" : "; " + StartupFailures.Count + " parts of the start-up failed"));
            }
            else
            {
                Log.Warn("Game check: " + string.Format("{0} of {1} game parts missing; see the lines above", Missing.Count, s_parts.Length));
            }
        }

        // Found, whatever the member is. A typed read (m_instances) is checked against its field
        // type as well. A part whose type was not found counts as missing. Never throws.
        private static bool ExistsOnVersion(Part part)
        {
            // Any exception from the reflection lookup is caught and counted as missing, so one
            // bad entry cannot stop the rest of the check or the start-up.
            try
            {
                if (part.Type == null)
                {
                    return false;
                }
                if (part.IsMethod)
                {
                    // Looked up by name alone, with no parameter types, so the method's signature
                    // is not checked.
                    return AccessTools.Method(part.Type, part.Name) != null;
                }
                FieldInfo field = AccessTools.Field(part.Type, part.Name);
                // A plain Field part has no FieldType, so existence is enough; a Typed part also
                // needs an exact type match, with no allowance for a derived or assignable type.
                return field != null && (part.FieldType == null || field.FieldType == part.FieldType);
            }
            catch (Exception)
            {
                return false;
            }
        }
    }
}
