using System;
using System.Collections.Generic;

namespace VikingColonies.Core;

/// <summary>
/// How strongly a piece's material holds: its most and least support, and how much is
/// lost per metre sideways and downward.
/// </summary>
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
    public float MinSupport { get; }   // below this there is nothing to hold on to
    public float HorizontalLoss { get; }
    public float VerticalLoss { get; }
}

/// <summary>
/// One contact point of a piece. <see cref="PointOffset"/> is the point RELATIVE to the
/// piece whose support is being worked out, so its Y is the height of the contact above
/// that piece's own centre (negative = below it).
/// </summary>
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

public static class SupportRule
{
    /// <summary>
    /// The support a piece gets from its contact points: the material's maximum when
    /// <paramref name="grounded"/>, otherwise the best of its contacts less the distance
    /// falloff, capped at the maximum.
    /// </summary>
    public static float Evaluate(SupportMaterial material, bool grounded, IReadOnlyList<SupportContact> contacts)
    {
        // A grounded piece takes the full maximum whatever its contacts say.
        if (grounded) return material.MaxSupport;

        var horizontal = material.HorizontalLoss;
        var vertical = material.VerticalLoss;
        var support = 0f;
        var posted = new List<Vec3>();
        var postedBy = new List<float>();
        foreach (var contact in contacts)
        {
            var theirs = contact.NeighbourSupport;
            var distance = contact.Distance;

            // Horizontal loss scales with the neighbour's own support; e.g. 100 support, loss
            // 0.1/m, 2 m away gives 80.
            support = Math.Max(support, theirs - horizontal * distance * theirs);

            // Contacts from 0.05 m below the centre and up give neither the blended value nor a
            // post.
            if (contact.PointOffset.Y >= 0.05f) continue;   // level with the piece or above it -- not taking any weight
            var below = contact.PointOffset.Normalized;
            if (below.Y < 0f)
            {
                // The loss blends from horizontal to vertical by how steeply the contact lies below.
                var twist = (float)(Math.Acos(1.0 - Math.Abs(below.Y)) / (Math.PI / 2.0));
                var loss = horizontal + (vertical - horizontal) * Math.Min(1f, Math.Max(0f, twist));
                support = Math.Max(support, theirs - loss * distance * theirs);
            }
            // Only the flat direction is kept, so the angle between two posts is measured in the
            // horizontal plane.
            posted.Add(contact.PointOffset.Flat);
            // A post gives what it would straight down, with the full vertical loss.
            postedBy.Add(theirs - vertical * distance * theirs);
        }

        // Two supports from well apart directions (at least 100 degrees) hold the piece
        // with the average of what each gives.
        for (var i = 0; i < posted.Count - 1; i++)
        for (var j = i + 1; j < posted.Count; j++)
        {
            var together = (postedBy[i] + postedBy[j]) * 0.5f;
            // e.g. posts of 60 and 40 at 120 degrees apart give 50, if that beats the best single
            // contact.
            if (together > support && Vec3.Angle(posted[i], posted[j]) >= 100f) support = together;
        }
        // Capped here, so neither contacts nor post pairs can pass the material's maximum.
        return Math.Min(support, material.MaxSupport);
    }

    public static bool Holds(SupportMaterial material, float support) => support >= material.MinSupport;

    /// <summary>
    /// The distance to the other piece, [m]: to its position when that is nearer than its
    /// centre of mass, unless <paramref name="forceCorrectCom"/> asks for the centre of mass.
    /// </summary>
    public static float ContactDistance(Vec3 myCom, Vec3 otherCom, Vec3 otherPosition, bool forceCorrectCom)
    {
        // Both distances carry 0.1 m, so a contact is never at zero distance.
        var byItsCom = Vec3.Distance(myCom, otherCom) + 0.1f;
        var toIt = Vec3.Distance(myCom, otherPosition) + 0.1f;
        return toIt < byItsCom && !forceCorrectCom ? toIt : byItsCom;
    }
}
