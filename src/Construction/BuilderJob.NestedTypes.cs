/*
 * Part of the builder job's state: a tunable wait in seconds, the gear kinds a builder counts as
 * its tools, and small nested records used while raising ground and watching placed pieces.
 */
using System;
using UnityEngine;
using VikingColonies.AI;
using VikingColonies.Buildings;
using VikingColonies.Citizens;
using VikingColonies.Core;
using VikingColonies.Jobs;

namespace VikingColonies.Construction
{
    public partial class BuilderJob : Job
    {
        internal static float WaitOnPlayerSeconds = 60f;
        private static readonly VikingColonies.Core.GearKind[] s_builderKinds =
        {
            VikingColonies.Core.GearKind.Axe, VikingColonies.Core.GearKind.Pickaxe, VikingColonies.Core.GearKind.Hoe,
        };

        /// <summary>
        /// Immutable pairing of a ground operation with an amount, both fixed in the constructor.
        /// </summary>
        private sealed class RaiseCheck
        {
            public RaiseCheck(GroundOp op, int paid)
            {
                Op = op;
                Paid = paid;
            }

            public GroundOp Op
            {
                get;
            }

            public int Paid
            {
                get;
            }
        }

        private enum RaiseSettle
        {
            Done,
            LookAgain,
            NeverRose,
        }

        /// <summary>
        /// A struct, so a copy taken out of a collection has to be written back for changes to
        /// stick.
        /// </summary>
        private struct Watched
        {
            public int Index;
            public GameObject Piece;
            public float Until;
            public float Support;
            public float PlacedAt;
            public float GameSupport;
        }
    }
}
