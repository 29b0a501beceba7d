/*
 * Registers the cheat console command vc_falltest, which on a test world runs three placement
 * cases in front of the player as a coroutine. Each case spawns a beech 6 m ahead and sets one or
 * more built pieces in a row to the side of the tree's forward fall line. It then asks
 * Chopper.PlanFall for a fall direction and measures how close the trunk's 20 m line passes to the
 * pieces' collider boxes. The pass and fail counts live in static fields that Run resets, so only
 * one run at a time keeps a correct tally. Every case removes what it spawned in a finally block.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using BepInEx;
using BepInEx.Bootstrap;
using Jotunn;
using Jotunn.Entities;
#pragma warning disable BepInEx002
using Jotunn.Extensions;
using Jotunn.Managers;
using UnityEngine;
using UnityEngine.SceneManagement;
using VikingColonies.Buildings;
using VikingColonies.Colony;
using VikingColonies.Construction;
using VikingColonies.Core;
using VikingColonies.DevTools.Peers;
using VikingColonies.Jobs;

namespace VikingColonies.DevTools
{
    // 'vc_falltest': a tree that is felled must fall where its whole trunk keeps 3 m from every built piece's full footprint, not only from the pieces' middles.
    internal sealed class FallTestCommand : ConsoleCommand
    {
        public override string Name => "vc_falltest";
        public override string Help => "VikingColonies (test worlds): a beech here with the player's long pieces beside where it would fall: the fall it is given keeps 3 m from every piece's whole length, not only its middle. Removes what it made.";
        public override bool IsCheat => true;

        /// <summary>
        /// Does nothing unless there is a local player, a running network and a test world. The
        /// test runs as a coroutine on the plugin so it can wait frames between spawning and
        /// measuring.
        /// </summary>
        public override void Run(string[] args)
        {
            Player player = Player.m_localPlayer;
            if (player == null || ZNet.instance == null || !TestWorlds.IsTestWorld(ZNet.instance.GetWorldName()))
            {
                BuildCommand.Print("vc_falltest: test worlds only");
                return;
            }
            Plugin.Instance.StartCoroutine(FallTest.Run(player));
        }
    }

    internal static class FallTest
    {
        /// <summary>
        /// A reused buffer for GetComponentsInChildren in Box, so measuring a piece doesn't
        /// allocate a list; each call overwrites its contents.
        /// </summary>
        private static readonly List<Collider> s_colliders = new List<Collider>();
        /// <summary>
        /// Tallies shared by every case of one run; Run zeroes them and Check adds to them.
        /// </summary>
        private static int s_pass, s_fail;

        public static IEnumerator Run(Player player)
        {
            s_pass = s_fail = 0;
            Log.Event("vc_falltest: starting");
            // God mode is switched on if needed and stays on after the run.
            if (!player.InGodMode())
            {
                player.SetGodMode(true);
            }
            Vector3 tile = player.transform.position;
            Vector3 towards = player.transform.forward;
            // The facing is flattened so the tree and the side offsets stay level even when the
            // player looks up or down; away is the horizontal right-hand perpendicular of towards.
            towards.y = 0f;
            towards.Normalize();
            Vector3 away = Vector3.Cross(Vector3.up, towards);
            // The tree stands 6 m ahead at ground height, and every case uses the same spot.
            Vector3 tree = OnGround(tile + towards * 6f);

            // Case 1: a 4 m log beam beside the preferred way, its near end 2 m off the line and its middle 4 m: the middle alone would call the way clear, the whole beam does not.
            yield return Case(1, "a 4 m log beam across the fall line's side, its near end 2 m from the line, its middle 4 m",
                tree, towards, away, "wood_wall_log_4x0.5", count: 1, along: 8f, nearEnd: 2f, preferredKept: false);

            // Case 2: a row of three walls with its near end 2.5 m off the way: the nearest wall's middle is further off than 3 m, its near end is not.
            yield return Case(2, "a row of three walls, its near end 2.5 m from the line, the nearest wall's middle 3.5 m",
                tree, towards, away, "woodwall", count: 3, along: 10f, nearEnd: 2.5f, preferredKept: false);

            // Case 3: the same beam with its near end 4 m off: its middle is 6 m off, so the preferred way is kept — the rule changes nothing where the old one was already safe.
            yield return Case(3, "a 4 m log beam with its near end 4 m from the line: the tree still falls the preferred way",
                tree, towards, away, "wood_wall_log_4x0.5", count: 1, along: 8f, nearEnd: 4f, preferredKept: true);

            Log.Event($"vc_falltest: done, {s_pass} passed, {s_fail} failed");
        }

        /// <summary>
        /// along is how far down the fall line the row sits, nearEnd is the sideways distance to
        /// the row's near edge, and preferredKept says whether the tree is expected to fall
        /// straight along forward.
        /// </summary>
        private static IEnumerator Case(int n, string what, Vector3 treeAt, Vector3 forward, Vector3 right, string prefab,
            int count, float along, float nearEnd, bool preferredKept)
        {
            // made[0] is always the tree and the pieces follow it; the measuring loop below starts
            // at 1 and depends on this order.
            List<GameObject> made = new List<GameObject>();
            try
            {
                GameObject tree = DevHelpers.Spawn("Beech1", treeAt);
                if (tree == null)
                {
                    Check(n, what + ": no Beech1 prefab", false);
                    yield break;
                }
                made.Add(tree);

                GameObject source = ZNetScene.instance.GetPrefab(prefab);
                if (source == null)
                {
                    Check(n, what + ": no " + prefab + " prefab", false);
                    yield break;
                }
                // Measure the piece's footprint once on a scratch copy high up, turn it so its long side runs across the way, and set the pieces side by side one footprint apart.
                Quaternion facing = Quaternion.LookRotation(forward);
                // The scratch copy is put 50 m up so it touches neither the tree nor the ground.
                // The wait of one frame and the SyncTransforms call let its collider bounds
                // reflect the new pose before they are read.
                GameObject probe = UnityEngine.Object.Instantiate(source, treeAt + Vector3.up * 50f, facing);
                yield return null;
                Physics.SyncTransforms();
                Bounds size = Box(probe);
                Vector3 h = size.size;
                // This is the distance from the pivot down to the bottom of the box. A piece whose
                // pivot is set at ground height plus this value rests with its bottom 2 cm above
                // the ground.
                float halfDepth = probe.transform.position.y - size.min.y + 0.02f; // 2 cm of room above the ground
                // The world box's horizontal size is projected on the side and forward directions.
                // For example, a box 4 by 0.5 in x and z, with right (1,0,0) and forward (0,0,1),
                // gives an acrossReach of 4 and an alongReach of 0.5.
                float acrossReach = Mathf.Abs(Vector3.Dot(new Vector3(h.x, 0, h.z), new Vector3(Mathf.Abs(right.x), 0, Mathf.Abs(right.z))));
                float alongReach = Mathf.Abs(Vector3.Dot(new Vector3(h.x, 0, h.z), new Vector3(Mathf.Abs(forward.x), 0, Mathf.Abs(forward.z))));
                Remove(probe);
                // If the long side would run along the fall line, the piece is turned to face
                // right instead and the two reaches swap, so the long side always runs across the
                // way.
                if (alongReach > acrossReach)
                {
                    facing = Quaternion.LookRotation(right);
                    float swap = acrossReach;
                    acrossReach = alongReach;
                    alongReach = swap;
                }
                // Each piece is spaced one across-footprint from the last, so the row's pieces sit
                // edge to edge.
                float step = acrossReach;

                for (int k = 0; k < count; k++)
                {
                    // The k-th piece's middle lies nearEnd + step*(k+0.5) to the side. In case 1,
                    // with nearEnd 2, step 4 and k 0, the middle is 4 m off and the near end 2 m
                    // off.
                    Vector3 at = treeAt + forward * along + right * (nearEnd + step * (k + 0.5f));
                    at.y = ZoneSystem.instance.GetGroundHeight(at) + halfDepth;
                    GameObject piece = UnityEngine.Object.Instantiate(source, at, facing);
                    WearNTear wnt = piece.GetComponent<WearNTear>();
                    if (wnt != null)
                    {
                        wnt.m_noSupportWear = false;
                    }
                    // The pieces are made the local player's.
                    Piece owned = piece.GetComponent<Piece>();
                    if (owned != null && Player.m_localPlayer != null)
                    {
                        // Each piece is marked as created by the local player's ID.
                        owned.SetCreator(Player.m_localPlayer.GetPlayerID(), default);
                    }
                    made.Add(piece);
                }
                // Waiting a frame and syncing again makes the placed pieces' collider bounds
                // current before they are measured.
                yield return null;
                Physics.SyncTransforms();
                List<Bounds> boxes = new List<Bounds>();
                float nearestMiddle = float.MaxValue, nearestEnd = float.MaxValue;
                // Starts at 1 to skip the tree. A zero-size box at the pivot gives the middle's
                // distance, and the full collider box gives the nearest end's distance.
                for (int k = 1; k < made.Count; k++)
                {
                    Bounds b = Box(made[k]);
                    boxes.Add(b);
                    nearestMiddle = Mathf.Min(nearestMiddle, TrunkGap(treeAt, forward, made[k].transform.position, made[k].transform.position));
                    nearestEnd = Mathf.Min(nearestEnd, TrunkGap(treeAt, forward, b.min, b.max));
                }

                // The setup must tell the rules apart: the middles more than 3 m off the way pass the old rule, the near end less than 3 m off fails the new one.
                bool overmiddle = nearestMiddle >= 3.05f;
                bool overEnd = nearestEnd <= 2.95f;
                if (!preferredKept && !(overmiddle && overEnd))
                {
                    Check(n, what + $": setup wrong, the pieces' middles {nearestMiddle:0.00} m and near end {nearestEnd:0.00} m from the line can't tell the rules apart", false);
                    yield break;
                }

                // The tree and the preferred direction are passed, with the remaining arguments
                // null or false; a null result means no fall was planned.
                Vector3? fall = Chopper.PlanFall(tree, forward, null, null, false, null, false);
                if (!fall.HasValue)
                {
                    // Every way would hit a piece: the tree is left standing.
                    Log.Event($"vc_falltest: case {n}: the beech is left standing (every way would hit a building); pieces' middles " +
                        $"{nearestMiddle:0.0} m and near end {nearestEnd:0.0} m from the preferred line");
                    // A tree left standing counts as a pass only when the preferred way was not
                    // expected to be kept.
                    Check(n, what + " (left standing)", !preferredKept);
                    yield break;
                }
                Vector3 falls = fall.Value;
                // The planned direction is flattened and normalised so TrunkGap walks the trunk
                // along the ground.
                falls.y = 0f;
                falls.Normalize();
                float gap = float.MaxValue;
                foreach (Bounds b in boxes)
                {
                    gap = Mathf.Min(gap, TrunkGap(treeAt, falls, b.min, b.max));
                }
                // This is the angle in degrees between the preferred and the planned fall; under 1
                // degree counts as the preferred way.
                float turn = Vector3.Angle(forward, falls);
                Log.Event($"vc_falltest: case {n}: falls {turn:0} degrees off the preferred way; the trunk's nearest piece is {gap:0.00} m " +
                    $"off (pieces' middles {nearestMiddle:0.0} m and near end {nearestEnd:0.0} m from the preferred line)");
                // The trunk keeps 3 m (less 5 cm of slack), and, where the preferred way should be kept, the fall is that way.
                bool ok = gap >= 2.95f && (!preferredKept || turn < 1f);
                Check(n, what + $": the trunk keeps {gap:0.00} m from the pieces (needs 3 m)" +
                    (preferredKept ? $", {turn:0} degrees off the preferred way" : ""), ok);
            }
            finally
            {
                // This runs on every exit, including the early yield break exits, and removes the
                // tree and every piece while skipping any already gone.
                foreach (GameObject o in made)
                {
                    if (o != null) Remove(o);
                }
            }
            // A half-second pause between cases; the early yield break exits skip it.
            yield return new WaitForSeconds(0.5f);
        }

        // The least ground distance between the trunk's line, from the tree out to 20 m along dir, and the box from min to max.
        private static float TrunkGap(Vector3 tree, Vector3 dir, Vector3 min, Vector3 max)
        {
            // Samples the trunk every 5 cm from 0 to 20 m, which is 401 points, and takes each
            // point's distance outside the box in x and z, with 0 inside and y ignored. For
            // example, with the tree at the origin, dir (0,0,1) and a box from x 2 to 6 and z 7.75
            // to 8.25, the point at 8 m gives dx 2 and dz 0, so the gap is 2.
            float best = float.MaxValue;
            for (float dist = 0f; dist <= 20.001f; dist += 0.05f)
            {
                float x = tree.x + dir.x * dist, z = tree.z + dir.z * dist;
                float dx = Mathf.Max(0f, Mathf.Max(min.x - x, x - max.x));
                float dz = Mathf.Max(0f, Mathf.Max(min.z - z, z - max.z));
                best = Mathf.Min(best, Mathf.Sqrt(dx * dx + dz * dz));
            }
            return best;
        }

        private static Bounds Box(GameObject go)
        {
            // Collects only active colliders, refilling the shared buffer.
            go.GetComponentsInChildren(false, s_colliders);
            Bounds? b = null;
            foreach (Collider c in s_colliders)
            {
                // Disabled and trigger colliders are skipped, so only the solid shape is measured.
                if (c == null || !c.enabled || c.isTrigger) continue;
                if (b.HasValue)
                {
                    Bounds grown = b.Value;
                    grown.Encapsulate(c.bounds);
                    b = grown;
                }
                else
                {
                    b = c.bounds;
                }
            }
            // An object with no solid collider yields a zero-size box at its pivot.
            return b ?? new Bounds(go.transform.position, Vector3.zero);
        }

        // The point on the ground under p.
        private static Vector3 OnGround(Vector3 p) => new Vector3(p.x, ZoneSystem.instance.GetGroundHeight(p), p.z);

        private static void Remove(GameObject obj) => TestKit.Remove(obj);

        private static void Check(int n, string what, bool ok)
        {
            if (ok) s_pass++; else s_fail++;
            Log.Event($"vc_falltest: check {n} {(ok ? "PASS" : "FAIL")} {what}");
        }
    }
}
