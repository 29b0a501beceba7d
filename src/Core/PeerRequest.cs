/*
 * Parses the words after the vc_peer console command into one request. A bad line at any step
 * returns the same invalid request carrying Usage as its error. A list takes no arguments, a leave
 * exactly one name, and a join a name with no offsets or with both offsets. A valid request
 * carries Valid, Action, Name and any offsets Dx and Dz.
 */
using System.Globalization;

using System;
namespace VikingColonies.Core;

/// <summary>A parsed <c>vc_peer</c> console command: join a named peer at an offset, leave it, or
/// list them. A line that doesn't parse comes back invalid, with the usage as its error.</summary>
public sealed class PeerRequest
{
    /// <summary>The command's usage line.</summary>
    public const string Usage = "vc_peer join <name> [dx dz] | leave <name> | list";

    /// <summary>The across offset a join takes when none is given, metres.</summary>
    public const float DefaultDx = 2f;

    /// <summary>The largest offset either way, metres.</summary>
    public const float MaxOffset = 60f;

    /// <summary>The longest name accepted.</summary>
    public const int MaxName = 24;

    /// <summary>Whether the line parsed.</summary>
    public bool Valid { get; private set; }

    /// <summary>What the line asks for.</summary>
    public PeerAction Action { get; private set; }

    /// <summary>Across, metres.</summary>
    public float Dx { get; private set; }

    /// <summary>The far way, metres.</summary>
    public float Dz { get; private set; }

    /// <summary>Why the line didn't parse; empty when it did.</summary>
    public string Error { get; private set; } = "";

    /// <summary>The peer's name, for a join or a leave.</summary>
    public string Name { get; private set; } = "";

    /// <summary>Reads the command's arguments.</summary>
    /// <param name="args">The words after the command.</param>
    public static PeerRequest Parse(string[]? args)
    {
        // This one invalid request serves every rejection below, so the error always reads as the
        // usage line.
        var invalid = new PeerRequest { Error = Usage };
        if (args == null || args.Length == 0) return invalid;

        // The verb is trimmed and lower-cased, so "JOIN" works; a null word counts as empty.
        string verb = (args[0] ?? "").Trim().ToLowerInvariant();
        // A list ignores any words after it.
        if (verb == "list") return new PeerRequest { Valid = true, Action = PeerAction.List };
        if (verb != "join" && verb != "leave") return invalid;

        // The name is trimmed but keeps its case.
        string name = args.Length > 1 ? (args[1] ?? "").Trim() : "";
        // A name must be 1 to 24 characters with no space inside.
        if (name.Length == 0 || name.Length > MaxName || name.IndexOf(' ') >= 0) return invalid;

        // A leave with words after the name is rejected.
        if (verb == "leave")
            return args.Length == 2 ? new PeerRequest { Valid = true, Action = PeerAction.Leave, Name = name } : invalid;

        // Join offsets default to 2 across and 0 the far way. "join Ulf" gives (2, 0), "join Ulf
        // -5 10" gives (-5, 10), and "join Ulf 5", with only one offset, is rejected.
        float dx = DefaultDx, dz = 0f;
        if (args.Length == 4)
        {
            // Each offset must parse as an invariant-culture number that is finite and within 60
            // either way; 61 or NaN rejects the whole line.
            if (!Offset(args[2], out dx) || !Offset(args[3], out dz)) return invalid;
        }
        else if (args.Length != 2) return invalid;

        return new PeerRequest { Valid = true, Action = PeerAction.Join, Name = name, Dx = dx, Dz = dz };
    }

    /// <summary>An offset: a finite number no larger than <see cref="MaxOffset"/> either way.</summary>
    static bool Offset(string? text, out float value) =>
        float.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out value)
        && !float.IsNaN(value) && !float.IsInfinity(value) && Math.Abs(value) <= MaxOffset;
}
