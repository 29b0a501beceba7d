/*
 * Answers whether the take-down sweep includes a structure, from three facts the caller has
 * already measured.
 */
namespace VikingColonies.Core
{
    /// <summary>The take-down sweep's own test of a structure.</summary>
    public static class TakeDownSweep
    {
        /// <summary>Past this a structure is counted as having rolled far from its ground.</summary>
        public const float RolledFar = 4f;

        /// <summary>Whether the sweep takes a structure: one on the hut's ground, or one new since the take-down that is
        /// still near its own ground.</summary>
        public static bool Takes(bool onHutGround, bool newSinceTakeDown, bool nearItsGround)
        {
            // Anything on the hut's ground is taken, however old. A structure anywhere else needs
            // to be both new since the take-down and near its own ground.
            return onHutGround || (newSinceTakeDown && nearItsGround);
        }
    }
}
