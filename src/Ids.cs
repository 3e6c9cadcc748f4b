using System;
using System.IO;
using System.Text;

namespace IxtaTix
{
    public static partial class Ids
    {
        /// <summary>
        /// Reads a text file whatever its encoding: a BOM (UTF-8, UTF-16) wins, then strict UTF-8,
        /// else Windows-1251. IOException and UnauthorizedAccessException pass to the caller.
        /// </summary>
        public static string ReadText(string path)
        {
            byte[] b = File.ReadAllBytes(path);
            if (b.Length >= 3 && b[0] == 0xEF && b[1] == 0xBB && b[2] == 0xBF) return Encoding.UTF8.GetString(b, 3, b.Length - 3);
            if (b.Length >= 2 && b[0] == 0xFF && b[1] == 0xFE) return Encoding.Unicode.GetString(b, 2, b.Length - 2);
            if (b.Length >= 2 && b[0] == 0xFE && b[1] == 0xFF) return Encoding.BigEndianUnicode.GetString(b, 2, b.Length - 2);
            try { return new UTF8Encoding(false, true).GetString(b); }
            catch (DecoderFallbackException) { return Encoding.GetEncoding(1251).GetString(b); }
        }
    }
}
