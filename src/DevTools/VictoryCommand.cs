/*
 * Two cheat console commands for test worlds. vc_victory either switches celebrations off or on,
 * sets the day clock, or drives the town hall module of the colony the player stands in. Its away
 * mode teleports the player 110 m out and logs where they land. vc_celebrationtest starts the
 * CelebrationTest coroutine for one named part or for all of them.
 */
using System;
using System.Collections;
using System.Globalization;
using Jotunn.Entities;
using UnityEngine;
using VikingColonies.Buildings;
using VikingColonies.Construction;

namespace VikingColonies.DevTools;

/// <summary>
/// Tests the home-coming toast and the celebration in a test world: off | on | home (this player comes home now) | toast (tonight) | away (110 m out from the camp, out of the colony) | clock F (the day clock running from time of day F, 0 to 1).
/// </summary>
internal sealed class VictoryCommand : ConsoleCommand
{
    public override string Name => "vc_victory";
    public override string Help =>
        "VikingColonies (test worlds): vc_victory off|on (no celebration starts this session, or again), " +
        "home (this player comes home now), toast (tonight), away (110 m out from the camp, out of the colony), clock F (the clock running from time of day F, forward).";
    public override bool IsCheat => true;

    public override void Run(string[] args)
    {
        // The test-world check comes before any argument is read, so every mode is refused
        // elsewhere.
        if (DevHelpers.RefuseOutsideTestWorld("vc_victory")) return;
        string mode = args.Length > 0 ? args[0].ToLowerInvariant() : "";
        if (mode == "off" || mode == "on")
        {
            // "off" sets the flag; "on" clears it.
            TownHallModule.VictoryOffForTest = mode == "off";
            Log.Event("vc_victory: " + mode);
            return;
        }
        if (mode == "clock")
        {
            // A missing or unparsable F becomes -1, which falls outside [0, 1) and prints the
            // usage line.
            float at = args.Length > 1 && float.TryParse(args[1], NumberStyles.Float, CultureInfo.InvariantCulture, out float t) ? t : -1;
            Log.Event(at >= 0 && at < 1 ? RunningClock(at) : "vc_victory: clock F, a time of day from 0 to 1");
            return;
        }
        Player player = Player.m_localPlayer;
        // A null player looks up the colony named by an empty string.
        ColonyBuilding hall = ColonyBuilding.FindTownHall(player != null ? ColonyAreas.ColonyAt(player.transform.position) : "");
        TownHallModule module = hall != null ? hall.GetComponent<TownHallModule>() : null;
        // Both a missing module and an unknown mode print the same usage line.
        if (module == null || (mode != "home" && mode != "toast" && mode != "away"))
        {
            BuildCommand.Print("vc_victory: off|on, or home|toast|away standing in a colony");
            return;
        }
        if (mode == "away")
        {
            // The target lies 110 m along the hall's forward direction.
            Vector3 away = hall.transform.position + hall.transform.forward * 110f;
            GotoCommand.Go(player, away, hall.transform.position);
            Plugin.Instance.StartCoroutine(SayWhereWhenLanded(player, hall.transform));
            return;
        }
        module.VictoryForTest(mode);
        Log.Event("vc_victory: " + mode + " (" + module.VictoryNow?.Encode() + ")");
    }

    /// <summary>The day clock running on from the time of day given: net time moved forward to it, and the debug time of day switched off.</summary>
    internal static string RunningClock(float at)
    {
        if (EnvMan.instance == null || ZNet.instance == null) return "vc_victory: clock, no world";
        double day = EnvMan.instance.m_dayLengthSec;
        double now = ZNet.instance.GetTimeSeconds();
        // Start of the current day plus the fraction given. With a 1200 s day, now = 3000 s and at
        // = 0.25, this gives 2400 + 300 = 2700, which is earlier than now, so it becomes 3900. The
        // clock therefore only moves forward, by less than one day.
        double onThen = Math.Floor(now / day) * day + (double)at * day;
        if (onThen < now) onThen += day;
        // Debug time of day is turned off so the moved net time drives the clock.
        EnvMan.instance.m_debugTimeOfDay = false;
        ZNet.instance.SetNetTime(onThen);
        return string.Format("vc_victory: clock running from {0:0.00} of day {1} ({2:0} s on)", at, EnvMan.instance.GetDay(onThen), onThen - now);
    }

    private static IEnumerator SayWhereWhenLanded(Player p, Transform hall)
    {
        yield return new WaitForSecondsRealtime(0.5f);
        // After a half-second start, polls every quarter second for up to 20 s while teleporting,
        // then waits one more second before reading the position.
        for (float waited = 0; p != null && p.IsTeleporting() && waited < 20f; waited += 0.25f) yield return new WaitForSecondsRealtime(0.25f);
        yield return new WaitForSecondsRealtime(1f);
        if (p == null || hall == null) yield break;
        Vector3 at = p.transform.position;
        Log.Event(string.Format("vc_victory: away, the player {0:0} m from the camp at ({1:0}, {2:0})", Vector3.Distance(at, hall.position), at.x, at.z));
    }
}

/// <summary>Tests the celebration end to end, in a test world: vc_celebrationtest all|home|raisehut|toast (one part).</summary>
internal sealed class CelebrationTestCommand : ConsoleCommand
{
    public override string Name => "vc_celebrationtest";
    public override string Help => "VikingColonies (test worlds): a camp, a Longhouse and huts here; a boss falls, you come home, the toast, Raise every hut. Removes what it made.";
    public override bool IsCheat => true;

    public override void Run(string[] args)
    {
        Player player = Player.m_localPlayer;
        if (player == null || DevHelpers.RefuseOutsideTestWorld("vc_celebrationtest")) return;
        // With no argument the part defaults to "all".
        Plugin.Instance.StartCoroutine(CelebrationTest.Run(player, args.Length > 0 ? args[0].ToLowerInvariant() : "all"));
    }
}
