/*
 * Runs a console command that, only in the flat test world, checks its arguments and a blueprint
 * file, then starts a coroutine that builds and measures the design. That coroutine is wrapped in
 * Guarded, so an exception still takes down what was placed. The static fields carry one run's
 * state between calls. s_running blocks a second run, s_world and s_net let SameWorld refuse to
 * delete anything after the world changed, s_placed holds the current run's objects and s_kept the
 * runs left up. Lay tags every piece's ZDO with PreviewKey, which is how ClearLeftovers later
 * recognises them. All removal goes through Remove, and WriteLoad and Local undo the 180° Turn to
 * report positions in the design's own frame.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx;
using HarmonyLib;
using Jotunn.Entities;
using Splatform;
using UnityEngine;
using VikingColonies.Construction;
using VikingColonies.Core;

namespace VikingColonies.DevTools
{
    // 'vc_preview <name> [X Z] [keep] [earth] [creator]': puts a blueprint file up round X Z in the flat test world, measures the
    // support of every piece, writes it out (preview/<name>-load.tsv), and takes it all down again ('keep' leaves it up until
    // 'vc_preview clear').
    internal sealed partial class PreviewCommand : ConsoleCommand
    {
        public override string Name { get { return PreviewKey; } }
        public override string Help
        {
            get
            {
                return "VikingColonies (the flat test world): 'vc_preview <name> [X Z] [keep] [earth] [creator]' puts "
                    + "BepInEx/VikingColonies/preview/<name>.blueprint up at once round X Z (default -3600 -3600; "
                    + "the file's origin on the ground, its front (+z) to the south, in the noon sun), "
                    + "waits for its support to settle, takes pictures from set angles (p-<name>-<view>) and "
                    + "again in the Hammer's support colours (p-<name>-load-<view>), writes preview/<name>-load.tsv "
                    + "(each piece's support) and <name>-result.txt, then takes it down ('keep' leaves it up; 'earth' "
                    + "paints the trodden earth under its roofs first, as a finished hut's floor, for pictures inside; "
                    + "'creator' lays every piece as yours, a player's building, where without it they are built by no "
                    + "one, as a ruin's); "
                    + "'vc_preview clear' takes down what was kept";
            }
        }

        // The command's name, and the ZDO flag that marks a preview's pieces.
        private const string PreviewKey = "vc_preview";
        /// <summary>
        /// Where the file's origin goes when no X Z follow the name; the help text repeats these
        /// values, so change both together.
        /// </summary>
        private const float DefaultX = -3600F;
        private const float DefaultZ = -3600F;
        private const int PlacedPerFrame = 150;
        /// <summary>
        /// Set in Run only after every check passes and cleared by Guarded when the preview throws;
        /// while true, every call except the world and usage refusals is rejected, 'clear'
        /// included.
        /// </summary>
        private static bool s_running;
        /// <summary>
        /// Captured in Run together with s_net; SameWorld compares against both, so a preview that
        /// outlives a world change deletes nothing in the new world.
        /// </summary>
        private static string s_world = "";
        private static ZNet s_net;
        /// <summary>
        /// The current run's objects; cleared at the start of each Run and after a failure, when
        /// Guarded takes them down if the world is unchanged.
        /// </summary>
        private static readonly List<GameObject> s_placed = new List<GameObject>();
        /// <summary>
        /// One list per run left standing by 'keep'; TakeDownKept empties it whatever it managed to
        /// remove.
        /// </summary>
        private static readonly List<List<GameObject>> s_kept = new List<List<GameObject>>();
        /// <summary>
        /// Centre and reach that Guarded passes to TakeDown after a failure; item drops within
        /// s_radius of s_origin go along with the pieces.
        /// </summary>
        private static Vector3 s_origin;
        private static float s_radius;
        /// <summary>
        /// Half a turn about the vertical axis; its inverse maps a world offset into the design's
        /// frame, e.g. a piece 2 m east and 3 m north of the origin becomes (-2, y, -3).
        /// </summary>
        private static readonly Quaternion Turn = Quaternion.Euler(0F, 180F, 0F);
        private static readonly FieldInfo VisualField = AccessTools.Field(typeof(Character), "m_visual");
        /// <summary>
        /// Found by name through reflection; WriteLoad checks it for null and catches any failure
        /// of the call, writing no colour in either case.
        /// </summary>
        private static readonly MethodInfo ColourValueMethod =
            AccessTools.Method(typeof(WearNTear), "GetSupportColorValue", null, null);

        public override bool IsCheat { get { return true; } }

        /// <summary>
        /// Designs are read from here and reports written here, under BepInEx's root folder; Run
        /// builds &lt;name&gt;.blueprint from it.
        /// </summary>
        public static string Folder { get { return Path.Combine(Paths.BepInExRootPath, "VikingColonies", "preview"); } }

        /// <summary>
        /// Checks run in order and each refusal prints one line and returns: world, arguments, a
        /// run in progress, then 'clear', the name, the file, the coordinates, the parse and the
        /// player; shared state is touched only once all pass.
        /// </summary>
        public override void Run(string[] args)
        {
            // A null argument array becomes empty, so the length check below refuses it instead of
            // throwing.
            args = args ?? new string[0];

            // With no ZNet the name is empty and the flat-world test alone decides.
            string world = ZNet.instance != null ? ZNet.instance.GetWorldName() : "";
            if (!TestWorlds.IsFlatTestWorld(world))
            {
                Refuse("only in the flat test world (its name starts with VCTestFlat); "
                    + "this is " + world);
                return;
            }

            if (args.Length == 0)
            {
                Refuse("'vc_preview <name> [X Z] [keep] [earth] [creator]' or 'vc_preview clear'");
                return;
            }

            if (s_running)
            {
                Refuse("a preview is still running");
                return;
            }

            // 'clear' is matched case-insensitively before the name is read, so a design called
            // clear can never be previewed.
            if (args[0].ToLowerInvariant() == "clear")
            {
                BuildCommand.Print("vc_preview: took down " + TakeDownKept() + " kept pieces");
                return;
            }

            string name = args[0];
            // The name becomes part of a file path, so it is checked before Path.Combine uses it.
            if (!PreviewName.IsSafe(name))
            {
                Refuse("'" + name + "' isn't a plain name (letters, digits, _ and - only)");
                return;
            }
            string path = Path.Combine(Folder, name + ".blueprint");
            if (!File.Exists(path))
            {
                Refuse("no design at " + path);
                return;
            }

            // 'X Z', when they follow and the first isn't one of the flags: where on the ground (the file's origin goes there).
            float x = DefaultX;
            float z = DefaultZ;
            // 'vc_preview hut 10 20' gives x 10, z 20; 'vc_preview hut keep earth' skips this
            // because args[1] is a flag, and 'vc_preview hut 10' has too few words, so both keep
            // the defaults without a message.
            if (args.Length >= 3 && !IsFlag(args[1]))
            {
                if (!(Number(args[1], out x) && Number(args[2], out z)))
                {
                    Refuse("X and Z are numbers");
                    return;
                }
            }

            // Any word counts, in any case and position, the name included, so a design named keep
            // is always kept.
            bool keep = args.Any(delegate(string a) { return a.ToLowerInvariant() == "keep"; });
            bool earth = args.Any(delegate(string a) { return a.ToLowerInvariant() == "earth"; });
            bool creator = args.Any(delegate(string a) { return a.ToLowerInvariant() == "creator"; });

            BlueprintFile design;
            // A read or parse failure becomes a refusal with the exception's message instead of
            // escaping into the console.
            try
            {
                design = BlueprintFile.Parse(File.ReadAllLines(path));
            }
            catch (Exception e)
            {
                Refuse("couldn't read " + path + ": " + e.Message);
                return;
            }
            if (Player.m_localPlayer == null || design.Pieces.Count == 0)
            {
                Refuse(Player.m_localPlayer == null ? "no player in the world" : name + " has no pieces");
                return;
            }

            // Setting state only here means a refused call never blocks the next one; clearing
            // s_placed keeps an earlier run's objects out of this run's failure handling.
            s_running = true;
            s_world = world; // checked by SameWorld before anything is taken down
            s_net = ZNet.instance;
            s_placed.Clear();
            // Run returns at once; the work goes on in the plugin's coroutine, one step per frame
            // yield, with Guarded stepping it.
            Plugin.Instance.StartCoroutine(
                Guarded(name, Preview(name, design, new Vector3(x, 0F, z), keep, earth, creator)));
        }

        private static void Refuse(string why)
        {
            BuildCommand.Print("vc_preview: refused: " + why);
        }

        private static bool Number(string word, out float value)
        {
            // Invariant culture, so '10.5' parses under any system locale while '10,5' fails and
            // is refused.
            return float.TryParse(word, NumberStyles.Float, CultureInfo.InvariantCulture, out value);
        }

        private static bool IsFlag(string word)
        {
            // Decides only whether args[1] starts the coordinates; it must list the same words Run
            // searches for, or a flag in that slot would be read as X.
            return word.ToLowerInvariant() == "keep" || word.ToLowerInvariant() == "earth"
                || word.ToLowerInvariant() == "creator";
        }

        // Still the world this was put down in, by the same ZNet.
        private static bool SameWorld()
        {
            // All four must hold: after a reload a new ZNet with the same world name fails the
            // reference test, so nothing is destroyed through an old run's list.
            return ZNet.instance != null && ZNet.instance == s_net
                && ZNet.instance.GetWorldName() == s_world && TestWorlds.IsFlatTestWorld(s_world);
        }

        // The origin and the four points 'reach' away from it are loaded, with their heightmaps.
        private static bool Ready(Vector3 origin, float reach)
        {
            // False until the scene and zone systems exist; then five points must have a ready
            // area and a heightmap, e.g. origin (-3600, 0, -3600) with reach 40 also checks x
            // -3560 and -3640, and z -3560 and -3640.
            if (ZNetScene.instance == null || ZoneSystem.instance == null)
            {
                return false;
            }
            foreach (Vector3 p in new[]
            {
                origin,
                origin + new Vector3(reach, 0F, 0F), origin - new Vector3(reach, 0F, 0F),
                origin + new Vector3(0F, 0F, reach), origin - new Vector3(0F, 0F, reach)
            })
            {
                if (!ZNetScene.instance.IsAreaReady(p) || Heightmap.FindHeightmap(p) == null)
                {
                    return false;
                }
            }
            return true;
        }

        // Runs a console command as typed; a failure is printed, not thrown.
        private static void Console(string line)
        {
            // A null console instance turns into an exception here and is caught, so a failed
            // command never stops the caller.
            try
            {
                global::Console.instance.TryRunCommand(line, false, true);
            }
            catch (Exception e)
            {
                BuildCommand.Print("vc_preview: '" + line + "' failed: " + e.Message);
            }
        }

        // Instantiated as-is: the preview's mark on it, and, on a fireplace, its fuel full.
        private static GameObject Lay(GameObject prefab, PlannedPiece piece, long creator)
        {
            // Position and rotation come straight from the plan through CoreVectors.U; nothing is
            // added to them here, so the plan's values are the world placement.
            GameObject go = UnityEngine.Object.Instantiate(prefab,
                CoreVectors.U(piece.Position), CoreVectors.U(piece.Rotation));
            Piece piecePart = go.GetComponent<Piece>();
            // A creator of 0 leaves the piece unowned, the help's 'built by no one'.
            if (piecePart != null && creator != 0)
            {
                // Who put it down, when 'creator' asks for it.
                piecePart.SetCreator(creator, new PlatformUserID());
            }
            BuildCommand.MarkCostChest(go);
            ZNetView view = go.GetComponent<ZNetView>();
            if (view != null && view.IsValid())
            {
                // IsPreviewPiece reads this flag, so ClearLeftovers can find the piece in a later
                // run.
                view.GetZDO().Set(PreviewKey, true);
            }
            WearNTear wear = go.GetComponent<WearNTear>();
            if (wear != null)
            {
                wear.OnPlaced();
            }
            Fireplace fire = go.GetComponent<Fireplace>();
            ZNetView fireView = go.GetComponent<ZNetView>();
            // Only fireplaces that burn fuel get their stored fuel set to the maximum;
            // infinite-fuel ones are left as they are.
            if (fire != null && !fire.m_infiniteFuel && fireView != null && fireView.IsValid())
            {
                fireView.GetZDO().Set(ZDOVars.s_fuel, fire.m_maxFuel);
            }
            return go;
        }

        // How many pieces still stand, and the sum of their support.
        private static void Measure(GameObject[] byIndex, out int standing, out float sum)
        {
            standing = 0;
            sum = 0F;
            // Destroyed pieces compare equal to null in Unity and are skipped; a piece without
            // WearNTear counts as standing but adds nothing, e.g. supports 100 and 40 plus one
            // piece with no WearNTear give standing 3 and sum 140.
            foreach (GameObject go in byIndex)
            {
                if (go == null)
                {
                    continue;
                }
                standing++;
                WearNTear wear = go.GetComponent<WearNTear>();
                if (wear != null)
                {
                    sum += SupportProbe.SupportOf(wear);
                }
            }
        }

        // The world box round the pieces' renderers (2 m round the origin when there are none).
        private static Bounds BoxOf(GameObject[] byIndex, Vector3 origin)
        {
            bool any = false;
            // The fallback is a 2 m cube centred 1 m above the origin; the first renderer replaces
            // it instead of growing it, so the box fits the pieces alone.
            Bounds b = new Bounds(origin + Vector3.up, Vector3.one * 2F);
            foreach (GameObject go in byIndex)
            {
                if (go == null)
                {
                    continue;
                }
                foreach (MeshRenderer r in go.GetComponentsInChildren<MeshRenderer>())
                {
                    // A squared diagonal over 10000 means a renderer more than 100 m across;
                    // disabled renderers are skipped too.
                    if (!r.enabled || r.bounds.size.sqrMagnitude > 10000F)
                    {
                        continue; // too big to be part of the build
                    }
                    if (any)
                    {
                        b.Encapsulate(r.bounds);
                    }
                    else
                    {
                        b = r.bounds;
                        any = true;
                    }
                }
            }
            return b;
        }

        // The box's corners in the model's frame: relative to 'origin', turned back by Turn.
        private static void Local(Bounds box, Vector3 origin, out Vector3 min, out Vector3 max)
        {
            // Starting at opposite extremes lets the first corner set both; all eight corners are
            // turned because the turn swaps which corner is smallest, e.g. x from 1 to 3 east of
            // the origin becomes local x from -3 to -1.
            min = Vector3.one * float.MaxValue;
            max = Vector3.one * float.MinValue;
            Quaternion inverse = Quaternion.Inverse(Turn);
            for (int i = 0; i < 8; i++)
            {
                // Bits 1, 2 and 4 of i pick min or max on x, y and z, so the loop visits each
                // corner exactly once.
                Vector3 corner = new Vector3((i & 1) == 0 ? box.min.x : box.max.x,
                    (i & 2) == 0 ? box.min.y : box.max.y, (i & 4) == 0 ? box.min.z : box.max.z);
                Vector3 local = inverse * (corner - origin);
                min = Vector3.Min(min, local);
                max = Vector3.Max(max, local);
            }
        }

        // WearNTear.Highlight on each piece: the game's outline.
        private static void Highlight(List<WearNTear> wears)
        {
            foreach (WearNTear wear in wears)
            {
                // Destroyed pieces stay in the list as Unity nulls and are skipped.
                if (wear != null)
                {
                    wear.Highlight();
                }
            }
        }

        // Each piece's support, with its material's limits and the game's support colour value, one line a piece.
        private static void WriteLoad(string path, List<PlannedPiece> plan, GameObject[] byIndex, Vector3 origin)
        {
            List<string> lines = new List<string>();
            // Ten columns, one for each value PreviewLoad.Line is given below: index, prefab, the
            // three local coordinates, stands, support, the two limits and colour.
            lines.Add("index\tprefab\tx\ty\tz\tstands\tsupport\tneeds\tmost\tcolour");
            foreach (PlannedPiece piece in plan)
            {
                // byIndex is looked up by the plan's own Index, so it must reach the largest
                // Index; a fallen piece is null and is written as not standing.
                GameObject go = byIndex[piece.Index];
                Vec3 local = CoreVectors.V(Quaternion.Inverse(Turn) * (CoreVectors.U(piece.Position) - origin));
                WearNTear wear = go != null ? go.GetComponent<WearNTear>() : null;
                // Without WearNTear there is no support to read, so the four measured columns are
                // left empty.
                if (wear == null)
                {
                    lines.Add(PreviewLoad.Line(piece.Index, piece.Prefab, local, go != null, null, null, null, null));
                    continue;
                }
                SupportMaterial grade = SupportProbe.MaterialOf(wear);
                float? colour = null;
                try
                {
                    // The call returns a boxed float; a null method or any exception leaves the
                    // colour empty instead of failing the report.
                    colour = ColourValueMethod != null
                        ? (float?) ColourValueMethod.Invoke(wear, null)
                        : null;
                }
                catch (Exception)
                {
                    colour = null;
                }
                lines.Add(PreviewLoad.Line(piece.Index, piece.Prefab, local, true,
                    SupportProbe.SupportOf(wear), grade.MinSupport, grade.MaxSupport, colour));
            }
            // An earlier report of the same name is overwritten.
            File.WriteAllLines(path, lines);
        }

        // The placed pieces, and the item drops within 'radius' of the origin.
        private static void TakeDown(List<GameObject> placed, Vector3 origin, float radius)
        {
            // Pieces go first, then every ItemDrop in the scene within radius of the origin,
            // measured in three dimensions, whatever dropped it.
            foreach (GameObject go in placed)
            {
                if (go != null)
                {
                    Remove(go);
                }
            }
            foreach (ItemDrop drop in UnityEngine.Object.FindObjectsByType<ItemDrop>(FindObjectsSortMode.None))
            {
                if (drop != null && Vector3.Distance(drop.transform.position, origin) <= radius)
                {
                    Remove(drop.gameObject);
                }
            }
        }

        // Everything 'keep' left standing.
        private static int TakeDownKept()
        {
            int taken = 0;
            // Only objects Remove actually destroyed are counted; the lists are dropped even when
            // some entries could not be removed.
            foreach (List<GameObject> kept in s_kept)
            {
                foreach (GameObject go in kept)
                {
                    if (go != null && Remove(go))
                    {
                        taken++;
                    }
                }
            }
            s_kept.Clear();
            return taken;
        }

        // Pieces of earlier preview runs (marked with PreviewKey) within 'radius' of the origin.
        private static int ClearLeftovers(Vector3 origin, float radius)
        {
            List<Piece> all = new List<Piece>();
            Piece.GetAllPiecesInRadius(origin, radius, all);
            int found = 0;
            // Only pieces carrying the PreviewKey flag go, so other buildings within the radius
            // stay.
            foreach (Piece piece in all.Where(IsPreviewPiece).ToList())
            {
                if (Remove(piece.gameObject))
                {
                    found++;
                }
            }
            return found;
        }

        // Everything part of nature (rock, tree, bush, pickable, plant) whose position lies in the site's footprint.
        private static int ClearSite(Footprint site, Vector3 origin, float radius)
        {
            // A set, because several colliders of one object lead to the same networked root and
            // would otherwise be removed twice.
            HashSet<GameObject> objects = new HashSet<GameObject>();
            foreach (Collider collider in Physics.OverlapSphere(origin, radius))
            {
                // The networked root is looked up from each collider, so a child collider still
                // leads to its object.
                ZNetView view = collider != null ? collider.GetComponentInParent<ZNetView>() : null;
                if (view == null || !view.IsValid())
                {
                    continue;
                }
                GameObject go = view.gameObject;
                // Pieces and characters are never cleared, so buildings, creatures and the player
                // stay.
                if (go.GetComponent<Piece>() != null || go.GetComponent<Character>() != null)
                {
                    continue;
                }
                bool nature = go.GetComponent<Destructible>() != null || go.GetComponent<Pickable>() != null
                    || go.GetComponent<Plant>() != null || go.GetComponent<TreeBase>() != null
                    || go.GetComponent<TreeLog>() != null
                    || go.GetComponent<MineRock>() != null || go.GetComponent<MineRock5>() != null;
                // The sphere only gathers candidates; the footprint decides by the object's own
                // position, so a tree standing outside whose branches reach in stays.
                if (nature && site.Contains(CoreVectors.V(go.transform.position)))
                {
                    objects.Add(go);
                }
            }
            int ridOf = 0;
            foreach (GameObject go in objects)
            {
                if (Remove(go))
                {
                    ridOf++;
                }
            }
            return ridOf;
        }

        private static bool IsPreviewPiece(Piece piece)
        {
            ZNetView view = piece != null ? piece.GetComponent<ZNetView>() : null;
            // A piece without the flag reads false.
            return view != null && view.IsValid() && view.GetZDO().GetBool(PreviewKey, false);
        }

        // Only a networked object; ownership is claimed first, then ZNetScene.Destroy.
        private static bool Remove(GameObject go)
        {
            ZNetView view = go.GetComponent<ZNetView>();
            // Objects without a valid network view are left alone and report false, so callers
            // count only real removals.
            if (view == null || !view.IsValid())
            {
                return false;
            }
            if (!view.IsOwner())
            {
                view.ClaimOwnership();
            }
            ZNetScene.instance.Destroy(go);
            return true;
        }

        // Steps the preview through; if it throws, the failure is printed and what was placed is taken down (in the same world).
        private static IEnumerator Guarded(string name, IEnumerator preview)
        {
            // Each pass advances the inner enumerator once and hands its yielded value on, so the
            // preview's waits still reach Unity's scheduler.
            while (true)
            {
                // Outside the try: a yield inside a try with a catch clause is illegal (CS1626).
                object step;
                try
                {
                    if (!preview.MoveNext())
                    {
                        // A normal end changes no shared state here; only the failure path below
                        // resets s_running and s_placed.
                        yield break;
                    }
                    step = preview.Current;
                }
                catch (Exception e)
                {
                    BuildCommand.Print("vc_preview: done " + name + ": failed: " + e.GetType().Name + ": " + e.Message);
                    // Objects are destroyed only if the world is unchanged, but s_placed and
                    // s_running are reset either way, so the next run is not refused.
                    if (SameWorld())
                    {
                        TakeDown(s_placed, s_origin, s_radius);
                    }
                    s_placed.Clear();
                    s_running = false;
                    yield break;
                }
                yield return step;
            }
        }
    }
}
