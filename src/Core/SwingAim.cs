/*
 * Swing log detail levels, plus three flags carried by a swing outcome; every flag defaults to
 * false.
 */
using UnityEngine;

namespace VikingColonies.Core
{
    public enum SwingLogKind { None, Detail, Summary }

    public struct SwingOutcome
    {
        public bool ApplyDirectHit;
        public bool EnableDirectDamage;
        public bool GiveUp;
    }
}
