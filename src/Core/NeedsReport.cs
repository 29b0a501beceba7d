using System;
using System.Collections.Generic;
using System.Linq;

namespace VikingColonies.Core;

/// <summary>
/// What one construction site is missing, and where its pieces are.
/// </summary>
public sealed class NeedLine
{
    /// <summary>How many it needs altogether.</summary>
    public int Amount;

    /// <summary>How many are on their way.</summary>
    public int Coming;

    /// <summary>How many are in hand and waiting.</summary>
    public int Waiting;

    /// <summary>How many are held elsewhere.</summary>
    public int Elsewhere;

    /// Set when there is no finding it at all; such a line counts nothing as missing.
    public bool NoRoom;

    /// What is missing once everything coming, waiting and elsewhere is set against the
    /// amount; 0 when <see cref="NoRoom"/> is set.
    public int Missing => NoRoom ? 0 : Math.Max(0, Amount - Coming - Waiting - Elsewhere);

    /// <summary>Where the site is.</summary>
    public string Site = "";

    /// <summary>The prefab; the game turns it into a name.</summary>
    public string Item = "";

    /// <summary>Who is bringing it.</summary>
    public string Courier = "";

    /// <summary>Where the pieces held elsewhere are.</summary>
    public string ElsewhereAt = "";
}

/// <summary>
/// What building stalled on: what is missing, and what there is to bring.
/// </summary>
public sealed class NeedsReport
{
    /// <summary>The missing lines, one per site and item.</summary>
    public List<NeedLine> Lines = new();

    /// <summary>What there is to bring.</summary>
    public List<KeepEntry> Bring = new();
}
