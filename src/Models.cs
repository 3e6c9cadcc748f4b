/*
 * Holds the data types for a plugin update flow: an exception that carries an error kind, a parsed
 * and comparable plugin version, plugin definitions, manifest entries keyed by plugin id,
 * installed-version info and a prepared package record. VersionInfo parses strings such as
 * "v1.2.3-rc.1+build" into four numeric parts plus prerelease segments. Its ordering decides
 * whether InstalledInfo reports that a restart is pending.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Data;
using System.IO.Compression;
using System.Reflection;
using System.Security.Cryptography;
using System.Windows;
using System.Xml.Linq;
using Autodesk.Revit.UI;

namespace IxtaTix
{
    /// <summary>Бросается из архитектуры обновления.</summary>
    public sealed class UpdateException : Exception
    {
        public UpdateErrorKind Kind { get; }

        public UpdateException(UpdateErrorKind kind, string message) : base(message)
        {
            Kind = kind;
        }
    }

    /// <summary>Версия плагина: X.Y.Z.W + необязательный пререлиз "-x.y".</summary>
    public sealed class VersionInfo : IComparable<VersionInfo>
    {
        /// <summary>
        /// The pattern takes an optional leading "v", one to four dot-separated numbers of at most
        /// nine digits each, an optional prerelease after "-" and optional build metadata after
        /// "+", which is matched but not kept.
        /// </summary>
        static readonly Regex Rx = new Regex(@"^v?(\d{1,9}(?:\.\d{1,9}){0,3})(?:-([0-9A-Za-z][0-9A-Za-z.\-]*))?(?:\+[0-9A-Za-z.\-]+)?$",
            RegexOptions.CultureInvariant);

        public int[] Nums;
        public string[] Pre = new string[0];

        public static bool TryParse(string s, out VersionInfo v)
        {
            v = null;
            if (string.IsNullOrWhiteSpace(s)) return false;
            var m = Rx.Match(s.Trim());
            if (!m.Success) return false;
            // The nine-digit cap keeps int.Parse from overflowing. Missing parts are padded with
            // zeros, so "1.2" becomes [1,2,0,0].
            var parts = m.Groups[1].Value.Split('.').Select(x => int.Parse(x, System.Globalization.CultureInfo.InvariantCulture)).ToList();
            while (parts.Count < 4) parts.Add(0);
            v = new VersionInfo { Nums = parts.ToArray() };
            // When there is no prerelease, Pre stays an empty array, which CompareTo treats as a
            // release.
            if (m.Groups[2].Success) v.Pre = m.Groups[2].Value.Split('.');
            return true;
        }

        // SemVer 2.0: X.Y.Z без пререлиза — больше чем X.Y.Z-пререлиз; сегменты пререлиза: числовые < алфавитно-цифровых.
        public int CompareTo(VersionInfo o)
        {
            for (int i = 0; i < 4; i++) if (Nums[i] != o.Nums[i]) return Nums[i] < o.Nums[i] ? -1 : 1;
            if (Pre.Length == 0 && o.Pre.Length == 0) return 0;
            if (Pre.Length == 0) return 1;
            if (o.Pre.Length == 0) return -1;
            int n = Math.Min(Pre.Length, o.Pre.Length);
            for (int i = 0; i < n; i++)
            {
                // NumberStyles.None rejects signs and whitespace, so only all-digit segments count
                // as numeric. For example, "alpha.2" ranks below "alpha.10" because the numbers
                // are compared, and "2" ranks below "beta".
                bool ai = long.TryParse(Pre[i], System.Globalization.NumberStyles.None, System.Globalization.CultureInfo.InvariantCulture, out long av);
                bool bi = long.TryParse(o.Pre[i], System.Globalization.NumberStyles.None, System.Globalization.CultureInfo.InvariantCulture, out long bv);
                int c = ai && bi ? av.CompareTo(bv)
                      : ai ? -1
                      : bi ? 1
                      : string.CompareOrdinal(Pre[i], o.Pre[i]);
                if (c != 0) return c < 0 ? -1 : 1;
            }
            // When all shared segments are equal, the shorter list ranks lower, so 1.0-alpha ranks
            // below 1.0-alpha.1.
            return Pre.Length < o.Pre.Length ? -1 : Pre.Length == o.Pre.Length ? 0 : 1;
        }

        public override string ToString()
        {
            // Trailing zeros are dropped only past the third part: [1,2,0,0] prints as "1.2.0",
            // while [1,2,3,4] is printed whole. Build metadata is not printed.
            var nums = Nums.ToList();
            while (nums.Count > 3 && nums[nums.Count - 1] == 0) nums.RemoveAt(nums.Count - 1);
            return string.Join(".", nums) + (Pre.Length > 0 ? "-" + string.Join(".", Pre) : "");
        }
    }

    public sealed class PluginDef
    {
        public string Id;
        public string Title;
        public string AssemblyName;
        public string AddinFile;
        public string DirName;

        public string Dll => AssemblyName + ".dll";
    }

    /// <summary>Одна запись манифеста.</summary>
    public sealed class UpdateEntry
    {
        public string Id;
        public string Title;
        public string Version;     // как в манифесте, как отображается
        public string Url;
        public string Sha256;
        public long Size;
        public VersionInfo Parsed; // null — сломан
        public string Notes = "";
        public string Date = "";
    }

    public sealed class UpdateManifest
    {
        public int Schema;
        /// <summary>
        /// The ordinal comparer makes plugin ids case-sensitive.
        /// </summary>
        public Dictionary<string, UpdateEntry> Plugins = new Dictionary<string, UpdateEntry>(StringComparer.Ordinal);
    }

    public sealed class InstalledInfo
    {
        public string Loaded;
        public string OnDisk;
        /// <summary>
        /// Prefers the version loaded in the running process and falls back to the file on disk.
        /// </summary>
        public string Best => Loaded ?? OnDisk;

        public bool PendingRestart
        {
            get
            {
                VersionInfo l, d;
                // Returns true only when both strings parse and the on-disk version is newer. A
                // null or unparsable value on either side yields false.
                return VersionInfo.TryParse(Loaded, out l) && VersionInfo.TryParse(OnDisk, out d) && d.CompareTo(l) > 0;
            }
        }
    }

    public sealed class PreparedPackage
    {
        public string PluginId;
        public string Title;
        public string Version;
        public string Dir;
        public string Zip;
        public string Sha256;
        public string WorkDir;
        public int[] RevitYears;
    }
}
