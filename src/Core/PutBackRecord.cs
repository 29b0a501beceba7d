/*
 * Holds one taken-down piece waiting to be rebuilt: its prefab, pose, creator stamp and cut name,
 * plus the progress of the put-back. Encode writes the fixed fields through RecordCodec into a
 * key/value line, and Decode reads them back. The claim, time, waiting and point fields are not
 * written, so they start empty on every decoded record. MarkFailed and Open read and change State
 * as tries fail.
 */
using System.Globalization;

using System;
using System.Collections.Generic;
using System.Linq;
namespace VikingColonies.Core;

/// <summary>One piece of the mod's own work that was taken down and not yet put back: what and
/// where it was, who built it, the name it was cut under, and how the put-back stands — its state,
/// failed tries, claim and wait. Encodes to and decodes from the colony's record line.</summary>
public sealed class PutBackRecord
{
    public PutBackRecord(string prefab, Vec3 position, Quat rotation, long creator, string name)
    {
        // A null prefab or name is stored as empty, so encoding never meets null.
        Prefab = prefab ?? "";
        Position = position;
        Rotation = rotation;
        Creator = creator;
        Name = name ?? "";
    }

    /// <summary>The piece's prefab.</summary>
    public string Prefab { get; }

    /// <summary>The piece's world position and rotation when it was taken down.</summary>
    public Vec3 Position { get; }
    public Quat Rotation { get; }

    /// <summary>The stamp the original was built with, so the redone piece carries it onward.</summary>
    public long Creator { get; }

    /// <summary>The name the cut was made under; empty when none was kept.</summary>
    public string Name { get; }

    /// <summary>Where the put-back stands.</summary>
    public PutBackState State;

    /// <summary>How many put-back tries have failed.</summary>
    public int Failures;

    /// <summary>Counts a failed try; true once the third has failed and the work is skipped for good.</summary>
    public bool MarkFailed()
    {
        // Failures counts up on every call: the first and second return false, and the third sets
        // Skipped and returns true. Later calls keep counting and keep returning true.
        Failures++;
        if (Failures < 3) return false;
        State = PutBackState.Skipped;
        return true;
    }

    /// <summary>When the record was last claimed (<c>ZNet.GetTimeSeconds</c> time).</summary>
    public double ClaimAt;

    /// <summary>The last state change (<c>ZNet.GetTimeSeconds</c> time).</summary>
    public double StateAt;

    /// <summary>Why the current state is what it is.</summary>
    public string Kept = "";

    /// <summary>Who claimed the record: "" while unclaimed, else the settler's id.</summary>
    public string ClaimBy = "";

    /// <summary>Who the record waits for; empty while it waits for no one.</summary>
    public string WaitsFor = "";

    /// <summary>Points kept with the record when the piece was taken down.</summary>
    public List<Vec3> InHoleAtBreak = new();

    // The line the colony's records share — see RecordCodec.
    internal string Encode()
    {
        // Short keys keep the line compact. Position and rotation go through FormatFloats as one
        // field each.
        var fields = new[]
        {
            new KeyValuePair<string, string>("p", Prefab),
            new KeyValuePair<string, string>("at", RecordCodec.FormatFloats(Position.X, Position.Y, Position.Z)),
            new KeyValuePair<string, string>("rot", RecordCodec.FormatFloats(Rotation.X, Rotation.Y, Rotation.Z, Rotation.W)),
            new KeyValuePair<string, string>("by", Creator.ToString(CultureInfo.InvariantCulture)),
            new KeyValuePair<string, string>("n", Name),
            new KeyValuePair<string, string>("s", RecordCodec.FormatInt((int)State)),
            new KeyValuePair<string, string>("f", RecordCodec.FormatInt(Failures)),
        };
        // The "k" field is written only when Kept has text.
        var all = Kept.Length > 0
            ? fields.Concat(new[] { new KeyValuePair<string, string>("k", Kept) })
            : fields;
        return RecordCodec.Encode(all);
    }

    /// <summary>Reads a record back; null when the prefab, position or rotation is not there.</summary>
    internal static PutBackRecord? Decode(string? text)
    {
        // Null text decodes as empty, which then fails the prefab check.
        var fields = RecordCodec.Decode(text ?? "");
        string prefab = RecordCodec.Get(fields, "p");
        var vec = RecordCodec.ParseFloats(RecordCodec.Get(fields, "at"), 3);
        var rot = RecordCodec.ParseFloats(RecordCodec.Get(fields, "rot"), 4);
        // Without a prefab, a three-number position and a four-number rotation there is no record
        // to restore.
        if (prefab.Length == 0 || vec == null || rot == null) return null;
        // A creator that fails to parse leaves 0, which PlantedTrees.Stamps counts as no stamp.
        long.TryParse(RecordCodec.Get(fields, "by"), NumberStyles.Integer, CultureInfo.InvariantCulture, out long by);
        // A state number outside PutBackState falls back to 0, the first state, which Open counts
        // as still wanted. A negative failure count reads as 0.
        int s = RecordCodec.ParseInt(RecordCodec.Get(fields, "s"), 0);
        return new PutBackRecord(prefab, new Vec3(vec[0], vec[1], vec[2]), new Quat(rot[0], rot[1], rot[2], rot[3]), by,
                                  name: RecordCodec.Get(fields, "n"))
        {
            State = Enum.IsDefined(typeof(PutBackState), s) ? (PutBackState)s : 0,
            Failures = Math.Max(0, RecordCodec.ParseInt(RecordCodec.Get(fields, "f"), 0)),
            Kept = RecordCodec.Get(fields, "k"),
        };
    }

    /// <summary>Whether a put-back is still wanted: the record is in its first state or
    /// <see cref="PutBackState.Down"/>.</summary>
    public bool Open => State == default(PutBackState) || State == PutBackState.Down;
}
