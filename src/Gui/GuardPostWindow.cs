/*
 * Builds and refreshes the guard post panel. Build lays out a subtitle, one tower box with a Next
 * button, and a reply line. Refresh rewrites them from the GuardPost the window targets. Next only
 * sends a request to the post, and the new tower appears on a later Refresh.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using VikingColonies.Buildings;
using VikingColonies.Colony;
using VikingColonies.Config;
using VikingColonies.Core;

namespace VikingColonies.Gui
{
    /// The "guard post" window of a post (`GuardPost`).
    ///
    /// A post is not a building: it has no durability, nothing to repair, no hammer. The window
    /// says which tower the post belongs to, how far off and which way, what the tower's orders
    /// are, and lets someone who may manage it move the post on to the next tower.
    internal sealed class GuardPostWindow : WindowBase
    {
        private Text _subtitle, _tower, _message;
        private Button _next;

        protected override string Title => "$vc_guard_post_piece";
        protected override float Width => 460f;

        private GuardPostBoxes At => TickListLayout.GuardPost(Width);
        protected override float Height => At.Height;

        /// <summary>
        /// Null when the target is not a post; Refresh then leaves the panel as it is.
        /// </summary>
        private GuardPost Post => Target as GuardPost;

        protected override void Build(Transform root)
        {
            GuardPostBoxes at = At;
            List<GameObject> sections = new List<GameObject>();

            _subtitle = UiKit.Lines(root, at.Subtitle, 16, 12, TextAnchor.UpperCenter);

            UiKit.Box(root, at.Tower, L("$vc_gpost_box"), sections);
            _tower = UiKit.Lines(root, at.TowerBody, 15, 11, TextAnchor.UpperLeft);
            _next = UiKit.BoxButton(root, L("$vc_gpost_next"), at.Next, delegate { Post?.RequestNext(); });
            UiKit.Tooltip(_next, "post_next");

            _message = UiKit.Lines(root, at.Reply, 16, 11, TextAnchor.UpperCenter);
        }

        protected override void Opened() { _message.text = ""; }

        internal void ShowMessage(string text) { _message.text = text; }

        protected override void Refresh()
        {
            GuardPost post = Post;
            if (post == null) return;
            _subtitle.text = UiKit.Colored("#cbb791", L("$vc_gpost_subtitle"));

            ColonyBuilding tower = ColonyBuilding.FindById(post.TowerId);
            // The where and orders lines need a tower that has a WatchtowerModule.
            WatchtowerModule watch = tower != null ? tower.GetComponent<WatchtowerModule>() : null;

            string towerLine = post.TowerLine();
            if (watch != null)
            {
                // The offset runs from the tower to the post, so the compass word names the post's
                // side of the tower. The distance is horizontal, rounded to whole units.
                Vector3 offset = post.transform.position - tower.transform.position;
                towerLine += "\n" + Words.Format("$vc_gpost_where",
                    Utils.DistanceXZ(post.transform.position, tower.transform.position).ToString("0"),
                    L(Compass.WayToken(offset.x, offset.z)));
                // Any order other than HoldPost is shown as rounds.
                towerLine += "\n" + L(watch.Orders == GuardOrders.HoldPost ? "$vc_gpost_orders_hold" : "$vc_gpost_orders_rounds");
            }
            else if (post.ColonyId.Length > 0)
            {
                // Without such a tower but with a colony, the line instead hints at
                // GuardLevels.Radius(1), rounded. A post outside any colony shows TowerLine alone.
                towerLine += "\n" + UiKit.Colored("#cbb791",
                    Words.Format("$vc_gpost_how", GuardLevels.Radius(1).ToString("0")));
            }

            _tower.text = towerLine;
            // Next needs the manage right and a non-empty next tower id.
            _next.interactable = post.LocalMayManage() && post.NextTower().Length > 0;
        }
    }
}
