/*
 * Holds user settings as a loose key-value dictionary, stored as UTF-8 JSON in agr.json under
 * Config.Dir. Load returns empty settings when the file is missing, unreadable or not a JSON
 * object. The typed getters return the given default when a key is absent or holds a value of
 * another type.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;

namespace IxtaTix
{
    /// <summary>Настройки АГР — JSON (agr.json).</summary>
    public class AgrConfig
    {
        static string FilePath { get { return Path.Combine(Config.Dir, "agr.json"); } }

        public Dictionary<string, object> D = new Dictionary<string, object>();

        public static AgrConfig Load()
        {
            AgrConfig c = new AgrConfig();
            try
            {
                if (File.Exists(FilePath))
                {
                    Dictionary<string, object> parsed = MiniJson.Parse(File.ReadAllText(FilePath, Encoding.UTF8)) as Dictionary<string, object>;
                    // Only a top-level object replaces D, and any other parsed value keeps the
                    // empty dictionary.
                    if (parsed != null) c.D = parsed;
                }
            }
            catch (Exception) { }
            return c;
        }

        public void Save()
        {
            // Creates the folder first and writes UTF-8 without a byte order mark, and any failure
            // is swallowed so Save never throws.
            try { Directory.CreateDirectory(Config.Dir); File.WriteAllText(FilePath, MiniJson.Write(D), new UTF8Encoding(false)); }
            catch (Exception) { }
        }

        public string S(string key, string def = "") { object v; return D.TryGetValue(key, out v) && v != null ? Convert.ToString(v, CultureInfo.InvariantCulture) : def; }
        public bool   B(string key, bool def)        { object v; return D.TryGetValue(key, out v) && v is bool ? (bool)v : def; }
        /// <summary>
        /// Only values stored as double are accepted, so a value held as any other numeric type
        /// falls back to def.
        /// </summary>
        public double N(string key, double def)      { object v; return D.TryGetValue(key, out v) && v is double ? (double)v : def; }
        public void Set(string key, object v)        { D[key] = v; }
        /// <summary>
        /// Each value is converted with the invariant culture, so 1.5 becomes "1.5" whatever the
        /// user's locale.
        /// </summary>
        public Dictionary<string, string> Map(string key) { object v; return D.TryGetValue(key, out v) && v is Dictionary<string, object> m ? m.ToDictionary(k => k.Key, k => Convert.ToString(k.Value, CultureInfo.InvariantCulture)) : new Dictionary<string, string>(); }
        /// <summary>
        /// A missing key or a non-list value gives a new empty list rather than null.
        /// </summary>
        public List<string> List(string key) { object v; return D.TryGetValue(key, out v) && v is List<object> l ? l.Select(x => Convert.ToString(x, CultureInfo.InvariantCulture)).ToList() : new List<string>(); }
    }
}
