/*
 * Lists what blocks a hut from rising one level. The camp's cap can block it, and so can having no
 * builder's hut or only one lower than the target. The gates are yielded lazily, and the camp gate
 * may come together with a builder gate.
 */
using System.Collections.Generic;
using System.Linq;

namespace VikingColonies.Core
{
    // What else must be built before a hut rises another level.
    public enum UpgradeGate { Camp, NoBuilderHut, BuilderHut }

    public static class UpgradeGates
    {
        // `level` is the present level; `highestBuilderHutLevel` is the tallest built
        // builder's hut, `0` for none; `hutCap` is the cap the camp sets. A builder's
        // hut is never held back by its own level.
        public static IEnumerable<UpgradeGate> Open(int level, int highestBuilderHutLevel, bool isBuilderHut, int hutCap)
        {
            int target = level + 1;
            // At level 3 with a camp cap of 3, the target 4 is over the cap.
            if (target > hutCap) yield return UpgradeGate.Camp;
            // With no builder's hut built, any other hut is blocked, while a builder's hut goes on
            // to the next test.
            if (highestBuilderHutLevel <= 0 && !isBuilderHut) yield return UpgradeGate.NoBuilderHut;
            else if (target > (isBuilderHut ? System.Math.Max(highestBuilderHutLevel, target) : highestBuilderHutLevel))
                yield return UpgradeGate.BuilderHut;
        }

        public static IEnumerable<string> Tokens(IEnumerable<UpgradeGate> gates)
        {
            return gates.Select(Token);
        }

        private static string Token(UpgradeGate gate)
        {
            // Both builder gates share one token.
            return gate == UpgradeGate.Camp ? "$vc_gate_camp" : "$vc_gate_builder";
        }
    }
}
