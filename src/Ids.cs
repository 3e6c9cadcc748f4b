using System;
using System.IO;

namespace IxtaTix
{
    public static partial class Ids
    {
        /// <summary>
        /// Reads a text file whatever its encoding, as MapCheck.Decode detects it: a BOM (UTF-8,
        /// UTF-16) wins, then strict UTF-8, else Windows-1251. IOException and
        /// UnauthorizedAccessException pass to the caller.
        /// </summary>
        public static string ReadText(string path)
        {
            string enc; bool cp1251;
            return MapCheck.Decode(File.ReadAllBytes(path), out enc, out cp1251);
        }
    }
}
