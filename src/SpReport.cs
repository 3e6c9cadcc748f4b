/*
 * Opens a check report from a local file path or an http(s) link, reads the whole zip into memory
 * and builds an SpReport from its report.json. Read walks the JSON in the nesting order rules →
 * groups → issues → refs, with reqs and filters attached to each group. Images named by issues are
 * loaded once per name from the same folder as report.json. The helpers at the end read JSON
 * values leniently, so missing or mistyped keys give empty strings, empty lists or defaults
 * instead of errors.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Text;

namespace IxtaTix
{
    // Отчёт проверки СтроимПросто (report-result.zip) для окна «Анализ – СтроимПросто».

    public class SpReport
    {
        /// <summary>
        /// Model names as listed in report.json; non-string entries are converted to text by Str.
        /// </summary>
        public List<string> Models = new List<string>();
        /// <summary>Всего ошибок по отчёту; -1 — не указано.</summary>
        public int TotalErrors = -1;
        public List<SpRule> Rules = new List<SpRule>();
        /// <summary>PNG по имени из SpIssue.Image.</summary>
        public Dictionary<string, byte[]> Images = new Dictionary<string, byte[]>();
    }

    public class SpRule
    {
        public string Name = "";
        public List<SpGroup> Groups = new List<SpGroup>();
    }

    /// <summary>Группа требований (спецификация) проверки.</summary>
    public class SpGroup
    {
        public string Title = "";
        public string Status = "";
        public string IfcClass = "";
        public List<SpIssue> Issues = new List<SpIssue>();
        public List<SpReq> Reqs = new List<SpReq>();
        /// <summary>Условия применимости: (набор, свойство IFC, значение; null — просто заполнено).</summary>
        public List<Tuple<string, string, string>> Filters = new List<Tuple<string, string, string>>();
    }

    public class SpIssue
    {
        public string Kind = "";    // duplicate | collision | xml | attr | …
        public string Text = "";
        public string Image = "";
        public List<SpRef> Refs = new List<SpRef>();
    }

    /// <summary>Ссылка на элемент модели из отчёта.</summary>
    public class SpRef
    {
        public string Key = "";
        public string Model = "";
        public string Guid = "";
        /// <summary>
        /// Stays 0 when the JSON has no usable revitId.
        /// </summary>
        public long RevitId;
        public string Name = "";
    }

    /// <summary>Требование к свойству IFC.</summary>
    public class SpReq
    {
        public string Prop = "";
        public bool Optional;
        public List<string> Enum = new List<string>();
        public string Pattern = "";
        public string Value = "";
    }

    /// <summary>
    /// Читает архив отчёта: локальный zip или ссылка http(s), по которой zip скачивается.
    /// В архиве — report.json (модели, ошибки, проверки с группами, замечаниями, ссылками,
    /// требованиями и фильтрами) и PNG-картинки, названные в нём путями относительно report.json.
    /// </summary>
    public static class SpParser
    {
        /// <summary>
        /// Errors are rethrown as IOException, FileNotFoundException or InvalidDataException with a
        /// readable message, keeping the original as the inner exception.
        /// </summary>
        public static SpReport Load(string src)
        {
            src = (src ?? "").Trim();
            byte[] zip;
            // Only the http and https schemes count as links; anything else, including other URI
            // schemes, is treated as a file path.
            if (src.StartsWith("http://", StringComparison.OrdinalIgnoreCase) || src.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
            {
                // The download is held entirely in memory; only WebException is translated, so
                // other exceptions pass through unchanged.
                try { using (var wc = new WebClient()) zip = wc.DownloadData(src); }
                catch (WebException ex) { throw new IOException("не удалось скачать отчёт по ссылке: " + ex.Message, ex); }
            }
            else
            {
                if (!File.Exists(src)) throw new FileNotFoundException("файл не найден: " + src, src);
                zip = File.ReadAllBytes(src);
            }
            ZipArchive za;
            // A byte array that is not a zip fails here, and the message points to the expected
            // report-result.zip.
            try { za = new ZipArchive(new MemoryStream(zip), ZipArchiveMode.Read); }
            catch (InvalidDataException ex) { throw new InvalidDataException("это не zip-архив отчёта (report-result.zip): " + ex.Message, ex); }
            // The archive is disposed after Read, which is possible because image bytes are copied
            // out of it into SpReport.Images.
            using (za) return Read(za);
        }

        static SpReport Read(ZipArchive za)
        {
            // report.json is found by file name in any folder, case-insensitively; the first such
            // entry wins.
            var entry = za.Entries.FirstOrDefault(e => e.Name.Equals("report.json", StringComparison.OrdinalIgnoreCase));
            if (entry == null) throw new InvalidDataException("в архиве нет report.json");
            // dir is the folder of report.json: "out/report.json" gives "out/", and image paths
            // are resolved against it.
            string dir = entry.FullName.Substring(0, entry.FullName.Length - entry.Name.Length);
            Dictionary<string, object> root;
            try
            {
                // Any parse failure is wrapped as InvalidDataException; a top-level value that is
                // not an object becomes null through the cast and is rejected below.
                using (var r = new StreamReader(entry.Open(), Encoding.UTF8))
                    root = MiniJson.Parse(r.ReadToEnd()) as Dictionary<string, object>;
            }
            catch (Exception ex) { throw new InvalidDataException("report.json не прочитан: " + ex.Message, ex); }
            if (root == null) throw new InvalidDataException("report.json: ожидается объект");

            var rep = new SpReport();
            // Missing keys yield empty lists, so a report with no models or rules still loads.
            rep.Models = Arr(root, "models").Select(Str).ToList();
            // The default -1 marks a missing total; a fractional value is truncated by the cast.
            rep.TotalErrors = (int)Num(root, "totalErrors", -1);
            foreach (var ro in Objs(root, "rules"))
            {
                var rule = new SpRule { Name = S(ro, "name") };
                foreach (var go in Objs(ro, "groups"))
                {
                    var g = new SpGroup { Title = S(go, "title"), Status = S(go, "status"), IfcClass = S(go, "ifcClass") };
                    foreach (var io in Objs(go, "issues"))
                    {
                        var iss = new SpIssue { Kind = S(io, "kind"), Text = S(io, "text"), Image = S(io, "image") };
                        foreach (var fo in Objs(io, "refs"))
                        {
                            var sr = new SpRef { Model = S(fo, "model"), Guid = S(fo, "guid"), RevitId = (long)Num(fo, "revitId", 0), Name = S(fo, "name") };
                            // Key joins all four fields, so refs differing in any of them stay
                            // distinct: "A.ifc|g1|0|Стена".
                            sr.Key = sr.Model + "|" + sr.Guid + "|" + sr.RevitId.ToString(CultureInfo.InvariantCulture) + "|" + sr.Name;
                            iss.Refs.Add(sr);
                        }
                        g.Issues.Add(iss);
                        // Each image name is read once even when several issues share it.
                        if (iss.Image.Length > 0 && !rep.Images.ContainsKey(iss.Image))
                        {
                            var ie = za.GetEntry(dir + iss.Image);
                            // An image missing from the archive is skipped and leaves no entry in
                            // Images.
                            if (ie != null)
                                using (var ms = new MemoryStream())
                                {
                                    using (var s = ie.Open()) s.CopyTo(ms);
                                    rep.Images[iss.Image] = ms.ToArray();
                                }
                        }
                    }
                    // Optional is true only for an actual boolean true; a string "true" or a
                    // number reads as false.
                    foreach (var qo in Objs(go, "reqs"))
                        g.Reqs.Add(new SpReq
                        {
                            Prop = S(qo, "prop"), Optional = qo.ContainsKey("optional") && qo["optional"] is bool && (bool)qo["optional"],
                            Enum = Arr(qo, "enum").Select(Str).ToList(), Pattern = S(qo, "pattern"), Value = S(qo, "value"),
                        });
                    foreach (var fo in Objs(go, "filters"))
                    {
                        object v;
                        // A missing or null value stays null in the tuple, which marks a filter
                        // that only requires the property to be filled.
                        fo.TryGetValue("value", out v);
                        g.Filters.Add(Tuple.Create(S(fo, "pset"), S(fo, "prop"), v == null ? null : Str(v)));
                    }
                    rule.Groups.Add(g);
                }
                rep.Rules.Add(rule);
            }
            return rep;
        }

        /// <summary>
        /// Conversion uses the invariant culture, so numbers turn into text with a dot separator
        /// regardless of system locale.
        /// </summary>
        static string Str(object o) { return o == null ? "" : Convert.ToString(o, CultureInfo.InvariantCulture); }
        static string S(Dictionary<string, object> d, string k) { object o; return d.TryGetValue(k, out o) ? Str(o) : ""; }

        static double Num(Dictionary<string, object> d, string k, double def)
        {
            object o;
            double v;
            // A missing or null key returns the caller's default rather than 0.
            if (!d.TryGetValue(k, out o) || o == null) return def;
            if (o is double) return (double)o;
            // Non-double values are parsed from their text with the invariant culture; text that
            // cannot be parsed falls back to the default.
            return double.TryParse(Str(o), NumberStyles.Float, CultureInfo.InvariantCulture, out v) ? v : def;
        }

        static List<object> Arr(Dictionary<string, object> d, string k)
        {
            object o;
            // A key holding anything other than a list reads as an empty list.
            return d.TryGetValue(k, out o) && o is List<object> ? (List<object>)o : new List<object>();
        }

        static IEnumerable<Dictionary<string, object>> Objs(Dictionary<string, object> d, string k)
        {
            // Array items that are not JSON objects are silently skipped.
            return Arr(d, k).OfType<Dictionary<string, object>>();
        }
    }
}
