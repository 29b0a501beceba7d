/*
 * Tool readiness cases and three tool kinds; Ready and Axe are the defaults.
 */
using UnityEngine;

namespace VikingColonies.Core
{
    public enum ToolNeed { Ready, HutLevel, Tool }
    public enum ToolKind { Axe, Pickaxe, Hoe }
}
