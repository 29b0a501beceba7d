using System;
using System.Collections.Generic;
using System.Linq;

namespace VikingColonies.Core;

/// <summary>
/// A fire as <see cref="Gathering.Place"/> reads it: where it stands, whether it is
/// burning, roofed, at the Hall, or inside a hut.
/// </summary>
public struct GatheringFire
{
    public GatheringFire(string id, GroundPoint at, bool burning, bool roofed, bool atHall = false, bool inHut = false)
    {
        Id = id ?? "";
        At = at;
        Burning = burning;
        Roofed = roofed;
        AtHall = atHall;
        InHut = inHut;
    }

    public bool InHut { get; }
    public string Id { get; }
    public GroundPoint At { get; }
    public bool Burning { get; }
    public bool Roofed { get; }
    public bool AtHall { get; }
}

/// <summary>
/// Where a colony gathers: at one of its burning fires near the Hall, or at the Hall, with
/// every settler given a seat in rings round it.
/// </summary>
public static class Gathering
{
    public const float RingInner = 2.2f;
    public const float RingStep = 1f;
    public const float Spacing = 1f;

    /// <summary>Every settler of a colony, from the roster and the loaded ones, once each
    /// and in a fixed order.</summary>
    public static List<string> Members(IEnumerable<string> roster, IEnumerable<string> loaded) =>
        (roster ?? Enumerable.Empty<string>()).Concat(loaded ?? Enumerable.Empty<string>())
            .Where(id => !string.IsNullOrEmpty(id)).Distinct()
            .OrderBy(id => id, StringComparer.Ordinal).ToList();

    /// <summary>The fire the colony gathers at, or -1 for the Hall: a burning fire not
    /// inside a hut and within the colony's radius of the Hall -- one at the Hall first,
    /// then a roofed one, then the nearest.</summary>
    public static int Place(IReadOnlyList<GatheringFire> fires, GroundPoint hall, float colonyRadius)
    {
        var at = -1;
        for (var i = 0; i < fires.Count; i++)
        {
            var f = fires[i];
            // Fires out, in a hut, or further than the colony radius from the Hall are never
            // picked.
            if (!f.Burning || f.InHut || ColonyRules.Distance(f.At, hall) > colonyRadius) continue;
            // Ties in every test keep the earlier fire, since Better needs strictly nearer.
            if (at < 0 || Better(f, fires[at], hall)) at = i;
        }
        return at;
    }

    private static bool Better(GatheringFire a, GatheringFire b, GroundPoint hall)
    {
        if (a.AtHall != b.AtHall) return a.AtHall;
        if (a.Roofed != b.Roofed) return a.Roofed;
        return ColonyRules.Distance(a.At, hall) < ColonyRules.Distance(b.At, hall);
    }

    /// <summary>The first ring keeps clear of the fire, so a settler never stands in the blaze.</summary>
    public static float InnerFor(float fireRadius) => Math.Max(RingInner, fireRadius + 0.8f);

    /// <summary>How many seats one ring holds at its radius, each <see cref="Spacing"/>
    /// apart -- a full ring grows a ring further out rather than packing bodies together.</summary>
    public static int RingCapacity(int ring, float inner = RingInner)
    {
        double radius = inner + ring * RingStep;
        // Seats a chord of Spacing apart: at 2.2 m, asin(0.5/2.2) is about 0.229 rad and pi over
        // that is 13 seats. Never under 1.
        return Math.Max(1, (int)Math.Floor(Math.PI / Math.Asin(Spacing / 2.0 / radius)));
    }

    /// <summary>The seat of the <paramref name="index"/>th settler, among
    /// <paramref name="count"/>, round <paramref name="centre"/>: the first ring
    /// at <paramref name="inner"/> metres, each further one a step out, and each ring
    /// turned a little further than the one inside it.</summary>
    public static GroundPoint Ring(GroundPoint centre, int index, int count, float inner = RingInner)
    {
        var ring = 0;
        var first = 0;
        while (index >= first + RingCapacity(ring, inner))
        {
            first += RingCapacity(ring++, inner);
        }
        // The last ring shares its space among only the settlers left, so a part ring spreads
        // evenly instead of bunching at one side.
        var here = Math.Min(RingCapacity(ring, inner), Math.Max(1, count - first));
        double radius = inner + ring * RingStep;
        // Each ring is turned by another half radian so seats do not line up behind those of the
        // ring inside.
        var angle = 2 * Math.PI * (index - first) / here + ring * 0.5;
        return new GroundPoint(centre.X + (float)(Math.Cos(angle) * radius), centre.Z + (float)(Math.Sin(angle) * radius));
    }

    /// <summary>Where a settler stands in the order everyone agreed on.</summary>
    public static int Index(string id, IEnumerable<string> ids) =>
        ids.OrderBy(s => s, StringComparer.Ordinal).ToList().IndexOf(id);
}
