/*
 * Runs a console check, on test worlds only, of which posts near a newly founded camp the colony
 * counts as dance poles. The command starts a coroutine that places a camp and waits for it to be
 * founded. It then spawns six pole setups on the ground around the camp, waits a second, and
 * scores each one against ColonyPlaces.Props through Check. Every object spawned goes into one
 * list, so the finally block can remove all of them however the coroutine ends. The pass and fail
 * tallies live in static fields that are reset at each start.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Jotunn.Entities;
using UnityEngine;
using VikingColonies.Buildings;
using VikingColonies.Colony;
using VikingColonies.Construction;
using VikingColonies.Core;

namespace VikingColonies.DevTools
{
    internal sealed class DancePoleTestCommand : ConsoleCommand
    {
        public override string Name => "vc_dancepoletest";
        public override string Help => "VikingColonies (test worlds): a Chieftain's Camp here with four log poles, each with a banner: one standing on its own, one at a house's corner (two walls on it), one with a wall in its dance ring, one on a floor; a maypole with two walls on it, and a camp's own banner pole with a wall on it; checks which the colony dances round. Removes what it made.";
        public override bool IsCheat => true;

        public override void Run(string[] args)
        {
            Player player = Player.m_localPlayer;
            // Nothing starts unless there is a local player, a network instance, and a world name
            // that TestWorlds accepts.
            if (player == null || ZNet.instance == null
                || !TestWorlds.IsTestWorld(ZNet.instance.GetWorldName()))
            { BuildCommand.Print("vc_dancepoletest: test worlds only"); return; }

            // The test has to wait across frames, so it runs as a coroutine on the plugin's
            // MonoBehaviour instead of inside Run.
            Plugin.Instance.StartCoroutine(DancePoleTest.Run(player));
        }
    }

    /// <summary>
    /// vc_dancepoletest (test worlds): builds a Chieftain's Camp ahead of the player and, sixteen metres round
    /// it, a log pole with a banner standing on its own; one at a house's corner with two walls on it; one with
    /// a wall in its dance ring; one on a floor; a maypole with two walls on it; and one of the camp's own log
    /// poles with a banner and a wall. Checks which of them the colony takes as dance poles, then removes all
    /// that it made.
    /// </summary>
    internal static class DancePoleTest
    {
        /// <summary>
        /// Check increments these counters and the finally block reports them; they are static, so
        /// they outlive each run.
        /// </summary>
        private static int s_pass, s_fail;

        public static IEnumerator Run(Player player)
        {
            s_pass = s_fail = 0;
            Log.Event("vc_dancepoletest: starting");
            // God mode is switched on only if it is off, and nothing here switches it back off
            // afterwards.
            if (!player.InGodMode()) player.SetGodMode(true);

            Vector3 start = player.transform.position;
            Vector3 forward = player.transform.forward;
            // Zeroing y before normalizing keeps every layout offset level even when the player
            // looks up or down; right is then the level perpendicular, and sideways turns a wall a
            // quarter turn from facing.
            forward.y = 0f;
            forward.Normalize();
            Vector3 right = Vector3.Cross(Vector3.up, forward);
            Quaternion facing = Quaternion.LookRotation(forward);
            Quaternion sideways = Quaternion.LookRotation(right);
            var made = new List<GameObject>();
            try
            {
                ColonyBuilding camp = DevHelpers.Place(BuildingTypes.TownHall.PrefabName, start + forward * 8f, facing, player.GetPlayerID(), 0f, false, null);
                // The camp is added to made first, so the finally block removes it even if
                // founding never happens.
                if (camp != null) made.Add(camp.gameObject);
                DevHelpers.KeepNothing(camp);
                TownHallModule hall = camp != null ? camp.GetComponent<TownHallModule>() : null;

                // Polls every half second, giving up after forty waits (twenty seconds) or as soon
                // as the hall is founded; a null hall skips the wait entirely.
                for (float waited = 0f; hall != null && !hall.Founded && waited < 20f; waited += 0.5f)
                    yield return new WaitForSeconds(0.5f);

                // With no founded camp there is no colony to query, so one failure is recorded and
                // the coroutine ends; the finally block still runs on yield break and removes the
                // camp.
                if (camp == null || hall == null || !hall.Founded)
                {
                    Check(0, "A Chieftain's Camp is founded (camp " + (camp != null) + ")", false);
                    yield break;
                }

                string colonyId = camp.ColonyId;
                Vector3 centre = camp.transform.position;

                // Each setup stands sixteen metres from the camp's centre: to the left, to the
                // right, behind, behind-left, behind-right and ahead-right, so the setups do not
                // crowd one another.
                Vector3 standing = OnGround(centre - right * 16f);
                GameObject alone = Pole(standing, facing, right, made);

                Vector3 corner = OnGround(centre + right * 16f);
                GameObject cornerPost = Pole(corner, facing, right, made);
                // One wall sits a metre to the right and another a metre ahead, turned at right
                // angles, so both touch the post the way two walls meet at a house's corner.
                Unsupported(Spawn("woodwall", corner + right * 1f + Vector3.up * 1f, facing, made));
                Unsupported(Spawn("woodwall", corner + forward * 1f + Vector3.up * 1f, sideways, made));

                Vector3 ringed = OnGround(centre - forward * 16f);
                GameObject walled = Pole(ringed, facing, right, made);
                // This wall sits two metres ahead, inside the pole's dance ring but not against
                // the pole.
                Unsupported(Spawn("woodwall", ringed + forward * 2f + Vector3.up * 1f, facing, made));

                Vector3 floored = OnGround(centre - right * 16f - forward * 16f);
                Unsupported(Spawn("wood_floor", floored, facing, made));
                // The pole is lifted 0.1 m so its foot rests on the floor instead of inside it.
                GameObject onFloor = Pole(floored + Vector3.up * 0.1f, facing, right, made);

                Vector3 may = OnGround(centre + right * 16f - forward * 16f);
                GameObject maypole = Spawn("piece_maypole", may, facing, made);
                Unsupported(maypole);
                Unsupported(Spawn("woodwall", may + right * 1f + Vector3.up * 1f, facing, made));
                Unsupported(Spawn("woodwall", may + forward * 1f + Vector3.up * 1f, sideways, made));

                Vector3 own = OnGround(centre + right * 16f + forward * 16f);
                GameObject logPole = ZNetScene.instance.GetPrefab("wood_pole_log_4");
                // Unlike Spawn, this goes through PiecePlacer with the camp's Id, which ties the
                // pole to the camp; it gets the same two-metre lift that Pole uses.
                GameObject campPole = logPole != null ? PiecePlacer.Place(logPole, own + Vector3.up * 2f, facing, camp.Id, player.GetPlayerID()) : null;
                if (campPole != null) made.Add(campPole);
                Unsupported(campPole);
                Unsupported(Spawn("piece_banner01", own + right * 1f + Vector3.up * 5.2f, facing, made));
                Unsupported(Spawn("woodwall", own + right * 1f + Vector3.up * 1f, facing, made));

                yield return new WaitForSeconds(1f);

                ColonyPlaces.Forget();
                IReadOnlyList<PropPlace> props = ColonyPlaces.Props(colonyId);
                Check(1, "A log pole with a banner standing on its own is a dance pole (" + IsDancePole(alone, props) + ")", IsDancePole(alone, props));
                // Checks 2 and 3 also require the object to exist, because a missing prefab would
                // otherwise pass as "not a dance pole"; the other checks already fail on null
                // through IsDancePole.
                Check(2, "A house's corner post with a banner by it is not (" + IsDancePole(cornerPost, props) + ")", cornerPost != null && !IsDancePole(cornerPost, props));
                Check(3, "A pole with a wall in its dance ring is not (" + IsDancePole(walled, props) + ")", walled != null && !IsDancePole(walled, props));
                Check(4, "A pole standing on a floor is a dance pole (" + IsDancePole(onFloor, props) + ")", IsDancePole(onFloor, props));
                Check(5, "A maypole with walls on it is a dance pole (" + IsDancePole(maypole, props) + ")", IsDancePole(maypole, props));
                Check(6, "The camp's own banner pole with a wall on it is a dance pole (" + IsDancePole(campPole, props) + ")", IsDancePole(campPole, props));
                // Logs every pole the colony found, including any it did not get from this test,
                // along with its number of dance spots.
                foreach (PropPlace place in props.Where(x => x.Kind == Prop.Pole))
                    Log.Event(string.Format("vc_dancepoletest: a dance pole at ({0:0.0}, {1:0.0}), {2} places round it", place.Position.x, place.Position.z, place.Spots.Count));
            }
            finally
            {
                // Runs when the coroutine ends normally, on yield break, or on an exception;
                // entries already gone are skipped.
                foreach (GameObject go in made.Where(g => g != null))
                    Remove(go);
                ColonyPlaces.Forget();
                Log.Event(string.Format("vc_dancepoletest: done — {0} passed, {1} failed", s_pass, s_fail));
                // Uses the null-conditional operator because the local player may be gone by the
                // time the finally block runs.
                Player.m_localPlayer?.Message(MessageHud.MessageType.Center, string.Format("vc_dancepoletest: {0} passed, {1} failed", s_pass, s_fail), 0, null, false);
            }
        }

        private static bool IsDancePole(GameObject go, IReadOnlyList<PropPlace> props)
        {
            // Compares the prop piece's GameObject with the one spawned, so a null object is never
            // counted as a pole.
            return go != null && props.Any(p => p.Kind == Prop.Pole && p.Piece != null && p.Piece.gameObject == go);
        }

        private static void Check(int n, string what, bool ok)
        {
            if (ok) s_pass++; else s_fail++;
            Log.Event("vc_dancepoletest: check " + n + (ok ? " PASS " : " FAIL ") + what);
        }

        // A log pole standing at the foot, with a banner hung beside it at the height the game hangs one.
        private static GameObject Pole(Vector3 foot, Quaternion facing, Vector3 right, List<GameObject> made)
        {
            // The log pole's origin sits two metres above its foot; the banner hangs a metre to
            // its right, 5.2 m above the foot.
            GameObject go = Spawn("wood_pole_log_4", foot + Vector3.up * 2f, facing, made);
            Unsupported(go);
            Unsupported(Spawn("piece_banner01", foot + right * 1f + Vector3.up * 5.2f, facing, made));
            return go;
        }

        // So that a piece standing without support isn't worn down while the test runs.
        private static void Unsupported(GameObject go)
        {
            WearNTear piece = go != null ? go.GetComponent<WearNTear>() : null;
            if (piece != null) piece.m_noSupportWear = false;
        }

        // The prefab placed as it is, kept in made for removing afterwards.
        private static GameObject Spawn(string prefab, Vector3 at, Quaternion facing, List<GameObject> made)
        {
            GameObject p = ZNetScene.instance.GetPrefab(prefab);
            // A prefab that cannot be found is logged and returns null, and every caller here
            // accepts null.
            GameObject go = p != null ? UnityEngine.Object.Instantiate(p, at, facing) : null;
            if (go != null) made.Add(go);
            else Log.Event("vc_dancepoletest: no prefab " + prefab);
            return go;
        }

        private static Vector3 OnGround(Vector3 at)
        {
            // Only the height changes: x and z stay, and y becomes the ground height there.
            at.y = ZoneSystem.instance.GetGroundHeight(at);
            return at;
        }

        private static void Remove(GameObject go)
        {
            TestKit.Remove(go);
        }
    }
}
