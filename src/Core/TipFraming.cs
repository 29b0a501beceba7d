/*
 * Tooltip group kinds, and a four-step show cycle running from Wait to Hide.
 */
using UnityEngine;

namespace VikingColonies.Core
{
    public enum TipGroup { Colony, NextStep, ActNow, Explain }
}
