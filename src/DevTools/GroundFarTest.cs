/*
 * Runs three checks of the builder's levelling, as a coroutine started from the console command,
 * on ground far from the player. It first takes the player to the middle of the current zone. It
 * then digs a spot two zone widths east a metre down, waits for that ground's network owner to let
 * it go, levels it back and checks the heights. Next it checks a levelling that straddles a zone
 * border, with one side owned here and the other by nobody. The pass and fail counts are static;
 * they are reset at each start and logged by the finally block, which also levels both spots back.
 */
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using Jotunn.Entities;
using UnityEngine;
using VikingColonies.Core;

namespace VikingColonies.DevTools
{
    /// <summary>
    /// <c>vc_groundtest</c>: on the flat test world, a patch two zones out is dug, its ground
    /// given up to nobody, and then levelled back the way a builder's levelling goes. That is what
    /// testing the Millstone's paving and the hoe's showed cannot happen: the game gives a zone's
    /// ground away to whoever built on it, so the hoe's levelling, made by us, stopped with its
    /// zone, and what it laid over nobody's ground was kept for no more than a heartbeat, there
    /// being nobody to vouch for it.
    /// </summary>
    /// <remarks>
    /// One thing a headless server cannot be shown: a player near enough to keep a sending network
    /// object is sending it, and one left behind stops. The paving test shows that; this one,the
    /// levelling's own distance and the time it takes, can be tested here.
    /// </remarks>
    internal sealed class GroundFarTestCommand : ConsoleCommand
    {
        public override string Name => "vc_groundtest";
        public override string Help => "VikingColonies (the flat test world): a patch two zones out dug, its ground given up to nobody, then levelled back as a builder levels.";
        public override bool IsCheat => true;

        public override void Run(string[] args)
        {
            var player = Player.m_localPlayer;
            // A local player is needed because the test teleports that player and claims ground
            // from this computer.
            if (player == null || ZNet.instance == null || !TestWorlds.IsFlatTestWorld(ZNet.instance.GetWorldName()))
            {
                Construction.BuildCommand.Print("vc_groundtest: the flat test world only");
                return;
            }
            // The coroutine runs on the plugin's MonoBehaviour so the waits between steps can
            // yield; Run itself returns at once.
            Plugin.Instance.StartCoroutine(GroundFarTest.Run(player));
        }
    }

    internal static class GroundFarTest
    {
        private static int s_pass, s_fail;

        public static IEnumerator Run(Player player)
        {
            s_pass = s_fail = 0;
            Log.Event("vc_groundtest: starting");
            if (!player.InGodMode())
            {
                player.SetGodMode(true);
            }

            // The middle of a zone, so there is a zone to either side of the one the player is in.
            Vector3 middle = ZoneSystem.GetZonePos(ZoneSystem.GetZone(player.transform.position));
            // The target is set 0.5 m above the generated ground height at the zone's centre.
            middle.y = ZoneSystem.instance.GetGroundHeight(middle) + 0.5f;
            // TeleportTo can refuse, so it is retried every half second for at most 21 attempts;
            // after that the run goes on wherever the player is.
            for (int tries = 0; !player.TeleportTo(middle, player.transform.rotation, false) && tries < 20; tries++)
            {
                yield return new WaitForSeconds(0.5f);
            }
            float waited = 0f;
            // The run then allows up to 30 s for the teleport to finish and 2 s more before
            // anything is measured.
            while (player.IsTeleporting() && waited < 30f)
            {
                yield return new WaitForSeconds(0.5f);
                waited += 0.5f;
            }
            yield return new WaitForSeconds(2f);

            // Two zones east: the middle of it, away from anything the game has there (no tree and
            // no rock in a zone's middle), where a player is not sending anything at all.
            Vector3 far = middle + Vector3.right * 2f * ZoneSystem.instance.m_zoneSize;
            // WorldGenerator gives the height with no terrain edits; both levellings are measured
            // against this baseline.
            float world = WorldGenerator.instance.GetHeight(far.x, far.z);
            TerrainComp ground = null;
            TerrainComp edgeFar = null;
            Vector3 edge = Vector3.zero;
            float edgeWorld = 0f;
            // The try holds yield returns with only a finally, which C# iterators allow. The
            // finally runs when the iterator ends, including at the early yield break below.
            try
            {
                // Without GroundShaper ready the test fails at once. The finally then skips both
                // restores, because Ready is false and edge is still zero.
                if (!Construction.GroundShaper.Ready)
                {
                    Check("The game has the hoe's levelling", false);
                    yield break;
                }
                var heightmap = Heightmap.FindHeightmap(far);
                // GetAndCreateTerrainCompiler makes the zone's terrain-edit object if there is
                // none, so there is a network view to claim.
                ground = heightmap != null ? heightmap.GetAndCreateTerrainCompiler() : null;
                var view = ground != null ? ground.GetComponent<ZNetView>() : null;
                // The ground is claimed for this computer before the dig.
                if (view != null && view.IsValid() && !view.IsOwner())
                {
                    view.ClaimOwnership();
                }

                // Dig it to one metre below the world's own ground there, with the ground's
                // ownership as it is now: the builder's owner, where there is one.
                Construction.GroundShaper.Level(new Vector3(far.x, world - 1f, far.z));
                yield return new WaitForSeconds(2f);
                // The height is read back from the game, so it shows what the dig did rather than
                // what was asked.
                float dugTo = ZoneSystem.instance.GetGroundHeight(far);
                // Wait for the ground's owner to give it up, for up to 15 seconds.
                waited = 0f;
                // Dropping the owner is left to the game. If the owner is kept past 15 s, nobody
                // is false and the first check fails whatever the heights.
                while (view != null && view.IsValid() && view.GetZDO().HasOwner() && waited < 15f)
                {
                    yield return new WaitForSeconds(0.5f);
                    waited += 0.5f;
                }
                bool nobody = view != null && view.IsValid() && !view.GetZDO().HasOwner();

                // And back to the world's own ground, by the builder's levelling.
                Construction.GroundShaper.Level(new Vector3(far.x, world, far.z));
                yield return new WaitForSeconds(2f);
                float leveled = ZoneSystem.instance.GetGroundHeight(far);
                // This passes only if the dig came within 0.25 m of one metre down, the owner was
                // gone, and the levelling ended within 0.1 m of the world height. With world
                // 30.00, dugTo 29.10 and leveled 30.05, it passes.
                Check($"A levelling two zones out, where nobody owns the ground, takes (the world's own {world:0.00}, dug to {dugTo:0.00}, " +
                    $"the ground's owner gone: {nobody}, after the levelling {leveled:0.00})",
                    Mathf.Abs(dugTo - (world - 1f)) < 0.25f && nobody && Mathf.Abs(leveled - world) < 0.1f);
                waited = 0f;
                // The wait is repeated because the second levelling came in between; the next
                // check needs both no owner and OwnsGround true.
                while (view != null && view.IsValid() && view.GetZDO().HasOwner() && waited < 15f)
                {
                    yield return new WaitForSeconds(0.5f);
                    waited += 0.5f;
                }
                bool nobodyAgain = view != null && view.IsValid() && !view.GetZDO().HasOwner();
                Check($"Ground nobody runs counts as this computer's to paint an earth floor on (nobody runs it: {nobodyAgain}, ours: {Construction.GroundShaper.OwnsGround(far)})",
                    nobodyAgain && Construction.GroundShaper.OwnsGround(far));

                // A levelling across a zone's edge: the near side's ground run by this computer,
                // the far side's given up to nobody.
                edge = middle + Vector3.right * 1.5f * ZoneSystem.instance.m_zoneSize + Vector3.forward * 20f;
                edgeWorld = WorldGenerator.instance.GetHeight(edge.x, edge.z);
                // These points lie 1.5 m either side of the border, each in a different zone's
                // heightmap.
                Vector3 nearSide = edge - Vector3.right * 1.5f;
                Vector3 farSide = edge + Vector3.right * 1.5f;
                foreach (var where in new[] { nearSide, farSide })
                {
                    var heightmapSpot = Heightmap.FindHeightmap(where);
                    var compSpot = heightmapSpot != null ? heightmapSpot.GetAndCreateTerrainCompiler() : null;
                    var viewSpot = compSpot != null ? compSpot.GetComponent<ZNetView>() : null;
                    // Both sides are claimed first, and only the far side's compiler is kept so
                    // its owner can be watched.
                    if (viewSpot != null && viewSpot.IsValid() && !viewSpot.IsOwner())
                    {
                        viewSpot.ClaimOwnership();
                    }
                    if (where == farSide) edgeFar = compSpot;
                }
                // A single levelling centred on the border reaches into both heightmaps.
                Construction.GroundShaper.Level(new Vector3(edge.x, edgeWorld - 1f, edge.z));
                yield return new WaitForSeconds(2f);
                float dugNear = ZoneSystem.instance.GetGroundHeight(nearSide);
                float dugFar = ZoneSystem.instance.GetGroundHeight(farSide);
                var farView = edgeFar != null ? edgeFar.GetComponent<ZNetView>() : null;
                waited = 0f;
                while (farView != null && farView.IsValid() && farView.GetZDO().HasOwner() && waited < 15f)
                {
                    yield return new WaitForSeconds(0.5f);
                    waited += 0.5f;
                }
                bool farNobody = farView != null && farView.IsValid() && !farView.GetZDO().HasOwner();
                var nearHeightmap = Heightmap.FindHeightmap(nearSide);
                // The terrain compiler is looked up at the heightmap's own position. The pattern
                // matches bind only non-null values, so any missing piece makes nearOurs false.
                bool nearOurs = nearHeightmap != null
                            && TerrainComp.FindTerrainCompiler(nearHeightmap.transform.position) is TerrainComp nearComp
                            && nearComp.GetComponent<ZNetView>() is ZNetView nearView
                            && nearView.IsValid() && nearView.IsOwner();
                // And again, to the world's own ground on both sides.
                Construction.GroundShaper.Level(new Vector3(edge.x, edgeWorld, edge.z));
                yield return new WaitForSeconds(2f);
                float nearEvened = ZoneSystem.instance.GetGroundHeight(nearSide);
                float farEvened = ZoneSystem.instance.GetGroundHeight(farSide);
                // Each dig only has to reach 0.5 m down on its side, but both sides must come back
                // within 0.1 m of the world height.
                Check($"A levelling across a zone's edge, one side ours and the other nobody's, takes on both (the world's own {edgeWorld:0.00}, dug to " +
                    $"{dugNear:0.00} and {dugFar:0.00}, ours on the near side: {nearOurs}, nobody's on the far side: {farNobody}, after {nearEvened:0.00} and {farEvened:0.00})",
                    dugNear < edgeWorld - 0.5f && dugFar < edgeWorld - 0.5f && nearOurs && farNobody
                    && Mathf.Abs(nearEvened - edgeWorld) < 0.1f && Mathf.Abs(farEvened - edgeWorld) < 0.1f);
            }
            finally
            {
                // The first spot is claimed again before it is levelled back to the world height.
                var view = ground != null ? ground.GetComponent<ZNetView>() : null;
                if (view != null && view.IsValid() && !view.IsOwner())
                {
                    view.ClaimOwnership();
                }
                if (Construction.GroundShaper.Ready)
                {
                    Construction.GroundShaper.Level(new Vector3(far.x, world, far.z));
                }
                // If edge is still zero, the border test was never reached and there is nothing to
                // restore there.
                if (Construction.GroundShaper.Ready && edge != Vector3.zero)
                {
                    Construction.GroundShaper.Level(new Vector3(edge.x, edgeWorld, edge.z));
                }
                Log.Event($"vc_groundtest: done {s_pass} passed, {s_fail} failed");
            }
        }

        /// <summary>
        /// Counts one result and logs it; the totals appear in the finally's summary line.
        /// </summary>
        private static void Check(string what, bool ok)
        {
            if (ok) s_pass++; else s_fail++;
            Log.Event("vc_groundtest: " + (ok ? "PASS" : "FAIL") + " " + what);
        }
    }
}
