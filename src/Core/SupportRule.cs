/*
 * Computes how much support a building piece has, either from the ground or from the neighbours it
 * touches, and whether that meets its material's minimum. The caller builds a SupportMaterial, and
 * a SupportContact for each neighbour with its distance taken from ContactDistance. It passes
 * these to Evaluate and then tests the result with Holds.
 */
using System;
using System.Collections.Generic;

namespace VikingColonies.Core
{
    /// <summary>A piece's material: the most support it can have, the least it needs to hold, and how much it loses per
    /// unit of distance sideways and downward.</summary>
    public struct SupportMaterial
    {
        public SupportMaterial(float maxSupport, float minSupport, float horizontalLoss, float verticalLoss)
        {
            MaxSupport = maxSupport;
            MinSupport = minSupport;
            HorizontalLoss = horizontalLoss;
            VerticalLoss = verticalLoss;
        }

        public float MaxSupport { get; }
        public float MinSupport { get; }
        public float HorizontalLoss { get; }
        public float VerticalLoss { get; }
    }

    /// <summary>A neighbouring piece touching the one under test: its support, its distance, and where the contact
    /// point lies relative to the piece.</summary>
    public struct SupportContact
    {
        public SupportContact(float neighbourSupport, float distance, Vec3 pointOffset)
        {
            NeighbourSupport = neighbourSupport;
            Distance = distance;
            PointOffset = pointOffset;
        }

        public float NeighbourSupport { get; }
        public float Distance { get; }
        public Vec3 PointOffset { get; }
    }

    /// <summary>What decides whether a piece keeps its support: ground under it, the best neighbour's support less
    /// what the distance costs, or two contacts on opposite sides that pinch it together.</summary>
    public static class SupportRule
    {
        public static float Evaluate(SupportMaterial material, bool grounded, IReadOnlyList<SupportContact> contacts)
        {
            if (grounded)
            {
                return material.MaxSupport;
            }
            float horizontalLoss = material.HorizontalLoss;
            float verticalLoss = material.VerticalLoss;
            float best = 0f;
            List<Vec3> sides = new List<Vec3>();
            List<float> sideSupports = new List<float>();
            foreach (SupportContact contact in contacts)
            {
                float support = contact.NeighbourSupport;
                float distance = contact.Distance;
                // Every contact, including one above the piece, offers a sideways candidate: its
                // support scaled by one minus the loss times the distance. For example, support
                // 100 with a loss of 0.1 at distance 2 gives 80.
                best = Math.Max(best, support - horizontalLoss * distance * support);
                // A contact above the piece never props it.
                if (!(contact.PointOffset.Y >= 0.05f))
                {
                    Vec3 direction = contact.PointOffset.Normalized;
                    if (direction.Y < 0f)
                    {
                        // Steepness runs from 0 for a flat direction to 1 for straight down. With
                        // y = −1, acos(0) divided by π/2 gives 1, so the loss becomes the full
                        // vertical loss.
                        float steepness = (float)(Math.Acos(1d - Math.Abs(direction.Y)) / (Math.PI / 2d));
                        float loss = horizontalLoss + (verticalLoss - horizontalLoss) * Math.Min(1f, Math.Max(0f, steepness));
                        best = Math.Max(best, support - loss * distance * support);
                    }
                    // Each contact that is not above the piece is kept for the pinch test, with
                    // its direction flattened and its support reduced by the full vertical loss.
                    sides.Add(contact.PointOffset.Flat);
                    sideSupports.Add(support - verticalLoss * distance * support);
                }
            }
            // Any pair whose flattened directions are at least 100 apart by Vec3.Angle pinches the
            // piece with the mean of their two supports, for example 60 and 80 give 70. That mean
            // replaces the best only when it is higher.
            for (int first = 0; first < sides.Count - 1; first++)
            {
                for (int second = first + 1; second < sides.Count; second++)
                {
                    float pinch = (sideSupports[first] + sideSupports[second]) * 0.5f;
                    if (pinch > best && Vec3.Angle(sides[first], sides[second]) >= 100f)
                    {
                        best = pinch;
                    }
                }
            }
            // The result is capped at the material's maximum. With no contacts it is 0.
            return Math.Min(best, material.MaxSupport);
        }

        public static bool Holds(SupportMaterial material, float support)
        {
            return support >= material.MinSupport;
        }

        /// <summary>The distance to a neighbour: to its centre of mass, or to its position where that is nearer and the
        /// centre of mass is not forced.</summary>
        public static float ContactDistance(Vec3 myCom, Vec3 otherCom, Vec3 otherPosition, bool forceCorrectCom)
        {
            // Both distances have 0.1 added, so a distance is never below 0.1, even when the
            // centres coincide.
            float toCom = Vec3.Distance(myCom, otherCom) + 0.1f;
            float toPosition = Vec3.Distance(myCom, otherPosition) + 0.1f;
            return toPosition < toCom && !forceCorrectCom ? toPosition : toCom;
        }
    }
}
