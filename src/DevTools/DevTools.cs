/*
 * Console commands that work the colony's work-area posts through the same steps as real building.
 * AreaCommand.Run reads the first argument and hands each verb to AreaTools, which places posts on
 * the ground through the placing check, works out far-corner spots, takes posts down and finds the
 * nearest first post or hut. Every lookup reads the shared Colony.AreaPost.All and
 * Buildings.ColonyBuilding.All registries, so a corner can only be placed after a first post
 * stands within reach. AreaTestCommand checks the part name and then hands the run to the AreaTest
 * coroutine.
 */
using System;
using System.Linq;
using UnityEngine;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;

namespace VikingColonies.DevTools
{
    /// <summary>
    /// Work-area posts for the area tests: placed at a spot and in a turn, through the placing
    /// check and the pairing, taken down as the hammer would, and found near a spot.
    /// </summary>
    internal static class AreaTools
    {
        public static Colony.AreaPost Place(Vector3 at, Quaternion turn, long placer, out string refusal)
        {
            // The given height is always replaced by the ground height, so both the placing check
            // and the new post use the spot on the ground.
            at.y = ZoneSystem.instance.GetGroundHeight(at);
            // A null refusal means the spot is allowed; any text stops placing, and the caller
            // gets null with the reason in refusal.
            refusal = Colony.AreaPost.PlacingRefusal(at, placer);
            if (refusal != null) { Log.Event("vc_area: placing a post at (" + at.x.ToString("0.0") + ", " + at.z.ToString("0.0") + ") as " + placer + ": refused (" + refusal + ")"); return null; }

            GameObject prefab = ZNetScene.instance.GetPrefab("vc_area_post");
            // A missing prefab also sets refusal, so callers see one failure path for both cases.
            if (prefab == null) { refusal = "no work area post in the game"; Log.Event("vc_area: there is no work area post piece"); return null; }

            GameObject obj = UnityEngine.Object.Instantiate(prefab, at, turn);
            var post = obj.GetComponent<Colony.AreaPost>();
            var piece = obj.GetComponent<Piece>();
            // With a nonzero placer the piece gets that creator; with placer 0, or with no Piece
            // on the object, OnPlaced(0) is called on the post instead.
            if (placer != 0 && piece != null) piece.SetCreator(placer, default(Splatform.PlatformUserID));
            else post?.OnPlaced(0L);
            // IsFirst and HeadId are read after placing, so the log shows whether the post stood
            // alone or became another post's far corner.
            if (post != null) Log.Event("vc_area: placed " + post.Id + " at (" + at.x.ToString("0.0") + ", " + at.z.ToString("0.0") + "): " + (post.IsFirst ? "a first post" : "the far corner of " + post.HeadId));
            return post;
        }

        /// The spot of `first`'s far corner: `w` across and `l` along from `first`, in its turn.
        public static Vector3 CornerSpot(Colony.AreaPost first, float w, float l)
            => first.transform.position + Quaternion.Euler(0f, first.Yaw, 0f) * new Vector3(w, 0f, l);

        /// Takes a post down as the hammer would, claiming it first when this machine is not
        /// its owner.
        public static void TakeDown(Colony.AreaPost post)
        {
            if (post == null) return;
            var nview = post.GetComponent<ZNetView>();
            // Ownership is recorded before any claim, so the log can tell whether the post had to
            // be claimed.
            bool was = nview != null && nview.IsValid() && nview.IsOwner();
            // The post is claimed only when its view is valid and another machine owns it.
            if (nview != null && nview.IsValid() && !was) nview.ClaimOwnership();
            Log.Event("vc_area: taking down " + post.Id + " (" + (post.IsFirst ? "a first post" : "a far corner") + ")" + (was ? "" : ", claimed first: it had no owner here"));
            var wnt = post.GetComponent<WearNTear>();
            // Removal goes through WearNTear when the post has one; otherwise the object is
            // destroyed through ZNetScene.
            if (wnt != null) wnt.Remove();
            else ZNetScene.instance.Destroy(post.gameObject);
        }

        /// <summary>
        /// Distance is measured on the ground plane, so height makes no difference. For example,
        /// first posts at 30 m and 90 m give the 30 m one; with only the 90 m post, the result is
        /// null.
        /// </summary>
        public static Colony.AreaPost NearestFirst(Vector3 at, float within = 80f)
            => Colony.AreaPost.All.Where(p => p.IsFirst && Utils.DistanceXZ(p.transform.position, at) <= within)
                                  .OrderBy(p => Utils.DistanceXZ(p.transform.position, at)).FirstOrDefault();

        /// <summary>
        /// There is no distance limit, and null or invalid buildings are skipped. The job id must
        /// match exactly, so "Forager" finds nothing. The result is null when no hut of that job is
        /// loaded.
        /// </summary>
        public static Buildings.ColonyBuilding NearestHut(string jobId, Vector3 at)
            => Buildings.ColonyBuilding.All.Where(b => b != null && b.IsValid && b.Type?.JobId == jobId)
                                  .OrderBy(b => Utils.DistanceXZ(b.transform.position, at)).FirstOrDefault();
    }

    /// <summary>
    /// Console:
    ///   vc_area &lt;w&gt; &lt;l&gt; [forager|lumberjack|keep] — a first post 3 m in front of you and
    ///     its far corner w across and l along in its turn, given to the nearest such hut or left
    ///     as it is
    ///   vc_area first — a first post alone
    ///   vc_area corner &lt;w&gt; &lt;l&gt; [as &lt;player id&gt;] — a post placed w across and l along from
    ///     the nearest first post, through the placing check and the pairing
    ///   vc_area take corner|first — takes the nearest area's down as the hammer would
    ///   vc_area hide corner|first — leaves it out of the loaded posts, as if not loaded here
    ///   vc_area show — brings them back
    ///   vc_area list — logs every area loaded
    /// </summary>
    internal sealed class AreaCommand : ConsoleCommand
    {
        public override string Name => "vc_area";
        public override string Help => "VikingColonies (test worlds): 'vc_area <w> <l> [forager|lumberjack|keep]' a first post 3 m in front of you and its far corner w across and l along in its turn, given to the nearest such hut or left as it is; 'vc_area first' a first post alone; 'vc_area corner <w> <l> [as <player id>]' a post placed w across and l along from the nearest first post, through the placing check and the pairing; 'vc_area take corner|first' takes the nearest area's down as the hammer would; 'vc_area hide corner|first' leaves it out of the loaded posts, as if not loaded here; 'vc_area show' brings them back; 'vc_area list' logs every area loaded";
        public override bool IsCheat => true;

        public override void Run(string[] args)
        {
            var player = Player.m_localPlayer;
            if (player == null || DevHelpers.RefuseOutsideTestWorld("vc_area")) return;
            // The spot is 3 m ahead at the player's height; Place moves it down or up to the
            // ground.
            var at = player.transform.position + player.transform.forward * 3f;
            // Only the yaw is kept, so posts stand upright whatever the camera pitch.
            var turn = Quaternion.Euler(0f, player.transform.eulerAngles.y, 0f);
            // With no arguments the command lists the areas. Only this first word is lowercased.
            string what = args.Length > 0 ? args[0].ToLowerInvariant() : "list";

            // The refusal is dropped here because Place already logs it.
            if (what == "first") { AreaTools.Place(at, turn, player.GetPlayerID(), out string r); return; }

            if (what == "corner")
            {
                var first = AreaTools.NearestFirst(player.transform.position);
                // A missing first post and unreadable numbers both get the same usage line.
                if (first == null || args.Length < 3 || !Num(args[1], out float w) || !Num(args[2], out float l))
                { Construction.BuildCommand.Print("vc_area corner <w> <l> [as <player id>]: needs a first post within 80 m"); return; }
                // "as" must be lowercase and in the fourth place, and an id that doesn't parse
                // falls back to the player. For example, "vc_area corner 10 5 as 123" places the
                // post as player 123.
                long placer = args.Length > 4 && args[3] == "as" && long.TryParse(args[4], out var id) ? id : player.GetPlayerID();
                // The offset follows the first post's yaw, but the new post takes the player's
                // turn.
                AreaTools.Place(AreaTools.CornerSpot(first, w, l), turn, placer, out string r);
                return;
            }

            if (what == "take" || what == "hide")
            {
                string piece = args.Length > 1 ? args[1] : "";
                var anyNear = AreaTools.NearestFirst(player.transform.position);
                // A corner is found through the nearest first post's CornerId. Any other second
                // word, or none, picks the first post itself.
                Colony.AreaPost post = piece == "corner" && anyNear != null ? Colony.AreaPost.Find(anyNear.CornerId) : anyNear;
                // This is reached when no first post is within 80 m or the corner lookup yields no
                // post.
                if (post == null) { Construction.BuildCommand.Print("vc_area " + what + ": no " + (piece == "corner" ? "corner" : "first post") + " near you"); return; }
                if (what == "take") AreaTools.TakeDown(post);
                else { Colony.AreaPost.HideForTest(post); Log.Event("vc_area: " + post.Id + " hidden, as if not loaded here"); }
                return;
            }
            if (what == "show") { Colony.AreaPost.ShowAllForTest(); Log.Event("vc_area: every post shown again"); return; }

            if (what == "list")
            {
                // Only first posts are listed; each corner shows up through its CornerId.
                foreach (var p in Colony.AreaPost.All.Where(x => x.IsFirst))
                    Construction.BuildCommand.Print("vc_area: " + p.Id + " at (" + p.transform.position.x.ToString("0.0") + ", " + p.transform.position.z.ToString("0.0") + ") " +
                        p.Width.ToString("0.0") + " x " + p.Length.ToString("0.0") + ", corner '" + p.CornerId + "', hut '" + p.HutId + "', use " + p.Use + ", board '" + p.Board() + "'");
                return;
            }

            // vc_area <w> <l> [forager|lumberjack|keep] — a first post and its far corner;
            // 'keep' leaves the area as it is, otherwise 'forager' or 'lumberjack' gives it to
            // the nearest hut of that trade
            if (!Num(args[0], out float wFirst) || args.Length < 2 || !Num(args[1], out float lFirst))
            { Construction.BuildCommand.Print("vc_area: " + Help); return; }
            var head = AreaTools.Place(at, turn, player.GetPlayerID(), out string refusal);
            // This stops when the post was refused, or when it was paired as another area's far
            // corner instead of standing as a first post.
            if (head == null || !head.IsFirst) return;
            AreaTools.Place(AreaTools.CornerSpot(head, wFirst, lFirst), turn, player.GetPlayerID(), out refusal);
            // Any answer other than keep, forager or lumberjack leaves the area as placed.
            string answer = args.Length > 2 ? args[2].ToLowerInvariant() : "";
            if (answer == "keep")
            { head.RequestKeep(true); }
            else if (answer == "forager" || answer == "lumberjack")
            {
                var hut = AreaTools.NearestHut(answer, head.transform.position);
                // The area is given away only when a hut of that trade is loaded.
                if (hut != null) head.RequestGive(hut.Id);
            }
        }

        /// <summary>
        /// Float parsing accepts signs, decimals and exponents, so a negative width places the
        /// corner on the other side.
        /// </summary>
        static bool Num(string s, out float v)
            => float.TryParse(s, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out v);
    }

    /// <summary>
    /// The work areas' game check, for a test world: 'vc_areatest &lt;part&gt;' runs the named
    /// part of the check; an unknown part is reported as a failed run.
    /// </summary>
    internal sealed class AreaTestCommand : ConsoleCommand
    {
        /// <summary>
        /// Parts are matched by exact, case-sensitive text, and this order is the order printed for
        /// an unknown part.
        /// </summary>
        internal static readonly string[] Parts = { "post", "pictures", "garden", "wood", "plant", "kept", "planted", "far", "tryout", "real" };

        public override string Name => "vc_areatest";
        public override string Help => "VikingColonies (test worlds): the work areas' game check; 'vc_areatest post' (checks 1, 1d and 9's half) on a camp of its own, removed after; 'vc_areatest garden' (checks 2-4: the forager's garden); 'vc_areatest wood' (checks 5-6: the lumberjack's wood); 'vc_areatest plant' (check 7: the wood's bare ground planted); 'vc_areatest kept' (check 8: a place left as it is); 'vc_areatest planted' (check 8b: trees you planted); 'vc_areatest far' (check 9: a wood at the far limit, unloaded and back); 'vc_areatest tryout' (the player's try, set up and left standing)";
        public override bool IsCheat => true;

        public override void Run(string[] args)
        {
            var player = Player.m_localPlayer;
            if (player == null || DevHelpers.RefuseOutsideTestWorld("vc_areatest")) return;
            // The part name is not lowercased, so "Post" counts as unknown.
            string which = args.Length > 0 ? args[0] : "post";
            if (!Parts.Contains(which))
            {
                Construction.BuildCommand.Print("vc_areatest: no part '" + which + "'; its parts: " + string.Join(", ", Parts));
                // This logs the same done line that a finished run logs, so an unknown part is
                // counted as one failed run.
                Log.Event("vc_areatest: done — 0 passed, 1 failed (no part '" + which + "')");
                return;
            }
            // The check runs as a coroutine on the plugin and spans frames; this method returns at
            // once.
            Plugin.Instance.StartCoroutine(AreaTest.Run(player, which));
        }
    }
}
