/*
 * Compresses a plan's text as GZip over UTF-8 for sending, and expands it again. The expansion is
 * capped at MaxUnpacked characters. Pack never fails on its input. TryUnpack returns false with a
 * reason, and does not throw, for empty, broken or oversized data.
 */
using System.IO;
using System.IO.Compression;
using System.Text;

using System;
namespace VikingColonies.Core;

/// <summary>A plan's text packed for travelling: GZip over UTF-8, unpacked with a ceiling on its
/// size.</summary>
public static class PlanBlob
{
    /// <summary>The most characters a blob may unpack to, so a bad blob can't eat a client's
    /// memory.</summary>
    public const int MaxUnpacked = 4 * 1024 * 1024;

    /// <summary>Packs a plan's text for travelling.</summary>
    /// <param name="text">The <see cref="PlanCodec"/> text.</param>
    public static byte[] Pack(string text)
    {
        // A null text packs as an empty string, so the result is still a valid GZip stream.
        byte[] raw = Encoding.UTF8.GetBytes(text ?? "");
        using (var mem = new MemoryStream())
        {
            // The GZip stream is closed before ToArray, because closing writes its last block and
            // footer. ToArray still works on the MemoryStream once that has closed it.
            using (var gz = new GZipStream(mem, CompressionMode.Compress))
                gz.Write(raw, 0, raw.Length);
            return mem.ToArray();
        }
    }

    /// <summary>Unpacks a plan's text, giving nothing back when the blob doesn't unpack — a
    /// truncated or foreign blob is reported rather than thrown.</summary>
    /// <param name="blob">The packed bytes.</param>
    /// <param name="text">The text, on success.</param>
    /// <param name="problem">Why not, on failure.</param>
    public static bool TryUnpack(byte[]? blob, out string text, out string problem)
    {
        text = ""; problem = "";
        // Empty input fails before any decompression is tried.
        if (blob == null || blob.Length == 0) { problem = "no data"; return false; }
        // Any exception during reading, such as a bad header or truncated data, ends in the catch,
        // with its message as the problem.
        try
        {
            // The text is read in 8192-character chunks, so the size check runs before each chunk
            // is kept.
            using (var gz = new GZipStream(new MemoryStream(blob), CompressionMode.Decompress))
            using (var reader = new StreamReader(gz, Encoding.UTF8))
            {
                var sb = new StringBuilder();
                var buf = new char[8192];
                int n;
                while ((n = reader.Read(buf, 0, buf.Length)) > 0)
                {
                    // The cap counts decoded characters, not bytes, and is checked before
                    // appending. The builder therefore never holds more than 4,194,304 characters.
                    if (sb.Length + n > MaxUnpacked)
                    {
                        // With the cap at 4 × 1024 × 1024, the message reports 4 million
                        // characters.
                        problem = "too big: over " + (MaxUnpacked / (1024 * 1024)) + " million characters unpacked";
                        return false;
                    }
                    sb.Append(buf, 0, n);
                }
                text = sb.ToString();
            }
            return true;
        }
        catch (Exception e) { problem = e.Message; return false; }
    }
}
