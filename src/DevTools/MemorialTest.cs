/*
 * Runs a self-checking test of the colony memorial and the return of the dead, along with a short
 * camera run that shows a lone stone from three angles. Run founds a camp in front of the player
 * and then kills four of its settlers in turn: one with the return off, one with it on, one far
 * from the player's camp with the camp still loaded, and one with the camp unloaded. After each
 * death it reads the camp's saved strings straight from its ZDO to see what was recorded. Every
 * result goes through Check, which updates the shared pass and fail counters, and the finally
 * block restores the config and removes everything the run made.
 */
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Configuration;
using UnityEngine;
using VikingColonies.AI;
using VikingColonies.Buildings;
using VikingColonies.Citizens;
using VikingColonies.Colony;
using VikingColonies.Core;

namespace VikingColonies.DevTools
{
    /// <summary>
    /// `vc_memorialtest` — the memorial stone and the dead who come back, tested
    /// where they are used: an official camp, its Town Hall, its stone on the
    /// field, with the return switched off (dead stay dead and named) and on
    /// (back the next morning, their line returned), deaths and Saga lines
    /// reaching a camp that is not loaded. God mode. Removes everything it
    /// made and puts the return back to its value; `done` sits on the summary line.
    /// </summary>
    internal static class MemorialTest
    {
        /// <summary>
        /// Puts a stone 7 m ahead along the flattened camera or player heading, facing back toward
        /// the player, then turns it to 0, 90 and 180 degrees with 2 seconds between turns; each
        /// turn runs ShotCommand with a name ending in the angle, so the three names end in 0, 90
        /// and 180.
        /// </summary>
        public static IEnumerator Show(Player player)
        {
            GameObject prefab = ZNetScene.instance.GetPrefab("vc_memorial");
            Vector3 forward = GameCamera.instance != null
                ? GameCamera.instance.transform.forward : player.transform.forward;
            forward.y = 0f;
            forward.Normalize();
            Vector3 stand = player.transform.position + forward * 7f;
            stand.y = ZoneSystem.instance.GetGroundHeight(stand);
            GameObject stone =
                prefab != null ? Object.Instantiate(prefab, stand, Quaternion.LookRotation(-forward)) : null;
            float[] turns = { 0f, 90f, 180f };
            for (int i = 0; i < turns.Length; i++)
            {
                if (stone != null) stone.transform.rotation = Quaternion.LookRotation(-forward) * Quaternion.Euler(0f, turns[i], 0f);
                yield return new WaitForSeconds(2f);
                new ShotCommand().Run(new[] { "memorial-runestone-" + turns[i].ToString("0") });
            }
            yield return new WaitForSeconds(1f);
            if (stone != null) Remove(stone);
            Log.Event("vc_memorialtest: shown (" + (stone != null ? "a stone" : "no stone") + ")");
        }

        /// <summary>
        /// Returns null when the object is null, has no ZNetView, or its view is not valid, so
        /// every caller must handle a null ZDO.
        /// </summary>
        private static ZDO Zdo(GameObject go)
        {
            ZNetView nv = go != null ? go.GetComponent<ZNetView>() : null;
            return nv != null && nv.IsValid() ? nv.GetZDO() : null;
        }

        /// <summary>
        /// A missing hall or ZDO falls back to the same empty default as a missing vc_fallen key,
        /// so this never returns null to the checks.
        /// </summary>
        private static FallenList Fallen(ColonyBuilding hall) =>
            FallenList.Decode(Zdo(hall != null ? hall.gameObject : null)?.GetString("vc_fallen", "") ?? "");

        private static string Words(GameObject stone) =>
            Zdo(stone)?.GetString("vc_memorial_words", "") ?? "";

        /// <summary>
        /// Returns a fresh FallenLine when no line carries the name, so the wait for the returned
        /// mark can read Returned without a null check.
        /// </summary>
        private static FallenLine StoneLine(GameObject stone, string name) =>
            FallenList.Decode(Words(stone)).Lines.FirstOrDefault(l => l.Name == name) ?? new FallenLine();

        /// <summary>
        /// Polls every 0.5 s for at most 30 s, which is 60 polls, and stops once time skipping has
        /// ended and the day number has moved past the one read before the skip.
        /// </summary>
        private static IEnumerator SkipToMorning()
        {
            int day = EnvMan.instance.GetDay();
            EnvMan.instance.SkipToMorning();
            for (float t = 0f; t < 30f && (EnvMan.instance.IsTimeSkipping() || EnvMan.instance.GetDay() == day); t += 0.5f)
                yield return new WaitForSeconds(0.5f);
            Log.Event($"vc_memorialtest: skipped to the morning of day {EnvMan.instance.GetDay()}");
        }

        /// <summary>
        /// Put a settler where the test wants them: one with a CitizenAI moves
        /// with CitizenAI.PlaceForTest, one without is set there directly.
        /// </summary>
        private static void MoveSettler(Citizen settler, Vector3 to)
        {
            if (settler == null || settler.Body == null) return;
            ZNetView znv = settler.GetComponent<ZNetView>();
            // Ownership is claimed first, because only the owner's position write is the one that
            // takes effect.
            if (znv != null && znv.IsValid() && !znv.IsOwner()) znv.ClaimOwnership();
            // Owning the ZDO and writing its position places the settler
            // there, wherever they were before.
            if (znv != null && znv.IsValid()) znv.GetZDO().SetPosition(to);
            CitizenAI ai = settler.GetComponent<CitizenAI>();
            if (ai != null) { ai.PlaceForTest(to); return; }
            // A settler without a CitizenAI is set 0.1 m above the target instead, so it does not
            // start inside the ground.
            to += Vector3.up * 0.1f;
            settler.transform.position = to;
            Rigidbody rb = settler.GetComponent<Rigidbody>();
            // The rigidbody is set to the same point and its velocity is cleared, so earlier
            // motion does not carry the body away from the new spot.
            if (rb != null) { rb.position = to; rb.linearVelocity = Vector3.zero; }
        }

        /// <summary>
        /// Builds one enemy hit of 10000 slash damage at the victim's position; the attacker is set
        /// only when a monster exists, and the unloaded-camp death passes null on purpose.
        /// </summary>
        private static HitData KillHit(Citizen victim, Character monster)
        {
            HitData hit = new HitData();
            hit.m_damage.m_slash = 10000f;
            hit.m_hitType = HitData.HitType.EnemyHit;
            hit.m_point = victim.transform.position;
            if (monster != null) hit.SetAttacker(monster);
            return hit;
        }

        private static void Remove(GameObject go) => TestKit.Remove(go);

        /// <summary>
        /// Shared by every Check call and reset only at the start of Run, so Show leaves them
        /// untouched and overlapping runs would mix their counts.
        /// </summary>
        private static int s_pass;
        private static int s_fail;

        private static void Check(string what, bool ok)
        {
            if (ok) s_pass++; else s_fail++;
            Log.Event("vc_memorialtest: " + (ok ? "PASS" : "FAIL") + " " + what);
        }

        /// <summary>
        /// A camp needs at least four settlers here, because the four scenarios each use one of
        /// settlers[0] to settlers[3]; byname first raises the first victim's felled deed to the
        /// first byname mark before the killing blow.
        /// </summary>
        public static IEnumerator Run(Player player, bool byname = false)
        {
            s_fail = s_pass = 0;
            Log.Event("vc_memorialtest: starting");
            // God mode keeps the player alive while monsters are spawned nearby.
            if (!player.InGodMode()) player.SetGodMode(true);

            ConfigEntry<bool> returnCfg; ConfigEntry<int> daysCfg;
            Plugin.Instance.Config.TryGetEntry("Colony", "FallenReturn", out returnCfg);
            Plugin.Instance.Config.TryGetEntry("Colony", "FallenReturnDays", out daysCfg);
            // Both values are saved before the test changes them, and the finally block writes
            // them back.
            bool keepOn = returnCfg != null && returnCfg.Value;
            int daysFrom = daysCfg != null ? daysCfg.Value : 3;

            Vector3 here = player.transform.position;
            Vector3 forward = player.transform.forward; forward.y = 0f; forward.Normalize();
            List<GameObject> made = new List<GameObject>();
            Character monster = null;

            try
            {
                // The finally block also runs after the yield break below or when the coroutine is
                // stopped, because C# iterators run finally on Dispose as well.
                if (returnCfg != null) returnCfg.Value = false;
                DevHelpers.ClearMonsters(here, 60f);

                ColonyBuilding town = DevHelpers.Place(
                    BuildingTypes.TownHall.PrefabName, here + forward * 8f,
                    Quaternion.LookRotation(forward), player.GetPlayerID());
                if (town != null) made.Add(town.gameObject);
                TownHallModule hall = town != null ? town.GetComponent<TownHallModule>() : null;
                float startWait = 0f;
                // Waits up to 20 s, in 0.5 s steps, for the hall to report Founded before looking
                // for its settlers.
                while (hall != null && !hall.Founded && startWait < 20f) { yield return new WaitForSeconds(0.5f); startWait += 0.5f; }
                string id = town != null ? town.ColonyId : "";
                List<Citizen> settlers = Citizen.All.Where(c => c != null && c.Record.ColonyId == id && c.Body != null).ToList();
                if (hall == null || !hall.Founded || settlers.Count < 4)
                {
                    Check($"A Chieftain's Camp is founded with its settlers ({settlers.Count})", false);
                    yield break;
                }

                // --- Scenario A: the return off, a named settler killed --------
                GameObject greydwarfPrefab = ZNetScene.instance.GetPrefab("Greydwarf");
                Vector3 killSpot = here + Vector3.right * 20f;
                killSpot.y = ZoneSystem.instance.GetGroundHeight(killSpot);
                // The Greydwarf only serves as the attacker on the killing hits; it may be null,
                // and the deaths then carry no attacker.
                monster = greydwarfPrefab != null
                    ? Object.Instantiate(greydwarfPrefab, killSpot, Quaternion.identity).GetComponent<Character>() : null;
                Citizen victim = settlers[0];
                string victimName = victim.CitizenName;
                string victimJob = victim.Record.Job;
                // The first days of the victim's colony are ended before the kill.
                DevHelpers.EndFirstDays(victim.ColonyId);
                // SetDeedForTest puts felled one below Table[0].Mark and CountDeed then adds one,
                // so the count lands exactly on the mark; with a mark of 10, it goes from 9 to 10.
                if (byname) { victim.SetDeedForTest("felled", Bynames.Table[0].Mark - 1); victim.CountDeed("felled", 1); }
                victim.Body.Damage(KillHit(victim, monster));
                yield return new WaitForSeconds(3f);

                FallenLine line = Fallen(town).Lines.FirstOrDefault(l => l.Name == victimName);
                // With the return off, the line must keep the job and carry an empty record, so
                // Record.Length must be 0.
                Check($"A settler's death goes on the camp's fallen list, with no record while the return is off (line: {line != null}, job '{line?.Job}', record {line?.Record.Length ?? -1} characters)",
                    line != null && line.Job == victimJob && line.Record.Length == 0);

                GameObject stonePrefab = ZNetScene.instance.GetPrefab("vc_memorial");
                // stealth is the cross product of up and forward, which is the player's right, so
                // the stone stands 4 m ahead and 3 m to the left.
                Vector3 stealth = Vector3.Cross(Vector3.up, forward);
                Vector3 stonePos = here + forward * 4f - stealth * 3f; stonePos.y = ZoneSystem.instance.GetGroundHeight(stonePos);
                GameObject stone = stonePrefab != null ? Object.Instantiate(stonePrefab, stonePos, Quaternion.LookRotation(-forward)) : null;
                if (stone != null) made.Add(stone);

                string words = "";
                float wordsWait = 0f;
                // Gives the stone up to 10 s, in 0.5 s steps, to pick up words naming the victim
                // before they are read.
                while (stone != null && wordsWait < 10f && !Words(stone).Contains(victimName)) { yield return new WaitForSeconds(0.5f); wordsWait += 0.5f; }
                words = stone != null ? Words(stone) : "";
                string hover = stone != null ? (stone.GetComponent<Hoverable>()?.GetHoverText() ?? "") : "";
                string countKey = Localization.instance.Localize("$vc_memorial");
                // The hover must contain the localized $vc_memorial text and a 1, which is the
                // count after a single death.
                Check($"A memorial stone in the colony names the dead, and its hover counts them (stone: {stone != null}, words name them: {words.Contains(victimName)}, hover '{DevHelpers.Plain(hover).Replace("\n", " / ")}')",
                    stone != null && words.Contains(victimName) && hover.Contains(countKey) && hover.Contains("1"));

                // --- the stone is the game's runestone, not a slab -------------
                Transform look = stone != null ? stone.transform.Find("vc_runestone") : null;
                // Only mesh renderers under the vc_runestone child that carry a mesh count toward
                // the bounds; with none, ext stays an empty Bounds at the origin, and the check
                // fails on parts.Count.
                List<Renderer> parts = look != null
                    ? look.GetComponentsInChildren<MeshRenderer>().Where(r => r.GetComponent<MeshFilter>()?.sharedMesh != null).Cast<Renderer>().ToList()
                    : new List<Renderer>();
                Bounds ext = parts.Count > 0 ? parts[0].bounds : new Bounds();
                foreach (Renderer r in parts) ext.Encapsulate(r.bounds);
                // foot is the bottom of the visible mesh measured against the ground height under
                // the stone; it passes in the range from -0.5 up to 0, so -0.2 is sunk in and
                // passes while 0.1 floats and fails.
                float foot = ext.min.y - stonePos.y;
                bool hard = look != null && look.GetComponent<BoxCollider>() != null;
                // Counts renderers and colliders on the stone that are not under vc_runestone, and
                // the check needs zero; -1 means there is no stone at all.
                int loose = stone != null
                    ? stone.GetComponentsInChildren<Renderer>(true).Count(r => look == null || !r.transform.IsChildOf(look))
                      + stone.GetComponentsInChildren<Collider>(true).Count(c => look == null || !c.transform.IsChildOf(look))
                    : -1;
                // The ray starts 4 m to the side of the mesh centre and runs 6 m toward it,
                // reaching 2 m past the centre, and it must hit a collider owned by this
                // MemorialStone.
                Vector3 sideBase = ext.center + stealth * 4f;
                bool seenSide = stone != null && Physics.RaycastAll(sideBase, (ext.center - sideBase).normalized, 6f)
                    .Any(h => h.collider.GetComponentInParent<MemorialStone>()?.gameObject == stone);
                Check(
                    $"The memorial stone wears one of the game's runestones, its foot in the ground (parts {parts.Count}, a box to stand and read: {hard}, "
                    + $"seen from the side: {seenSide}, the pillar's parts left: {loose}, foot {foot:0.00} m from the ground, {ext.size.x:0.0} x {ext.size.z:0.0} m, {ext.size.y:0.0} m tall)",
                    parts.Count > 0 && hard && seenSide && loose == 0
                        && foot <= 0f && foot > -0.5f && ext.size.y > 0.8f && ext.size.y < 6f && Mathf.Max(ext.size.x, ext.size.z) < 5f);

                // --- the return off: nobody back the next morning --------------
                yield return SkipToMorning();
                // The 15 s after morning gives the return, if one is going to happen, time to
                // spawn before the check.
                yield return new WaitForSeconds(15f);
                // Only a live body with the victim's name in this colony counts as back.
                bool cameBack = Citizen.All.Any(c => c != null && c.Record.ColonyId == id && c.CitizenName == victimName && c.Body != null && !c.Body.IsDead());
                Check($"With the return off nobody comes back the next morning, and the camp still remembers them (back: {cameBack}, on the list: {Fallen(town).Lines.Any(l => l.Name == victimName)})",
                    !cameBack && Fallen(town).Lines.Any(l => l.Name == victimName));

                // --- Scenario B: the return on, the next morning ---------------
                if (returnCfg != null) returnCfg.Value = true;
                // One day makes the return due on the next morning, which the skip below reaches.
                if (daysCfg != null) daysCfg.Value = 1;
                Citizen second = settlers[1];
                string secondName = second.CitizenName;
                string secondId = second.Id;
                string secondTrait = second.Record.Trait;
                // A set woodcutting of 37, saved to the record, lets the check tell whether the
                // returned settler kept the record or was rolled anew.
                second.Record.Woodcutting = 37f;
                second.Save();
                DevHelpers.EndFirstDays(second.ColonyId);
                second.Body.Damage(KillHit(second, monster));
                yield return new WaitForSeconds(3f);
                // kept requires the fallen line to hold a non-empty record once the return is on,
                // unlike the empty record in the first scenario.
                bool kept = Fallen(town).Lines.Any(l => l.Name == secondName && l.Record.Length > 0);
                yield return SkipToMorning();
                Citizen back = null;
                // Polls once a second for up to 30 s for a live settler with the same name in this
                // colony.
                for (float backWait = 0f; back == null && backWait < 30f; backWait += 1f)
                {
                    yield return new WaitForSeconds(1f);
                    back = Citizen.All.FirstOrDefault(c => c != null && c.Record.ColonyId == id && c.CitizenName == secondName && c.Body != null && !c.Body.IsDead());
                }
                FallenLine gone = Fallen(town).Lines.FirstOrDefault(l => l.Name == secondName);
                // The saga is searched only on its first page of 60 entries, for a fallenback
                // entry whose first argument is the name.
                bool told = hall.Saga.Page(0, 60).Any(e => e.Kind == "fallenback" && e.Args.Count > 0 && e.Args[0] == secondName);
                float stoneWait = 0f;
                while (stone != null && stoneWait < 10f && !StoneLine(stone, secondName).Returned) { yield return new WaitForSeconds(0.5f); stoneWait += 0.5f; }
                FallenLine onStone = stone != null ? StoneLine(stone, secondName) : null;
                // The returned settler must have a different Id but the same woodcutting and
                // trait, and the mark must appear on the fallen list, in the saga and on the
                // stone's words.
                Check(
                    $"With the return on, a settler killed comes back the next morning as themselves, with a new id (kept: {kept}, back: {back != null}, "
                    + $"id new: {back != null && back.Id != secondId}, woodcutting {back?.Record.Woodcutting ?? -1f:0}, trait '{back?.Record.Trait}' (was '{secondTrait}'), "
                    + $"returned on the list: {gone?.Returned}, the saga tells it: {told}, the stone marks it: {onStone?.Returned})",
                    kept && back != null && back.Id != secondId && Mathf.Approximately(back.Record.Woodcutting, 37f) && back.Record.Trait == secondTrait
                        && gone != null && gone.Returned && told && onStone != null && onStone.Returned);
                // The returned settler is added to the cleanup list here, as it is a new object.
                if (back != null) made.Add(back.gameObject);
                // The player is turned to face the stone before the screenshot and the
                // interaction.
                if (stone != null) player.transform.rotation = Quaternion.LookRotation((stone.transform.position - player.transform.position).normalized);
                yield return new WaitForSeconds(1f);

                // --- E on the stone: the runestone's own reading ----------------
                new ShotCommand().Run(new[] { "memorial-stone" });
                bool read;
                if (stone != null)
                {
                    Interactable usable = stone.GetComponent<Interactable>();
                    // Interact is called directly on the stone's Interactable with the player, as
                    // pressing E would, and its bool result is what the check calls read.
                    read = usable != null && usable.Interact(player, false, false);
                }
                else read = false;
                yield return new WaitForSeconds(4f);
                // After 4 s the TextViewer must be visible; it is hidden again after the
                // screenshot so it does not cover the later scenarios.
                bool shown = TextViewer.instance != null && TextViewer.instance.IsVisible();
                new ShotCommand().Run(new[] { "memorial-read" });
                yield return new WaitForSeconds(1f);
                TextViewer.instance?.Hide();
                Check($"E on the memorial stone opens its words, like a runestone (read: {read}, shown: {shown})", read && shown);

                // --- Scenario C: a death away from the loaded camp ---------------
                if (returnCfg != null) returnCfg.Value = false;
                Citizen third = settlers[2];
                string thirdName = third.CitizenName;
                int lostBefore = hall.Deeds.AllTime("lost");
                // farSpot is the position ZoneSystem gives for the camp's zone, moved two zone
                // sizes along x and lifted 0.5 m above the ground.
                Vector3 farSpot = ZoneSystem.GetZonePos(ZoneSystem.GetZone(town.transform.position));
                farSpot.x += 2f * ZoneSystem.instance.m_zoneSize; farSpot.y = ZoneSystem.instance.GetGroundHeight(farSpot) + 0.5f;
                int standAt = 0;
                // TeleportTo can refuse, so it is retried up to 20 times, 0.5 s apart, and the
                // arrival wait below allows up to 30 s.
                while (!player.TeleportTo(farSpot, player.transform.rotation, false) && standAt < 20) { yield return new WaitForSeconds(0.5f); standAt++; }
                float there = 0f;
                while (player.IsTeleporting() && there < 30f) { yield return new WaitForSeconds(0.5f); there += 0.5f; }
                ZDO hallZdo = Zdo(town != null ? town.gameObject : null);
                float ownerWait = 0f;
                // Waits up to 15 s for the hall's ZDO to lose its owner once the player is away;
                // nobodyRuns later records whether that happened.
                while (hallZdo != null && hallZdo.HasOwner() && ownerWait < 15f) { yield return new WaitForSeconds(0.5f); ownerWait += 0.5f; }
                ZNetView thirdView = third != null ? third.GetComponent<ZNetView>() : null;
                if (thirdView != null && thirdView.IsValid() && !thirdView.IsOwner()) thirdView.ClaimOwnership();
                Vector3 nearThird = farSpot + Vector3.forward * 3f;
                nearThird.y = ZoneSystem.instance.GetGroundHeight(nearThird);
                // The settler is moved 3 m from farSpot so that it dies beside the player rather
                // than at the camp.
                MoveSettler(third, nearThird);
                float thirdDist = -1f;
                for (float moveWait = 0f; moveWait < 5f; moveWait += 0.5f)
                {
                    yield return new WaitForSeconds(0.5f);
                    thirdDist = third != null && third.Body != null
                        ? Utils.DistanceXZ(third.transform.position, player.transform.position) : -1f;
                    // The loop breaks only once the settler has been within 10 m from the third
                    // poll on, which is 1.5 s in; if it is 10 m or more away it is moved again,
                    // and -1 means it has no body.
                    if (thirdDist >= 0f && thirdDist < 10f && moveWait >= 1f) break;
                    if (thirdDist >= 10f) MoveSettler(third, nearThird);
                }
                bool thirdWithPlayer = thirdDist >= 0f && thirdDist < 10f;
                // campLoaded means the hall's ZDO is still valid here even though the player is
                // two zones away.
                bool campLoaded = town != null && hallZdo != null && hallZdo.IsValid();
                bool nobodyRuns = campLoaded && !hallZdo.HasOwner();
                float campDist = town != null ? Utils.DistanceXZ(player.transform.position, town.transform.position) : -1f;
                if (third != null && third.Body != null) third.Body.Damage(KillHit(third, monster));
                yield return new WaitForSeconds(3f);

                int homeAt = 0;
                while (!player.TeleportTo(here + Vector3.up * 0.5f, player.transform.rotation, false) && homeAt < 20) { yield return new WaitForSeconds(0.5f); homeAt++; }
                float home = 0f;
                // Back home, the wait is over once the teleport has ended and the local peer owns
                // the hall's ZDO, for at most 15 s, so the camp's lists are read from a camp that
                // is running here.
                while ((player.IsTeleporting() || hallZdo != null && hallZdo.IsValid() && !hallZdo.IsOwner()) && home < 15f) { yield return new WaitForSeconds(0.5f); home += 0.5f; }
                yield return new WaitForSeconds(3f);
                bool thirdOnList = Fallen(town).Lines.Any(l => l.Name == thirdName);
                bool thirdInSaga = hall.Saga.Page(0, 60).Any(e => e.Kind == "died" && e.Args.Count > 0 && e.Args[0] == thirdName);
                int lostAfter = hall.Deeds.AllTime("lost");
                // The lost deed must rise by exactly one, so a death counted twice fails as surely
                // as one that is missed.
                Check(
                    $"A death {campDist:0} m from the camp, the camp loaded and nobody running it, still reaches the camp (loaded: {campLoaded}, nobody running it: "
                    + $"{nobodyRuns}, the settler with the player: {thirdWithPlayer} ({thirdDist:0} m), on the fallen list: {thirdOnList}, the Saga's line: {thirdInSaga}, deeds lost {lostBefore} then {lostAfter})",
                    campLoaded && nobodyRuns && thirdWithPlayer && thirdOnList && thirdInSaga && lostAfter == lostBefore + 1);

                // --- Scenario D: a death with the camp not loaded ---------------
                Citizen fourth = settlers.Count > 3 ? settlers[3] : null;
                string fourthName = fourth != null ? fourth.CitizenName : "";
                // The hall is followed by its ZDO id from now on, since its GameObject goes away
                // when the camp unloads; ZDOMan still returns the saved ZDO by that id.
                ZDOID hallUid = hallZdo != null ? hallZdo.m_uid : ZDOID.None;
                ZDO farZdo = ZDOMan.instance.GetZDO(hallUid);
                // -1 marks a ZDO that could not be found, and the later comparison then fails.
                int deedsBefore = farZdo != null ? ColonyDeeds.Decode(farZdo.GetString("vc_colony_deeds", "")).AllTime("lost") : -1;
                ZNetView fourthView = fourth != null ? fourth.GetComponent<ZNetView>() : null;
                if (fourthView != null && fourthView.IsValid() && !fourthView.IsOwner()) fourthView.ClaimOwnership();
                // The fourth settler is sent ahead to farSpot first, so it is loaded wherever the
                // player lands next.
                MoveSettler(fourth, nearThird);
                int farAt = 0;
                while (!player.TeleportTo(farSpot, player.transform.rotation, false) && farAt < 20) { yield return new WaitForSeconds(0.5f); farAt++; }
                float arrived = 0f;
                while (player.IsTeleporting() && arrived < 30f) { yield return new WaitForSeconds(0.5f); arrived += 0.5f; }
                yield return new WaitForSeconds(1f);

                Vector3 farther = farSpot + Vector3.right * 2f * ZoneSystem.instance.m_zoneSize;
                // farther lies another two zone sizes along x, but its height is taken from the
                // ground at farSpot, plus 0.5 m.
                farther.y = ZoneSystem.instance.GetGroundHeight(farSpot) + 0.5f;
                if (fourthView != null && fourthView.IsValid() && !fourthView.IsOwner()) fourthView.ClaimOwnership();
                MoveSettler(fourth, farther + Vector3.forward * 3f);
                int fartherAt = 0;
                // This teleport passes true as its third argument, unlike the nearer hops, which
                // pass false.
                while (!player.TeleportTo(farther, player.transform.rotation, true) && fartherAt < 20) { yield return new WaitForSeconds(0.5f); fartherAt++; }
                float landed = 0f;
                while (player.IsTeleporting() && landed < 30f) { yield return new WaitForSeconds(0.5f); landed += 0.5f; }
                float unloadWait = 0f;
                // Waits up to 15 s for FindTownHall to stop finding the camp, and townLoaded
                // records whether that happened.
                while (ColonyBuilding.FindTownHall(id) != null && unloadWait < 15f) { yield return new WaitForSeconds(0.5f); unloadWait += 0.5f; }
                bool townLoaded = ColonyBuilding.FindTownHall(id) != null;
                if (fourthView != null && fourthView.IsValid() && !fourthView.IsOwner()) fourthView.ClaimOwnership();
                Vector3 nearSlain = player.transform.position + Vector3.forward * 3f;
                nearSlain.y = ZoneSystem.instance.GetGroundHeight(nearSlain);
                // The settler is moved once more, to 3 m from the player, and is killed only if it
                // is within 10 m, without an attacker.
                MoveSettler(fourth, nearSlain);
                yield return new WaitForSeconds(1f);
                bool fourthLoaded = fourth != null && fourth.Body != null
                    && Utils.DistanceXZ(fourth.transform.position, player.transform.position) < 10f;
                if (fourthLoaded) fourth.Body.Damage(KillHit(fourth, null));
                yield return new WaitForSeconds(3f);
                // The ZDO is fetched again by id after the death, so what is read is the camp's
                // saved state after the kill.
                farZdo = ZDOMan.instance.GetZDO(hallUid);
                bool farReg = farZdo != null && FallenList.Decode(farZdo.GetString("vc_fallen", "")).Lines.Any(l => l.Name == fourthName);
                // The fallen list, the saga and the deeds are decoded from the ZDO's strings,
                // since no building is loaded here to ask.
                bool farSagaLine = farZdo != null && SagaLog.Decode(farZdo.GetString("vc_saga", "")).Page(0, 60).Any(e => e.Kind == "died" && e.Args.Count > 0 && e.Args[0] == fourthName);
                int farDeeds = farZdo != null ? ColonyDeeds.Decode(farZdo.GetString("vc_colony_deeds", "")).AllTime("lost") : -1;
                Check(
                    $"A death with the camp not loaded here is in the camp's saved data at once (the camp loaded here: {townLoaded}, the settler with the player: "
                    + $"{fourthLoaded}, on the fallen list: {farReg}, the Saga's line: {farSagaLine}, deeds lost {deedsBefore} then {farDeeds})",
                    !townLoaded && fourthLoaded && farReg && farSagaLine && farDeeds == deedsBefore + 1);

                // --- the tell from afar: a line told is kept, one sent unvouched is not --
                string farWord = "Sagafar" + UnityEngine.Random.Range(1000, 9999);
                string strangerWord = farWord + "x";
                bool campHere = ColonyBuilding.FindTownHall(id) != null;
                // The same kind of line goes out twice: once through Saga.Tell with the player,
                // and once through Saga.Send by the hall's ZDO id alone with a word that differs
                // by a trailing x.
                Saga.Tell(player, id, "recalled", new[] { farWord });
                Saga.Send(hallUid, id, "recalled", new[] { strangerWord });
                bool farSawIt = false, strangerSentIt = false; float farWait = 0f;
                // The loop stops as soon as the told line appears, or after 10 s, and the sent
                // line is sampled on the same polls, so it has no more time to show up than the
                // told one.
                while (!farSawIt && farWait < 10f)
                {
                    yield return new WaitForSeconds(0.5f);
                    farZdo = ZDOMan.instance.GetZDO(hallUid);
                    List<SagaEntry> entries = farZdo != null
                        ? SagaLog.Decode(farZdo.GetString("vc_saga", "")).Page(0, 60).ToList()
                        : new List<SagaEntry>();
                    farSawIt = entries.Any(e => e.Kind == "recalled" && e.Args.Count > 0 && e.Args[0] == farWord);
                    strangerSentIt = entries.Any(e => e.Kind == "recalled" && e.Args.Count > 0 && e.Args[0] == strangerWord);
                    farWait += 0.5f;
                }
                Check(
                    "A Saga line told with the camp not loaded here is in the camp's saved data, and one its sender doesn't vouch for isn't "
                    + $"(the camp loaded here: {campHere}, the line '{farWord}' saved: {farSawIt}, the camp's own line saved: {strangerSentIt})",
                    !campHere && farSawIt && !strangerSentIt);

                int closeAt = 0;
                while (!player.TeleportTo(here + Vector3.up * 0.5f, player.transform.rotation, true) && closeAt < 20) { yield return new WaitForSeconds(0.5f); closeAt++; }
                float closeBack = 0f;
                // The wait ends once the teleport is over and the hall is found here again, or
                // after 30 s, so the cleanup can collect the reloaded objects.
                while ((player.IsTeleporting() || ColonyBuilding.FindTownHall(id) == null) && closeBack < 30f) { yield return new WaitForSeconds(0.5f); closeBack += 0.5f; }
                yield return new WaitForSeconds(2f);

                ColonyBuilding townAgain = ColonyBuilding.FindTownHall(id);
                if (townAgain != null) made.Add(townAgain.gameObject);
                // After the reload, the hall, every stone with this colony id and every settler
                // named like the returned one are collected again, since the objects made earlier
                // were unloaded.
                made.AddRange(MemorialStone.All.Where(s => s != null && s.ColonyId == id).Select(s => s.gameObject));
                made.AddRange(Citizen.All.Where(c => c != null && c.Record.ColonyId == id && c.CitizenName == secondName).Select(c => c.gameObject));
            }
            finally
            {
                // The saved config values are written back whether the run passed, failed or
                // stopped early.
                if (returnCfg != null) returnCfg.Value = keepOn;
                if (daysCfg != null) daysCfg.Value = daysFrom;
                if (monster != null) made.Add(monster.gameObject);
                // Clears monsters within 60 m of the starting point before removing the objects
                // gathered in made, skipping any that are already null.
                DevHelpers.ClearMonsters(here, 60f);
                foreach (GameObject go in made.Where(g => g != null)) Remove(go);
                Log.Event($"vc_memorialtest: done — {s_pass} passed, {s_fail} failed");
                // m_localPlayer is read afresh with a null check, as the player may be gone by the
                // time the run ends.
                Player.m_localPlayer?.Message(MessageHud.MessageType.Center, $"vc_memorialtest: {s_pass} passed, {s_fail} failed");
            }
        }
    }
}
