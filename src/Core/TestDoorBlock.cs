/*
 * Works out a whole number of one-metre rock layers from the land height and the doorstep height.
 */
namespace VikingColonies.Core
{
    using System;

    // How far up a uniform rock block has to go before a door built into its face opens into
    // something a test mannequin can walk through rather than staring at.
    public static class TestDoorBlock
    {
        // How many one-metre layers of rock to lay under a door: enough to reach two metres
        // above the land it is built onto, or above the doorstep when that is higher.
        public static int Layers(float ground, float doorstep)
        {
            // Ground 10 and doorstep 10.5 give 2.5 − 0.001, rounded up to 3; a doorstep at or
            // below the ground gives 2. Subtracting 0.001 stops float error just over a whole
            // height from adding an extra layer.
            return (int)Math.Ceiling(Math.Max(ground, doorstep) + 2f - ground - 0.001f);
        }
    }
}
