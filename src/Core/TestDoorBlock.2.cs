using System;

namespace VikingColonies.Core
{
    // A blocker built up from the ground at a test hut's door.
    public static class TestDoorBlock
    {
        // How many one-metre layers reach from the ground to two metres above the
        // higher of the ground and the doorstep, with a millimetre of slack.
        public static int Layers(float ground, float doorstep)
        {
            // Ground 10, doorstep 10.5: 10.5 + 2 - 10 = 2.5, less 0.001, rounds up to 3 layers.
            // The slack keeps an exact 2.0 from becoming 3 through float error.
            return (int)Math.Ceiling(Math.Max(ground, doorstep) + 2f - ground - 0.001f);
        }
    }
}
