/*
 * Reasons a send-away can be refused; None is the zero member, so an unset value reads as None.
 */
using UnityEngine;

namespace VikingColonies.Core
{
    public enum SendAwayRefusal { None, NotYours, NotOnRoster, Missing, NoRoom, TryAgain }
}
