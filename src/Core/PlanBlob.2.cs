using System;
using System.IO;
using System.IO.Compression;
using System.Text;

namespace VikingColonies.Core
{
    /// <summary>
    /// A plan's body: one text, gzipped, carried as bytes and read back as
    /// UTF-8.
    /// </summary>
    public static class PlanBlob
    {
        /// <summary>The most characters one plan is ever unpacked to.</summary>
        public const int MaxUnpacked = 4 * 1024 * 1024;

        /// <summary>
        /// UTF-8 bytes, gzipped. An empty or null text packs as an empty text.
        /// </summary>
        public static byte[] Pack(string text)
        {
            byte[] utf8 = Encoding.UTF8.GetBytes(text ?? "");
            using (MemoryStream output = new MemoryStream())
            {
                // The gzip stream has to be disposed before ToArray, because the footer is written
                // only on close.
                using (GZipStream gzip = new GZipStream(output, CompressionMode.Compress))
                {
                    gzip.Write(utf8, 0, utf8.Length);
                }
                return output.ToArray();
            }
        }

        /// <summary>
        /// None a crash: nothing sent, bytes that are not a gzip stream, a stream
        /// that stops short, and one that unpacks to more than any plan is.
        /// </summary>
        public static bool TryUnpack(byte[] blob, out string text, out string problem)
        {
            text = "";
            problem = "";
            if (blob == null || blob.Length == 0)
            {
                problem = "no data";
                return false;
            }

            try
            {
                using (GZipStream gzip = new GZipStream(new MemoryStream(blob), CompressionMode.Decompress))
                using (var reader = new StreamReader(gzip, Encoding.UTF8))
                {
                    StringBuilder sb = new StringBuilder();
                    char[] chunk = new char[8 * 1024];
                    int n;
                    while ((n = reader.Read(chunk, 0, chunk.Length)) > 0)
                    {
                        // Checked before each append, so memory stays near the 4 MiB limit even
                        // when the packed data would grow much larger.
                        if (sb.Length + n > MaxUnpacked)
                        {
                            problem = string.Format("too big: over {0} million characters unpacked",
                                MaxUnpacked / 1024 / 1024);
                            return false;
                        }
                        sb.Append(chunk, 0, n);
                    }
                    text = sb.ToString();
                }
                return true;
            }
            catch (Exception ex)
            {
                // Damaged gzip data throws while reading; the message becomes the problem text
                // instead of going to the caller as an exception.
                problem = ex.Message;
                return false;
            }
        }
    }
}
