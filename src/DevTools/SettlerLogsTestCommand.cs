/*
 * Runs four timed field checks of settler's logs in a test world, each on its own spot 30 m from
 * where the hero stood when the command ran. Run starts one coroutine, and RunAll first finds an
 * owned settler with a body. It then steps through Fell and Split, once for that settler and once
 * for the player. A finally block takes away everything listed in the shared made list, and the
 * wood left round the four spots. Fell and Split each build a wall of the player's own pieces 4 m
 * off, deal one Blow, then read log marks and the summed wall health before and after, and every
 * verdict goes through Check into the static totals that Done reports.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Jotunn.Entities;
using VikingColonies.Buildings;
using VikingColonies.Citizens;
using VikingColonies.Construction;
using VikingColonies.Core;
using static ZDOVars;

namespace VikingColonies.DevTools
{
    /// <summary>
    /// Tests <see cref="SettlerLogs"/> on the ground round the hero: <c>vc_settlerlogs</c>. Felled by a settler: a
    /// tree drops settler's logs, and the player's wall beside it stays whole. Felled by the player: it drops plain
    /// logs, and the wall is hit. Split by a settler: its parts are settler's logs, and thrown at the player's wall
    /// they leave it whole. Split by the player: its parts are plain logs, and they hit the wall.
    /// </summary>
    internal sealed class SettlerLogsTestCommand : ConsoleCommand
    {
        private const string Test = "vc_settlerlogs";
        public override string Name => Test;
        public override string Help => "VikingColonies (test worlds): 'vc_settlerlogs' fells and splits by a settler and by you next to your own walls";
        public override bool IsCheat => true;
        /// <summary>
        /// Pass and fail totals for one run; Run sets both to zero before the coroutine starts, and
        /// Check and Done read them.
        /// </summary>
        private static int s_pass, s_fail;


        public override void Run(string[] args)
        {
            Player player = Player.m_localPlayer;
            // Refuses before placing anything unless a local player exists and the world's name is
            // one TestWorlds accepts.
            if (player == null || ZNet.instance == null || !TestWorlds.IsTestWorld(ZNet.instance.GetWorldName()))
            { BuildCommand.Print("vc_settlerlogs: test worlds only"); return; }
            s_pass = s_fail = 0;
            // The work is spread over game frames by a coroutine on the plugin's object, so Run
            // returns at once and the results arrive in the log.
            Plugin.Instance.StartCoroutine(LifeTest.Guarded(RunAll(player)));
        }

        private static IEnumerator RunAll(Player player)
        {
            // an owned settler with a body, to deal the settler's blows: waits up to a minute for one.
            Citizen settler = null;
            // The first look comes before any wait, so a settler already loaded costs no time;
            // otherwise it looks once a second, sixty times at most.
            for (float waited = 0f; settler == null && waited < 60f; waited += 1f)
            {
                // Only a citizen this client owns and that has a body will do, since that body is
                // the Character whose id goes into every settler's blow.
                settler = Citizen.All.FirstOrDefault(c => c != null && c.IsOwner && c.Body != null);
                if (settler == null) yield return new UnityEngine.WaitForSeconds(1f);
            }
            // With no settler the run ends as a single failure, before anything is placed.
            if (settler == null) { Check("A settler to deal the settler's blows", false); Done(); yield break; }
            // Every spot is measured from this one position, taken once, so the hero moving during
            // the run does not move the tests.
            UnityEngine.Vector3 home = player.transform.position;
            Log.Event($"{Test}: starting: the settler's blows are {settler.CitizenName}'s, round ({home.x:0.0}, {home.z:0.0})");

            // Every object the tests place goes into this list, so the finally block can take it
            // all away even when a test stops early at its setup check.
            List<UnityEngine.GameObject> made = new List<UnityEngine.GameObject>();
            try
            {
                // 30 m east: a tree a settler fells onto the player's wall leaves it whole, and its logs are
                // settler's logs.
                yield return Fell(home + new UnityEngine.Vector3(30f, 0, 0), UnityEngine.Vector3.forward,
                                  settler.Body, bySettler: true, made);
                // 30 m west: a tree the hero fells hits the wall, and its logs are plain: the control.
                yield return Fell(home + new UnityEngine.Vector3(-30f, 0, 0), UnityEngine.Vector3.forward,
                                  player, bySettler: false, made);

                // The split tests use the spots 30 m north and south, and throw their parts east.
                yield return Split(home + new UnityEngine.Vector3(0, 0, 30f), UnityEngine.Vector3.right,
                                   settler.Body, bySettler: true, made);
                yield return Split(home + new UnityEngine.Vector3(0, 0, -30f), UnityEngine.Vector3.right,
                                   player, bySettler: false, made);
            }
            finally
            {
                // Runs when the steps end, normally or through an exception out of a step; each
                // spot is then cleared to 25 m, and since neighbouring spots lie about 42 m apart
                // their clearings overlap.
                foreach (var go in made) Remove(go);
                // and the logs, stubs and drops the trees left round each spot
                foreach (var z in new[] { new UnityEngine.Vector3(30f, 0, 0), new UnityEngine.Vector3(-30f, 0, 0),
                                          new UnityEngine.Vector3(0, 0, 30f), new UnityEngine.Vector3(0, 0, -30f) })
                    RemoveWood(home + z, 25f);
            }
            Done();
        }

        private static IEnumerator Fell(UnityEngine.Vector3 at, UnityEngine.Vector3 towards, Character by,
                                        bool bySettler, List<UnityEngine.GameObject> made)
        {
            string who = bySettler ? "a settler" : "the player";
            // The spot is moved to the ground's height there before the wall and the tree are
            // placed from it.
            at = OwnPieceTest.OnGround(at);
            // the wall the tree falls onto: five columns of two wooden wall pieces, 2 m apart
            List<WearNTear> wall = Wall(at + towards * 4f, towards, made);
            // If the prefab is not found the tree stays null, and the setup check below fails
            // instead of anything throwing.
            UnityEngine.GameObject prefab = ZNetScene.instance.GetPrefab("Beech1");
            UnityEngine.GameObject tree = prefab != null
                ? UnityEngine.Object.Instantiate(prefab, at, UnityEngine.Quaternion.identity) : null;
            if (tree != null) made.Add(tree);
            // Three seconds let the new tree and wall pieces settle before the wall's starting
            // health is read.
            yield return new UnityEngine.WaitForSeconds(3f);
            // The health is summed per piece: ten pieces at full read 10.0.
            float before = Health(wall);

            IDestructible destructible = tree != null ? tree.GetComponent<IDestructible>() : null;
            // A missing tree, or a wall with no pieces, ends this test as one failed setup check;
            // what was placed is still taken away by RunAll.
            if (destructible == null || wall.Count == 0)
            {
                Check($"Felled by {who}: the place is set (tree {destructible != null}, wall pieces {wall.Count})", false);
                yield break;
            }
            // The counter is read before the blow, so only what this test adds to it is credited
            // below.
            int blockedBefore = SettlerLogs.BlockedForTest;
            // The blow lands a metre above the spot and is aimed along the same direction the wall
            // stands in, with the given character as its attacker.
            destructible.Damage(Blow(at + UnityEngine.Vector3.up, towards, by));

            // the logs are counted a second after the blow; the wall once the fall is over
            yield return new UnityEngine.WaitForSeconds(1f);
            // Logs are looked for within 20 m across the ground, wide enough to take in the 4 m
            // wall and a trunk lying past it.
            var logs = Logs(at, 20f);
            int marked = logs.Count(SettlerLogs.IsSettlers);
            Log.Event($"{Test}: felled by {who}: {logs.Count} log(s) near, {marked} of them a settler's");
            // Twelve seconds in all after the blow give the falling trunk time to reach the wall
            // before its health is read again.
            yield return new UnityEngine.WaitForSeconds(11f);

            float after = Health(wall);
            Log.Event($"{Test}: felled by {who}: the wall's health {before:0.000} -> {after:0.000} " +
                      $"(summed over {wall.Count} pieces), " +
                      $"settler's log hits taken away so far {SettlerLogs.BlockedForTest}");
            if (bySettler)
            {
                // At least one log must be found and every one must be marked, so an empty search
                // fails.
                Check($"A tree felled by a settler gives a settler's trunk ({marked} of {logs.Count} marked)",
                    logs.Count > 0 && marked == logs.Count);
                int blocked = SettlerLogs.BlockedForTest - blockedBefore;
                // All three must hold: the wall lost no more than 0.0005 of summed health, the
                // counter grew during this test, and the wall was full at the start; with ten
                // pieces, 10.000 then 9.9996 passes, and 9.999 fails.
                Check($"A tree a settler fells onto the player's wall leaves it whole ({before:0.000} -> {after:0.000}; " +
                      $"{blocked} hit(s) on it taken away, the wall at full {before >= wall.Count - 0.01f})",
                    after >= before - 0.0005f && blocked > 0 && before >= wall.Count - 0.01f);
            }
            else
            {
                // The player's case must find logs, and none of them may be marked.
                Check($"A tree felled by the player gives no settler's trunk ({marked} of {logs.Count} marked)",
                    logs.Count > 0 && marked == 0);
                // Here the wall must lose more than 0.0005 of summed health, showing that such a
                // fall does reach it, so the whole wall in the settler's case is not just a miss.
                Check($"The control: a tree the player fells onto their own wall hits it, as the game does " +
                      $"({before:0.000} -> {after:0.000})", after < before - 0.0005f);
            }
        }

        private static IEnumerator Split(UnityEngine.Vector3 at, UnityEngine.Vector3 towards, Character by,
                                         bool bySettler, List<UnityEngine.GameObject> made)
        {
            string who = bySettler ? "a settler" : "the player";
            at = OwnPieceTest.OnGround(at);
            List<WearNTear> wall = Wall(at + towards * 4f, towards, made);
            UnityEngine.GameObject prefab = ZNetScene.instance.GetPrefab("beech_log");
            // The log's up axis is turned to Cross(up, towards); with towards east that is the
            // negative z axis, so the log lies across the direction of the throw.
            UnityEngine.Quaternion lying = UnityEngine.Quaternion.FromToRotation(
                UnityEngine.Vector3.up, UnityEngine.Vector3.Cross(UnityEngine.Vector3.up, towards));
            // It is placed 0.6 m above the ground spot.
            UnityEngine.GameObject log = prefab != null
                ? UnityEngine.Object.Instantiate(prefab, at + UnityEngine.Vector3.up * 0.6f, lying) : null;
            if (log != null) made.Add(log);
            // As in the felling, three seconds to settle before the starting health is read.
            yield return new UnityEngine.WaitForSeconds(3f);
            float before = Health(wall);

            IDestructible destructible = log != null ? log.GetComponent<IDestructible>() : null;
            if (destructible == null || wall.Count == 0)
            {
                Check($"Split by {who}: the place is set (log {destructible != null}, wall pieces {wall.Count})", false);
                yield break;
            }
            int blockedBefore = SettlerLogs.BlockedForTest;
            // The blow starts at the log's own position and is aimed toward the wall.
            destructible.Damage(Blow(log.transform.position, towards, by));
            // The player's parts are read half a second after the blow, the settler's after three
            // seconds in all.
            yield return new UnityEngine.WaitForSeconds(0.5f);
            if (bySettler) yield return new UnityEngine.WaitForSeconds(2.5f);   // the delay in front of the parts

            // Parts are looked for within only 6 m, since they are read before being thrown.
            var parts = Logs(at, 6f);
            int marked = parts.Count(SettlerLogs.IsSettlers);
            Log.Event($"{Test}: split by {who}: {parts.Count} part(s), {marked} of them a settler's");
            // each part is thrown at the wall
            foreach (var part in parts)
            {
                // The impact speed range is only logged, for comparison with the 9 m/s throw
                // below.
                var impact = part.GetComponent<ImpactEffect>();
                var body = part.GetComponent<UnityEngine.Rigidbody>();
                if (impact != null) Log.Event($"{Test}: {Utils.GetPrefabName(part)} hits from " +
                                              $"{impact.m_minVelocity:0.0} to {impact.m_maxVelocity:0.0} m/s");
                // Every part with a rigidbody is set moving at 9 m/s toward the wall plus 1 m/s
                // upward; a part without one stays where it is.
                if (body != null) body.linearVelocity = towards * 9f + UnityEngine.Vector3.up * 1f;
            }
            // Six seconds let the parts cover the 4 m and strike before the wall is read.
            yield return new UnityEngine.WaitForSeconds(6f);

            float after = Health(wall);
            Log.Event($"{Test}: split by {who}: the wall's health {before:0.000} -> {after:0.000} " +
                      $"(summed over {wall.Count} pieces), " +
                      $"settler's log hits taken away so far {SettlerLogs.BlockedForTest}");
            if (bySettler)
            {
                // As with the trunk, at least one part must be found and all must be marked.
                Check($"A log split by a settler gives settler's parts ({marked} of {parts.Count} marked)",
                    parts.Count > 0 && marked == parts.Count);
                int blocked = SettlerLogs.BlockedForTest - blockedBefore;
                // The same three conditions as the felling: health kept within 0.0005, the counter
                // grown, and the wall full at the start.
                Check($"A settler's split parts thrown at the player's wall leave it whole " +
                      $"({before:0.000} -> {after:0.000}; {blocked} hit(s) on it taken away, " +
                      $"the wall at full {before >= wall.Count - 0.01f})",
                    after >= before - 0.0005f && blocked > 0 && before >= wall.Count - 0.01f);
            }
            else
            {
                Check($"A log split by the player gives no settler's parts ({marked} of {parts.Count} marked)",
                    parts.Count > 0 && marked == 0);
                // The control needs the thrown plain parts to cost the wall more than 0.0005 of
                // summed health.
                Check($"The control: the player's split parts thrown at their own wall hit it, as the game does " +
                      $"({before:0.000} -> {after:0.000})", after < before - 0.0005f);
            }
        }

        /// <summary>A strong chop blow of a high tool tier, dealt by the given character.</summary>
        private static HitData Blow(UnityEngine.Vector3 point, UnityEngine.Vector3 dir, Character by)
        {
            HitData hit = new HitData();
            // A 5000 chop at tool tier 10 is large enough that one blow is expected to fell or
            // split; the tests never deal a second one.
            hit.m_damage.m_chop = 5000f;
            hit.m_toolTier = 10;
            hit.m_point = point;
            hit.m_dir = dir;
            // The attacker id is the only thing that differs between the settler's blow and the
            // player's.
            hit.m_attacker = by.GetZDOID();
            return hit;
        }

        /// <summary>A wall of the player's own wooden pieces: five columns 2 m apart across the facing, two tiers each.</summary>
        private static List<WearNTear> Wall(UnityEngine.Vector3 centre, UnityEngine.Vector3 facing,
                                            List<UnityEngine.GameObject> made)
        {
            List<WearNTear> wall = new List<WearNTear>();
            // Columns run across the facing: with facing north, along points east, so the columns
            // stand at -4, -2, 0, 2 and 4 m.
            UnityEngine.Vector3 along = UnityEngine.Vector3.Cross(UnityEngine.Vector3.up, facing).normalized;
            UnityEngine.Quaternion rotation = UnityEngine.Quaternion.LookRotation(facing);
            // Five columns of two tiers make ten pieces when all of them place.
            for (int column = -2; column <= 2; column++)
                for (int tier = 0; tier < 2; tier++)
                {
                    // Each column's foot is set on the ground on its own, so the wall follows
                    // uneven ground.
                    UnityEngine.Vector3 foot = OwnPieceTest.OnGround(centre + along * (2f * column));
                    // Tier bases sit 0.95 m and 2.95 m above the foot, and PlaceOwn is handed the
                    // made list for the later removal.
                    UnityEngine.GameObject piece = OwnPieceTest.PlaceOwn(
                        "woodwall", foot + UnityEngine.Vector3.up * (1f + 2f * tier - 0.05f), rotation, made);
                    var w = piece != null ? piece.GetComponent<WearNTear>() : null;
                    // A piece that fails to place or lacks WearNTear is left out, so the wall may
                    // have fewer than ten pieces and Health sums only those kept.
                    if (w != null) wall.Add(w);
                }
            return wall;
        }

        /// <summary>The summed health fractions of a wall's pieces; a piece that is gone counts nothing.</summary>
        private static float Health(List<WearNTear> wall) =>
            wall.Sum(w => w != null && w.gameObject != null ? w.GetHealthPercentage() : 0f);

        /// <summary>The tree logs within a radius of a point, measured across the ground.</summary>
        private static List<UnityEngine.GameObject> Logs(UnityEngine.Vector3 at, float radius) =>
            UnityEngine.Object.FindObjectsByType<TreeLog>(UnityEngine.FindObjectsSortMode.None)
                .Where(l => l != null && Utils.DistanceXZ(l.transform.position, at) <= radius)
                .Select(l => l.gameObject).ToList();

        /// <summary>
        /// Takes away the logs, the beech stubs and the dropped items within a radius of a point.
        /// </summary>
        private static void RemoveWood(UnityEngine.Vector3 at, float radius)
        {
            // Logs first, then destructibles whose names start with Beech_Stub, then every item
            // drop, each within the radius across the ground.
            foreach (var go in Logs(at, radius)) Remove(go);
            foreach (var d in UnityEngine.Object.FindObjectsByType<Destructible>(
                UnityEngine.FindObjectsSortMode.None))
                if (d != null && d.name.StartsWith("Beech_Stub") && Utils.DistanceXZ(d.transform.position, at) <= radius)
                    Remove(d.gameObject);
            // All item drops in reach are taken, not only wood.
            foreach (var drop in UnityEngine.Object.FindObjectsByType<ItemDrop>(
                UnityEngine.FindObjectsSortMode.None))
                if (drop != null && Utils.DistanceXZ(drop.transform.position, at) <= radius)
                    Remove(drop.gameObject);
        }

        private static void Remove(UnityEngine.GameObject go) => TestKit.Remove(go);

        private static void Check(string what, bool ok)
        {
            // Each check prints PASS or FAIL with its description at once, so a run that stops
            // early still shows which checks ran.
            if (ok) s_pass++; else s_fail++;
            Log.Event($"vc_settlerlogs: {(ok ? "PASS" : "FAIL")} {what}");
        }

        private static void Done() =>
            Log.Event($"{Test}: done — {s_pass} passed, {s_fail} failed");
    }
}
