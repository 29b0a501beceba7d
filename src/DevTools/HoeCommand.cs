/*
 * Run checks the world, the arguments and the busy flag, picks a tool and a piece, builds the list
 * of spots, sets s_busy and hands everything to the Level coroutine on the plugin's MonoBehaviour.
 * For each spot, Level moves the player with MoveTo, calls AimAt every frame until the game's own
 * placement ghost lands on the spot, then either calls TryPlacePiece directly or fakes a click
 * through PressedButton. It reports the ground height before and after each spot. Its finally
 * block undoes the Harmony patch, calls Was.Restore and clears s_busy, so a run that stops early
 * still hands back the player and frees the command. All reads and writes of the game's private
 * player fields go through the reflected accessors declared at the top.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using Jotunn.Entities;
using UnityEngine;
using VikingColonies.Construction;
using VikingColonies.Core;

namespace VikingColonies.DevTools;

/// <summary>
/// Levels the ground here the way a player does with the hoe: the tool is put in the player's hand and each
/// spot is placed through the game's own placing, standing by it and aiming at it. Test worlds only.
/// </summary>
internal sealed class HoeCommand : ConsoleCommand
{
    /// <summary>
    /// Accessors to private fields of the game's Player, Humanoid and Character, bound once by
    /// name. Each call reads a field of the given instance or, used as an assignment target, writes
    /// it.
    /// </summary>
    private static readonly AccessTools.FieldRef<Player, GameObject> s_ghost = AccessTools.FieldRefAccess<Player, GameObject>("m_placementGhost");
    private static readonly AccessTools.FieldRef<Player, Player.PlacementStatus> s_status = AccessTools.FieldRefAccess<Player, Player.PlacementStatus>("m_placementStatus");
    private static readonly AccessTools.FieldRef<Humanoid, ItemDrop.ItemData> s_rightItem = AccessTools.FieldRefAccess<Humanoid, ItemDrop.ItemData>("m_rightItem");
    private static readonly AccessTools.FieldRef<Character, Quaternion> s_lookYaw = AccessTools.FieldRefAccess<Character, Quaternion>("m_lookYaw");
    private static readonly AccessTools.FieldRef<Player, float> s_lookPitch = AccessTools.FieldRefAccess<Player, float>("m_lookPitch");
    /// <summary>
    /// May be null if the game has no such method; TurnEye then does nothing.
    /// </summary>
    private static readonly MethodInfo s_updateEye = AccessTools.Method(typeof(Character), "UpdateEyeRotation");
    /// <summary>
    /// Layer mask the game's own placement raycast uses, so RayReport sees what the game's placing
    /// sees.
    /// </summary>
    private static readonly AccessTools.FieldRef<Player, int> s_placeRayMask = AccessTools.FieldRefAccess<Player, int>("m_placeRayMask");
    private static readonly AccessTools.FieldRef<Player, float> s_maxPlaceDistance = AccessTools.FieldRefAccess<Player, float>("m_maxPlaceDistance");
    /// <summary>
    /// Invoked only for diagnostics; Level casts its result to bool, and Trace prints it as it
    /// comes back.
    /// </summary>
    private static readonly MethodInfo s_takeInput = AccessTools.Method(typeof(Player), "TakeInput");

    /// <summary>
    /// Largest patch side in metres; PiecesNear also uses it as its search radius. Because of this
    /// cap, the patch never has more than 3 by 3 spots.
    /// </summary>
    private const float MaxSize = 6f;
    private const float Spacing = 2f;
    /// <summary>
    /// How far in metres the player is put on the -Z side of each spot.
    /// </summary>
    private const float StandBack = 2.5f;
    /// <summary>
    /// Largest XZ distance in metres between the ghost and the target that still counts as aimed.
    /// </summary>
    private const float AimedWithin = 0.4f;
    private const float AimSeconds = 3f;
    /// <summary>
    /// Largest XZ distance in metres from the intended stand point at which a teleport counts as
    /// having arrived.
    /// </summary>
    private const float StandWithin = 1.5f;
    /// <summary>
    /// Set just before the coroutine starts and cleared in its finally block, so only one levelling
    /// run works the player at a time.
    /// </summary>
    private static bool s_busy;

    public override string Name => "vc_hoe";
    public override string Help => "VikingColonies (test worlds): 'vc_hoe <x> <z> [size 0] [piece mud_road_v2]' levels the ground there as " +
        "a player does with the hoe (its Level ground, placed through the player's own placing): one spot, or a square patch of that size " +
        "(up to 6 m), spots about 2 m apart; '~' for metres from you; then 'press' to click as the mouse does (the game's place delay " +
        "decides), 'double' to press again 0.3 s later";
    public override bool IsCheat => true;

    /// <summary>
    /// Recomputes the eye rotation from the yaw and pitch just written, so the camera and the
    /// game's ray follow within the same frame.
    /// </summary>
    private static void TurnEye(Player p) => s_updateEye?.Invoke(p, null);

    /// <summary>What the player had in hand and the pose worth putting back.</summary>
    internal sealed class Was
    {
        /// <summary>
        /// Taken before anything is equipped or added, so it records the player's own state. The
        /// position is used by Level to move back, and the rest by Restore.
        /// </summary>
        public Was(Player p)
        {
            Position = p.transform.position;
            Rotation = p.transform.rotation;
            Look = p.GetLookDir();
            LookYaw = s_lookYaw(p);
            LookPitch = s_lookPitch(p);
            RightHand = s_rightItem(p);
        }

        public Vector3 Position { get; }
        public Quaternion Rotation { get; }
        public Vector3 Look { get; }
        public Quaternion LookYaw { get; }
        public float LookPitch { get; }
        public ItemDrop.ItemData RightHand { get; }
        public ItemDrop.ItemData AddedHoe { get; set; }

        /// <summary>
        /// Puts back the hand item and the look only. The position is put back by Level's final
        /// MoveTo, before this runs. When p is null there is nothing to restore.
        /// </summary>
        public void Restore(Player p)
        {
            if (p == null)
            {
                return;
            }
            // Whatever is in the right hand now, usually the tool. It is unequipped before the
            // added tool is removed, so the tool is out of hand before it leaves the inventory.
            ItemDrop.ItemData now = s_rightItem(p);
            if (now != null && now != RightHand)
            {
                p.UnequipItem(now, triggerEquipEffects: false);
            }
            // The original item goes back in hand only if it is still carried and not already
            // equipped.
            if (RightHand != null && p.GetInventory().ContainsItem(RightHand) && !p.IsItemEquiped(RightHand))
            {
                p.EquipItem(RightHand, triggerEquipEffects: false);
            }
            // Only a tool this command added is removed; a tool the player already carried stays.
            if (AddedHoe != null && p.GetInventory().ContainsItem(AddedHoe))
            {
                p.GetInventory().RemoveItem(AddedHoe);
            }
            // The yaw and pitch are written after SetLookDir so the exact saved values win.
            // TurnEye then brings the eye in line with them.
            p.SetLookDir(Look);
            s_lookYaw(p) = LookYaw;
            s_lookPitch(p) = LookPitch;
            TurnEye(p);
        }
    }

    public override void Run(string[] args)
    {
        // Refuses outside a test world, and when no network instance exists to name the world.
        if (ZNet.instance == null || !TestWorlds.IsTestWorld(ZNet.instance.GetWorldName()))
        {
            BuildCommand.Print("vc_hoe: test worlds only");
            return;
        }
        // Refuses while another run holds the player; Level clears the flag when it ends.
        if (s_busy)
        {
            BuildCommand.Print("vc_hoe: already levelling; wait for its 'done' line");
            return;
        }
        Player p = Player.m_localPlayer;
        // Both coordinates are parsed by GroundCommand.Coord against the player's current x and z.
        // Any parse failure prints the usage line.
        if (p == null || args == null || args.Length < 2
            || !GroundCommand.Coord(args[0], p.transform.position.x, out float cx)
            || !GroundCommand.Coord(args[1], p.transform.position.z, out float cz))
        {
            BuildCommand.Print("vc_hoe <x> <z> [size] [piece]");
            return;
        }
        // An unparsable or missing size gives 0, a single spot. A parsed size is clamped to 0..6,
        // so 9 becomes 6 and -2 becomes 0.
        float size = args.Length > 2 && float.TryParse(args[2], NumberStyles.Float, CultureInfo.InvariantCulture, out float s)
            ? Mathf.Clamp(s, 0f, MaxSize) : 0f;
        string pieceName = args.Length > 3 ? args[3] : "mud_road_v2";
        // The flags are searched only from the fifth argument on, so 'press' or 'double' takes
        // effect only after a size and a piece are given. Case is ignored.
        bool press = args.Skip(4).Any(a => a.ToLowerInvariant() == "press");
        bool twice = args.Skip(4).Any(a => a.ToLowerInvariant() == "double");

        GameObject hoePrefab = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab("Hoe") : null;
        if (hoePrefab == null)
        {
            BuildCommand.Print("vc_hoe: no Hoe in this game");
            return;
        }
        Was was = new(p);
        Inventory inventory = p.GetInventory();
        // A named piece the hoe doesn't have is taken from the hammer; a tool not carried is added and taken back afterwards.
        bool wantsHammer = args.Length > 3 && !(hoePrefab.GetComponent<ItemDrop>()?.m_itemData.m_shared.m_buildPieces is { } vtable
                           && vtable.m_pieces.Any(o => o != null && o.name == pieceName));
        string toolName = wantsHammer ? "Hammer" : "Hoe";
        GameObject toolPrefab = wantsHammer ? ObjectDB.instance.GetItemPrefab("Hammer") : hoePrefab;
        ItemDrop.ItemData tool = FindTool(inventory, toolName);
        // The tool is added only when none is carried. On success it is looked up again to get the
        // inventory's own item, which is then marked for removal in Restore.
        if (tool == null && toolPrefab != null && inventory.AddItem(toolPrefab, 1))
        {
            tool = FindTool(inventory, toolName);
            was.AddedHoe = tool;
        }
        if (tool == null)
        {
            BuildCommand.Print($"vc_hoe: no room for a {toolName.ToLowerInvariant()}");
            return;
        }
        // One piece for every spot: the one named, else the tool's level piece.
        PieceTable table = tool.m_shared.m_buildPieces;
        // The named piece is looked up first. If it is absent, the first piece
        // GroundShaper.IsLevelPiece accepts is taken; with no piece table the result is null.
        GameObject piecePrefab = table != null
            ? table.m_pieces.FirstOrDefault(o => o != null && o.name == pieceName)
                ?? table.m_pieces.FirstOrDefault(GroundShaper.IsLevelPiece)
            : null;
        Piece piece = piecePrefab != null ? piecePrefab.GetComponent<Piece>() : null;
        // For the hammer only the named piece will do, so a level piece taken as the fallback is
        // dropped here and the run stops.
        if (wantsHammer && piece != null && piece.name != pieceName)
        {
            piece = null;
        }
        if (piece == null)
        {
            BuildCommand.Print($"vc_hoe: the {toolName.ToLowerInvariant()} has no piece '{pieceName}'" + (wantsHammer ? "" : " nor a level piece"));
            was.Restore(p);
            return;
        }
        // The tool is equipped with its effects, as a player's own switch would be, unless it is
        // already in hand.
        if (!p.IsItemEquiped(tool))
        {
            p.EquipItem(tool, triggerEquipEffects: true);
        }
        // The result is only printed; the run goes on even when the piece was not chosen.
        bool chosen = p.SetSelectedPiece(piece);

        // A square patch of spots about 2 m apart; a single spot when the size is 0.
        List<Vector3> spots = [];
        // Size 0 gives half 0 and one spot. Otherwise half is at least 1, so the grid is 3 by 3
        // and the gap is size/2. Size 6 gives half floor(1.5)=1 and gap 3, spots at -3, 0 and +3;
        // size 2 gives half 1 and gap 1; size 0.5 gives a gap of 0.25.
        int half = size > 0f ? Mathf.Max(1, Mathf.FloorToInt(size / Spacing / 2f)) : 0;
        float gap = half > 0 ? size / (2f * half) : 0f;
        for (int i = -half; i <= half; i++)
        {
            for (int j = -half; j <= half; j++)
            {
                spots.Add(new Vector3(cx + i * gap, 0f, cz + j * gap));
            }
        }
        BuildCommand.Print($"vc_hoe: the {toolName.ToLowerInvariant()} in hand, '{piecePrefab.name}' {(chosen ? "chosen" : "NOT chosen")}; {spots.Count} spots {gap:0.#} m apart round ({cx:0.0}, {cz:0.0})");
        // Set only after every early return, so a refused command never leaves the flag set.
        s_busy = true;
        Plugin.Instance.StartCoroutine(Level(p, piece, piecePrefab.name, spots, was, press, twice));
    }

    /// <summary>
    /// Matches by the drop prefab's name and returns the first such item, or null when none is
    /// carried.
    /// </summary>
    internal static ItemDrop.ItemData FindTool(Inventory inventory, string name)
        => inventory.GetAllItems().FirstOrDefault(i => i.m_dropPrefab != null && i.m_dropPrefab.name == name);

    /// <summary>Aims the look by the yaw and pitch the mouse sets, so the reticle falls on the target.</summary>
    internal static void AimAt(Player p, Vector3 target)
    {
        // Aims from the camera rather than the eye, because the game's placement ray starts at the
        // camera.
        Vector3 to = target - GameCamera.instance.transform.position;
        Vector3 flat = new(to.x, 0f, to.z);
        // A target straight above or below the camera has no yaw to aim at, so the look is left as
        // it is.
        if (flat.sqrMagnitude < 0.0001f)
        {
            return;
        }
        s_lookYaw(p) = Quaternion.LookRotation(flat.normalized);
        // Pitch comes from the drop from camera to target against the flat distance, and positive
        // means looking down. A camera 2 m above the target and 2.5 m from it gives atan2(2, 2.5),
        // about 38.7 degrees. The clamp keeps it short of vertical.
        s_lookPitch(p) = Mathf.Clamp(Mathf.Atan2(-to.y, flat.magnitude) * Mathf.Rad2Deg, -89f, 89f);
        TurnEye(p);
    }

    /// <summary>What the look ray hits right now and where, the distance to it, and the reach the player has.</summary>
    private static string RayReport(Player p)
    {
        Transform cam = GameCamera.instance != null ? GameCamera.instance.transform : null;
        if (cam == null)
        {
            return "; no camera";
        }
        // Casts 50 m along the camera's forward with the game's placement mask, independent of the
        // ghost.
        if (!Physics.Raycast(cam.position, cam.forward, out RaycastHit hit, 50f, s_placeRayMask(p)))
        {
            return "; the ray hits nothing";
        }
        float reach = s_maxPlaceDistance(p);
        // The distance is measured from the eye, against the player's placement reach, to show
        // whether the hit was out of reach.
        float d = Vector3.Distance(p.m_eye.position, hit.point);
        return $"; the ray hits {hit.collider.name} (layer {LayerMask.LayerToName(hit.collider.gameObject.layer)}{(hit.collider.GetComponent<Heightmap>() != null ? ", ground" : "")}) at ({hit.point.x:0.0}, {hit.point.y:0.0}, {hit.point.z:0.0}), {d:0.0} m from the eye (reach {reach:0.0})";
    }

    /// <summary>
    /// Frames 0 to 5, then 10, 30, 60 and 120. The first frames of aiming get full detail, and
    /// later ones show only whether it settles.
    /// </summary>
    private static bool Traced(int frame) => frame < 6 || frame == 10 || frame == 30 || frame == 60 || frame == 120;

    /// <summary>Reports the outline, the placement status, the camera and the player for one frame.</summary>
    private static void Trace(Player p, Vector3 target, int frame, string when)
    {
        // Reads the ghost the game placed this frame; a null ghost is reported as no outline.
        GameObject ghost = s_ghost(p);
        Transform cam = GameCamera.instance != null ? GameCamera.instance.transform : null;
        string outline = ghost == null ? "no outline" : $"outline #{ghost.GetInstanceID()} {(ghost.activeSelf ? "shown" : "hidden")} at ({ghost.transform.position.x:0.00}, {ghost.transform.position.y:0.00}, {ghost.transform.position.z:0.00})";
        string camera = cam == null ? "no camera" : $"camera ({cam.position.x:0.00}, {cam.position.y:0.00}, {cam.position.z:0.00}) looking ({cam.forward.x:0.00}, {cam.forward.y:0.00}, {cam.forward.z:0.00})";
        // Calls the game's TakeInput on the player to show whether it would accept input now.
        object input = s_takeInput != null ? s_takeInput.Invoke(p, null) : null;
        BuildCommand.Print($"vc_hoe trace: frame {frame} {when} (game frame {Time.frameCount}): {outline}; status {s_status(p)}; {camera}{RayReport(p)}; " +
            $"the player at ({p.transform.position.x:0.00}, {p.transform.position.y:0.00}, {p.transform.position.z:0.00}), eye ({p.m_eye.position.x:0.00}, {p.m_eye.position.y:0.00}, {p.m_eye.position.z:0.00}), " +
            $"target ({target.x:0.00}, {target.y:0.00}, {target.z:0.00}); place mode {p.InPlaceMode()}, input {input}, teleporting {p.IsTeleporting()}, " +
            $"selected {(p.GetSelectedPiece() != null ? p.GetSelectedPiece().name : "none")}");
    }

    /// <summary>Teleports the player to a point (retrying if the teleport is refused) and waits for the teleport to finish.</summary>
    internal static IEnumerator MoveTo(Player p, Vector3 at, Quaternion rotation)
    {
        // Already within 0.5 m on XZ: no teleport and no settling wait.
        if (p != null && Utils.DistanceXZ(p.transform.position, at) < 0.5f)
        {
            yield break; // already there
        }
        // TeleportTo is retried every half second of real time while it refuses, up to 20 tries,
        // about 10 s in all.
        for (int tries = 0; p != null && !p.TeleportTo(at, rotation, false) && tries < 20; tries++)
        {
            yield return new WaitForSecondsRealtime(0.5f);
        }
        // Waits in 0.25 s steps while the player is still teleporting, giving up after 20 s.
        // Real-time waits are not affected by the game's time scale.
        for (float waited = 0f; p != null && p.IsTeleporting() && waited < 20f; waited += 0.25f)
        {
            yield return new WaitForSecondsRealtime(0.25f);
        }
        yield return new WaitForSecondsRealtime(0.3f); // let the ground under the new spot come out loaded
    }

    /// <summary>The placing of the piece, aiming and pressing as the game does it, then put the player back as he was.</summary>
    private static IEnumerator Level(Player p, Piece piece, string pieceName, List<Vector3> spots, Was was, bool press, bool twice)
    {
        int placed = 0;
        try
        {
            // 'press': log each of the game's own placing tries
            if (press && !PressedButton.Patch())
            {
                BuildCommand.Print("vc_hoe: press: the game's Player.TryPlacePiece or m_placePressedTime not found; nothing pressed");
                press = false;
            }
            bool trace = true;
            foreach (Vector3 spot in spots)
            {
                if (p == null || GameCamera.instance == null)
                {
                    yield break;
                }
                // Stand a little behind the spot (toward -Z) so the camera bears on it, just above the ground there
                Vector3 stand = new(spot.x, 0f, spot.z - StandBack);
                stand.y = SiteSurvey.GroundAt(stand.x, stand.z) + 0.2f;
                yield return MoveTo(p, stand, Quaternion.identity);
                if (p == null || GameCamera.instance == null)
                {
                    yield break;
                }
                // A refused move is tried once more after a pause
                if (Utils.DistanceXZ(p.transform.position, stand) > StandWithin)
                {
                    yield return new WaitForSecondsRealtime(2f);
                    yield return MoveTo(p, stand, Quaternion.identity);
                    if (p == null || GameCamera.instance == null)
                    {
                        yield break;
                    }
                }
                bool there = Utils.DistanceXZ(p.transform.position, stand) <= StandWithin;
                // The target sits on the ground height SiteSurvey gives, so the aim ray meets the
                // surface where the ghost should land.
                Vector3 target = new(spot.x, SiteSurvey.GroundAt(spot.x, spot.z), spot.z);
                GameObject ghost = null;
                bool aimed = false, hitIt = false;
                int frames = 0, shown = 0;
                // aim until the shown outline sits on the spot, for up to AimSeconds
                float started = Time.realtimeSinceStartup;
                // With no arrival, there is false and the loop is skipped, leaving aimed and hitIt
                // false.
                while (there && Time.realtimeSinceStartup - started < AimSeconds)
                {
                    AimAt(p, target);
                    yield return new WaitForEndOfFrame(); // after Update places the ghost for this frame
                    if (p == null)
                    {
                        yield break;
                    }
                    if (trace && Traced(frames))
                    {
                        Trace(p, target, frames, "end");
                    }
                    ghost = s_ghost(p);
                    // hitIt ignores whether the ghost is shown; aimed also needs the ghost active,
                    // because the game will not place from a hidden ghost.
                    hitIt = ghost != null && Utils.DistanceXZ(ghost.transform.position, target) < AimedWithin;
                    frames++;
                    shown += hitIt && ghost.activeSelf ? 1 : 0;
                    aimed = hitIt && ghost.activeSelf;
                    if (aimed)
                    {
                        break;
                    }
                }
                string ray = aimed ? "" : RayReport(p); // if the surface was not hit, what was
                // the ground before the try, and whether the game's own ground is there
                bool gameBefore = SiteSurvey.HasGameGround(spot.x, spot.z);
                float before = SiteSurvey.GroundAt(spot.x, spot.z);
                // hitIt holds only the last frame, so a run that timed out with the ghost on the
                // spot but hidden still counts as tried and is placed or refused instead of
                // reported as not aimed.
                bool tried = aimed | hitIt; // tried once the outline reached the spot
                string again = "";
                bool ok;
                Player.PlacementStatus status;
                if (press)
                {
                    // Pieces of this kind counted before the press. Success in press mode means
                    // the count grew, since the game's own placing returns nothing to this code.
                    int had = PiecesNear(pieceName, target);
                    // False when the TakeInput method was not found.
                    bool input = s_takeInput != null && (bool)s_takeInput.Invoke(p, null);
                    if (tried)
                    {
                        yield return PressedButton.Press(p); // sets the press time the game's placing reads
                    }
                    yield return new WaitForSecondsRealtime(0.1f);
                    if (p == null)
                    {
                        yield break;
                    }
                    status = s_status(p);
                    // The count is taken 0.1 s after the first press, before any second press, so
                    // ok reflects the first press alone.
                    ok = tried && PiecesNear(pieceName, target) > had;
                    // 0.1 s plus 0.2 s after the first press gives the 0.3 s the help promises.
                    // The later 1.2 s wait gives about the same 1.5 s settle as the single press
                    // path.
                    if (twice && tried)
                    {
                        yield return new WaitForSecondsRealtime(0.2f);
                        if (p == null)
                        {
                            yield break;
                        }
                        GameObject gh = s_ghost(p);
                        string outline = gh == null ? "no outline" : (gh.activeSelf ? "the outline shown" : "the outline hidden");
                        bool attacking = p.InAttack();
                        yield return PressedButton.Press(p);
                        yield return new WaitForSecondsRealtime(1.2f); // past a short cooldown, were there one
                        if (p == null)
                        {
                            yield break;
                        }
                        again = $"; pressed again 0.3 s later ({outline}, {(attacking ? "in" : "not in")} the swing): {PiecesNear(pieceName, target)} within 6 m";
                    }
                    else
                    {
                        yield return new WaitForSecondsRealtime(0.7f);
                    }
                    if (p == null)
                    {
                        yield break;
                    }
                    // Prefixes the second-press detail built above, so the line reads in the order
                    // the presses happened.
                    again = $"; pressed (input {(input ? "taken" : "NOT taken")}), {had} within 6 m before" + again;
                }
                else
                {
                    // Calls the game's placing directly; the status is read at once, before the
                    // wait can change it.
                    ok = tried && p.TryPlacePiece(piece);
                    status = s_status(p);
                    yield return new WaitForSecondsRealtime(0.8f);
                    if (p == null)
                    {
                        yield break;
                    }
                }
                float c = SiteSurvey.GroundAt(spot.x, spot.z);
                bool gameAfter = SiteSurvey.HasGameGround(spot.x, spot.z);
                if (ok)
                {
                    placed++;
                }
                // Only the first spot's frames are traced, so a patch of 9 spots does not flood
                // the console.
                trace = false;
                BuildCommand.Print($"vc_hoe: {pieceName} at ({spot.x:0.0}, {spot.z:0.0}): {(ok ? (aimed ? "placed" : $"placed (the outline shown {shown} of {frames} looks{ray})") : (tried ? $"refused ({status}; the outline shown {shown} of {frames} looks{ray})" : !there ? $"not aimed (the player couldn't be moved beside it: at ({p.transform.position.x:0.0}, {p.transform.position.z:0.0}))" : $"not aimed (the outline at {(ghost != null ? $"({ghost.transform.position.x:0.0}, {ghost.transform.position.z:0.0})" : "none")}{ray})"))}; " +
                    $"the ground {before:0.00} -> {c:0.00}, the game's ground {(gameBefore ? "found" : "not found")} -> {(gameAfter ? "found" : "not found")}{again}");
                ghost = null;
            }
            // Moves back to the saved position on ground height plus 0.2 m, facing the saved
            // rotation. Restore then puts back the hand item and the look.
            if (p != null)
            {
                Vector3 back = was.Position;
                back.y = SiteSurvey.GroundAt(back.x, back.z) + 0.2f;
                yield return MoveTo(p, back, was.Rotation);
            }
        }
        finally
        {
            // Unpatched only when press is still set. When Patch failed, press was cleared and
            // there is nothing to undo.
            if (press)
            {
                PressedButton.Unpatch();
            }
            was.Restore(p);
            s_busy = false;
        }

        // Reached only when the loop finishes; a yield break leaves after the finally block runs,
        // without this line.
        BuildCommand.Print($"vc_hoe: done, {placed} of {spots.Count} spots levelled; the player put back as they were");
    }

    /// <summary>How many pieces of this kind the game's own list has within 6 m of the spot.</summary>
    private static int PiecesNear(string prefabName, Vector3 at)
    {
        // Counts pieces by prefab name within MaxSize (6 m) of the spot, so a piece placed for a
        // neighbouring spot also counts.
        List<Piece> near = [];
        Piece.GetAllPiecesInRadius(at, MaxSize, near);
        return near.Count(n => n != null && Utils.GetPrefabName(n.gameObject) == prefabName);
    }

    /// <summary>
    /// The left-button press the game's placing reads: a press sets the player's place-pressed time, and a
    /// prefix on the player's own TryPlacePiece logs each try the game makes.
    /// </summary>
    private static class PressedButton
    {
        /// <summary>
        /// Bound only once Patch has found the field; until then Press writes nothing.
        /// </summary>
        private static AccessTools.FieldRef<Player, float> s_placePressedTime;
        private static Harmony s_harmony;

        public static bool Patch()
        {
            // A second call while patched reports success without patching twice.
            if (s_harmony != null)
            {
                return true;
            }
            MethodInfo tryPlace = AccessTools.Method(typeof(Player), "TryPlacePiece");
            // Both the method and the field must exist before anything is patched, so a failed
            // check leaves the game untouched.
            if (tryPlace == null || AccessTools.Field(typeof(Player), "m_placePressedTime") == null)
            {
                return false;
            }
            s_placePressedTime = AccessTools.FieldRefAccess<Player, float>("m_placePressedTime");
            s_harmony = new Harmony("welvobex.vikingcolonies.vc_hoe.press");
            // It runs early, before other prefixes
            HarmonyMethod prefix = new(AccessTools.Method(typeof(PressedButton), nameof(Tried))) { priority = Priority.VeryHigh };
            s_harmony.Patch(tryPlace, prefix: prefix);
            return true;
        }

        /// <summary>
        /// The prefix returns void, so the game's TryPlacePiece always runs after it. Calls for any
        /// player other than the local one are ignored.
        /// </summary>
        private static void Tried(Player __instance)
        {
            if (__instance != Player.m_localPlayer)
            {
                return;
            }
            GameObject g = s_ghost(__instance);
            BuildCommand.Print($"vc_hoe: the game tries to place ({(g == null ? "no outline" : (g.activeSelf ? "the outline shown" : "the outline hidden"))}, {(__instance.InAttack() ? "in" : "not in")} the swing, place delay {__instance.m_placeDelay:0.00} s)");
        }

        public static void Unpatch()
        {
            // Removes only this instance's patches, and clearing the field lets the next Patch
            // call patch again.
            s_harmony?.UnpatchAll(s_harmony.Id);
            s_harmony = null;
        }

        /// <summary>Sets the place-pressed time as a left-button press does, then waits two frames.</summary>
        public static IEnumerator Press(Player p)
        {
            // The place-pressed time is written only when Patch has bound the field. The two
            // yields give the game's Update at least one full frame to read it.
            if (p != null && s_placePressedTime != null)
            {
                s_placePressedTime(p) = Time.time; // the mouse's left-button press starts a place
            }
            yield return null;
            yield return null;
        }
    }
}
