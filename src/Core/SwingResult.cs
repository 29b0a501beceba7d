/*
 * What a swing struck; default(SwingResult) is HitTarget, not HitNothing.
 */
using UnityEngine;

namespace VikingColonies.Core
{
    public enum SwingResult { HitTarget, HitOther, HitNothing }
}
