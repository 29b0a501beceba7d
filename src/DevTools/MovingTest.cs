/*
 * Three console checks for test worlds. MomentTest.Run is a coroutine that saves three colony
 * settings and forces them on, and takes over the time of day. It places a Town Hall and a
 * Longhouse, waits for settlers, then moves the clock through dawn, evening, going in and a raid.
 * Times measures each settler at each step, and Report and Check score the results into shared
 * static counters. A finally block restores everything and removes what was placed.
 * MovedSettingCommand plants an old config key through BepInEx and later checks that a restart
 * moved it; NearTellTestCommand only gates on a test world and starts another coroutine.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx.Configuration;
using HarmonyLib;
using Jotunn.Entities;
using UnityEngine;
using VikingColonies.AI;
using VikingColonies.Buildings;
using VikingColonies.Citizens;
using VikingColonies.Config;
using VikingColonies.Construction;
using VikingColonies.Core;

namespace VikingColonies.DevTools
{
  /// <summary>
  ///   vc_momenttest: settlers go in for the night, come out at dawn and begin the evening
  ///   each at their own moment, spread over that moment's window; in a raid everyone takes
  ///   shelter at once.
  /// </summary>
  internal static class MomentTest
  {
    /// <summary>
    /// Pass and fail totals shared by Check and the closing message; they are static, so Run resets
    /// them at the start of every run.
    /// </summary>
    private static int s_pass;
    private static int s_fail;

    /// Places a Town Hall and a Longhouse, waits for the first settlers, then walks the
    /// clock through dawn, evening, nightfall and a raid, and reports each.
    public static IEnumerator Run(Player player)
    {
      s_pass = s_fail = 0;
      Log.Event("vc_momenttest: starting");
      if (!player.InGodMode()) player.SetGodMode(true);
      // The player's own values are kept so the finally block can put them back whether the run
      // passes, fails or stops early.
      bool wasShelter = ColonyConfig.SettlersShelterInRaids.Value;
      bool wasNight = ColonyConfig.SettlersGoIndoorsAtNight.Value;
      bool wasEvening = ColonyConfig.EveningGathering.Value;
      ColonyConfig.SettlersShelterInRaids.Value = true;
      ColonyConfig.SettlersGoIndoorsAtNight.Value = true;
      ColonyConfig.EveningGathering.Value = true;
      // With the debug flag set, the clock follows m_debugTime as a fraction of the day, and 0.5
      // is the midday the steps below return to.
      EnvMan.instance.m_debugTimeOfDay = true;
      EnvMan.instance.m_debugTime = 0.5f;
      Vector3 origin = player.transform.position;
      Vector3 dir = player.transform.forward;
      Vector3 right = player.transform.right;
      // Flattening before normalising keeps every placement offset horizontal even when the player
      // is looking up or down.
      dir.y = 0f;
      dir.Normalize();
      ColonyBuilding hall = null;
      ColonyBuilding longhouse = null;
      string colony = "";
      // In an iterator, a yield break or an abandoned coroutine still runs the finally block, so
      // every early exit below still cleans up.
      try
      {
        DevHelpers.ClearMonsters(origin);
        hall = DevHelpers.Place(BuildingTypes.TownHall.PrefabName, origin + dir * 8f,
          Quaternion.identity, player.GetPlayerID(), 0f);
        if (hall == null) { MomentTest.Check("Town Hall placed", false); yield break; }
        colony = hall.ColonyId;
        DevHelpers.KeepNothing(hall);
        Vector3 h = hall.transform.position;
        // Four candidate spots around the hall, each dropped to ground height; the first whose
        // verdict is not Red wins. If none qualifies, FirstOrDefault gives Vector3.zero, which the
        // next statement treats as no site.
        Vector3 site = new Vector3[]
          {
            h - dir *16f, h + dir * 18f, h - right * 18f,
            h + right * 20f
          }
          .Select(p => new Vector3(p.x, ZoneSystem.instance.GetGroundHeight(p), p.z))
          .FirstOrDefault(p =>
          {
            SiteVerdict g = DevHelpers.Judge(BuildingTypes.Longhouse, p, Quaternion.identity);
            return g != null && g.Colour != SiteColour.Red;
          });
        longhouse = site != Vector3.zero
          ? DevHelpers.Place(BuildingTypes.Longhouse.PrefabName, site,
              Quaternion.identity, player.GetPlayerID(), 0f)
          : null;
        ConstructionModule frame = longhouse != null
          ? longhouse.GetComponent<ConstructionModule>()
          : null;
        // Waits up to 15 s for the construction order to appear so FinishNow has something to
        // complete, then up to 40 s more for IsBuilt.
        for (float t = 0f; t < 15f; t += 0.5f)
        {
          if (frame == null || frame.Order != null) break;
          yield return new WaitForSeconds(0.5f);
        }
        if (frame != null && frame.Order != null) frame.FinishNow();
        for (float t = 0f; t < 40f; t += 0.5f)
        {
          if (frame == null || frame.IsBuilt) break;
          yield return new WaitForSeconds(0.5f);
        }
        var citizens = new List<Citizen>();
        // The list starts empty, so at least one wait always happens; the loop runs until four
        // locally owned settlers exist and none is still arriving, or 90 s pass.
        for (float t = 0f; t < 90f
            && (citizens.Count < 4 || citizens.Any(c => c.Record.Arriving)); t += 0.5f)
        {
          yield return new WaitForSeconds(0.5f);
          citizens = Citizen.All.Where(c => c != null && c.ColonyId == colony
            && c.IsOwner).ToList();
        }
        MomentTest.Check("A Longhouse and the first settlers ("
                         + citizens.Count + ", the Longhouse built "
                         + (frame != null && frame.IsBuilt) + ")",
          citizens.Count >= 4 && frame != null && frame.IsBuilt);
        // The timing checks need at least four settlers (Report demands it) and a finished
        // Longhouse, so nothing further is tried without them.
        if (citizens.Count < 4 || frame == null || !frame.IsBuilt) yield break;
        List<CitizenAI> ais = citizens.Select(c => c.GetComponent<CitizenAI>()).ToList();
        float dayLength = EnvMan.instance.m_dayLengthSec;
        // Late night: waits up to 90 s until every settler is both marked indoors for the night
        // and actually inside, then gives 5 s to settle.
        EnvMan.instance.m_debugTime = 0.9f;
        for (float t = 0f; t < 90f && ais.Any(a =>
            a.IndoorsForTest != IndoorReason.Night || !a.InsideForTest); t += 0.5f)
        {
          yield return new WaitForSeconds(0.5f);
        }
        yield return new WaitForSeconds(5f);
        // Dawn: each comes out at their own moment.
        EnvMan.instance.m_debugTime = 0.2505f;
        Dictionary<CitizenAI, float> dawn = null;
        // Unity runs a yielded IEnumerator to completion before resuming, so dawn is already set
        // by the callback when Report reads it.
        yield return MomentTest.Times(ais, a => a.IndoorsForTest != IndoorReason.Night,
          50f, d => dawn = d);
        MomentTest.Report("dawn", dawn, ais.Count, 45f,
          MomentTest.Spread(40f));
        // Back to midday, then on to just before the evening.
        EnvMan.instance.m_debugTime = 0.5f;
        yield return new WaitForSeconds(5f);
        EnvMan.instance.m_debugTime = 0.7005f;
        Dictionary<CitizenAI, float> evening = null;
        yield return MomentTest.Times(ais, a => a.EveningBegunForTest,
          OwnMoment.Window(Moment.Evening, dayLength) + 15f, d => evening = d);
        MomentTest.Report("the evening", evening, ais.Count,
          OwnMoment.Window(Moment.Evening, dayLength) + 5f,
          MomentTest.Spread(OwnMoment.Window(Moment.Evening, dayLength)));
        // Going in for the night: each within the window before nightfall. The sky is
        // moved forward step by step and the time each settler went in is noted.
        float inWindow = OwnMoment.Window(Moment.GoingIn, dayLength);
        // The sky advances by markBy each quarter-second poll, so it reaches 0.75 after inWindow +
        // 6 real seconds: with inWindow 30 it starts 36 × 4 = 144 steps before 0.75 and gets there
        // after 36 s of the loop's 45 s limit.
        float markBy = 0.25f / (dayLength * 1.4f);
        float skyAt = 0.75f - (inWindow + 6f) / (dayLength * 1.4f);
        var wentIn = new Dictionary<CitizenAI, float>();
        for (float t = 0f; t < inWindow + 15f && wentIn.Count < ais.Count; t += 0.25f)
        {
          EnvMan.instance.m_debugTime = skyAt;
          yield return new WaitForSeconds(0.25f);
          foreach (CitizenAI a in ais.Where(a => a != null && !wentIn.ContainsKey(a)
                                     && a.IndoorsForTest == IndoorReason.Night))
          {
            // Each settler is stamped with the sky time at the poll when it was first seen going
            // in for the night, not the real time.
            wentIn[a] = skyAt;
          }
          skyAt += markBy;
        }
        // The remaining day fraction before 0.75 is turned by OwnMoment.DaySeconds into seconds
        // before nightfall, so negative values mean after it.
        List<float> seconds = wentIn.Values
          .Select(f => OwnMoment.DaySeconds(0.75f - f, dayLength)).ToList();
        // The count test comes first, and ais holds at least four settlers, so Max and Min are
        // only reached when the list is not empty. The −1.5 s bound allows a poll's lag past
        // nightfall.
        bool ok = wentIn.Count == ais.Count && seconds.Max() <= inWindow + 1f
          && seconds.Min() >= -1.5f && seconds.Max() - seconds.Min() >= MomentTest.Spread(inWindow);
        MomentTest.Check("Going in for the night: each at their own moment, up to "
                         + $"{OwnMoment.Window(Moment.GoingIn, dayLength):0} s before nightfall and never after "
                         + $"({wentIn.Count} of {ais.Count} went in; seconds before nightfall: "
                         + string.Join(", ", seconds.Select(b => b.ToString("0.0"))) + ")", ok);
        // Back to midday: everyone comes out again.
        EnvMan.instance.m_debugTime = 0.5f;
        // Waits up to 60 s for everyone to leave before the raid, so raid shelter is not confused
        // with night shelter.
        for (float t = 0f; t < 60f && ais.Any(a => a.IndoorsForTest != IndoorReason.None); t += 0.5f)
        {
          yield return new WaitForSeconds(0.5f);
        }
        DevHelpers.ClearMonsters(origin);
        // And the raid: everyone takes shelter at once, and none waits for a moment.
        AI.CitizenAI.RaidForTest = true;
        Dictionary<CitizenAI, float> raidIn = null;
        yield return MomentTest.Times(ais, a => a.IndoorsForTest == IndoorReason.Raid,
          10f, d => raidIn = d);
        // Passing needs every settler marked for the raid within 1 s; the count test comes first,
        // so Max only runs on a full, non-empty set.
        MomentTest.Check("A raid: everyone takes shelter at once, nobody waits for a moment "
                         + $"({raidIn.Count} of {ais.Count}; seconds: "
                         + string.Join(", ", raidIn.Values.Select(v => v.ToString("0.0"))) + ")",
          raidIn.Count == ais.Count && raidIn.Values.Max() <= 1f);
        // Waits until all are physically inside, then 3 s, so the raid's end is timed from a
        // settled state.
        for (float t = 0f; t < 60f && ais.Any(a => !a.InsideForTest); t += 0.5f)
        {
          yield return new WaitForSeconds(0.5f);
        }
        yield return new WaitForSeconds(3f);
        // The raid ends: out again, each at their own moment.
        AI.CitizenAI.RaidForTest = false;
        Dictionary<CitizenAI, float> raidOut = null;
        // Monsters are cleared every 5 s while settlers come back out.
        yield return MomentTest.Times(ais, a => a.IndoorsForTest != IndoorReason.Raid,
          40f, d => raidOut = d, every5s: () => DevHelpers.ClearMonsters(origin));
        MomentTest.Report("a raid's end", raidOut, ais.Count,
          35f, MomentTest.Spread(30f));
      }
      finally
      {
        AI.CitizenAI.RaidForTest = false;
        EnvMan.instance.m_debugTimeOfDay = false;
        ColonyConfig.SettlersShelterInRaids.Value = wasShelter;
        ColonyConfig.SettlersGoIndoorsAtNight.Value = wasNight;
        ColonyConfig.EveningGathering.Value = wasEvening;
        if (longhouse != null) Remove(longhouse.gameObject);
        if (hall != null) Remove(hall.gameObject);
        // Settlers are matched by their record's colony rather than IsOwner, so ones not owned
        // here are removed too.
        foreach (Citizen c in Citizen.All.Where(c => c != null && c.Record.ColonyId == colony)
                                .ToList()) Remove(c.gameObject);
        DevHelpers.RemoveOrphanPieces(origin);
        Log.Event($"vc_momenttest: done — {s_pass} passed, {s_fail} failed");
        Player.m_localPlayer?.Message(MessageHud.MessageType.Center,
          $"vc_momenttest: {s_pass} passed, {s_fail} failed");
      }
    }

    /// Polls every quarter second until each settler meets the condition or the time runs
    /// out, and hands over the seconds at which each first met it.
    private static IEnumerator Times(List<CitizenAI> ais,
      Func<CitizenAI, bool> done, float most,
      Action<Dictionary<CitizenAI, float>> result,
      Action every5s = null)
    {
      // Times are the loop's own count in quarter-second steps, not measured time; the first check
      // comes before any wait, so a settler already done reads 0. Null entries never count, so a
      // destroyed settler leaves the result short.
      var times = new Dictionary<CitizenAI, float>();
      for (float t = 0f; t <= most && times.Count < ais.Count; t += 0.25f)
      {
        foreach (CitizenAI a in ais.Where(a => a != null
                                   && !times.ContainsKey(a) && done(a)))
        {
          times[a] = t;
        }
        // t grows in exact quarter steps, so Repeat is zero at 0, 5, 10 … and the callback fires
        // exactly then.
        if (every5s != null && Mathf.Repeat(t, 5f) < 0.01f) every5s();
        yield return new WaitForSeconds(0.25f);
      }
      // The result is always handed over, even when time ran out, so callers see partial counts.
      result(times);
    }

    /// <summary>
    /// Minimum gap between the first and last settler that counts as staggered: a 30 s window gives
    /// 2 s.
    /// </summary>
    private static float Spread(float window) => window / 15f;

    private static void Report(string moment, Dictionary<CitizenAI, float> times, int expected,
      float within, float spread)
    {
      // A missing result becomes an empty list, which fails because expected is never below four
      // here.
      var seconds = times == null
        ? new List<float>()
        : times.Values.OrderBy(v => v).ToList();
      // The count tests come first, so Last and First only run on a list that is not empty.
      bool ok = seconds.Count == expected && seconds.Count >= 4
        && seconds.Last() <= within && seconds.Last() - seconds.First() >= spread;
      MomentTest.Check($"At {moment} each goes at their own moment: over {spread:0.0} s or more and "
                       + $"all within {within:0} s ({seconds.Count} of {expected}; seconds: "
                       + string.Join(", ", seconds.Select(s => s.ToString("0.0"))) + ")", ok);
    }

    private static void Remove(GameObject go) { TestKit.Remove(go); }

    private static void Check(string what, bool ok)
    {
      if (ok) s_pass++; else s_fail++;
      Log.Event("vc_momenttest: " + (ok ? "PASS" : "FAIL") + " " + what);
    }
  }

  /// <summary>vc_movedsettingtest write|check (test worlds) — puts the old Lumberjack.LearningRate
  /// line into the settings file (restart the game afterwards to load it), or says whether a restart
  /// read it under its new name: it must be in the file no more, held by BepInEx no longer, and the
  /// Colony section's LearningRate must be 0.75 in the open game.</summary>
  internal sealed class MovedSettingCommand : ConsoleCommand
  {
    public override string Name => "vc_movedsettingtest";
    public override string Help =>
      "VikingColonies (test worlds): 'vc_movedsettingtest write' puts the old Lumberjack.LearningRate "
      + "line into the settings file (restart the game to load it); 'vc_movedsettingtest check' says "
      + "whether it moved";
    public override bool IsCheat => true;
    /// <summary>
    /// Must stay in step with the 0.75f that check mode compares against.
    /// </summary>
    public const string OldValue = "0.75";

    public override void Run(string[] args)
    {
      if (DevHelpers.RefuseOutsideTestWorld(Name)) return;
      ConfigFile file = Plugin.Instance.Config;
      // BepInEx keeps the lines from the file that no bound setting claims under this non-public
      // property, and Save writes them back; the result is null if it can't be read or has another
      // type.
      var orphans = AccessTools.Property(typeof(ConfigFile), "OrphanedEntries")
        ?.GetValue(file, null) as Dictionary<ConfigDefinition, string>;
      var old = new ConfigDefinition("Lumberjack", "LearningRate");
      // With no argument, mode does not match either branch, and the usage message is printed.
      string mode = args != null && args.Length > 0 ? args[0] : "";
      if (mode == "write")
      {
        if (orphans == null) { BuildCommand.Print("vc_movedsettingtest: FAIL BepInEx's old lines can't be reached here"); return; }
        orphans[old] = MovedSettingCommand.OldValue;
        // Saving writes the planted orphan into the file, where the next start finds it under the
        // old section and key.
        file.Save();
        BuildCommand.Print($"vc_movedsettingtest: wrote {old.Section}.{old.Key} = 0.75 to {Path.GetFileName(file.ConfigFilePath)}");
        return;
      }
      if (mode == "check")
      {
        bool inFile = MovedSettingCommand.InFile(file.ConfigFilePath, old);
        // If the orphan table can't be read, it counts as not holding the line.
        bool inOrphans = orphans != null && orphans.ContainsKey(old);
        string shown = ColonyConfig.LearningRate?.GetSerializedValue() ?? "(none)";
        // Invariant parsing keeps "0.75" readable on machines whose culture uses a decimal comma;
        // values within 0.001 of 0.75 pass.
        bool ok = !inFile && !inOrphans
          && float.TryParse(shown, System.Globalization.NumberStyles.Float,
            System.Globalization.CultureInfo.InvariantCulture, out float value)
          && Mathf.Abs(value - 0.75f) < 0.001f;
        BuildCommand.Print($"vc_movedsettingtest: {(ok ? "PASS" : "FAIL")} the old line moved "
          + $"(in the file: {(inFile ? "yes" : "no")}; held by BepInEx: {(inOrphans ? "yes" : "no")}; "
          + $"Colony.LearningRate = {shown})");
        return;
      }
      BuildCommand.Print("vc_movedsettingtest: say 'write' or 'check'");
    }

    /// <summary>
    /// A small INI scan that tracks the current [section], skips # comments and lines without '=',
    /// and compares the text before the first '=', trimmed, to the key. "[Lumberjack]" followed by
    /// "LearningRate = 0.75" returns true, and a missing file returns false.
    /// </summary>
    private static bool InFile(string path, ConfigDefinition old)
    {
      if (!File.Exists(path)) return false;
      string section = "";
      foreach (string raw in File.ReadAllLines(path))
      {
        string line = raw.Trim();
        if (line.StartsWith("[") && line.EndsWith("]")) { section = line.Substring(1, line.Length - 2); continue; }
        if (line.StartsWith("#") || !line.Contains("=")) continue;
        if (section == old.Section && line.Substring(0, line.IndexOf('=')).Trim() == old.Key) return true;
      }
      return false;
    }
  }

  /// <summary>vc_neartest (test worlds) — a settler's tell to the players near reaches this
  /// player through the network message, worded here, once per thing, and not from far.</summary>
  internal sealed class NearTellTestCommand : ConsoleCommand
  {
    public override string Name => "vc_neartest";
    public override string Help =>
      "VikingColonies (test worlds): a settler's tell to the players near reaches this player "
      + "through the network message, worded here, once per thing, and not from far.";
    public override bool IsCheat => true;

    public override void Run(string[] args)
    {
      // The command checks the world directly and also requires a local player, since the test
      // runs from that player.
      if (ZNet.instance == null || !TestWorlds.IsTestWorld(ZNet.instance.GetWorldName())
          || Player.m_localPlayer == null)
      {
        BuildCommand.Print("vc_neartest: test worlds only, with a player");
        return;
      }

      // The test runs as a coroutine on the plugin, so it continues after the command returns.
      Plugin.Instance.StartCoroutine(NearTellTest.Run(Player.m_localPlayer));
    }
  }
}
