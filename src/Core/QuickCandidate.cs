/*
 * Hold the data a quick build uses to choose a spot. QuickCandidate is an offset from the settler,
 * with its straight-line Distance: (3, 4) gives 5. QuickJudged pairs a candidate with its measured
 * reads: eye turn, ground dug, ground raised, and whether it faces the camp. Both are read-only
 * after construction, and neither checks its values.
 */
using System;
namespace VikingColonies.Core;

/// <summary>A place a quick build could go, as its offsets from the settler.</summary>
public sealed class QuickCandidate
{
    /// <param name="dx">Across, metres from the settler.</param>
    /// <param name="dz">The far way, likewise.</param>
    public QuickCandidate(float dx, float dz)
    {
        // Offsets are stored as given; a negative value is a place on the other side of the
        // settler.
        Dx = dx;
        Dz = dz;
    }

    /// <summary>Across, metres from the settler.</summary>
    public float Dx { get; }

    /// <summary>The far way, likewise.</summary>
    public float Dz { get; }

    /// <summary>How far it is from the settler.</summary>
    public float Distance => (float)Math.Sqrt(Dx * Dx + Dz * Dz);
}

/// <summary>A candidate's reads: how far it turns the eyes, how much ground it cuts away and how
/// much it raises, and whether it faces the camp.</summary>
public sealed class QuickJudged
{
    /// <summary>
    /// The reads are stored as given; the comparison of candidates is left to the caller.
    /// </summary>
    public QuickJudged(QuickCandidate spot, int turn, float dig, float raise, bool facesCamp)
    {
        Spot = spot;
        Turn = turn;
        Dig = dig;
        Raise = raise;
        FacesCamp = facesCamp;
    }

    /// <summary>The candidate judged.</summary>
    public QuickCandidate Spot { get; }

    /// <summary>How far it turns the eyes from where they were.</summary>
    public int Turn { get; }

    /// <summary>Ground cut away, metres.</summary>
    public float Dig { get; }

    /// <summary>Ground raised, metres.</summary>
    public float Raise { get; }

    /// <summary>Whether it faces the camp.</summary>
    public bool FacesCamp { get; }
}
