/*
 * Typed user settings of the windows, stored as UTF-8 JSON (settings.json) in Config.Dir next to
 * agr.json. Every public instance field is one key of the file. Load gives the defaults when the
 * file is missing, unreadable or not a JSON object, and keeps the default of any key that is
 * absent or holds a value of another type. Save never throws.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;

namespace IxtaTix
{
    /// <summary>Настройки окон (settings.json).</summary>
    public class Config
    {
        /// <summary>Папка настроек: %APPDATA%\IxtaTix.</summary>
        public static string Dir { get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "IxtaTix"); } }
        static string FilePath { get { return Path.Combine(Dir, "settings.json"); } }
        /// <summary>Файл общих параметров, в который Writer добавляет свой параметр.</summary>
        public static string SharedParamsPath { get { return Path.Combine(Dir, "IxtaTix_SharedParams.txt"); } }

        // IDS и маппинг
        public List<string> IdsPaths = new List<string>();
        public List<string> MappingPaths = new List<string>();
        public Dictionary<string, List<string>> Assign = new Dictionary<string, List<string>>();   // IDS → модели
        public List<string> LastIds = new List<string>();
        public string LastMapping = "";
        public string LastDir = "";
        public Dictionary<string, string> ModelMapping = new Dictionary<string, string>();          // модель → маппинг
        public List<string> CoverIds = new List<string>();     // [] — все, ["-"] — никакой, [путь] — один

        // проверки качества
        public Dictionary<string, bool> QModels = new Dictionary<string, bool>();
        public bool QRooms = true, QLevels = true, QNames = true, QOverrides = true, QTrustClass;
        public string StoreyRules = "agr";
        public bool Req2026;

        // результаты
        public bool AutoShow;
        public string GroupMode = "type";
        public string ResFilter = "fail";

        // настройка экспорта и таблица категорий
        public string ExportConfig = "";
        public string Scope = "export";
        public string CatmapSrc = "revit";
        public string CatmapFile = "";
        public Dictionary<string, string> CategoryMap = new Dictionary<string, string>();

        // запись в модель
        public string ParamMode = "new";
        public string ParamNew = "";
        public string ParamExisting = "";
        public string OkText = "";
        public bool WriteOk, ClearOld, WithIdsName, SchedByCat, SchedAll;

        static IEnumerable<FieldInfo> Keys() { return typeof(Config).GetFields(BindingFlags.Public | BindingFlags.Instance); }

        public static Config Load()
        {
            Config c = new Config();
            try
            {
                if (!File.Exists(FilePath)) return c;
                Dictionary<string, object> d = MiniJson.Parse(File.ReadAllText(FilePath, Encoding.UTF8)) as Dictionary<string, object>;
                if (d == null) return c;
                foreach (FieldInfo f in Keys())
                {
                    object v, typed;
                    if (d.TryGetValue(f.Name, out v) && (typed = Read(v, f.FieldType)) != null) f.SetValue(c, typed);
                }
            }
            catch (Exception) { }
            return c;
        }

        // Значение JSON в тип поля; null — тип не подходит (остаётся значение по умолчанию).
        static object Read(object v, Type t)
        {
            if (t == typeof(string)) return v as string;
            if (t == typeof(bool)) return v is bool ? v : null;
            if (t == typeof(List<string>)) return Strings(v);
            var map = v as Dictionary<string, object>;
            if (map == null) return null;
            if (t == typeof(Dictionary<string, string>))
                return map.Where(kv => kv.Value is string).ToDictionary(kv => kv.Key, kv => (string)kv.Value);
            if (t == typeof(Dictionary<string, bool>))
                return map.Where(kv => kv.Value is bool).ToDictionary(kv => kv.Key, kv => (bool)kv.Value);
            if (t == typeof(Dictionary<string, List<string>>))
                return map.Where(kv => kv.Value is List<object>).ToDictionary(kv => kv.Key, kv => Strings(kv.Value));
            return null;
        }

        static List<string> Strings(object v)
        {
            var l = v as List<object>;
            return l == null ? null : l.OfType<string>().ToList();
        }

        public void Save()
        {
            try
            {
                var d = new Dictionary<string, object>();
                foreach (FieldInfo f in Keys()) d[f.Name] = f.GetValue(this);
                Directory.CreateDirectory(Dir);
                File.WriteAllText(FilePath, MiniJson.Write(d), new UTF8Encoding(false));
            }
            catch (Exception) { }
        }
    }
}
