/*
 * Site colours, upgrade gate and lock reasons, ground-read states, and the box handles that make
 * up a work panel.
 */
using UnityEngine;
using UnityEngine.UI;

namespace VikingColonies.Core
{
    public enum SiteColour { Green, Yellow, Red }
    /// <summary>
    /// None is zero, so an unset lock reads as None rather than as a reason.
    /// </summary>
    public enum UpgradeLock { None, MaxLevel, NotFinished, Upgrading, NoBuilderHut, BuilderTooLow, TakingDown, TownHallTooLow, House, RoomShort }
    public enum UnreadGround { Plan, Wait }

    public struct WorkBoxes
    {
        public UiBox Needs, NeedsText, HandOver, RaiseAll;
        public UiTable Table;
        public UiBox Pager, PagerText, Prev, Next;
        public UiBox Card, CardBody, First, Aside, Cancel;
    }
}
