/*
 * Holds enumerator state machines and small value types used by the self-test's coroutines.
 * WalkThroughDoorIterator sends a citizen walking to a point beyond a door. Each frame, until the
 * walk reports done or 60 seconds pass, it checks whether the citizen crossed the door's plane and
 * how far from the door's middle it crossed. It writes the outcome into its public result field,
 * which the caller reads once the enumeration ends. The LevelsAndChestsIterator part here supplies
 * its Current, its Reset and a step that puts the hall-levels setting back.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using UnityEngine;
using VikingColonies.AI;
using VikingColonies.Buildings;
using VikingColonies.Config;
using VikingColonies.Construction;
using VikingColonies.Content;
using VikingColonies.Core;
using VikingColonies.Economy;

namespace VikingColonies.DevTools;

internal static partial class SelfTest
{
    private sealed partial class LevelsAndChestsIterator : IEnumerator<object>, IDisposable, IEnumerator
    {
        object IEnumerator<object>.Current
        {
            [DebuggerHidden]
            get
            {
                return current;
            }
        }

        object IEnumerator.Current
        {
            [DebuggerHidden]
            get
            {
                return current;
            }
        }

        [DebuggerHidden]
        void IEnumerator.Reset()
        {
            throw new NotSupportedException();
        }

        /// <summary>
        /// Writes the HallLevels setting back to the value kept in hallLevelsWas, after setting the
        /// enumerator's state to -1.
        /// </summary>
        private void RestoreHallLevels()
        {
            state = -1;
            ColonyConfig.HallLevels.Value = hallLevelsWas;
        }
    }

    private sealed class WalkThroughDoorIterator : IEnumerator<object>, IDisposable, IEnumerator
    {
        /// <summary>
        /// 0 before the first step and 1 while the walk is polled each frame. It is -1 while a step
        /// runs or after it ends, and -2 after Dispose; any value other than 0 or 1 makes MoveNext
        /// return false.
        /// </summary>
        private int state;

        /// <summary>
        /// Null whenever MoveNext returns true, so a Unity coroutine resumes one frame later.
        /// </summary>
        private object current;

        /// <summary>
        /// Set by the caller; only its horizontal part is used, after normalizing.
        /// </summary>
        public Vector3 outward;

        public Door door;

        public Vector3 to;

        public CitizenAI walker;

        private DoorLine doorway;

        /// <summary>
        /// Filled in as the walk runs and completed when MoveNext returns false, so read it only
        /// after the enumeration ends.
        /// </summary>
        public DoorWalk result;

        /// <summary>
        /// A horizontal unit vector at right angles to outward, Cross(up, outward). For outward
        /// (0,0,1) it is (1,0,0), so a dot product with it gives the sideways offset from the
        /// door's middle.
        /// </summary>
        private Vector3 across;

        /// <summary>
        /// +1 when the destination lies on the outward side of the door's plane or on the plane
        /// itself, and -1 otherwise, since Mathf.Sign gives 1 for zero.
        /// </summary>
        private float targetSide;

        /// <summary>
        /// The ags value from the previous frame, compared with the current one to find the frame
        /// of crossing.
        /// </summary>
        private float lastSide;

        /// <summary>
        /// Seconds of polling so far, summed from Time.deltaTime; the walk is given up at 60.
        /// </summary>
        private float waited;

        [DebuggerHidden]
        public WalkThroughDoorIterator(int initialState)
        {
            state = initialState;
        }

        [DebuggerHidden]
        void IDisposable.Dispose()
        {
            state = -2;
        }

        bool IEnumerator.MoveNext()
        {
            switch (state)
            {
            case 0:
                state = -1;
                doorway.outward = outward;
                doorway.middle = ((Component)door).transform.position;
                // Flattening before normalizing keeps the crossing test and the across vector
                // horizontal, even if the given vector tilts.
                doorway.outward.y = 0f;
                doorway.outward.Normalize();
                across = Vector3.Cross(Vector3.up, doorway.outward);
                targetSide = Mathf.Sign(Vector3.Dot(to - doorway.middle, doorway.outward));
                lastSide = ags(((Component)walker).transform.position, ref doorway);
                walker.TestWalk(to, 65f, false);
                waited = 0f;
                break;
            case 1:
            {
                state = -1;
                if (walker == null)
                {
                    return false;
                }
                Vector3 position = ((Component)walker).transform.position;
                float side = ags(position, ref doorway);
                // Counts a crossing only in the frame where the value moves from the side opposite
                // the destination to the destination's side (or zero). Along keeps the latest
                // crossing's offset, while Through stays true once any crossing fell within
                // DoorwayHalfWidth of the middle.
                if (lastSide * targetSide < 0f && side * targetSide >= 0f)
                {
                    float along = Vector3.Dot(position - doorway.middle, across);
                    result.Along = along;
                    result.Through |= Mathf.Abs(along) <= DoorwayHalfWidth;
                }
                lastSide = side;
                waited += Time.deltaTime;
                break;
            }
            default:
                return false;
            }
            // Keeps polling one frame at a time until the walk reports done or 60 seconds have
            // passed.
            if (!walker.TestWalkDone && waited < 60f)
            {
                current = null;
                state = 1;
                return true;
            }
            // A crossing within the doorway counts only if the walker also reached its
            // destination.
            result.Arrived = walker != null && walker.TestWalkDone;
            result.Through &= result.Arrived;
            return false;
        }

        object IEnumerator<object>.Current
        {
            [DebuggerHidden]
            get
            {
                return current;
            }
        }

        object IEnumerator.Current
        {
            [DebuggerHidden]
            get
            {
                return current;
            }
        }

        [DebuggerHidden]
        void IEnumerator.Reset()
        {
            throw new NotSupportedException();
        }
    }

    /// <summary>
    /// The door's position and its horizontal unit outward vector, passed by ref to ags.
    /// </summary>
    private struct DoorLine
    {
        public Vector3 middle;
        public Vector3 outward;
    }

    private struct ChestSpot
    {
        public Vector3 chest;
    }

    private struct BedAndSpot
    {
        public Vector3 spotAt;

        public Vector3 bedAt;
    }
}
