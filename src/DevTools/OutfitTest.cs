/*
 * Runs a coroutine that builds a small colony beside the player, hires settlers at a farm, a
 * lumberjack's hut, a watchtower and a forager's hut, and polls what each worker wears as jobs,
 * building levels and chest contents change. Run drives every step in order. The private helpers
 * read inventories, network data and drawn equipment into strings that can be compared, wait for
 * hiring, construction or a pause between swings, and add or remove items. Each check adds to the
 * shared pass and fail counters, which Run resets at its start and logs from its finally block.
 * That finally block also removes every settler and building the run created.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using UnityEngine;
using VikingColonies.Buildings;
using VikingColonies.Citizens;
using VikingColonies.Config;
using VikingColonies.Construction;
using VikingColonies.Core;
using VikingColonies.DevTools.Peers;
using VikingColonies.Jobs;

namespace VikingColonies.DevTools;

/// <summary>
/// Shows that a settler goes to work in the clothes the job calls for (the straw hat and the
/// ochre tunic for the farmer, a tunic that gains a cape with the hut's level for the
/// lumberjack) and changes when the worker is let go, that a guard wears the chest the
/// Watchtower has, that outfit pieces give no effects and count toward no set, that the
/// borrowed clothes and tools are brought back, and that every computer sees the same outfit.
/// </summary>
internal static class OutfitTest
{
    /// <summary>
    /// Custom-data key that marks items put on a settler by the outfit code; Wears treats an item
    /// as an outfit piece only when this key holds LookMark, and any other value under the key
    /// counts as a copy in check 7.
    /// </summary>
    private const string Mark = "vc_outfit";
    private const string LookMark = "1";
    /// <summary>
    /// Custom-data key holding a settler's own gear id; Tag reads it and GiveTagged writes it, so
    /// the same item can be followed while jobs change.
    /// </summary>
    private const string GearMark = "vc_gear";
    /// <summary>
    /// Number of settlers the colony is topped up to; the spawn loop also uses it to space them
    /// evenly, 360 / 9 = 40 degrees apart.
    /// </summary>
    private const int Settlers = 9;

    /// <summary>
    /// Shader property id of the body material's chest texture, which ChestTexture reads to compare
    /// the tunic drawn on a settler with the game's own.
    /// </summary>
    private static readonly int s_chestTex = Shader.PropertyToID("_ChestTex");
    /// <summary>
    /// Accessors for VisEquipment's private hashes of the items it last drew in each slot; Drawn
    /// reads them, and SameForEveryone sets them to -1 so the look must be drawn again.
    /// </summary>
    private static readonly AccessTools.FieldRef<VisEquipment, int> s_drawnChest =
        AccessTools.FieldRefAccess<VisEquipment, int>("m_currentChestItemHash");
    private static readonly AccessTools.FieldRef<VisEquipment, int> s_drawnLegs =
        AccessTools.FieldRefAccess<VisEquipment, int>("m_currentLegItemHash");
    private static readonly AccessTools.FieldRef<VisEquipment, int> s_drawnHelmet =
        AccessTools.FieldRefAccess<VisEquipment, int>("m_currentHelmetItemHash");
    private static readonly AccessTools.FieldRef<VisEquipment, int> s_drawnShoulder =
        AccessTools.FieldRefAccess<VisEquipment, int>("m_currentShoulderItemHash");

    /// <summary>
    /// Running tallies that Check updates; Run zeroes them at its start so each run reports only
    /// its own results.
    /// </summary>
    private static int s_pass;
    private static int s_fail;

    /// <summary>
    /// Coroutine that runs every check in sequence against one local player; mustFail is passed on
    /// to SameForEveryone so the settlers are dressed as an older computer would dress them, and
    /// check 8 is expected to fail.
    /// </summary>
    public static IEnumerator Run(Player player, bool mustFail = false)
    {
        s_pass = s_fail = 0;
        Log.Event("vc_outfittest: starting" + (mustFail ? " (an older computer takes the settlers back: check 8 must fail)" : ""));

        // God mode keeps the player alive while monsters and hits are about, and the fixed debug
        // time of day keeps the light the same for the whole run.
        if (!player.InGodMode()) player.SetGodMode(true);
        bool debugTimeWas = EnvMan.instance.m_debugTimeOfDay;
        EnvMan.instance.m_debugTimeOfDay = true;
        EnvMan.instance.m_debugTime = 0.4f;

        // The player's facing is flattened onto the ground; when it is almost vertical (squared
        // length 0.01 or less, e.g. looking straight down) world forward is used, so LookRotation
        // never gets a zero vector.
        Vector3 origin = player.transform.position;
        Vector3 forward = player.transform.forward;
        forward.y = 0f;
        forward = forward.sqrMagnitude > 0.01f ? forward.normalized : Vector3.forward;
        // Cross(up, forward) gives the horizontal right-hand direction; for forward (0,0,1) it is
        // (1,0,0), which is where the lumberjack's hut goes.
        Vector3 right = Vector3.Cross(Vector3.up, forward);
        Quaternion facing = Quaternion.LookRotation(forward);

        // Ids of settlers that existed before the run, so the finally block removes only those
        // spawned during it.
        HashSet<string> before = new(Citizen.All.Where(c => c != null).Select(c => c.Id));
        var made = new List<GameObject>();
        // The walk-in setting is remembered here and restored in the finally block, because the
        // run switches it off.
        bool walkInWas = ColonyConfig.NewcomersWalkIn.Value;
        // Stays "not run" unless SameForEveryone reports back; it then does not start with "same",
        // so check 8 fails.
        string twoPlayers = "not run";

        try
        {
            ColonyConfig.NewcomersWalkIn.Value = false;
            DevHelpers.ClearMonsters(origin, 80f);

            // The Town Hall goes 10 m ahead of the player, and the rest of the layout is measured
            // from its position.
            ColonyBuilding? hall = DevHelpers.Place(BuildingTypes.TownHall.PrefabName,
                origin + forward * 10f, facing, player.GetPlayerID());
            if (hall != null) made.Add(hall.gameObject);
            DevHelpers.KeepNothing(hall);
            var townHall = hall != null ? hall.GetComponent<TownHallModule>() : null;
            float t = 0f;
            // Polls every 0.5 s for up to 30 s (60 polls) until the hall reports it is founded.
            while (townHall != null && !townHall.Founded && t < 30f) { yield return new WaitForSeconds(0.5f); t += 0.5f; }
            if (townHall == null || !townHall.Founded)
            {
                // Without a founded hall no later step can work, so check 0 fails and the
                // coroutine ends; the finally block still runs and clears what was placed.
                Check(0, "A Town Hall is founded", false);
                yield break;
            }

            System.Random r = ColonyRandom.For("vc_outfittest", "settlers");
            // Counting starts from the settlers the colony already has, so only the shortfall up
            // to Settlers is spawned; a colony with 9 or more gets none.
            for (int n = Citizen.All.Count(c => c != null && c.ColonyId == hall.ColonyId); n < Settlers; n++)
            {
                // Settler n stands 5 m from the hall, rotated n × 40 degrees from forward: n = 0
                // straight ahead, n = 2 at 80 degrees.
                Vector3 pos = hall.transform.position + Quaternion.Euler(0f, n * 360f / Settlers, 0f) * forward * 5f;
                // Raised half a metre above the ground height so the spawned body does not start
                // inside the terrain.
                pos.y = ZoneSystem.instance.GetGroundHeight(pos) + 0.5f;
                Citizen? settler = CitizenPrefab.Spawn(pos, Quaternion.identity);
                if (settler != null) settler.InitNew(hall.ColonyId, hall.transform.position, r);
            }
            yield return new WaitForSeconds(2f);
            Vector3 centre = hall.transform.position;

            // The farmer, the lumberjack and the guard's tower, and a forager's hut.
            ColonyBuilding? farm = DevHelpers.Place(BuildingTypes.Farm.PrefabName,
                centre - right * 16f, facing, player.GetPlayerID());
            ColonyBuilding? hut = DevHelpers.Place(BuildingTypes.LumberjackHut.PrefabName,
                centre + right * 16f, facing, player.GetPlayerID());
            ColonyBuilding? tower = DevHelpers.Place(BuildingTypes.Watchtower.PrefabName,
                centre + forward * 16f, facing, player.GetPlayerID());
            ColonyBuilding? forage = DevHelpers.Place(BuildingTypes.ForagerHut.PrefabName,
                centre + forward * 16f - right * 16f, facing, player.GetPlayerID());
            foreach (ColonyBuilding? built in new[] { farm, hut, tower, forage })
                if (built != null) made.Add(built.gameObject);
            // Each site is finished in turn; Finish returns once the building is built or its
            // waits run out.
            foreach (ColonyBuilding? b in new[] { farm, hut, tower, forage }) yield return Finish(b);
            // The hut is set to level 2 before anyone is hired there, so check 2 can first see the
            // level-2 outfit and then the change to level 3.
            if (hut != null) hut.SetLevel(2);

            // --- Check 1: the farmer dresses for the land
            Citizen? farmer = null;
            yield return Hired(farm, c => farmer = c);
            float dressedIn = -1f;
            t = 0f;
            // Polls every 0.25 s while t is at most 5 s; dressedIn stays -1 when both pieces never
            // appear as outfit pieces, which fails the check.
            while (farmer != null && t <= 5f)
            {
                if (Wears(farmer, "HelmetStrawHat", outfitPiece: true) &&
                    Wears(farmer, "ArmorTunic7", outfitPiece: true))
                {
                    dressedIn = t;
                    break;
                }
                yield return new WaitForSeconds(0.25f);
                t += 0.25f;
            }
            // Snapshot taken before the let-go step, so the log shows what the farmer wore while
            // employed.
            string farmerWore = Describe(farmer);

            float raggedIn = -1f;
            var farmWork = farm != null ? farm.GetComponent<WorkerModule>() : null;
            if (farmer != null && farmWork != null)
            {
                // The loop runs to 12 s, but the check accepts only 10 s or less, so a change at
                // 10.25 s is logged and still fails.
                farmWork.LetGo();
                for (t = 0f; t <= 12f; t += 0.25f)
                {
                    // Needs the record to show unemployment, both rag pieces as outfit pieces, and
                    // neither job piece equipped in any form, marked or not.
                    if (!farmer.Record.IsEmployed &&
                        Wears(farmer, "ArmorRagsChest", outfitPiece: true) &&
                        Wears(farmer, "ArmorRagsLegs", outfitPiece: true) &&
                        !Wears(farmer, "HelmetStrawHat", outfitPiece: false) &&
                        !Wears(farmer, "ArmorTunic7", outfitPiece: false))
                    {
                        raggedIn = t;
                        break;
                    }
                    yield return new WaitForSeconds(0.25f);
                }
            }
            Check(1, "A settler hired as farmer wears the straw hat and the ochre tunic within 5 s, " +
                     "both outfit pieces, and rags within 10 s of being let go " +
                     $"({farmer?.CitizenName}: dressed after {dressedIn:0.00} s in [{farmerWore}]; " +
                     $"in rags after {raggedIn:0.00} s in [{Describe(farmer)}])",
                farmer != null && dressedIn >= 0f && raggedIn >= 0f && raggedIn <= 10f);

            // --- Check 2: raising a hut's level changes what its worker wears and carries
            Citizen? lumberjack = null;
            yield return Hired(hut, c => lumberjack = c);
            // The hut stands at level 2, so the plain tunic and hat come first and the cape
            // with level 3.
            bool plainAt2 = false;
            // Stops at the first poll where both level-2 pieces are worn as outfit pieces, or
            // after 5 s.
            for (t = 0f; lumberjack != null && !plainAt2 && t < 5f; t += 0.25f)
            {
                plainAt2 = Wears(lumberjack, "ArmorTunic4", outfitPiece: true) &&
                           Wears(lumberjack, "HelmetHat3", outfitPiece: true);
                if (!plainAt2) yield return new WaitForSeconds(0.25f);
            }

            // The lumberjack's own axe, or one given to them when they have none.
            ItemDrop.ItemData? axe = lumberjack != null
                ? OwnAxe(lumberjack) ?? GiveTagged(lumberjack, "AxeStone", "vc-outfittest-axe", inRecord: true)
                : null;
            string axeId = Tag(axe);
            // Prefab name used later to find the axe in a chest by name; it falls back to AxeStone
            // when the axe is missing or has no drop prefab.
            string axePrefab = axe != null && axe.m_dropPrefab != null ? axe.m_dropPrefab.name : "AxeStone";
            // And a third piece the job leaves alone, which has to be untouched all along too.
            ItemDrop.ItemData? ownLegs = lumberjack != null
                ? GiveTagged(lumberjack, "ArmorLeatherLegs", "vc-outfittest-legs", inRecord: false)
                : null;

            if (hut != null) hut.SetLevel(3);
            float capedIn = -1f;
            // Polls every 0.5 s up to 12 s for the caped tunic as an outfit piece with no level-2
            // tunic left on; the check accepts only 10 s or less.
            for (t = 0f; lumberjack != null && t <= 12f; t += 0.5f)
            {
                if (Wears(lumberjack, "ArmorTunic5", outfitPiece: true) &&
                    !Wears(lumberjack, "ArmorTunic4", outfitPiece: false))
                {
                    capedIn = t;
                    break;
                }
                yield return new WaitForSeconds(0.5f);
            }
            // The axe and trousers must be the same item objects as before, still in the inventory
            // and with unchanged tags. When there is no lumberjack, axe is null, so the chain ends
            // before lumberjack.Body is read.
            bool axeKept = axe != null && lumberjack.Body.GetInventory().GetAllItems().Contains(axe) &&
                           axeId != "" && Tag(axe) == axeId &&
                           ownLegs != null && lumberjack.Body.GetInventory().GetAllItems().Contains(ownLegs) &&
                           Tag(ownLegs) == "vc-outfittest-legs";
            // The trousers are taken back once kept, so the let-go step that follows deals only
            // with the job's own items.
            if (ownLegs != null && lumberjack.Body.GetInventory().GetAllItems().Contains(ownLegs))
                lumberjack.Body.GetInventory().RemoveItem(ownLegs);
            string lumberjackWore = Describe(lumberjack);

            var huntWork = hut != null ? hut.GetComponent<WorkerModule>() : null;
            bool axeBack = false;
            if (lumberjack != null && huntWork != null)
            {
                huntWork.LetGo();
                // Six seconds for the let-go settler to change and return what they borrowed
                // before both places are searched.
                yield return new WaitForSeconds(6f);
                // The axe counts as back when an item with the same tag is still on the settler,
                // or when an item of its prefab is in the hut's or the hall's container.
                bool onThem = axeId != "" && lumberjack.Body.GetInventory().GetAllItems()
                    .Any(i => Tag(i) == axeId);
                bool inChest = new[] { hut, hall }
                    .Where(b => b != null && b.GetComponent<Container>() != null)
                    .Any(b => b.GetComponent<Container>().GetInventory().GetAllItems()
                        .Any(i => i.m_dropPrefab != null && i.m_dropPrefab.name == axePrefab));
                axeBack = onThem || inChest;
            }
            Check(2, "A Lumberjack's Hut raised from level 2 to 3: the rust tunic gains its cape " +
                     $"within 10 s, and the lumberjack's own axe stays (plain at 2 {plainAt2}; caped " +
                     $"after {capedIn:0.0} s in [{lumberjackWore}]; their own axe and leather trousers " +
                     $"kept {axeKept}; let go, the axe on them or in a chest {axeBack})",
                plainAt2 && capedIn >= 0f && capedIn <= 10f && axeKept && axeBack);

            // --- Check 3: a guard wears the chest the tower has, and the cape of its level
            Citizen? guard = null;
            yield return Hired(tower, c => guard = c);
            // The tower's own container supplies what the guard borrows; the same inventory is
            // reused in checks 5 and 7.
            var towerChest = tower != null ? tower.GetComponent<Container>().GetInventory() : null;
            if (towerChest != null)
            {
                // A club and a bronze chest for the guard to borrow.
                towerChest.AddItem(ObjectDB.instance.GetItemPrefab("Club"), 1);
                towerChest.AddItem(ObjectDB.instance.GetItemPrefab("ArmorBronzeChest"), 1);
            }
            bool level1 = false;
            // At level 1 the guard must wear the borrowed bronze chest (marked or not), no woad
            // tunic at all, and the deer-hide cape and leather legs as outfit pieces; polls up to
            // 15 s.
            for (t = 0f; guard != null && !level1 && t < 15f; t += 0.5f)
            {
                level1 = Wears(guard, "ArmorBronzeChest", outfitPiece: false) &&
                         !Wears(guard, "ArmorTunic1", outfitPiece: false) &&
                         Wears(guard, "CapeDeerHide", outfitPiece: true) &&
                         Wears(guard, "ArmorLeatherLegs", outfitPiece: true);
                if (!level1) yield return new WaitForSeconds(0.5f);
            }
            string guardWore1 = Describe(guard);
            // Raising the tower to level 2 must swap the deer-hide cape for the troll-hide one
            // while the borrowed chest stays on.
            if (tower != null) tower.SetLevel(2);
            bool level2 = false;
            for (t = 0f; guard != null && !level2 && t < 12f; t += 0.5f)
            {
                level2 = Wears(guard, "ArmorBronzeChest", outfitPiece: false) &&
                         Wears(guard, "CapeTrollHide", outfitPiece: true) &&
                         !Wears(guard, "CapeDeerHide", outfitPiece: false);
                if (!level2) yield return new WaitForSeconds(0.5f);
            }
            Check(3, "A guard with a borrowed bronze chest wears it in place of the woad tunic, with " +
                     "the cape of the tower's level " +
                     $"(level 1 [{guardWore1}]: {level1}; level 2 [{Describe(guard)}]: {level2})",
                guard != null && level1 && level2);

            // --- Check 4: the farmer's tunic is a recoloured copy, a player's is the game's own
            // Auto-hire is switched on at the farm, and whoever it takes is the farmer from here on.
            Citizen? farmer2 = null;
            if (farmWork != null)
            {
                // Sets the farm's networked auto-hire flag; farm cannot be null here because
                // farmWork was read from it.
                farm!.GetComponent<ZNetView>().GetZDO().Set("vc_autohire", true);
                yield return Hired(farm, c => farmer2 = c);
            }
            // Waits up to 5 s for the ochre tunic in any form, then 1 s more so the drawn texture
            // has time to change.
            for (t = 0f; farmer2 != null && !Wears(farmer2, "ArmorTunic7", outfitPiece: false) && t < 5f; t += 0.25f)
                yield return new WaitForSeconds(0.25f);
            yield return new WaitForSeconds(1f);
            // The texture from the tunic prefab's own armour material, the reference both other
            // textures are compared against.
            Texture? own = ObjectDB.instance.GetItemPrefab("ArmorTunic7")?.GetComponent<ItemDrop>()
                ?.m_itemData.m_shared.m_armorMaterial?.GetTexture(s_chestTex);
            // Passes only when the settler's chest texture is a different object from the game's
            // own and the player's is that same object; Name adds the instance id to the log so
            // two textures with the same name can be told apart.
            Texture? onSettler = ChestTexture(farmer2 != null ? farmer2.GetComponent<VisEquipment>() : null);
            Texture? onPlayer = null;
            yield return OnPlayer(player, "ArmorTunic7", tex => onPlayer = tex);
            Check(4, "The farmer's ochre tunic shows a recoloured copy of its texture, a player's the " +
                     $"game's own ({farmer2?.CitizenName} wears it " +
                     $"{farmer2 != null && Wears(farmer2, "ArmorTunic7", false)}; the game's {Name(own)}, on the " +
                     $"settler {Name(onSettler)}, on the player {Name(onPlayer)})",
                farmer2 != null && Wears(farmer2, "ArmorTunic7", outfitPiece: true) &&
                own != null && onSettler != null && onSettler != own && onPlayer == own);

            // --- Check 5: borrowed armour gives no set, and is counted per slot
            if (towerChest != null)
            {
                // The matches are listed with ToList first, so removing them does not change the
                // sequence being enumerated.
                foreach (ItemDrop.ItemData? i in towerChest.GetAllItems()
                             .Where(i => i.m_dropPrefab != null && i.m_dropPrefab.name == "ArmorBronzeChest").ToList())
                    towerChest.RemoveItem(i);
                foreach (string prefab in new[] { "HelmetTrollLeather", "ArmorTrollLeatherChest", "ArmorTrollLeatherLegs" })
                    towerChest.AddItem(ObjectDB.instance.GetItemPrefab(prefab), 1);
            }
            bool trollWorn = false;
            // All three borrowed troll pieces, marked or not, together with the troll-hide cape as
            // an outfit piece; polls every 0.5 s up to 15 s.
            for (t = 0f; guard != null && !trollWorn && t < 15f; t += 0.5f)
            {
                trollWorn = Wears(guard, "HelmetTrollLeather", outfitPiece: false) &&
                            Wears(guard, "ArmorTrollLeatherChest", outfitPiece: false) &&
                            Wears(guard, "ArmorTrollLeatherLegs", outfitPiece: false) &&
                            Wears(guard, "CapeTrollHide", outfitPiece: true);
                if (!trollWorn) yield return new WaitForSeconds(0.5f);
            }
            // One more second so status effects from the new equipment have time to be applied
            // before they are read.
            yield return new WaitForSeconds(1f);
            StatusEffect? trollSet = ObjectDB.instance.GetItemPrefab("ArmorTrollLeatherChest")
                ?.GetComponent<ItemDrop>()?.m_itemData.m_shared.m_setStatusEffect;
            // The troll set's status effect, looked up on the chest piece's prefab, must not be on
            // the guard.
            bool gotSet = guard != null && trollSet != null &&
                          guard.Body.GetSEMan().HaveStatusEffect(trollSet.NameHash());
            // Sums each listed prefab's armour at quality 1 for the current world level;
            // GuardJob.ArmourOf must match it to within 0.05.
            float expected = ArmourOfPrefab("HelmetTrollLeather") + ArmourOfPrefab("ArmorTrollLeatherChest") +
                             ArmourOfPrefab("ArmorTrollLeatherLegs") + ArmourOfPrefab("CapeDeerHide");
            // -1 when there is no guard, so the comparison with the expected sum cannot pass.
            float counted = guard != null ? GuardJob.ArmourOf(guard.Body) : -1f;
            Check(5, "A guard in borrowed troll hood, tunic and legs with the outfit's troll hide cape " +
                     $"gets no troll set, and their protection is counted per slot ([{Describe(guard)}]; " +
                     $"the set {trollSet?.name ?? "none"} on {gotSet}; protection {counted:0.0}, " +
                     $"expected {expected:0.0})",
                guard != null && trollWorn && trollSet != null && !gotSet &&
                Mathf.Abs(counted - expected) < 0.05f);

            // --- Check 6: an outfit piece is told from a real one, and gives no set
            Citizen? forager = null;
            yield return Hired(forage, c => forager = c);
            // Waits up to 5 s for the forager to have troll leather legs equipped in any form, the
            // piece SetCheck builds a set around.
            for (t = 0f; forager != null && !Wears(forager, "ArmorTrollLeatherLegs", outfitPiece: false) && t < 5f; t += 0.25f)
                yield return new WaitForSeconds(0.25f);
            // Each settler is checked between swings: the game puts nothing on mid-swing.
            yield return BetweenSwings(forager);
            string trollOnForager = SetCheck(forager, "ArmorTrollLeatherLegs", out bool foragerControl);

            yield return BetweenSwings(farmer2);
            string harvestOnFarmer = SetCheck(farmer2, "HelmetStrawHat", out bool farmerControl);
            // Level 4 must bring the feather cape as an outfit piece, and its equip effect must
            // stay off the guard.
            if (tower != null) tower.SetLevel(4);
            bool feather = false;
            for (t = 0f; guard != null && !feather && t < 12f; t += 0.5f)
            {
                feather = Wears(guard, "CapeFeather", outfitPiece: true);
                if (!feather) yield return new WaitForSeconds(0.5f);
            }
            yield return new WaitForSeconds(1f);
            StatusEffect? featherEffect = ObjectDB.instance.GetItemPrefab("CapeFeather")
                ?.GetComponent<ItemDrop>()?.m_itemData.m_shared.m_equipStatusEffect;
            bool gotStats = guard != null && featherEffect != null &&
                            guard.Body.GetSEMan().HaveStatusEffect(featherEffect.NameHash());
            Check(6, "Outfit pieces give no effects and count toward no set " +
                     $"({forager?.CitizenName}'s troll trousers with real troll pieces: {trollOnForager}, " +
                     $"a whole real set gives it {foragerControl}; {farmer2?.CitizenName}'s straw hat: " +
                     $"{harvestOnFarmer}, a real set gives it {farmerControl}; the guard's feather cape " +
                     $"worn {feather}, its {featherEffect?.name ?? "none"} on {gotStats})",
                trollOnForager == "no set" && foragerControl && harvestOnFarmer == "no set" && farmerControl &&
                feather && featherEffect != null && !gotStats);

            // --- Check 8: every other computer sees the same outfit
            yield return SameForEveryone(new[] { farmer2, guard }, origin - right * 4f, mustFail,
                result => twoPlayers = result);
            // Passes only when SameForEveryone's report starts with "same"; the default "not run"
            // and every failure report start otherwise.
            Check(8, "A second player's computer sees the same outfit on the farmer and the guard " +
                     $"({twoPlayers})", twoPlayers.StartsWith("same"));

            // --- Check 7: a settler's cairn holds what they carried, and no outfit piece
            bool cairnClean = false;
            string cairnHeld = "no guard";
            if (guard != null)
            {
                string name = guard.CitizenName;
                Vector3 fell = guard.transform.position;
                // Three wood are put in the guard's carry, so the cairn should hold something they
                // carried and no outfit piece.
                guard.Carry.Add("Wood", 3);
                DevHelpers.EndFirstDays(guard.ColonyId);
                // A 10000 slash hit aimed at the guard's own position.
                guard.Body.Damage(KillHit(guard));
                yield return new WaitForSeconds(3f);
                // The cairn is found by the settler's name and a horizontal distance under 5 m
                // from where they fell.
                SettlerCairn? cairn = SettlerCairn.All
                    .FirstOrDefault(c => c != null && c.SettlerName == name && Utils.DistanceXZ(c.transform.position, fell) < 5f);
                // An empty list when there is no cairn, so the later Any calls are false and the
                // note reads "no cairn".
                var kept = cairn != null ? cairn.Container.GetInventory().GetAllItems() : new List<ItemDrop.ItemData>();
                cairnHeld = cairn == null ? "no cairn" : string.Join(", ",
                    kept.Select(i => (i.m_dropPrefab != null ? i.m_dropPrefab.name : "?") +
                                     " x" + i.m_stack + (i.m_customData.ContainsKey(Mark) ? " (marked)" : "")));
                bool paid = cairn != null && kept.Any(i => i.m_dropPrefab != null && i.m_dropPrefab.name == "Wood");
                // Clean means the wood is there and no item carries the outfit mark or has a
                // prefab name in the outfit list.
                cairnClean = paid && !kept.Any(i => i.m_customData.ContainsKey(Mark) || IsOutfitName(i.m_dropPrefab != null ? i.m_dropPrefab.name : ""));
            }

            // And a guard let go is no worse off for having worn the kit
            Citizen? guard2 = null;
            yield return Hired(tower, c => guard2 = c);
            // Counts of the chest taken right after hiring; after the let-go step the chest must
            // hold the same names in the same amounts.
            Dictionary<string, int> chestBefore = Counts(towerChest);
            for (t = 0f; guard2 != null && !Wears(guard2, "ArmorTrollLeatherChest", outfitPiece: false) && t < 15f; t += 0.5f)
                yield return new WaitForSeconds(0.5f);
            bool borrowedWorn = guard2 != null && Wears(guard2, "ArmorTrollLeatherChest", outfitPiece: false);

            bool outfitChestClean = false;
            string outfitChestNote = "";
            var towerWork = tower != null ? tower.GetComponent<WorkerModule>() : null;
            if (guard2 != null && towerWork != null)
            {
                towerWork.LetGo();
                yield return new WaitForSeconds(6f);
                Dictionary<string, int> chestAfter = Counts(towerChest);
                // Same number of names and each name with the same amount; since both key counts
                // are equal, this also rules out extra names on either side.
                bool chestSame = chestAfter.Count == chestBefore.Count &&
                                 chestAfter.All(kv => chestBefore.TryGetValue(kv.Key, out int n) && n == kv.Value);
                // No item left on the let-go guard whose mark holds anything other than LookMark,
                // so none of the borrowed copies stays with them.
                bool noCopies = !guard2.Body.GetInventory().GetAllItems()
                                    .Any(i => i.m_customData.TryGetValue(Mark, out string v) && v != LookMark);
                // No marked item of any value may reach the chest; a missing chest counts as
                // clean.
                bool noKit = towerChest == null || !towerChest.GetAllItems()
                                    .Any(i => i.m_customData.ContainsKey(Mark));
                outfitChestNote = $"chest unchanged {chestSame}, copies gone {noCopies}, " +
                                  $"no outfit piece in the chest {noKit}, wearing [{Describe(guard2)}]";
                // Besides a clean chest, the let-go guard must be back in rags as an outfit piece.
                outfitChestClean = chestSame && noCopies && noKit &&
                                   Wears(guard2, "ArmorRagsChest", outfitPiece: true);
            }
            Check(7, "A guard's cairn holds what they carried and no outfit piece; a guard let go " +
                     "leaves their copies and no outfit piece in the chest " +
                     $"(cairn: {cairnHeld}; the next guard wore the borrowed tunic {borrowedWorn}; " +
                     $"let go: {outfitChestNote})",
                cairnClean && borrowedWorn && outfitChestClean);
        }
        finally
        {
            // Restores the walk-in setting and clears the older-clothes flag, so a run that stops
            // early leaves neither changed.
            ColonyConfig.NewcomersWalkIn.Value = walkInWas;
            EnvMan.instance.m_debugTimeOfDay = debugTimeWas;
            Citizen.OldClothesForTest = false;
            // ToList first, because removing settlers can change Citizen.All while it is being
            // enumerated.
            foreach (Citizen go in Citizen.All.Where(c => c != null && !before.Contains(c.Id)).ToList())
                Remove(go.gameObject);
            foreach (GameObject? g in made.Where(g => g != null)) Remove(g);
            Log.Event($"vc_outfittest: done — {s_pass} passed, {s_fail} failed");
        }
    }

    /// <summary>
    /// What the settler shows other computers: the helmet, chest, legs and shoulder in its
    /// network data, by item name, in that order.
    /// </summary>
    private static string Shown(Citizen? c)
    {
        // Reads the four slot hashes from the settler's network object; a hash of 0 prints as "-",
        // and a hash with no known prefab prints as its number.
        var zdo = c != null && c.GetComponent<ZNetView>() != null ? c.GetComponent<ZNetView>().GetZDO() : null;
        if (zdo == null) return "";
        var parts = new List<string>();
        foreach (int hash in new[]
                 {
                     zdo.GetInt(ZDOVars.s_helmetItem, 0), zdo.GetInt(ZDOVars.s_chestItem, 0),
                     zdo.GetInt(ZDOVars.s_legItem, 0), zdo.GetInt(ZDOVars.s_shoulderItem, 0)
                 })
            parts.Add(hash != 0 ? ObjectDB.instance.GetItemPrefab(hash)?.name ?? hash.ToString() : "-");
        // Space-joined in the same slot order as Drawn and PutOn, so the three strings can be
        // compared directly.
        return string.Join(" ", parts);
    }

    /// <summary>
    /// What this computer's VisEquipment last drew in the helmet, chest, legs and shoulder slots,
    /// read through the private hash fields and printed like Shown.
    /// </summary>
    private static string Drawn(Citizen? c)
    {
        var vis = c != null ? c.GetComponent<VisEquipment>() : null;
        return vis == null ? "" : string.Join(" ", New()
            .Select(hash => hash != 0 ? ObjectDB.instance.GetItemPrefab(hash)?.name ?? hash.ToString() : "-"));

        IEnumerable<int> New() => new[]
        {
            s_drawnHelmet(vis), s_drawnChest(vis), s_drawnLegs(vis), s_drawnShoulder(vis)
        };
    }

    /// <summary>What the settler has equipped: the slots as above.</summary>
    private static string PutOn(Citizen? c)
    {
        // For each slot, the first equipped item of that type found in the inventory, by prefab
        // name, or "-" when none is equipped.
        if (c == null || c.Body == null) return "";
        string Off(ItemDrop.ItemData.ItemType type) =>
            c.Body.GetInventory().GetAllItems().FirstOrDefault(i => i.m_shared.m_itemType == type && c.Body.IsItemEquiped(i))
                ?.m_dropPrefab?.name ?? "-";
        return string.Join(" ", new[]
        {
            Off(ItemDrop.ItemData.ItemType.Helmet), Off(ItemDrop.ItemData.ItemType.Chest),
            Off(ItemDrop.ItemData.ItemType.Legs), Off(ItemDrop.ItemData.ItemType.Shoulder)
        });
    }

    /// <summary>
    /// Hands the settlers to a second player's computer, sees what is drawn of them meanwhile,
    /// takes them back, and sees what this computer shows of them again.
    /// </summary>
    private static IEnumerator SameForEveryone(Citizen?[] settlers, Vector3 peerAt,
        bool olderComputer, Action<string> result)
    {
        // Only settlers owned by this computer can be handed over and taken back, so both the
        // farmer and the guard must remain after this filter.
        settlers = settlers.Where(c => c != null && c.IsOwner).ToArray();
        if (settlers.Length < 2)
        {
            result($"{settlers.Length} of the farmer and the guard here");
            yield break;
        }
        // What each settler has equipped and what its network data shows, both recorded before the
        // hand-over; a mismatch is noted and fails the result.
        var owner = settlers.ToDictionary(c => c, PutOn);
        var shown = settlers.ToDictionary(c => c, Shown);
        var notes = new List<string>();
        foreach (Citizen? c in settlers)
            if (owner[c] != shown[c]) notes.Add($"{c.CitizenName} wears [{owner[c]}] but shows others [{shown[c]}]");

        peerAt.y = ZoneSystem.instance.GetGroundHeight(peerAt);
        // A simulated second player joins at the given ground point; when joining fails, the
        // reason is reported and nothing else runs.
        VirtualPeer? bjorn = VirtualPeer.Join("Bjorn", peerAt, out string why);
        if (bjorn == null) { result("Bjorn didn't join: " + why); yield break; }
        try
        {
            // Ownership of each settler's network object goes to the peer, so this computer must
            // draw them from network data only.
            foreach (Citizen? c in settlers) c.GetComponent<ZNetView>().GetZDO().SetOwner(bjorn.Uid);
            yield return new WaitForSeconds(2f);
            // Cleared so the look has to be drawn again, not found drawn.
            foreach (Citizen? c in settlers)
            {
                VisEquipment vis = c.GetComponent<VisEquipment>();
                // Setting the drawn hashes to -1 matches no item, so VisEquipment has to draw
                // every slot again from the network data.
                s_drawnChest(vis) = s_drawnLegs(vis) = s_drawnHelmet(vis) = s_drawnShoulder(vis) = -1;
            }
            yield return new WaitForSeconds(1f);
            foreach (Citizen? c in settlers)
            {
                string look = Drawn(c);
                // True when the peer really owns the settler, as the hand-over requires.
                bool theirs = !c.IsOwner;
                // A dye that changes nothing needs no recoloured texture.
                Texture? onIt = ChestTexture(c.GetComponent<VisEquipment>());
                // Index 1 of the drawn string is the chest slot, since the order is helmet, chest,
                // legs, shoulder.
                Dye chosen = Outfits.DyeOf(look.Split(' ')[1]);
                // The texture counts as restyled when the chosen dye changes nothing, or when its
                // name ends with the dye's name in brackets.
                bool restyled = !DyeTones.Changes(chosen) ||
                                (onIt != null && onIt.name.EndsWith("(" + chosen + ")"));
                notes.Add($"{c.CitizenName} seen from here while Bjorn's ({theirs}): [{look}], tunic {Name(onIt)}");
                // The separate "DIFFERENT" note is what marks the result as differing; the
                // descriptive notes only explain it.
                if (!theirs || look != shown[c] || !restyled) notes.Add($"DIFFERENT");
            }

            // Taken back and undressed, so this computer dresses them again; an older computer
            // dresses them in its older clothes.
            Citizen.OldClothesForTest = olderComputer;
            foreach (Citizen? c in settlers)
            {
                c.GetComponent<ZNetView>().ClaimOwnership();
                c.UndressForTest();
            }
            // Six seconds for this computer to dress them again before network data and equipment
            // are compared with the first snapshot.
            yield return new WaitForSeconds(6f);
            foreach (Citizen? c in settlers)
            {
                string seen = Shown(c);
                notes.Add($"{c.CitizenName} back here: [{seen}]");
                if (seen != shown[c] || PutOn(c) != owner[c]) notes.Add("DIFFERENT");
            }
        }
        finally
        {
            // Runs even when the coroutine stops early, so the flag is cleared and the peer
            // leaves.
            Citizen.OldClothesForTest = false;
            bjorn.Leave();
        }
        // Any "DIFFERENT" note, or any note of a settler showing others something else, turns the
        // report into "differs".
        bool same = !notes.Any(n => n == "DIFFERENT" || n.Contains("shows others"));
        result((same ? "same: " : "differs: ") + string.Join("; ", notes));
    }

    /// <summary>
    /// Waits until the building's worker module has a loaded worker whose record shows employment,
    /// then hands that settler to the callback; after 40 s it only logs, and the caller's variable
    /// stays null.
    /// </summary>
    private static IEnumerator Hired(ColonyBuilding? hut, Action<Citizen?> found)
    {
        var work = hut != null ? hut.GetComponent<WorkerModule>() : null;
        for (float t = 0f; work != null && t < 40f; t += 0.5f)
        {
            if (work.FindWorker(out Citizen? worker, out _) == WorkerModule.WorkerState.Loaded &&
                worker!.Record.IsEmployed)
            {
                Log.Event($"vc_outfittest: {worker.CitizenName} works at the {hut!.TypeId} now (level {hut.Level})");
                found(worker);
                yield break;
            }
            // Asks for a hire when t is a whole multiple of 10 s, i.e. at 0, 10, 20 and 30 s; with
            // 0.5 s steps t stays exact, so the remainder is exactly zero at those points.
            if (Mathf.Approximately(t % 10f, 0f)) work.HireForTest();
            yield return new WaitForSeconds(0.5f);
        }
        Log.Event("vc_outfittest: nobody hired at the " + (hut != null ? hut.TypeId : "missing hut"));
    }

    /// <summary>Whether the settler has the piece, worn: by what it is, not what it is called.</summary>
    private static bool Wears(Citizen? c, string prefab, bool outfitPiece)
    {
        // Matches equipped items by drop prefab name; with outfitPiece the item must also carry
        // the outfit mark set to LookMark, otherwise marked and unmarked items both count.
        if (c == null || c.Body == null || c.Body.GetInventory() == null) return false;
        return c.Body.GetInventory().GetAllItems().Any(i =>
            i.m_dropPrefab != null && i.m_dropPrefab.name == prefab && c.Body.IsItemEquiped(i) &&
            (!outfitPiece || (i.m_customData.TryGetValue(Mark, out string? v) && v == LookMark)));
    }

    /// <summary>
    /// Lists every equipped item by prefab name, adding the outfit mark's value when present, for
    /// the check logs; "nobody" when there is no settler or inventory.
    /// </summary>
    private static string Describe(Citizen? c)
    {
        if (c == null || c.Body == null || c.Body.GetInventory() == null) return "nobody";
        return string.Join(", ", c.Body.GetInventory().GetAllItems()
            .Where(i => i.m_dropPrefab != null && c.Body.IsItemEquiped(i))
            .Select(i => i.m_dropPrefab.name + (i.m_customData.TryGetValue(Mark, out string? v) ? $" ({Mark}={v})" : "")));
    }

    /// <summary>
    /// The item's gear id, or an empty string when it has none, so callers can compare tags without
    /// null checks.
    /// </summary>
    private static string Tag(ItemDrop.ItemData? item) =>
        item != null && item.m_customData.TryGetValue(GearMark, out string? id) ? id : "";

    /// <summary>The lumberjack's own axe: tagged, with the tag in their record.</summary>
    private static ItemDrop.ItemData? OwnAxe(Citizen c)
    {
        // An item counts as the settler's own axe only when its prefab name starts with "Axe", it
        // has a tag, and that tag is in the settler's gear record.
        Inventory? inventory = c.Body != null ? c.Body.GetInventory() : null;
        if (inventory == null) return null;
        return inventory.GetAllItems()
            .FirstOrDefault(i => i.m_dropPrefab != null && i.m_dropPrefab.name.StartsWith("Axe") &&
                                 Tag(i) != "" && c.Record.Gear.Any(g => g.Id == Tag(i)));
    }

    /// <summary>Gives a settler a tagged piece of theirs, so the job has something of theirs to lend.</summary>
    private static ItemDrop.ItemData? GiveTagged(Citizen c, string prefabName, string id, bool inRecord)
    {
        // Clones the prefab's item data with a stack of 1 and writes the tag; returns null when
        // the prefab is unknown or the inventory will not take the item.
        GameObject? prefab = ObjectDB.instance.GetItemPrefab(prefabName);
        Inventory inventory = c.Body.GetInventory();
        if (prefab == null || inventory == null) return null;
        var item = prefab.GetComponent<ItemDrop>().m_itemData.Clone();
        item.m_dropPrefab = prefab;
        item.m_stack = 1;
        item.m_customData[GearMark] = id;
        if (!inventory.AddItem(item)) return null;
        // Recording the id in the gear list is what lets OwnAxe recognise the item as the
        // settler's own.
        if (inRecord) c.Record.Gear.Add(new GearItem { Id = id, Prefab = prefabName });
        return item;
    }

    private static Texture? ChestTexture(VisEquipment? vis)
    {
        // Null unless the body model's material has the chest-texture property.
        return vis != null && vis.m_bodyModel != null && vis.m_bodyModel.material.HasProperty(s_chestTex)
            ? vis.m_bodyModel.material.GetTexture(s_chestTex)
            : null;
    }

    /// <summary>
    /// The instance id tells two textures with the same name apart in the logs.
    /// </summary>
    private static string Name(Texture? t) => t != null ? $"'{t.name}' #{t.GetInstanceID()}" : "none";

    /// <summary>The tunic alone, on a player, restored after.</summary>
    private static IEnumerator OnPlayer(Player player, string tunic, Action<Texture?> seen)
    {
        // The player's equipped chest is remembered so it can be put back on afterwards.
        Inventory bag = player.GetInventory();
        ItemDrop.ItemData? was = bag.GetAllItems()
            .FirstOrDefault(i => i.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Chest && player.IsItemEquiped(i));
        GameObject? prefab = ObjectDB.instance.GetItemPrefab(tunic);
        // When the tunic cannot be added, seen is never called, so the caller's texture stays null
        // and check 4 fails.
        if (prefab == null || !bag.AddItem(prefab, 1)) yield break;
        // The last matching item in the bag is taken as the one just added.
        ItemDrop.ItemData? worn = bag.GetAllItems().LastOrDefault(i => i.m_dropPrefab != null && i.m_dropPrefab.name == tunic);
        if (worn != null) player.EquipItem(worn, false);
        // One second for the player's equipment to be drawn before the chest texture is read.
        yield return new WaitForSeconds(1f);
        seen(ChestTexture(player.GetComponent<VisEquipment>()));
        if (worn != null)
        {
            player.UnequipItem(worn, false);
            bag.RemoveItem(worn);
        }
        // The earlier chest is equipped again only while it is still in the bag.
        if (was != null && bag.GetAllItems().Contains(was)) player.EquipItem(was, false);
    }

    /// <summary>
    /// Puts the rest of the outfit piece's set on a settler and reports what the game makes of
    /// it: "no set", the set's effect when it is on, or why the check can't be made. The
    /// control tells whether the whole real set gives the effect.
    /// </summary>
    private static string SetCheck(Citizen? c, string outfitPrefab, out bool control)
    {
        // control starts false so every early return reports that the real set was not confirmed.
        control = false;
        if (c == null || !Wears(c, outfitPrefab, outfitPiece: false)) return outfitPrefab + " not worn";
        if (Swinging(c)) return "mid-swing still after 10 s (the game puts nothing on then)";
        ItemDrop.ItemData piece = c.Body.GetInventory().GetAllItems()
            .First(i => i.m_dropPrefab != null && i.m_dropPrefab.name == outfitPrefab && c.Body.IsItemEquiped(i));
        string setName = piece.m_shared.m_setName;
        StatusEffect? setEffect = piece.m_shared.m_setStatusEffect;
        if (string.IsNullOrEmpty(setName) || setEffect == null)
            return outfitPrefab + " is in no set";
        // One prefab per item type in the piece's set; for the outfit piece's own type the prefab
        // with the outfit's name wins over any other found.
        var types = new Dictionary<ItemDrop.ItemData.ItemType, GameObject>();
        foreach (GameObject go in ObjectDB.instance.m_items)
        {
            var item = go != null ? go.GetComponent<ItemDrop>() : null;
            if (item == null || item.m_itemData.m_shared.m_setName != setName) continue;
            var type = item.m_itemData.m_shared.m_itemType;
            if (!types.ContainsKey(type) || go.name == outfitPrefab) types[type] = go;
        }
        Inventory bag = c.Body.GetInventory();
        var added = new List<ItemDrop.ItemData>();
        try
        {
            // Adds a fresh copy of the prefab and equips it; the copy is the last matching item
            // that is neither marked nor added already, and every copy is kept for removal in the
            // finally block.
            ItemDrop.ItemData Wear(GameObject go)
            {
                if (!bag.AddItem(go, 1)) return null!;
                ItemDrop.ItemData bagged = bag.GetAllItems().Last(i =>
                    i.m_dropPrefab != null && i.m_dropPrefab.name == go.name &&
                    !i.m_customData.ContainsKey(Mark) && !added.Contains(i));
                added.Add(bagged);
                c.Body.EquipItem(bagged, false);
                return bagged;
            }
            // Every other piece of the set that isn't the outfit's own type, to make the
            // set. (The outfit piece stands in its place.)
            foreach (var kv in types.Where(kv => kv.Key != piece.m_shared.m_itemType))
                Wear(kv.Value);
            // The number of slot types found in the set; fewer than the set size means a full set
            // can't be worn, and that is what gets reported instead.
            int others = types.Count;
            bool gotSet = c.Body.GetSEMan().HaveStatusEffect(setEffect.NameHash());
            string report = others < piece.m_shared.m_setSize
                ? $"the set has {others} of {piece.m_shared.m_setSize} slots"
                : (gotSet ? setEffect.name + " on" : "no set");

            // A real, unmarked copy of the outfit's own prefab is put on in the same slot, which
            // takes the outfit piece off; the set effect should then appear, which is the control.
            if (types.TryGetValue(piece.m_shared.m_itemType, out GameObject? real))
                Wear(real);
            control = c.Body.GetSEMan().HaveStatusEffect(setEffect.NameHash());
            return report;
        }
        finally
        {
            // Every added copy is unequipped and removed, then ApplyClothes dresses the settler
            // again, so the settler is left with its outfit.
            foreach (ItemDrop.ItemData? i in added.Where(i => i != null))
            {
                if (c.Body.IsItemEquiped(i)) c.Body.UnequipItem(i, false);
                bag.RemoveItem(i);
            }
            c.ApplyClothes();
        }
    }

    /// <summary>
    /// Busy means attacking or dodging; SetCheck and BetweenSwings both wait for neither.
    /// </summary>
    private static bool Swinging(Citizen? c) => c != null && c.Body != null && (c.Body.InAttack() || c.Body.InDodge());

    private static IEnumerator BetweenSwings(Citizen? c)
    {
        // Polls every 0.1 s for up to 10 s; it returns at once when the settler is null or idle.
        for (float t = 0f; Swinging(c) && t < 10f; t += 0.1f) yield return new WaitForSeconds(0.1f);
    }

    private static float ArmourOfPrefab(string prefab)
    {
        ItemDrop? item = ObjectDB.instance.GetItemPrefab(prefab)?.GetComponent<ItemDrop>();
        // Armour at quality 1 for the current world level, or 0 when the prefab is unknown.
        return item != null ? item.m_itemData.GetArmor(1, Game.m_worldLevel) : 0f;
    }

    private static bool IsOutfitName(string prefab) => Outfits.AllItems.Contains(prefab);

    /// <summary>
    /// Totals stack sizes per prefab name, so a Wood stack of 3 and one of 5 count as Wood 8; items
    /// without a drop prefab count under "?".
    /// </summary>
    private static Dictionary<string, int> Counts(Inventory? inventory)
    {
        var counts = new Dictionary<string, int>();
        if (inventory == null) return counts;
        foreach (ItemDrop.ItemData i in inventory.GetAllItems())
        {
            string name = i.m_dropPrefab != null ? i.m_dropPrefab.name : "?";
            counts[name] = (counts.TryGetValue(name, out int n) ? n : 0) + i.m_stack;
        }
        return counts;
    }

    private static HitData KillHit(Citizen victim)
    {
        // An enemy hit of 10000 slash damage at the victim's position, used to kill the guard so a
        // cairn is left.
        var hit = new HitData();
        hit.m_damage.m_slash = 10000f;
        hit.m_hitType = HitData.HitType.EnemyHit;
        hit.m_point = victim.transform.position;
        return hit;
    }

    private static IEnumerator Finish(ColonyBuilding? building)
    {
        // Waits up to 15 s for the site to get an order and the building a colony id, finishes it
        // at once, then waits up to 40 s for it to report built; without an order FinishNow is
        // never called.
        var site = building != null ? building.GetComponent<ConstructionModule>() : null;
        for (float t = 0f; site != null && (site.Order == null || string.IsNullOrEmpty(building!.ColonyId)) && t < 15f; t += 0.5f)
            yield return new WaitForSeconds(0.5f);
        if (site != null && site.Order != null) site.FinishNow();
        for (float t = 0f; site != null && !site.IsBuilt && t < 40f; t += 0.5f)
            yield return new WaitForSeconds(0.5f);
    }

    private static void Remove(GameObject go) => TestKit.Remove(go);

    /// <summary>
    /// Each result adds to a counter and writes one PASS or FAIL log line, tagged with its check
    /// number.
    /// </summary>
    private static void Check(int n, string what, bool ok)
    {
        if (ok) s_pass++;
        else s_fail++;
        Log.Event($"vc_outfittest: check {n} {(ok ? "PASS" : "FAIL")} {what}");
    }
}
