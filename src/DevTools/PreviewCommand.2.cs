// vc_preview <name> [X Z] [keep] - puts BepInEx/VikingColonies/preview/<name>.blueprint up at once round X Z
// (default -3600 -3600), the file's origin on the ground, its front (+z) to the south, at noon in clear
// weather; waits for its support to settle; takes pictures from set angles (p-<name>-<view>) and again in
// the Hammer's support colours (p-<name>-load-<view>); writes preview/<name>-load.tsv (each piece's support)
// and preview/<name>-result.txt; then takes it down ('keep' leaves it up)
//
// 'vc_preview clear' takes down anything a vc_preview 'keep' left up
//
// Only in the flat test world.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx;
using HarmonyLib;
using Jotunn.Entities;
using UnityEngine;
using VikingColonies.Construction;
using VikingColonies.Core;

namespace VikingColonies.DevTools
{
    /// <summary>
    /// Puts a blueprint design up in the flat test world as a console command, photographs it,
    /// records each piece's support and then takes it down again. Run checks the world, the
    /// arguments and the design, then starts Preview inside Guarded as a coroutine on the plugin.
    /// Preview waits for the ground to load, lays the pieces in batches across frames and waits for
    /// support to settle. It then takes the plain and support-colour pictures and writes the tsv
    /// and result files. The static fields hold the one preview that may run at a time, and
    /// s_running works as its lock.
    /// </summary>
    internal sealed class PreviewCommand : ConsoleCommand
    {
        /// <summary>
        /// A half turn about the vertical, so the design's +z ends up pointing at world -z. Local
        /// and WriteLoad use its inverse to report positions in the design's own axes.
        /// </summary>
        private static readonly Quaternion Turn = Quaternion.Euler(0f, 180f, 0f);
        /// <summary>
        /// Read by reflection in Preview. If the field isn't found, this is null and the player's
        /// body stays visible in the pictures.
        /// </summary>
        private static readonly FieldInfo VisualField = AccessTools.Field(typeof(Character), "m_visual");

        // WearNTear's support colour value, the one the Hammer shows
        private static readonly MethodInfo ColourValueMethod = AccessTools.Method(typeof(WearNTear), "GetSupportColorValue");

        // where the preview goes by default
        private const float DefaultX = -3600f, DefaultZ = -3600f;

        // Pieces placed per frame, so a house doesn't stall the world
        private const int PlacedPerFrame = 150;

        // What the pieces a preview puts up are marked with, so leftovers from an earlier run can be found
        private const string PreviewKey = "vc_preview";

        /// <summary>
        /// True from the moment a preview starts until Preview's finally or Guarded's catch resets
        /// it. While it is set, Run refuses every request, 'clear' included.
        /// </summary>
        private static bool s_running;

        // The world the running preview started in, and where it stands
        private static string s_world = "";
        /// <summary>
        /// Kept so SameWorld can compare by reference; reloading a world with the same name still
        /// counts as leaving it.
        /// </summary>
        private static ZNet s_net;
        /// <summary>
        /// Set only once the ground has loaded. Guarded's clean-up uses these with s_placed, which
        /// is still empty before then.
        /// </summary>
        private static Vector3 s_origin;
        private static float s_radius;

        // The running preview's pieces, so a failure part-way through can't leave them up; and the groups
        // left up by 'keep'
        private static readonly List<GameObject> s_placed = new List<GameObject>();
        /// <summary>
        /// Each entry holds one kept run's non-null pieces. TakeDownKept empties the whole list,
        /// whatever it managed to remove.
        /// </summary>
        private static readonly List<List<GameObject>> s_kept = new List<List<GameObject>>();

        public override string Name { get { return "vc_preview"; } }

        public override string Help
        {
            get
            {
                return "VikingColonies (the flat test world): 'vc_preview <name> [X Z] [keep]' puts BepInEx/VikingColonies/preview/<name>.blueprint up at once round X Z (default -3600 -3600; the file's origin on the ground, its front (+z) to the south, in the noon sun), " +
                       "waits for its support to settle, takes pictures from set angles (p-<name>-<view>) and again in the Hammer's support colours (p-<name>-load-<view>), writes preview/<name>-load.tsv (each piece's support) " +
                       "and <name>-result.txt, then takes it down ('keep' leaves it up); 'vc_preview clear' takes down what was kept";
            }
        }

        public override bool IsCheat { get { return true; } }

        /// <summary>The folder preview designs are read from, and the pictures, the per-piece load list and the numbers for each go to.</summary>
        public static string Folder
        {
            get { return Path.Combine(Paths.BepInExRootPath, "VikingColonies", "preview"); }
        }

        /// <summary>
        /// The checks run in order, and each refusal prints and returns before any static state is
        /// touched.
        /// </summary>
        public override void Run(string[] args)
        {
            // A null args is treated as no arguments and gets the usage refusal below.
            args = args ?? new string[0];
            var world = ZNet.instance != null ? ZNet.instance.GetWorldName() : "";
            if (!TestWorlds.IsFlatTestWorld(world))
            {
                Refuse("only in the flat test world (its name starts with VCTestFlat); this is " + world);
                return;
            }

            if (args.Length == 0)
            {
                Refuse("'vc_preview <name> [X Z] [keep]' or 'vc_preview clear'");
                return;
            }

            if (s_running)
            {
                Refuse("a preview is still running");
                return;
            }

            // This comes after the running test, so 'clear' can't take down kept pieces while a
            // preview is still going.
            if (args[0].ToLowerInvariant() == "clear")
            {
                BuildCommand.Print("vc_preview: took down " + TakeDownKept() + " kept pieces");
                return;
            }

            var name = args[0];
            // The name becomes part of a file path below, so it must pass PreviewName's rule
            // first.
            if (!PreviewName.IsSafe(name))
            {
                Refuse("'" + name + "' isn't a plain name (letters, digits, _ and - only)");
                return;
            }

            var path = Path.Combine(Folder, name + ".blueprint");
            if (!File.Exists(path))
            {
                Refuse("no design at " + path);
                return;
            }

            // X and Z are read only when both are given. 'vc_preview house 10' has fewer than
            // three words, so the house goes up at -3600 -3600.
            var px = DefaultX;
            var pz = DefaultZ;
            if (args.Length >= 3 && (!Number(args[1], out px) || !Number(args[2], out pz)))
            {
                Refuse("X and Z are numbers");
                return;
            }

            // Every argument is searched, the name included, so 'vc_preview house keep' keeps the
            // house at the default spot.
            var keep = args.Any(a => a.ToLowerInvariant() == "keep");

            BlueprintFile design;
            try
            {
                design = BlueprintFile.Parse(File.ReadAllLines(path));
            }
            catch (Exception error)
            {
                Refuse("couldn't read " + path + ": " + error.Message);
                return;
            }

            // Both a live player, whom Preview teleports, and at least one piece are required.
            if (Player.m_localPlayer == null || design.Pieces.Count == 0)
            {
                Refuse(Player.m_localPlayer == null ? "no player in the world" : name + " has no pieces");
                return;
            }

            // State is set only here, after every refusal, so a refused call leaves the lock and
            // any earlier run's list untouched.
            s_running = true;
            s_world = world;
            s_net = ZNet.instance;
            s_placed.Clear();
            // Preview is wrapped in Guarded so that an exception in any step still takes down what
            // was laid and releases the lock.
            Plugin.Instance.StartCoroutine(Guarded(name, Preview(name, design, new Vector3(px, 0f, pz), keep)));
        }

        private static void Refuse(string why)
        {
            BuildCommand.Print("vc_preview: refused: " + why);
        }

        /// <summary>
        /// Uses the invariant culture, so '12.5' reads as twelve and a half whatever the machine's
        /// locale, and NumberStyles.Float also accepts a sign and an exponent such as '1e3'.
        /// </summary>
        private static bool Number(string word, out float value)
        {
            return float.TryParse(word, System.Globalization.NumberStyles.Float,
                System.Globalization.CultureInfo.InvariantCulture, out value);
        }

        /// <summary>
        /// Runs over many frames: each yield hands control back to Unity through Guarded. A normal
        /// end, a yield break or an exception all run the finally, which gives back the camera and
        /// the player's body and, while still in the same world, undoes the weather and time
        /// commands.
        /// </summary>
        private static IEnumerator Preview(string name, BlueprintFile design, Vector3 origin, bool keep)
        {
            var started = Time.realtimeSinceStartup;
            var player = Player.m_localPlayer;
            // The player's visual object, hidden while the pictures are taken and shown again in
            // finally.
            var visual = player != null && VisualField != null ? VisualField.GetValue(player) as GameObject : null;
            var placed = s_placed;
            var loadShots = new List<KeyValuePair<string, string>>();
            var hidden = false;

            if (player != null && !player.InGodMode())
            {
                player.SetGodMode(true);
            }

            try
            {
                // Reach out as far as the farthest piece, so the ground round the whole lot is waited for
                var plan = BlueprintPlan.PlaceAround(design, origin.V(), Turn.Q());
                // The reach is at least 4 m. Each piece raises it to its flat distance from the
                // origin plus 2, so a piece offset by (6, 8) gives 10 + 2 = 12.
                var reach = 4f;
                foreach (var piece in plan)
                {
                    reach = Mathf.Max(reach, new Vector2(piece.Position.X - origin.x, piece.Position.Z - origin.z).magnitude + 2f);
                }

                // Where the player is sent: off to the east of it, on the ground
                var cameraSpot = origin + new Vector3(reach + 12f, 0f, 0f);
                // The spot is set half a metre above the ground there.
                cameraSpot.y = ZoneSystem.instance.GetGroundHeight(cameraSpot) + 0.5f;

                // Tries up to 20 times, half a second apart, while the player is more than 8 m
                // from the spot and TeleportTo keeps returning false. A true return ends the loop
                // at once.
                for (var tries = 0; player != null && Vector3.Distance(player.transform.position, cameraSpot) > 8f
                    && !player.TeleportTo(cameraSpot, Quaternion.LookRotation(Vector3.left), true) && tries < 20; tries++)
                {
                    yield return new WaitForSecondsRealtime(0.5f);
                }

                // Waits at most 60 s, in half-second steps, while the teleport is still going or
                // the ground isn't ready. With a null player it waits the whole minute.
                for (var waited = 0f; waited < 60f
                    && (player == null || player.IsTeleporting() || !Ready(origin, reach)); waited += 0.5f)
                {
                    yield return new WaitForSecondsRealtime(0.5f);
                }

                // Checked again because the loop also ends when its minute runs out.
                if (!Ready(origin, reach))
                {
                    BuildCommand.Print("vc_preview: done " + name + ": failed, the ground round (" + origin.x.ToString("0") + ", " + origin.z.ToString("0") + ") didn't load within a minute");
                    yield break;
                }

                // Stand the design on the ground beneath where it goes
                origin.y = ZoneSystem.instance.GetGroundHeight(origin);

                // What a bad run is taken down by
                s_origin = origin;
                s_radius = reach + 10f;

                // The plan is made again now that origin carries the ground height, so the pieces
                // stand on the ground. The first plan only measured reach.
                plan = BlueprintPlan.PlaceAround(design, origin.V(), Turn.Q());
                // The waits above span many frames. Nothing is placed if the game has left the
                // world in the meantime.
                if (!SameWorld())
                {
                    BuildCommand.Print("vc_preview: done " + name + ": failed, the game left " + s_world);
                    yield break;
                }

                // Pieces marked by an earlier run within reach plus 10 m are removed first, so
                // they stay out of the pictures and the numbers.
                var cleared = ClearLeftovers(origin, reach + 10f);

                // Noon and clear weather, so the pictures don't change
                Console("env Clear");
                Console("tod 0.5");

                BuildCommand.Print("vc_preview: " + name + ": putting up " + plan.Count + " pieces round (" + origin.x.ToString("0") + ", " + origin.z.ToString("0") + ") (" + cleared + " left from before taken away)");

                // Slots stay null for prefabs the game lacks, and pieces destroyed later also read
                // as null; this is how Measure and WriteLoad tell what stands. Each piece's Index
                // must lie below plan.Count.
                var byIndex = new GameObject[plan.Count];
                var unknown = new HashSet<string>();
                var skipped = 0;
                foreach (var piece in plan)
                {
                    var prefab = PiecePlacer.Prefab(piece.Prefab);
                    if (prefab == null)
                    {
                        unknown.Add(piece.Prefab);
                        skipped++;
                        continue;
                    }

                    var go = Lay(prefab, piece);
                    byIndex[piece.Index] = go;
                    placed.Add(go);

                    // Yields one frame after every 150th piece laid. For 400 pieces, that means
                    // pauses after 150 and after 300.
                    if (placed.Count % PlacedPerFrame == 0)
                    {
                        yield return null;
                    }
                }

                foreach (var missing in unknown)
                {
                    BuildCommand.Print("vc_preview: the game has no piece called " + missing);
                }

                // Wait for support to settle, so the colours and the numbers aren't a first reading
                var settle = new PreviewSettle();
                // began is the clock fed to PreviewSettle; lastNote spaces the progress messages
                // at least 15 s apart.
                var began = Time.realtimeSinceStartup;
                var lastNote = began;
                // PreviewSettle alone decides when to stop. It gets one reading a second of how
                // many pieces stand and their summed support.
                while (!settle.Settled)
                {
                    yield return new WaitForSecondsRealtime(1f);
                    int standing;
                    float sum;
                    Measure(byIndex, out standing, out sum);
                    settle.Add(Time.realtimeSinceStartup - began, standing, sum);

                    if (Time.realtimeSinceStartup - lastNote >= 15f)
                    {
                        lastNote = Time.realtimeSinceStartup;
                        BuildCommand.Print("vc_preview: " + name + ": " + standing + " of " + plan.Count + " stand, support still settling");
                    }
                }

                int count;
                float sumAll;
                // One more reading after settling, for the results; count is the number of pieces
                // still standing.
                Measure(byIndex, out count, out sumAll);

                // The box comes from world-space renderers. Local then puts it in the design's
                // axes, so PreviewViews gets a box that doesn't depend on the turn.
                var box = BoxOf(byIndex, origin);
                var cam = GameCamera.instance != null ? GameCamera.instance.GetComponent<Camera>() : null;
                // 65 degrees and 16:9 are used when no camera or no screen height is found.
                var fov = cam != null ? cam.fieldOfView : 65f;
                var aspect = Screen.height > 0 ? (float)Screen.width / Screen.height : 16f / 9f;

                Vector3 min, max;
                Local(box, origin, out min, out max);
                var views = PreviewViews.For(min.V(), max.V(), fov, aspect);

                ShotCommand.KeepAtLeast(120);

                // The player's own body is hidden, so it isn't in the pictures
                if (visual != null)
                {
                    visual.SetActive(false);
                }

                // Every view, with a moment for the lighting to settle before each picture
                foreach (var view in views)
                {
                    // Views are planned in the design's axes, so the eye and the target are turned
                    // by Turn and moved to the origin before looking.
                    CamCommand.LookFrom(origin + Turn * view.Eye.U(), origin + Turn * view.Look.U());
                    // Set once the camera has been taken over, so finally gives it back even if a
                    // picture fails.
                    hidden = true;
                    yield return new WaitForSecondsRealtime(1.2f);
                    // Save's result is stored even when null; only non-null results are listed and
                    // counted later.
                    loadShots.Add(new KeyValuePair<string, string>(view.Name, ShotCommand.Save("p-" + name + "-" + view.Name, false)));
                    yield return new WaitForSecondsRealtime(0.3f);
                }

                // Now the Hammer's support colours, set anew every frame while the picture is taken, in the
                // views asked for
                var standing_ = byIndex.Where(go => go != null).Select(go => go.GetComponent<WearNTear>()).Where(w => w != null).ToList();
                // Only the views named in PreviewViews.LoadViews get a support-colour picture.
                foreach (var view in views.Where(v => Enumerable.Contains(PreviewViews.LoadViews, v.Name)))
                {
                    CamCommand.LookFrom(origin + Turn * view.Eye.U(), origin + Turn * view.Look.U());
                    // The wait uses unscaled time, so a slowed or paused game doesn't change its
                    // 1.2 s length.
                    for (var elapsed = 0f; elapsed < 1.2f; elapsed += Time.unscaledDeltaTime)
                    {
                        Highlight(standing_);
                        yield return null;
                    }
                    Highlight(standing_);
                    loadShots.Add(new KeyValuePair<string, string>("load-" + view.Name, ShotCommand.Save("p-" + name + "-load-" + view.Name, false)));

                    // A few frames more with the colours on
                    for (var taken = 0; taken < 3; taken++)
                    {
                        yield return null;
                        Highlight(standing_);
                    }
                }
                // The camera is given back before the files are written, and hidden is cleared so
                // finally doesn't give it back twice.
                CamCommand.Off();
                hidden = false;

                // Each piece with its support, in the design's own axes
                var tsv = Path.Combine(Folder, name + "-load.tsv");
                WriteLoad(tsv, plan, byIndex, origin);

                var size = max - min;
                // Counts pieces that were laid but no longer stand: 100 planned, 2 unknown and 95
                // standing gives 3 fell.
                var fell = plan.Count - skipped - count;
                var laid = fell > 0 ? ", " + fell + " fell" : "";
                var unknowns = skipped > 0 ? ", " + skipped + " unknown to the game" : "";

                // The numbers, beside the pictures
                var quarter = System.Globalization.CultureInfo.InvariantCulture;
                // Invariant formatting keeps decimal points in the file whatever the locale. The
                // shot lines come last, one for each picture that was saved.
                var result = string.Format(quarter,
                    "name {0}\npieces {1}\nstanding {2}\nsize {3:0.#} {4:0.#} {5:0.#}\nat {6:0.#} {7:0.#}\nsettled {8}\nseconds {9:0}\nload {10}\n{11}",
                    name, plan.Count, count, size.x, size.y, size.z, origin.x, origin.z,
                    settle.GaveUp ? "no" : "yes", Time.realtimeSinceStartup - started, tsv,
                    string.Join("\n", loadShots.Where(s => s.Value != null).Select(s => "shot " + s.Key + " " + s.Value)));

                File.WriteAllText(Path.Combine(Folder, name + "-result.txt"), result + "\n");

                // Kept pieces go to s_kept. Otherwise they and nearby drops are removed, but only
                // while still in the same world.
                if (keep)
                {
                    s_kept.Add(placed.Where(go => go != null).ToList());
                }
                else if (SameWorld())
                {
                    TakeDown(placed, origin, reach + 10f);
                }

                // Emptied so that Guarded's clean-up can't remove a kept group if anything after
                // this point throws.
                placed.Clear();

                BuildCommand.Print(string.Format(System.Globalization.CultureInfo.InvariantCulture,
                    "vc_preview: done {0}: {1} of {2} pieces stand{3}{4}; {5:0.#} x {6:0.#} x {7:0.#} m (wide, high, long); {8} pictures in {9:0} s; {10}",
                    name, count, plan.Count, laid + unknowns,
                    !settle.GaveUp ? "" : "; support still changing after two minutes",
                    size.x, size.y, size.z,
                    loadShots.Count(s => s.Value != null),
                    Time.realtimeSinceStartup - started,
                    !keep ? "taken down" : "left up (vc_preview clear takes it down)"));
            }
            finally
            {
                // Runs on success, on a yield break and on an exception alike.
                if (hidden)
                {
                    CamCommand.Off();
                }

                if (visual != null)
                {
                    visual.SetActive(true);
                }

                if (SameWorld())
                {
                    // These undo the earlier env and tod commands, but only while the world is the
                    // one the run started in.
                    Console("resetenv");
                    Console("tod -1");
                }

                s_running = false;
            }
        }

        /// <summary>
        /// Steps the preview by hand so that an exception from any step can be caught. Each value
        /// it yields is passed on to Unity unchanged, so its waits still work.
        /// </summary>
        private static IEnumerator Guarded(string name, IEnumerator preview)
        {
            while (true)
            {
                object yielded;

                try
                {
                    // A false MoveNext means Preview ended on its own and has already cleaned up
                    // in its finally.
                    if (!preview.MoveNext())
                    {
                        break;
                    }
                    yielded = preview.Current;
                }
                catch (Exception error)
                {
                    // Preview's finally has already run as the exception left it; what remains is
                    // taking down the placed pieces within s_radius of s_origin.
                    BuildCommand.Print("vc_preview: done " + name + ": failed: " + error.GetType().Name + ": " + error.Message);

                    // Whatever is standing, so it isn't left up in the world
                    if (SameWorld())
                    {
                        TakeDown(s_placed, s_origin, s_radius);
                    }
                    s_placed.Clear();
                    s_running = false;
                    yield break;
                }

                // Outside the try, as a yield can't sit in a try that has a catch
                yield return yielded;
            }
        }

        /// <summary>The game hasn't been left since the preview started - the same world, so it hasn't been taken to another.</summary>
        private static bool SameWorld()
        {
            // All four conditions must hold: a live network object, the same instance the run
            // started with, the same world name, and that name still a flat test world.
            return ZNet.instance != null && ZNet.instance == s_net && ZNet.instance.GetWorldName() == s_world
                && TestWorlds.IsFlatTestWorld(s_world);
        }

        /// <summary>The world and its terrain have arrived round where the preview goes.</summary>
        private static bool Ready(Vector3 origin, float reach)
        {
            // Returns false while the scene or the zone system is missing, so Preview keeps
            // waiting instead of throwing.
            if (ZNetScene.instance == null || ZoneSystem.instance == null)
            {
                return false;
            }

            // The centre and four points at reach along ±x and ±z are checked; the diagonal
            // corners are not.
            var spots = new[]
            {
                origin,
                origin + new Vector3(reach, 0f, 0f), origin - new Vector3(reach, 0f, 0f),
                origin + new Vector3(0f, 0f, reach), origin - new Vector3(0f, 0f, reach)
            };

            return spots.All(spot => ZNetScene.instance.IsAreaReady(spot) && Heightmap.FindHeightmap(spot) != null);
        }

        /// <summary>
        /// Runs a line through the game's console. A throw is printed and swallowed, so a failed
        /// env or tod doesn't end the preview.
        /// </summary>
        private static void Console(string line)
        {
            try
            {
                global::Console.instance.TryRunCommand(line, false, true);
            }
            catch (Exception error)
            {
                BuildCommand.Print("vc_preview: '" + line + "' failed: " + error.Message);
            }
        }

        /// <summary>A piece where the plan puts it, turned as it is, marked as a preview's and placed.</summary>
        private static GameObject Lay(GameObject prefab, PlannedPiece piece)
        {
            var go = UnityEngine.Object.Instantiate(prefab, piece.Position.U(), piece.Rotation.U());
            BuildCommand.MarkCostChest(go);

            // Marked, so a later run can find and clear it
            var view = go.GetComponent<ZNetView>();
            // Only pieces with a valid network view can be marked. Unmarked pieces are not found
            // by a later ClearLeftovers.
            if (view != null && view.IsValid())
            {
                view.GetZDO().Set(PreviewKey, true);
            }

            var wear = go.GetComponent<WearNTear>();
            if (wear != null)
            {
                wear.OnPlaced();
            }

            var fire = go.GetComponent<Fireplace>();
            if (fire != null && !fire.m_infiniteFuel)
            {
                // A fire starts full
                var piecesView = go.GetComponent<ZNetView>();
                if (piecesView != null && piecesView.IsValid())
                {
                    // The fuel is written into the piece's ZDO at m_maxFuel. Fires with infinite
                    // fuel are left alone.
                    piecesView.GetZDO().Set(ZDOVars.s_fuel, fire.m_maxFuel);
                }
            }

            return go;
        }

        private static void Measure(GameObject[] byIndex, out int standing, out float sum)
        {
            // standing counts every slot that still holds a live object, pieces without WearNTear
            // included; sum adds support only from WearNTear pieces.
            standing = 0;
            sum = 0f;
            foreach (var go in byIndex)
            {
                if (go == null)
                {
                    continue;
                }

                standing++;
                var wear = go.GetComponent<WearNTear>();
                if (wear != null)
                {
                    sum += SupportProbe.SupportOf(wear);
                }
            }
        }

        /// <summary>World bounds of what stood, from its enabled mesh renderers, ignoring anything unreasonably large.</summary>
        private static Bounds BoxOf(GameObject[] byIndex, Vector3 origin)
        {
            var any = false;
            // If no renderer qualifies, this 2 m cube centred 1 m above the origin is returned.
            var box = new Bounds(origin + Vector3.up, Vector3.one * 2f);

            foreach (var go in byIndex)
            {
                if (go == null)
                {
                    continue;
                }

                foreach (var renderer in go.GetComponentsInChildren<MeshRenderer>())
                {
                    if (!renderer.enabled) continue;
                    // Skips any renderer whose size vector is longer than 100 m, which is what a
                    // sqrMagnitude above 10000 means.
                    if (renderer.bounds.size.sqrMagnitude > 10000f) continue;

                    // The first renderer found replaces the default box rather than growing it, so
                    // the default never widens the result.
                    if (any) box.Encapsulate(renderer.bounds);
                    else box = renderer.bounds;

                    any = true;
                }
            }

            return box;
        }

        /// <summary>The box in the design's own (un-turned) axes.</summary>
        private static void Local(Bounds box, Vector3 origin, out Vector3 min, out Vector3 max)
        {
            // Both start at opposite extremes, so the first corner sets each of them.
            min = Vector3.one * float.MaxValue;
            max = Vector3.one * float.MinValue;

            var back = Quaternion.Inverse(Turn);
            // Bits 1, 2 and 4 of c choose min or max for x, y and z, giving all eight corners.
            // Each corner is turned back about the origin, so under the half turn an offset of (3,
            // 0, -5) becomes (-3, 0, 5).
            for (var c = 0; c < 8; c++)
            {
                var corner = new Vector3(
                    (c & 1) == 0 ? box.min.x : box.max.x,
                    (c & 2) == 0 ? box.min.y : box.max.y,
                    (c & 4) == 0 ? box.min.z : box.max.z);
                var local = back * (corner - origin);

                min = Vector3.Min(min, local);
                max = Vector3.Max(max, local);
            }
        }

        /// <summary>Highlights each standing piece in its support colour.</summary>
        private static void Highlight(List<WearNTear> wears)
        {
            foreach (var wear in wears)
            {
                if (wear != null)
                {
                    wear.Highlight();
                }
            }
        }

        private static void WriteLoad(string path, List<PlannedPiece> plan, GameObject[] byIndex, Vector3 origin)
        {
            // One header line, then one line per planned piece in plan order. Unknown and fallen
            // pieces are included, with null passed for their support fields.
            var lines = new List<string> { "index\tprefab\tx\ty\tz\tstands\tsupport\tneeds\tmost\tcolour" };

            // In the design's own axes, whatever way it was put up
            foreach (var piece in plan)
            {
                var go = byIndex[piece.Index];
                // Uses the plan's position, not where the object is now, so a piece that slid is
                // still listed where it was put.
                var local = (Quaternion.Inverse(Turn) * (piece.Position.U() - origin)).V();
                var wear = go != null ? go.GetComponent<WearNTear>() : null;

                if (wear == null)
                {
                    lines.Add(PreviewLoad.Line(piece.Index, piece.Prefab, local, go != null,
                        null, null, null, null));
                    continue;
                }

                var minimum = SupportProbe.MaterialOf(wear);
                float? colour = null;
                try
                {
                    // The private colour method is called by reflection. If it is missing or
                    // throws, the colour stays null instead of ending the preview.
                    colour = ColourValueMethod != null ? (float)ColourValueMethod.Invoke(wear, null) : (float?)null;
                }
                catch (Exception)
                {
                    colour = null;
                }
                lines.Add(PreviewLoad.Line(piece.Index, piece.Prefab, local, true,
                    SupportProbe.SupportOf(wear), minimum.MinSupport, minimum.MaxSupport, colour));
            }

            File.WriteAllLines(path, lines);
        }

        private static void TakeDown(List<GameObject> placed, Vector3 origin, float radius)
        {
            // Removes the listed objects first, then every ItemDrop in the scene within radius of
            // the origin, whatever dropped it.
            foreach (var go in placed)
            {
                if (go != null)
                {
                    Remove(go);
                }
            }

            // Whatever items lie on the ground round it
            foreach (var drop in UnityEngine.Object.FindObjectsByType<ItemDrop>(FindObjectsSortMode.None))
            {
                if (drop != null && Vector3.Distance(drop.transform.position, origin) <= radius)
                {
                    Remove(drop.gameObject);
                }
            }
        }

        private static int TakeDownKept()
        {
            var taken = 0;
            foreach (var group in s_kept)
            {
                foreach (var go in group)
                {
                    // Counts only objects that Remove actually destroyed. Objects without a valid
                    // view are skipped, but they are still dropped from the list below.
                    if (go != null && Remove(go))
                    {
                        taken++;
                    }
                }
            }
            s_kept.Clear();
            return taken;
        }

        private static int ClearLeftovers(Vector3 origin, float radius)
        {
            var pieces = new List<Piece>();
            // Only pieces the game finds within the radius whose ZDO carries the preview mark are
            // removed.
            Piece.GetAllPiecesInRadius(origin, radius, pieces);

            var taken = 0;
            // ToList takes a copy before anything is destroyed.
            foreach (var piece in pieces.Where(IsPreviewPiece).ToList())
            {
                if (Remove(piece.gameObject))
                {
                    taken++;
                }
            }
            return taken;
        }

        private static bool IsPreviewPiece(Piece piece)
        {
            var view = piece != null ? piece.GetComponent<ZNetView>() : null;
            // Pieces without the mark read as false and are left standing.
            return view != null && view.IsValid() && view.GetZDO().GetBool(PreviewKey, false);
        }

        private static bool Remove(GameObject go)
        {
            var view = go.GetComponent<ZNetView>();
            // Returns false without a valid view, and the object is left in place.
            if (view == null || !view.IsValid())
            {
                return false;
            }

            // Ownership is claimed before Destroy when another peer holds it.
            if (!view.IsOwner())
            {
                view.ClaimOwnership();
            }

            ZNetScene.instance.Destroy(go);
            return true;
        }
    }
}
