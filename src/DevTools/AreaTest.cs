/*
 * Runs one named part of the area-claim tests as a Unity coroutine. Run turns on god mode, holds
 * the time of day still, places a town hall eight metres ahead of the player and waits for it to
 * be founded, then yields to the chosen part's coroutine. Every part gets the same hall, the level
 * forward and right vectors, the facing and the shared made list; whatever is added to that list
 * is destroyed in Run's finally block. Checks go through Check, which adds to static pass and fail
 * tallies that Run zeroes at the start and logs at the end, so two runs at once would mix their
 * counts. The other helpers read trees, logs, bushes, posts and area windows for those parts.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using Splatform;
using UnityEngine;
using VikingColonies.AI;
using VikingColonies.Buildings;
using VikingColonies.Citizens;
using VikingColonies.Colony;
using VikingColonies.Config;
using VikingColonies.Construction;
using VikingColonies.Core;
using static VikingColonies.Gui.Windows;
using VikingColonies.Jobs;

namespace VikingColonies.DevTools
{
    // The area-claim test takes several minutes, so it is its own command:
    // vc_areatest <part> runs the named part, e.g. vc_areatest post runs the posts and words part.
    internal static partial class AreaTest
    {
        private const long Stranger = 424242L;

        /// <summary>
        /// Shared by every part through Check; Run resets both to zero before anything is built.
        /// </summary>
        private static int s_pass;
        private static int s_fail;

        public static IEnumerator Run(Player player, string part)
        {
            s_pass = s_fail = 0;
            Log.Event("vc_areatest: starting (part " + part + ")");
            // Turned on only if it is off, and never turned back off when the run ends.
            if (!player.InGodMode())
                player.SetGodMode(true);
            // The time of day is held fixed for the run and is not restored in the finally block.
            EnvMan.instance.m_debugTimeOfDay = true;
            EnvMan.instance.m_debugTime = 0.4f;
            Vector3 h = player.transform.position;
            Vector3 f = player.transform.forward;
            Vector3 r = player.transform.right;
            // The y parts are zeroed before normalising so placements stay level when the player
            // looks up or down; looking down at 45 degrees, forward (0, -0.71, 0.71) becomes (0,
            // 0, 1).
            f.y = r.y = 0f;
            f.Normalize();
            r.Normalize();
            Quaternion facing = Quaternion.LookRotation(f);
            List<GameObject> made = new List<GameObject>();
            // Read before the try so the finally block can put back exactly what was there.
            bool walkInWas = ColonyConfig.NewcomersWalkIn.Value;
            float foragerReachWas = ColonyConfig.ForagerWorkRadius.Value;
            float lumberReachWas = ColonyConfig.WorkRadius.Value;
            try
            {
                ColonyConfig.NewcomersWalkIn.Value = false;
                // Clears the same 90 m radius that the post sweep in the finally block uses.
                DevHelpers.ClearMonsters(h, 90f, true);

                ColonyBuilding hall = DevHelpers.Place(BuildingTypes.TownHall.PrefabName, h + f * 8f, facing, player.GetPlayerID());
                // Added first, so made[0] is the hall, which the finally block uses as the centre
                // of the post sweep.
                if (hall != null)
                    made.Add(hall.gameObject);
                DevHelpers.KeepNothing(hall);
                TownHallModule townHall = hall != null ? hall.GetComponent<TownHallModule>() : null;
                // Polls every half second for up to 20 seconds, at most 40 waits, and stops at
                // once if the hall has no TownHallModule.
                for (float t = 0f; townHall != null && !townHall.Founded && t < 20f; t += 0.5f)
                    yield return new WaitForSeconds(0.5f);
                // A failed founding is recorded as check 1 and the run ends; the finally block
                // still restores the settings and removes the hall.
                if (townHall == null || !townHall.Founded)
                {
                    Check("1", "A Town Hall is founded", false);
                    yield break;
                }

                // Each name is compared exactly, so at most one part runs; an unknown name runs
                // nothing after founding but still logs the summary. Yielding an IEnumerator makes
                // Unity finish the part before Run goes on.
                if (part == "post")
                    yield return Posts(player, hall, f, r, facing, made);
                if (part == "pictures")
                    yield return Pictures(player, hall, f, r, facing, made);
                if (part == "garden")
                    yield return Garden(player, hall, f, r, facing, made);
                if (part == "wood")
                    yield return Wood(player, hall, f, r, facing, made);
                if (part == "plant")
                    yield return PlantWood(player, hall, f, r, facing, made);
                if (part == "kept")
                    yield return Kept(player, hall, f, r, facing, made);
                if (part == "planted")
                    yield return PlantedTreesCheck(player, hall, f, r, facing, made);
                if (part == "far")
                    yield return FarWood(player, hall, f, r, facing, made);
                if (part == "tryout")
                    yield return Tryout(player, hall, f, r, facing, made);
                if (part == "real")
                    yield return RealWood(player, hall, f, r, facing, made);
            }
            finally
            {
                ColonyConfig.NewcomersWalkIn.Value = walkInWas;
                DevHelpers.SetUnsaved(ColonyConfig.ForagerWorkRadius, foragerReachWas);
                DevHelpers.SetUnsaved(ColonyConfig.WorkRadius, lumberReachWas);
                AreaPost.ShowAllForTest();
                // Emptying made leaves the hall and everything the part built standing; with made
                // empty the post sweep below also matches nothing.
                if (part == "pictures" || part == "tryout")
                    made.Clear();   // the hall stands for the next part; the lot goes with it
                // The matching posts are copied into a list before any is destroyed, so the loop
                // does not walk AreaPost.All while it changes.
                foreach (AreaPost post in AreaPost.All.Where(x => made.Count > 0 && made[0] != null
                         && Utils.DistanceXZ(x.transform.position, made[0].transform.position) < 90f).ToList())
                {
                    if (post != null)
                        ZNetScene.instance.Destroy(post.gameObject);
                }
                foreach (GameObject o in made)
                {
                    if (o != null)
                        ZNetScene.instance.Destroy(o);
                }
                // Logged after cleanup, so the counts include every check the part made.
                Log.Event($"vc_areatest: done — {s_pass} passed, {s_fail} failed ({part})");
            }
        }

        // Walk to a post and read the sign's window, words and all, then close it.
        private static IEnumerator WindowWords(Player player, AreaPost post, Action<string> words)
        {
            // A null post gives no callback at all, so the caller's text stays as it was.
            if (post == null)
                yield break;
            // Stands 2.5 m along world x from the post, one metre above the ground, facing it.
            Vector3 stand = OnGround(post.transform.position + Vector3.right * 2.5f) + Vector3.up;
            // TeleportTo is retried every half second while it refuses, at most 20 more times, and
            // then the arrival is awaited for up to 10 seconds.
            for (int tries = 0; !player.TeleportTo(stand, Quaternion.LookRotation(post.transform.position - stand), false)
                 && tries < 20; tries++)
                yield return new WaitForSeconds(0.5f);
            for (float t = 0f; player.IsTeleporting() && t < 10f; t += 0.25f)
                yield return new WaitForSeconds(0.25f);
            yield return new WaitForSeconds(0.5f);
            post.Interact(player, false, false);
            // Read right after Interact so the message can tell a window that never opened from
            // one that shut within the wait.
            bool opened = Area.IsOpen;
            yield return new WaitForSeconds(0.6f);
            float near = Utils.DistanceXZ(player.transform.position, post.transform.position);
            words(Area.IsOpen ? Area.TextForTest()
                : $"(no window: opened {opened}, the player {near:0.0} m from the post)");
            // Closed whatever was read, so the next post opens a fresh window.
            Area.Close();
            yield return new WaitForSeconds(0.2f);
        }

        // Take a picture from a point looking at a spot.
        private static IEnumerator Shot(string label, Vector3 from, Vector3 look)
        {
            // The 1.5 second wait sits between moving the camera and saving the picture.
            CamCommand.LookFrom(from, look);
            yield return new WaitForSeconds(1.5f);
            ShotCommand.Save(label, false);
            yield return new WaitForSeconds(0.5f);
        }

        // A plain wood wall piece of the player's, which wears without a roof.
        private static GameObject Wall(Vector3 at, long me, List<GameObject> made)
        {
            GameObject prefab = ZNetScene.instance.GetPrefab("woodwall");
            // Returns null and adds nothing to made when the prefab is missing.
            if (prefab == null)
                return null;
            GameObject o = UnityEngine.Object.Instantiate(prefab, at, Quaternion.identity);
            o.GetComponent<Piece>()?.SetCreator(me, default(PlatformUserID));
            WearNTear wear = o.GetComponent<WearNTear>();
            if (wear != null)
                wear.m_noRoofWear = false;
            made.Add(o);
            return o;
        }

        /// <summary>
        /// With MinX 0, MaxX 10, MinZ 0, MaxZ 4 and d 3 the box is longer along x, so the point is
        /// (5, 0, 7): d metres out from the middle of the long +z face. Ties count as longer along
        /// x, and y is always 0, so callers must set the height.
        /// </summary>
        private static Vector3 OutFromFace(GroundBox box, float d)
        {
            float cx = (box.MinX + box.MaxX) / 2f, cz = (box.MinZ + box.MaxZ) / 2f;
            bool along = box.MaxX - box.MinX >= box.MaxZ - box.MinZ;
            return along ? new Vector3(cx, 0f, box.MaxZ + d) : new Vector3(box.MaxX + d, 0f, cz);
        }

        // Across the closed end, where nothing of the building is between the two.
        private static Vector3 PastEnd(GroundBox box, float d)
        {
            // The same box and d give (13, 0, 2): d metres past the short +x end, on the centre
            // line.
            float cx = (box.MinX + box.MaxX) / 2f, cz = (box.MinZ + box.MaxZ) / 2f;
            bool along = box.MaxX - box.MinX >= box.MaxZ - box.MinZ;
            return along ? new Vector3(box.MaxX + d, 0f, cz) : new Vector3(cx, 0f, box.MaxZ + d);
        }

        private static float Health(GameObject piece)
        {
            // A destroyed piece or one without WearNTear reads 0.
            WearNTear wear = piece != null ? piece.GetComponent<WearNTear>() : null;
            return wear != null ? wear.GetHealthPercentage() : 0f;
        }

        private static string SaysTree(GameObject tree)
        {
            // Unity makes a destroyed object compare equal to null, so a tree that has been felled
            // reads as felled.
            return tree != null ? "standing" : "felled";
        }

        // A pickable plant of the player's, on ground cultivated for it.
        private static Pickable PlantMine(string prefab, Vector3 at, long me, List<GameObject> made)
        {
            // The height is fixed first so the cultivated ground and the spawned plant sit at the
            // same spot.
            at = OnGround(at);
            GroundShaper.Cultivate(at);
            GameObject bush = DevHelpers.Spawn(prefab, at);
            // A failed spawn returns null and adds nothing to made.
            if (bush == null)
                return null;
            made.Add(bush);
            bush.GetComponent<Piece>()?.SetCreator(me, default(PlatformUserID));
            return bush.GetComponent<Pickable>();
        }

        private static bool Picked(Pickable bush)
        {
            // A missing bush counts as not picked.
            return bush != null && !bush.CanBePicked();
        }

        // How a bush reads in the log.
        private static string SaysBush(Pickable bush)
        {
            if (bush == null)
                return "missing";
            return bush.CanBePicked() ? "not picked" : "picked";
        }

        private static int Count(ColonyBuilding hut, string item)
        {
            // Gives 0 when the hut, its storage or the item is missing.
            return hut != null && hut.Storage != null && hut.Storage.Contents().TryGetValue(item, out int n) ? n : 0;
        }

        // The metres on the wood's hover line.
        private static string Metres(string line)
        {
            if (line == null)
                return "";
            // A line containing ", 12 m " gives "12"; no match or a null line gives "".
            Match m = Regex.Match(line, @", (\d+) m ");
            return m.Success ? m.Groups[1].Value : "";
        }

        // The metres a named row's line gives, read off the spoken words. A row's own bar
        // is found by the worker's name rather than taken from the whole list of numbers.
        private static string RowMetres(string words, string worker)
        {
            if (words == null)
                return "";
            // The name is escaped so its characters match literally. With words "row 1: " + worker
            // + " ... 18 m [" the result is "18"; the lazy match cannot run past a '|' or '[', so
            // it stays inside that one row.
            Match m = Regex.Match(words, @"row \d+: " + Regex.Escape(worker) + @"[^|\[]*?(\d+) m \[");
            return m.Success ? m.Groups[1].Value : "";
        }

        private static string Says(AreaPost post)
        {
            if (post == null)
                return "none";
            // A first post shows its colony, pairing and board; any other post shows only the id
            // of its head post.
            return post.IsFirst
                ? "a first post, colony '" + post.ColonyId + "', " + (post.Paired ? "paired" : "unpaired")
                    + ", board '" + post.Board() + "'"
                : "a far corner of " + post.HeadId;
        }

        private static string L(string token)
        {
            return Localization.instance.Localize(token);
        }

        private static bool Near(Vector3[] corners, Vector3 at)
        {
            // True when any corner lies within 0.2 m of the spot on the ground plane; an empty
            // array gives false.
            return corners.Any(c => Utils.DistanceXZ(c, at) < 0.2f);
        }

        private static string DevPlain(string text)
        {
            // Strips every tag such as a colour tag, and turns null into "".
            return Regex.Replace(text ?? "", "<[^>]+>", "");
        }

        // Finish the build as soon as the site has its order, then wait till it stands.
        private static IEnumerator Finish(ColonyBuilding building)
        {
            ConstructionModule site = building != null ? building.GetComponent<ConstructionModule>() : null;
            // Waits up to 15 seconds for the site to get its order; FinishNow is called only if
            // one arrived, then the build is awaited for up to 40 seconds. Nothing reports a
            // timeout, so callers must check the building themselves.
            for (float t = 0f; site != null && site.Order == null && t < 15f; t += 0.5f)
                yield return new WaitForSeconds(0.5f);
            if (site != null && site.Order != null)
                site.FinishNow();
            for (float t = 0f; site != null && !site.IsBuilt && t < 40f; t += 0.5f)
                yield return new WaitForSeconds(0.5f);
        }

        private static Citizen WorkerOf(ColonyBuilding hut)
        {
            WorkerModule worker = hut != null ? hut.GetComponent<WorkerModule>() : null;
            // Only a worker in the Loaded state is returned; any other state gives null.
            return worker != null && worker.FindWorker(out Citizen c, out RosterEntry _) == WorkerModule.WorkerState.Loaded ? c : null;
        }

        private static Vector3 OnGround(Vector3 at)
        {
            at.y = ZoneSystem.instance.GetGroundHeight(at);
            return at;
        }

        private static void Check(string number, string what, bool ok)
        {
            // Each check logs its number and PASS or FAIL on one line, and the tallies feed the
            // summary.
            if (ok) s_pass++; else s_fail++;
            Log.Event("vc_areatest: check " + number + " " + (ok ? "PASS" : "FAIL") + " " + what);
        }

        // The logs lying near a spot, with where they are and how fast they move.
        internal static string LogsNear(Vector3 at)
        {
            // Searches the whole scene for logs within 14 m; a log without a Rigidbody reads as
            // moving 0.0, and no logs gives an empty string.
            return string.Join(", ", UnityEngine.Object.FindObjectsByType<TreeLog>(FindObjectsSortMode.None)
                .Where(x => x != null && Utils.DistanceXZ(x.transform.position, at) < 14f)
                .Select(x => $"{x.name} #{x.GetInstanceID()} at ({x.transform.position.x:0.0}, {x.transform.position.z:0.0}) {Utils.DistanceXZ(x.transform.position, at):0.0} m, "
                    + string.Format("moving {0:0.0}", x.GetComponent<Rigidbody>()?.linearVelocity.magnitude ?? 0f)));
        }

        internal static bool SaplingAt(Vec3 s, IEnumerable<Plant> saplings)
        {
            // Only x and z are compared; a sapling within 1 m counts.
            return saplings.Any(pl => Utils.DistanceXZ(pl.transform.position, new Vector3(s.X, 0f, s.Z)) < 1f);
        }

        // The trees any axe can fell.
        internal static List<TreeBase> FellableTrees()
        {
            // Trees needing a tool tier above 0 are left out.
            return UnityEngine.Object.FindObjectsByType<TreeBase>(FindObjectsSortMode.None)
                .Where(x => x != null && !(x.m_minToolTier > 0)).ToList();
        }

        internal static TreeBase TreeAt(Vector3 at)
        {
            // FindObjectsSortMode.None gives no set order, so with two trees within 1.5 m either
            // may be returned.
            return UnityEngine.Object.FindObjectsByType<TreeBase>(FindObjectsSortMode.None)
                .FirstOrDefault(x => x != null && Utils.DistanceXZ(x.transform.position, at) < 1.5f);
        }

        internal static long PlantedBy(TreeBase t)
        {
            ZNetView view = t != null ? t.GetComponent<ZNetView>() : null;
            // Gives -1 when the tree has no valid network view and 0 when the key was never
            // written, so the two cases stay apart.
            return view != null && view.IsValid() ? view.GetZDO().GetLong("vc_planted_by", 0L) : -1L;
        }

        internal static string TreeHover(TreeBase t)
        {
            PlantedTree planted = t != null ? t.GetComponent<PlantedTree>() : null;
            // A tree without a PlantedTree reads "(no hover)".
            return planted != null ? planted.GetHoverText() : "(no hover)";
        }
    }
}
