/*
 * Checks a GitHub-hosted JSON manifest for plugin updates, downloads and stages the packages, then
 * hands installation to a hidden PowerShell script that waits until the host application's
 * processes in this session have closed. FetchManifest reads the manifest through OpenGet, which
 * follows redirects by hand and checks every hop against the host and path allowlist.
 * ParseManifest turns the JSON into UpdateEntry records and throws on the first bad field. Prepare
 * takes one entry through Download, the digest comparison, ExtractSafe and PickYears, and returns
 * a PreparedPackage. BuildInstallerCommand writes the embedded script and a jobs file, and
 * StartInstaller launches them; the script and IsInstallerRunning share one named mutex.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;

namespace IxtaTix {

    // ==================================================================== Основа
    public static class UpdateCore {
        // --- источник обновлений: GitHub ---------------------------------------------
        public const string RepoOwner = "Ixlebex";
        /// <summary>
        /// RepoPath has a slash at both ends, so OwnerPath's prefix test only matches paths inside
        /// this repository folder. A sibling repository whose name merely begins with the same text
        /// does not match.
        /// </summary>
        public const string RepoPath  = "/" + RepoOwner + "/Revit-Plugin-PELRANO-/";
        /// <summary>
        /// This is the default manifest address. EffectiveManifestUrl returns it whenever the
        /// override variable is unset or blank.
        /// </summary>
        public const string ManifestUrl =
            "https://raw.githubusercontent.com" + RepoPath + "main/latest.json";
        public const string ReleasesUrl = "https://github.com" + RepoPath + "releases";
        public const string EnvOverride = "PELRANO_UPDATE_URL";

        /// <summary>
        /// OpenGet's loop runs for hop 0 through hop 5, so it makes up to six requests: the
        /// original address plus five redirects.
        /// </summary>
        const int MaxRedirects = 5;
        /// <summary>
        /// The byte limits are checked against bytes actually read, not against declared sizes. The
        /// manifest cap is 1 &lt;&lt; 20 = 1,048,576 bytes, and the package and unpacked caps are
        /// 300 and 600 times that.
        /// </summary>
        const long MaxManifestBytes = 1 << 20;      // 1 МБ
        const long MaxPackageBytes = 300L << 20;    // 300 МБ
        const long MaxUnpackedBytes = 600L << 20;   // 600 МБ
        const int MaxEntries = 2000;

        /// <summary>
        /// The "Local\" prefix scopes the mutex to the current Windows session. The embedded script
        /// hard-codes the same name, so the two must change together.
        /// </summary>
        public const string MutexName = "Local\\PelraNoUpdateInstaller";

        // Установщик — PowerShell-скрипт: ждёт закрытия Revit, проверяет SHA-256, распаковывает архив и запускает его install.ps1.
        public const string InstallerScript = @"# PELRANO: отложенная установка обновлений (создано надстройкой Revit).
# Ждёт закрытия всех процессов Revit в этом сеансе Windows (пока Revit открыт, DLL надстроек заняты), затем ставит пакеты.
param(
    [Parameter(Mandatory = $true)][string]$Jobs,
    [Parameter(Mandatory = $true)][string]$Log,
    [string]$ProcessName = 'Revit',
    [int]$MaxWaitMinutes = 720
)
$ErrorActionPreference = 'Continue'
function L([string]$m) {
    try { Add-Content -LiteralPath $Log -Value ((Get-Date).ToString('yyyy-MM-dd HH:mm:ss') + '  ' + $m) -Encoding UTF8 } catch { }
}
function Expand-Safe([string]$zip, [string]$dest) {
    Add-Type -AssemblyName System.IO.Compression.FileSystem
    $root = [IO.Path]::GetFullPath($dest).TrimEnd('\') + '\'
    New-Item -ItemType Directory -Force -Path $dest | Out-Null
    $za = [IO.Compression.ZipFile]::OpenRead($zip)
    try {
        foreach ($e in $za.Entries) {
            $name = $e.FullName.Replace('\', '/')
            if ($name -eq '') { continue }
            if ($name.StartsWith('/') -or $name.Contains(':') -or (($name -split '/') -contains '..')) { throw ('Недопустимый путь в архиве: ' + $name) }
            $t = [IO.Path]::GetFullPath((Join-Path $root ($name -replace '/', '\')))
            if (-not $t.StartsWith($root, [StringComparison]::OrdinalIgnoreCase)) { throw ('Путь вне папки назначения: ' + $name) }
            if ($name.EndsWith('/')) { New-Item -ItemType Directory -Force -Path $t | Out-Null; continue }
            New-Item -ItemType Directory -Force -Path (Split-Path -Parent $t) | Out-Null
            [IO.Compression.ZipFileExtensions]::ExtractToFile($e, $t, $true)
        }
    } finally { $za.Dispose() }
}
$mutex = $null
$own = $false
try {
    $mutex = New-Object System.Threading.Mutex($false, 'Local\PelraNoUpdateInstaller')
    try { $own = $mutex.WaitOne(0) } catch [System.Threading.AbandonedMutexException] { $own = $true }
    if (-not $own) { L 'Установщик уже запущен — этот экземпляр завершён.'; exit 3 }
    L 'Ожидание закрытия Revit...'
    $sid = (Get-Process -Id $PID).SessionId
    $deadline = (Get-Date).AddMinutes($MaxWaitMinutes)
    while (@(Get-Process -Name $ProcessName -ErrorAction SilentlyContinue | Where-Object { $_.SessionId -eq $sid }).Count -gt 0) {
        if ((Get-Date) -gt $deadline) { L 'Revit не закрыт за отведённое время — установка отменена. Повторите обновление из окна «Обновления».'; exit 2 }
        Start-Sleep -Seconds 3
    }
    Start-Sleep -Seconds 2
    L 'Revit закрыт, начинаю установку.'
    $list = Get-Content -LiteralPath $Jobs -Raw -Encoding UTF8 | ConvertFrom-Json
    foreach ($j in $list) {
        $fresh = $null
        try {
            if (-not (Test-Path -LiteralPath $j.zip)) { L ('Нет архива: ' + $j.zip); continue }
            $h = (Get-FileHash -LiteralPath $j.zip -Algorithm SHA256).Hash.ToLowerInvariant()
            if ($h -ne ([string]$j.sha256).ToLowerInvariant()) { L ('ОТКАЗ: SHA-256 архива ' + $j.name + ' не совпадает с манифестом (архив изменён после загрузки) — установка не выполнена.'); continue }
            $fresh = Join-Path $j.work ('install-' + [guid]::NewGuid().ToString('N'))
            Expand-Safe $j.zip $fresh
            $inst = Join-Path $fresh 'install.ps1'
            if (-not (Test-Path -LiteralPath $inst)) { L ('В архиве нет install.ps1: ' + $j.name); continue }
            L ('Установка ' + $j.name + ' ' + $j.version + ' для Revit ' + (@($j.years) -join ', '))
            $out = & $inst -Versions ([int[]]@($j.years)) *>&1 | Out-String
            foreach ($line in ($out -split '\r?\n')) { if ($line.Trim()) { L ('    ' + $line.TrimEnd()) } }
            L ('Готово: ' + $j.name + ' ' + $j.version)
        } catch { L ('ОШИБКА установки ' + $j.name + ': ' + $_.Exception.Message) }
        finally { if ($fresh) { try { Remove-Item -LiteralPath $fresh -Recurse -Force -ErrorAction SilentlyContinue } catch { } } }
    }
    L 'Установка завершена. Запустите Revit.'
} catch { L ('ОШИБКА: ' + $_.Exception.Message) }
finally { if ($mutex) { if ($own) { try { $mutex.ReleaseMutex() } catch { } } $mutex.Dispose() } }
";

        public static string Version {
            get { try { return typeof(UpdateCore).Assembly.GetName().Version.ToString(3); } catch { return "0.0.0"; } }
        }
        public static string UserAgent { get { return "PELRANO-Updater/" + Version; } }

        /// <summary>
        /// Throws FormatException when either string fails VersionInfo.TryParse, instead of
        /// ordering it. The sign of the result comes straight from VersionInfo.CompareTo.
        /// </summary>
        public static int CompareVersions(string a, string b) {
            VersionInfo va, vb;
            if (!VersionInfo.TryParse(a, out va)) throw new FormatException("Не версия: " + a);
            if (!VersionInfo.TryParse(b, out vb)) throw new FormatException("Не версия: " + b);
            return va.CompareTo(vb);
        }

        // ---------------------------------------------------------------- allowlist
        static bool IsLoopback(Uri u) {
            return u.Scheme == Uri.UriSchemeHttp && u.Host == "127.0.0.1";
        }
        /// <summary>
        /// Requires an absolute URI after trimming, with no user-info part. Callers read the out
        /// value only when the method returns true.
        /// </summary>
        static bool BasicOk(string url, out Uri u) {
            u = null;
            if (string.IsNullOrWhiteSpace(url) || !Uri.TryCreate(url.Trim(), UriKind.Absolute, out u)) return false;
            if (!string.IsNullOrEmpty(u.UserInfo)) return false;
            // A fragment of length 1 is a bare "#" and is tolerated. Anything longer, such as
            // "#a", is refused.
            if (!string.IsNullOrEmpty(u.Fragment) && u.Fragment.Length > 1) return false;
            return true;
        }
        static bool OwnerPath(Uri u) {
            // The path must start with RepoPath, compared without regard to case, and must contain
            // no ".." anywhere.
            return u.AbsolutePath.StartsWith(RepoPath, StringComparison.OrdinalIgnoreCase) && !u.AbsolutePath.Contains("..");
        }
        /// <summary>
        /// When loopback is allowed, it short-circuits all other checks. Otherwise the URL needs
        /// https on the default port, one of the two GitHub hosts and a path under RepoPath. For
        /// example, an https address to github.com on port 8443 fails the IsDefaultPort test even
        /// with a correct path.
        /// </summary>
        public static bool IsAllowedSource(string url, bool allowLoopback = false) {
            Uri u; if (!BasicOk(url, out u)) return false;
            if (allowLoopback && IsLoopback(u)) return true;
            if (u.Scheme != Uri.UriSchemeHttps || !u.IsDefaultPort) return false;    // порт имитировать нельзя
            string host = u.Host.ToLowerInvariant();
            return (host == "raw.githubusercontent.com" || host == "github.com") && OwnerPath(u);
        }
        // Цель редиректа: помимо разрешённых источников — только объектное хранилище GitHub.
        public static bool IsAllowedRedirect(string url, bool allowLoopback = false) {
            // Anything accepted as a source is also accepted as a redirect target. The two
            // asset-storage hosts are accepted only through the checks below, which test scheme,
            // port and host but not the path.
            if (IsAllowedSource(url, allowLoopback)) return true;
            Uri u; if (!BasicOk(url, out u)) return false;
            if (u.Scheme != Uri.UriSchemeHttps || !u.IsDefaultPort) return false;
            string host = u.Host.ToLowerInvariant();
            return host == "objects.githubusercontent.com" || host == "release-assets.githubusercontent.com";
        }
        public static string EffectiveManifestUrl(out bool allowLoopback) {
            allowLoopback = false;
            string env = (Environment.GetEnvironmentVariable(EnvOverride) ?? "").Trim();
            if (env.Length == 0) return ManifestUrl;
            Uri u; allowLoopback = Uri.TryCreate(env, UriKind.Absolute, out u) && IsLoopback(u);
            return env;
        }

        // ----------------------------------------------------------------- manifest
        static string Str(Dictionary<string, object> d, string k) { object o; return d.TryGetValue(k, out o) ? o as string : null; }

        /// <summary>
        /// The top level must be a JSON object, and "schema" must be a whole-number double equal to
        /// 1. "plugins" must also be an object. Each entry is checked in this order: version,
        /// allowed source, .zip path, 64-character hex digest, optional size. The first failure
        /// throws, so one bad entry rejects the whole manifest.
        /// </summary>
        public static UpdateManifest ParseManifest(string json, bool allowLoopback = false) {
            object root;
            try { root = MiniJson.Parse(json ?? ""); }
            catch (Exception) { throw new UpdateException(UpdateErrorKind.BadManifest, "Файл обновлений повреждён (не удалось разобрать JSON)."); }
            var d = root as Dictionary<string, object>;
            if (d == null) throw new UpdateException(UpdateErrorKind.BadManifest, "Файл обновлений имеет неверный формат.");

            var m = new UpdateManifest();
            object schemaVal; double schemaNum;
            // Numbers arrive from MiniJson as double, hence the is-double test. For example, 1
            // passes, 1.5 fails the Math.Floor comparison, and the string "1" fails the type test.
            if (!(d.TryGetValue("schema", out schemaVal) && schemaVal is double && ((double)schemaVal) == Math.Floor((double)schemaVal)))
                throw new UpdateException(UpdateErrorKind.BadManifest, "В файле обновлений нет номера схемы.");
            schemaNum = (double)schemaVal;
            // The cast happens only after the whole-number check. A manifest with schema 2 then
            // reaches the message asking the user to download a newer add-in by hand.
            m.Schema = (int)schemaNum;
            if (m.Schema != 1)
                throw new UpdateException(UpdateErrorKind.BadManifest, "Файл обновлений новее этой версии надстройки (схема " + m.Schema + "). Скачайте свежую версию вручную.");

            object pluginsVal; Dictionary<string, object> plugins;
            if (!d.TryGetValue("plugins", out pluginsVal) || (plugins = pluginsVal as Dictionary<string, object>) == null)
                throw new UpdateException(UpdateErrorKind.BadManifest, "В файле обновлений нет списка плагинов.");

            foreach (var kv in plugins) {
                var o = kv.Value as Dictionary<string, object>;
                // Each plugin's value must itself be an object; an array or string there rejects
                // the manifest.
                if (o == null) throw new UpdateException(UpdateErrorKind.BadManifest, "Запись «" + kv.Key + "» в файле обновлений неверна.");
                // The digest is trimmed and lowercased before the regex check, so uppercase hex in
                // the manifest is accepted and stored in lowercase.
                var e = new UpdateEntry {
                    Id = kv.Key,
                    Title = Str(o, "title") ?? kv.Key,
                    Version = Str(o, "version"),
                    Url = Str(o, "url"),
                    Sha256 = (Str(o, "sha256") ?? "").Trim().ToLowerInvariant(),
                    Notes = Str(o, "notes") ?? "",
                    Date = Str(o, "date") ?? ""
                };
                if (!VersionInfo.TryParse(e.Version, out e.Parsed))
                    throw new UpdateException(UpdateErrorKind.BadManifest, "У плагина «" + kv.Key + "» неверная версия: «" + e.Version + "».");
                // A source outside the allowlist is reported as Rejected rather than BadManifest.
                if (!IsAllowedSource(e.Url, allowLoopback))
                    throw new UpdateException(UpdateErrorKind.Rejected,
                        "Адрес загрузки «" + kv.Key + "» не из разрешённых (только GitHub Ixlebex по https). Обновление отклонено.");
                // AbsolutePath excludes the query, so an address ending "pkg.zip?x=1" passes,
                // while "pkg.zip.txt" fails.
                if (!(new Uri(e.Url).AbsolutePath).EndsWith(".zip", StringComparison.OrdinalIgnoreCase))
                    throw new UpdateException(UpdateErrorKind.BadManifest, "Адрес загрузки «" + kv.Key + "» не указывает на zip-архив.");
                if (!Regex.IsMatch(e.Sha256, "^[0-9a-f]{64}$"))
                    throw new UpdateException(UpdateErrorKind.BadManifest, "У плагина «" + kv.Key + "» нет корректной контрольной суммы SHA-256.");
                object sizeVal;
                // A size of 12345.7 is truncated to 12345. A negative value or one above
                // MaxPackageBytes throws. An absent or null size leaves Size at its default, and
                // Download compares sizes only when the value is above zero.
                if (o.TryGetValue("size", out sizeVal) && sizeVal is double) {
                    double sz = (double)sizeVal;
                    if (sz >= 0 && sz <= MaxPackageBytes) e.Size = (long)sz;
                    else throw new UpdateException(UpdateErrorKind.BadManifest, "У плагина «" + kv.Key + "» неверный размер.");
                }
                else if (o.ContainsKey("size") && o["size"] != null) {
                    throw new UpdateException(UpdateErrorKind.BadManifest, "У плагина «" + kv.Key + "» неверный размер.");
                }
                // Release notes are capped at 4000 characters plus an ellipsis.
                if (e.Notes.Length > 4000) e.Notes = e.Notes.Substring(0, 4000) + "…";
                m.Plugins[kv.Key] = e;
            }
            return m;
        }

        /// <summary>
        /// OR-ing in Tls12 keeps whichever protocols were already enabled. Any failure to set it is
        /// ignored.
        /// </summary>
        static void EnsureTls() {
            try { ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12; } catch (Exception) { }
        }
        /// <summary>
        /// The inner-exception chain is walked first, and any SocketException in it yields the
        /// generic "no connection" message whatever the Status is. Every result, including the
        /// default branch, has the Network kind.
        /// </summary>
        static UpdateException MapWeb(WebException we) {
            for (Exception ex = we.InnerException; ex != null; ex = ex.InnerException)
                if (ex is SocketException) return new UpdateException(UpdateErrorKind.Network, "Нет подключения к сети или сервер недоступен.");
            switch (we.Status) {
                case WebExceptionStatus.NameResolutionFailure:
                case WebExceptionStatus.ConnectFailure:
                case WebExceptionStatus.ProxyNameResolutionFailure:
                    return new UpdateException(UpdateErrorKind.Network, "Нет подключения к сети или сервер недоступен.");
                case WebExceptionStatus.Timeout:
                    return new UpdateException(UpdateErrorKind.Network, "Сервер не ответил вовремя. Повторите позже.");
                case WebExceptionStatus.TrustFailure:
                case WebExceptionStatus.SecureChannelFailure:
                    return new UpdateException(UpdateErrorKind.Network, "Не удалось установить защищённое соединение (TLS).");
                case WebExceptionStatus.ReceiveFailure:
                case WebExceptionStatus.RequestCanceled:
                case WebExceptionStatus.ConnectionClosed:
                    return new UpdateException(UpdateErrorKind.Network, "Соединение прервано.");
                default:
                    return new UpdateException(UpdateErrorKind.Network, "Ошибка сети: " + we.Message);
            }
        }

        // GET с ручной обработкой редиректов — каждый шаг проверяем allowlist.
        // Возвращает ответ 2xx; на любом другом исходе — UpdateException.
        static HttpWebResponse OpenGet(string url, bool allowLoopback, int timeoutMs, CancellationToken ct) {
            // EnsureTls runs before the first request so that https hops can negotiate TLS 1.2.
            EnsureTls();
            string current = url;
            for (int hop = 0; hop <= MaxRedirects; hop++) {
                ct.ThrowIfCancellationRequested();
                // Hop 0 must pass the stricter source rules, and later hops the redirect rules. So
                // only a redirect can lead to the asset-storage hosts, never the starting address.
                bool okHop = hop == 0 ? IsAllowedSource(current, allowLoopback) : IsAllowedRedirect(current, allowLoopback);
                if (!okHop) throw new UpdateException(UpdateErrorKind.Rejected, "Адрес не разрешён (разрешены только GitHub Ixlebex по https): " + Shorten(current));
                HttpWebResponse resp;
                try {
                    var req = (HttpWebRequest)WebRequest.Create(current);
                    req.Method = "GET";
                    req.UserAgent = UserAgent;
                    // Automatic redirects are off so that each Location is checked by the
                    // allowlist above before anything is requested from it.
                    req.AllowAutoRedirect = false;
                    req.Timeout = timeoutMs;
                    req.ReadWriteTimeout = timeoutMs;
                    req.KeepAlive = false;
                    resp = (HttpWebResponse)req.GetResponse();
                } catch (WebException we) {
                    // A WebException for a non-2xx status still carries the response. Keeping it
                    // lets the status handling below treat 3xx, 404 and other codes alike; only a
                    // failure with no response at all goes to MapWeb.
                    resp = we.Response as HttpWebResponse;
                    if (resp == null) throw MapWeb(we);
                } catch (UpdateException) { throw; }
                  catch (OperationCanceledException) { throw; }
                  // Любой прочий сбой запроса (TLS, ошибки потока/прокси) — в понятное сообщение.
                  catch (Exception ex) when (ex is IOException || ex is InvalidOperationException || ex is NotSupportedException || ex is UriFormatException) {
                    // Only these request failures become Network errors. Any other exception type
                    // propagates unchanged.
                    throw new UpdateException(UpdateErrorKind.Network, "Ошибка сети: " + ex.Message);
                }
                int code = (int)resp.StatusCode;
                if (code >= 300 && code < 400) {
                    string loc = resp.Headers["Location"];
                    // The redirect response is closed before the next hop so its connection is
                    // released.
                    resp.Close();
                    Uri next;
                    // A relative Location is resolved against the current address. For example,
                    // "/x/y.zip" from a github.com URL becomes an https github.com URL with path
                    // "/x/y.zip". That URL is then checked on the next pass.
                    if (string.IsNullOrEmpty(loc) || !Uri.TryCreate(new Uri(current), loc, out next))
                        throw new UpdateException(UpdateErrorKind.Network, "Сервер вернул неверное перенаправление.");
                    current = next.AbsoluteUri;
                    continue;
                }
                // A 404 on either the manifest or an asset is reported as NoReleases rather than
                // as a network fault.
                if (code == 404) { resp.Close(); throw new UpdateException(UpdateErrorKind.NoReleases, "Релизы пока не опубликованы."); }
                if (code < 200 || code >= 300) { resp.Close(); throw new UpdateException(UpdateErrorKind.Network, "Сервер ответил ошибкой " + code + "."); }
                // The caller owns the returned 2xx response and must dispose it.
                return resp;
            }
            // The loop only reaches this point after six consecutive 3xx responses.
            throw new UpdateException(UpdateErrorKind.Network, "Слишком много перенаправлений.");
        }

        /// <summary>
        /// Strings longer than 120 characters are cut to 120 plus an ellipsis; null and shorter
        /// strings are returned unchanged.
        /// </summary>
        static string Shorten(string s) { return s == null || s.Length <= 120 ? s : s.Substring(0, 120) + "…"; }

        /// <summary>
        /// Uses a 20-second timeout and buffers the body in memory. The size cap is tested after
        /// each 8 KiB block, so up to one extra block may be read before the throw.
        /// </summary>
        public static UpdateManifest FetchManifest(CancellationToken ct = default(CancellationToken)) {
            bool allowLoopback;
            string url = EffectiveManifestUrl(out allowLoopback);
            string text;
            try {
                using (var resp = OpenGet(url, allowLoopback, 20000, ct))
                using (Stream s = resp.GetResponseStream()) {
                    var ms = new MemoryStream();
                    var buf = new byte[8192]; int n;
                    while ((n = s.Read(buf, 0, buf.Length)) > 0) {
                        ct.ThrowIfCancellationRequested();
                        ms.Write(buf, 0, n);
                        if (ms.Length > MaxManifestBytes)
                            throw new UpdateException(UpdateErrorKind.BadManifest, "Файл обновлений слишком велик.");
                    }
                    // UTF8Encoding(false) decodes without throwing on invalid bytes, which become
                    // replacement characters. A leading byte-order mark survives decoding as
                    // U+FEFF and is stripped on the next line so the JSON parser never sees it.
                    text = new UTF8Encoding(false).GetString(ms.ToArray());
                    if (text.Length > 0 && text[0] == '\uFEFF') text = text.Substring(1);
                }
            } catch (WebException we) { throw MapWeb(we); }
              catch (IOException) { throw new UpdateException(UpdateErrorKind.Network, "Соединение прервано при загрузке файла обновлений."); }
            // Parsing happens outside the try, so its UpdateExceptions are not remapped as network
            // errors.
            return ParseManifest(text, allowLoopback);
        }

        // Скачивает во временный файл, считает SHA-256 на лету, проверяет размер. В destFile — только проверенный результат.
        public static string Download(string url, string destFile, long expectedSize, Action<long, long> progress, CancellationToken ct) {
            bool allowLoopback; EffectiveManifestUrl(out allowLoopback);
            Directory.CreateDirectory(Path.GetDirectoryName(destFile));
            // Bytes go to a ".part" file first. The finally block deletes it on every exit; after
            // a successful move it no longer exists.
            string tmp = destFile + ".part";
            try {
                using (var resp = OpenGet(url, allowLoopback, 30000, ct)) {
                    // The progress total prefers Content-Length and falls back to the manifest
                    // size. If neither is known, the callback receives 0 as the total.
                    long total = resp.ContentLength > 0 ? resp.ContentLength : expectedSize;
                    // A declared length that differs from the manifest size fails before any bytes
                    // are read, with the Hash kind.
                    if (expectedSize > 0 && resp.ContentLength > 0 && resp.ContentLength != expectedSize)
                        throw new UpdateException(UpdateErrorKind.Hash, "Размер файла на сервере не совпадает с манифестом.");
                    // This catches an oversized declared total up front. When no total is known,
                    // the per-block check below still enforces the cap.
                    if (total > MaxPackageBytes) throw new UpdateException(UpdateErrorKind.Archive, "Архив слишком велик.");
                    long got = 0;
                    using (Stream s = resp.GetResponseStream())
                    using (var fs = new FileStream(tmp, FileMode.Create, FileAccess.Write, FileShare.None))
                    using (var sha = SHA256.Create()) {
                        var buf = new byte[65536]; int n;
                        while ((n = s.Read(buf, 0, buf.Length)) > 0) {
                            ct.ThrowIfCancellationRequested();
                            got += n;
                            // The running count is checked before each block is written. For
                            // example, with expectedSize 1000 and a server sending 1500 bytes, the
                            // block that crosses 1000 throws and nothing beyond it reaches the
                            // file.
                            if (got > MaxPackageBytes || (expectedSize > 0 && got > expectedSize))
                                throw new UpdateException(UpdateErrorKind.Hash, "Скачано больше, чем указано в манифесте.");
                            fs.Write(buf, 0, n);
                            // With a null output buffer the block only feeds the hash.
                            // TransformFinalBlock with an empty array then finalizes it, so
                            // sha.Hash becomes readable.
                            sha.TransformBlock(buf, 0, n, null, 0);
                            if (progress != null) progress(got, total);
                        }
                        sha.TransformFinalBlock(new byte[0], 0, 0);
                        fs.Flush();
                        // A short body is classed as Network, so the user is steered toward
                        // retrying. The two checks cover a short count against the manifest size
                        // and against the server's declared length.
                        if (expectedSize > 0 && got != expectedSize)
                            throw new UpdateException(UpdateErrorKind.Network, "Загрузка оборвалась: получено " + got + " из " + expectedSize + " байт.");
                        if (resp.ContentLength > 0 && got != resp.ContentLength)
                            throw new UpdateException(UpdateErrorKind.Network, "Загрузка оборвалась: получено " + got + " из " + resp.ContentLength + " байт.");
                        string hex = Hex(sha.Hash);
                        // The enclosing using statement disposes the stream again later, which
                        // FileStream permits.
                        fs.Dispose();    // закрыть до переименования — на Windows открытый файл не переименуется
                        // File.Move does not overwrite an existing file, so any earlier
                        // destination file is removed first.
                        if (File.Exists(destFile)) File.Delete(destFile);
                        File.Move(tmp, destFile);
                        // Returns the lowercase hex digest of exactly the bytes written. Comparing
                        // it with the manifest value is left to the caller.
                        return hex;
                    }
                }
            } catch (WebException we) { throw MapWeb(we); }
              // Ошибка ПЕРЕДАЧИ (обрыв связи) — в «Network», чтобы «Повторить» звал к повтору, а не к действиям с архивом.
              // Ошибки диска/файлов (DirectoryNotFound/PathTooLong и прочие без признаков обрыва) — НЕ обрыв.
              catch (IOException ex) when (!(ex is DirectoryNotFoundException) && !(ex is PathTooLongException) && IsNetIo(ex)) {
                // IOExceptions that fail this filter, such as a full disk without an inner cause,
                // propagate unchanged. Describe later reports them as file errors.
                throw new UpdateException(UpdateErrorKind.Network, "Соединение прервано при загрузке.");
            }
            finally {
                // Errors while deleting the temp file are swallowed so they do not mask the
                // original exception.
                try { if (File.Exists(tmp)) File.Delete(tmp); } catch (Exception) { }
            }
        }

        // Тон ошибки ввода-вывода: обрыв передачи (Network) или иначе. Обрывом считаем ошибку с внутренней причиной
        // или с «closed» в тексте.
        static bool IsNetIo(IOException ex) {
            // Any inner exception counts as a broken transfer. Otherwise only a message containing
            // "closed", in any case, does.
            if (ex.InnerException != null) return true;
            return ex.Message.IndexOf("closed", StringComparison.OrdinalIgnoreCase) >= 0;
        }
        static string Hex(byte[] b) {
            var sb = new StringBuilder(b.Length * 2);
            // Uses two lowercase hex digits per byte; for example, bytes 0x0A and 0xFF give
            // "0aff".
            foreach (byte x in b) sb.Append(x.ToString("x2", CultureInfo.InvariantCulture));
            return sb.ToString();
        }
        public static string Sha256Of(string file) {
            using (var fs = File.OpenRead(file))
            using (var sha = SHA256.Create()) return Hex(sha.ComputeHash(fs));
        }
        public static void VerifySha256(string file, string expected) {
            // The expected value is trimmed and compared without regard to case. A null expected
            // value becomes an empty string and can never equal a 64-character digest.
            if (!string.Equals(Sha256Of(file), (expected ?? "").Trim(), StringComparison.OrdinalIgnoreCase))
                throw new UpdateException(UpdateErrorKind.Hash, "Контрольная сумма SHA-256 не совпадает с манифестом — архив отвергнут (возможна подмена или повреждение).");
        }

        // zip-slip + zip-bomb защита: каждая запись под destDir, лимиты по числу файлов и суммарному объёму (по факту, не по заявленному).
        public static void ExtractSafe(string zipFile, string destDir) {
            Directory.CreateDirectory(destDir);
            // The trailing separator on prefix matters: with destination C:\w\pkg, a target
            // C:\w\pkg2\a must not pass as inside it.
            string full = Path.GetFullPath(destDir).TrimEnd('\\', '/');
            string prefix = full + Path.DirectorySeparatorChar;
            try {
                using (FileStream fs = File.OpenRead(zipFile))
                using (var za = new ZipArchive(fs, ZipArchiveMode.Read)) {
                    // The entry count is checked before anything is extracted, so an archive with
                    // too many entries writes no files.
                    if (za.Entries.Count > MaxEntries) throw new UpdateException(UpdateErrorKind.Archive, "В архиве слишком много файлов.");
                    long total = 0;
                    foreach (ZipArchiveEntry e in za.Entries) {
                        // Backslashes become forward slashes, so the checks below see one
                        // separator style.
                        string name = (e.FullName ?? "").Replace('\\', '/');
                        if (name.Length == 0) continue;
                        // Rejects rooted names, names containing a colon (drive letters or
                        // alternate data streams) and any ".." segment. The full-path comparison
                        // below then re-checks where the entry resolves.
                        if (name.StartsWith("/", StringComparison.Ordinal) || name.IndexOf(':') >= 0 ||
                            name.Split('/').Any(p => p == ".."))
                            throw new UpdateException(UpdateErrorKind.Archive, "Архив содержит недопустимый путь «" + Shorten(name) + "» — распаковка отменена.");
                        string target = Path.GetFullPath(Path.Combine(prefix, name.Replace('/', Path.DirectorySeparatorChar)));
                        if (!target.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
                            throw new UpdateException(UpdateErrorKind.Archive, "Архив содержит путь за пределами папки назначения — распаковка отменена.");
                        // Names ending in "/" are directory entries and only create the folder.
                        if (name.EndsWith("/", StringComparison.Ordinal)) { Directory.CreateDirectory(target); continue; }
                        Directory.CreateDirectory(Path.GetDirectoryName(target));
                        // FileMode.Create overwrites, so a repeated entry name replaces the
                        // earlier file.
                        using (Stream src = e.Open())
                        using (var dst = new FileStream(target, FileMode.Create, FileAccess.Write, FileShare.None)) {
                            var buf = new byte[65536]; int n;
                            while ((n = src.Read(buf, 0, buf.Length)) > 0) {
                                // The total counts decompressed bytes actually read across all
                                // entries, not the sizes the archive declares. Extraction stops
                                // mid-file once it passes 600 MiB, and files already written stay
                                // on disk.
                                total += n;
                                if (total > MaxUnpackedBytes) throw new UpdateException(UpdateErrorKind.Archive, "Распакованный размер слишком велик.");
                                dst.Write(buf, 0, n);
                            }
                        }
                    }
                }
            } catch (InvalidDataException) {
                // Only malformed-zip errors are translated here.
                throw new UpdateException(UpdateErrorKind.Archive, "Файл не является корректным zip-архивом.");
            }
            // Ошибки диска/файлов здесь не ловим — решение принимает вызывающий.
        }

        // ----------------------------------------------------------------- состояние и план
        public static string AddinsDir(string revitYear, string appData = null) {
            // Builds the per-user Roaming add-ins path for one host year, for example
            // <appData>\Autodesk\Revit\Addins\<year>. Passing appData replaces the real profile
            // folder.
            return Path.Combine(appData ?? Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                "Autodesk", "Revit", "Addins", revitYear);
        }
        /// <summary>
        /// Keeps three version parts; a null version gives null.
        /// </summary>
        static string ShortVer(Version v) { return v == null ? null : v.ToString(3); }

        /// <summary>
        /// Fills two independent readings: Loaded from an assembly already in the process, and
        /// OnDisk from the add-in DLL in the year folder. Each reading has its own try, so a
        /// failure leaves only that field unset.
        /// </summary>
        public static InstalledInfo DetectInstalled(PluginDef p, string revitYear, IEnumerable<Assembly> loaded, string appData = null) {
            var info = new InstalledInfo();
            try {
                // An assembly whose name cannot be read counts as no match instead of stopping the
                // search.
                var asm = (loaded ?? new Assembly[0]).FirstOrDefault(x => { try { return x.GetName().Name == p.AssemblyName; } catch (Exception) { return false; } });
                if (asm != null) info.Loaded = ShortVer(asm.GetName().Version);
            } catch (Exception) { }
            try {
                string f = Path.Combine(AddinsDir(revitYear, appData), p.DirName, p.Dll);
                if (File.Exists(f)) {
                    FileVersionInfo fv = FileVersionInfo.GetVersionInfo(f);
                    VersionInfo parsed;
                    // ProductVersion is preferred when it is not empty. If VersionInfo cannot
                    // parse the chosen string, FileVersion is tried with System.Version and
                    // shortened to three parts.
                    if (VersionInfo.TryParse(!string.IsNullOrEmpty(fv.ProductVersion) ? fv.ProductVersion : fv.FileVersion, out parsed)) info.OnDisk = parsed.ToString();
                    else { Version v; if (System.Version.TryParse(fv.FileVersion, out v)) info.OnDisk = ShortVer(v); }
                }
            } catch (Exception) { }
            return info;
        }

        // Куда лог и рабочая папка.
        public static string UpdatesRoot() {
            // The work folders, script, jobs file and log all live under the per-user local
            // app-data folder.
            return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "PELRANO", "updates");
        }
        public static string LogPath(string updatesRoot = null) { return Path.Combine(updatesRoot ?? UpdatesRoot(), "install.log"); }

        // На какие версии Revit ставить: текущая + те, где надстройка уже стоит. Только годы с сборкой в пакете.
        public static int[] PickYears(string pkgDir, PluginDef p, string currentYear, string appData = null) {
            // The SortedSet keeps years ascending and without duplicates. For example, if the
            // current year's folder exists in the package and the add-in file is installed for one
            // other packaged year, the result holds those two years in ascending order.
            var set = new SortedSet<int>();
            int cur;
            // NumberStyles.None accepts digits only. If the current year doesn't parse, cur stays
            // 0, nothing is added for it, and no folder is skipped.
            if (int.TryParse(currentYear, NumberStyles.None, CultureInfo.InvariantCulture, out cur)) set.Add(cur);
            foreach (string d in Directory.GetDirectories(pkgDir)) {
                string name = Path.GetFileName(d);
                // Only folder names of exactly four digits are treated as years.
                if (!Regex.IsMatch(name, @"^\d{4}$")) continue;
                int y = int.Parse(name, CultureInfo.InvariantCulture);
                if (y == cur) continue;
                // A year is added only if its add-in manifest file already exists in that year's
                // Addins folder.
                try { if (File.Exists(Path.Combine(AddinsDir(name, appData), p.AddinFile))) set.Add(y); } catch (Exception) { }
            }
            // The final filter drops any year without a folder in the package, including the
            // current one, so the array can be empty.
            return set.Where(y => Directory.Exists(Path.Combine(pkgDir, y.ToString(CultureInfo.InvariantCulture)))).ToArray();
        }

        // Скачать → проверить sha256 → распаковать (zip-slip-safe) → найти install.ps1 → выбрать годы.
        public static PreparedPackage Prepare(UpdateEntry e, PluginDef p, string currentYear, string updatesRoot,
                Action<long, long> progress, CancellationToken ct, string appData = null) {
            // Thrown without a parameter name, so the message does not say whether the entry or
            // the definition was null.
            if (e == null || p == null) throw new ArgumentNullException();
            // The current year must be exactly four digits, because it is used below as a folder
            // name inside the package.
            if (!Regex.IsMatch(currentYear ?? "", @"^\d{4}$")) throw new UpdateException(UpdateErrorKind.Install, "Не определена версия Revit.");
            // имя пакета и папки — только из проверенных id и версии; путь должен остаться внутри updatesRoot
            string pkgName = p.Id + "-" + e.Version;
            // The work folder must resolve strictly inside updatesRoot. For example, if pkgName
            // resolves to a sibling of updatesRoot, it lacks the root-plus-separator prefix and is
            // refused.
            string workDir = Path.GetFullPath(Path.Combine(updatesRoot, pkgName));
            string rootFull = Path.GetFullPath(updatesRoot).TrimEnd('\\');
            if (!workDir.StartsWith(rootFull + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
                throw new UpdateException(UpdateErrorKind.Install, "Недопустимая папка обновления.");
            // Leftovers from an earlier attempt are removed. If that fails, for example because
            // files are locked, the next line adds an 8-character random suffix so a fresh folder
            // is used.
            try { if (Directory.Exists(workDir)) Directory.Delete(workDir, true); } catch (Exception) { }
            if (Directory.Exists(workDir)) workDir = workDir + "-" + Guid.NewGuid().ToString("N").Substring(0, 8);
            Directory.CreateDirectory(workDir);

            string zip = Path.Combine(workDir, pkgName + ".zip");
            // Download stores the file under its final name only after the size checks pass. The
            // digest check follows here.
            string digest = Download(e.Url, zip, e.Size, progress, ct);
            if (!string.Equals(digest, e.Sha256, StringComparison.OrdinalIgnoreCase)) {
                // On a digest mismatch only the zip is deleted; the work folder remains.
                try { File.Delete(zip); } catch (Exception) { }
                throw new UpdateException(UpdateErrorKind.Hash, "Контрольная сумма SHA-256 не совпадает с манифестом — архив отвергнут (возможна подмена или повреждение).");
            }
            string pkg = Path.Combine(workDir, "pkg");
            ExtractSafe(zip, pkg);
            if (!File.Exists(Path.Combine(pkg, "install.ps1")))
                throw new UpdateException(UpdateErrorKind.Archive, "В архиве нет install.ps1 — установка невозможна.");
            // The package must contain a folder named exactly after the current year; other years
            // are optional.
            if (!Directory.Exists(Path.Combine(pkg, currentYear)))
                throw new UpdateException(UpdateErrorKind.Archive, "В архиве нет сборки для Revit " + currentYear + " — обновление не подходит для этой версии Revit.");
            // The package carries Zip and Sha256 because the installer script re-checks the hash
            // and extracts the zip again itself. Dir is used here only by PickYears and as the
            // fallback for the work folder.
            return new PreparedPackage { PluginId = p.Id, Title = p.Title, Version = e.Version, Dir = pkg,
                RevitYears = PickYears(pkg, p, currentYear, appData), Zip = zip, Sha256 = e.Sha256, WorkDir = workDir };
        }

        // ----------------------------------------------------------------- установка
        // Закрыть Revit можно в любой момент — установщик сам ждёт, когда закроются все процессы Revit.
        public static bool IsInstallerRunning() {
            // Returns true while any process in this session holds a handle to the named mutex.
            // That includes a script instance that is about to exit because another one owns it.
            // Any error opening the mutex yields false.
            try { Mutex m; if (Mutex.TryOpenExisting(UpdateCore.MutexName, out m)) { m.Dispose(); return true; } } catch (Exception) { }
            return false;
        }

        // Запись скрипта и jobs → команда скрытого запуска PowerShell-установщика.
        public static ProcessStartInfo BuildInstallerCommand(IList<PreparedPackage> pkgs, string updatesRoot,
                string processName = "Revit", int maxWaitMinutes = 720) {
            // An empty or null list is refused before anything is written to disk.
            if (pkgs == null || pkgs.Count == 0) throw new UpdateException(UpdateErrorKind.Install, "Нет пакетов для установки.");
            Directory.CreateDirectory(updatesRoot);
            // Старые файлы установки (старше двух дней) убираем заранее.
            try {
                // Only old script and jobs files are removed, judged by last write time; the log
                // and work folders are left in place. Any error during cleanup is ignored.
                foreach (string old in Directory.GetFiles(updatesRoot, "run-install-*.ps1").Concat(Directory.GetFiles(updatesRoot, "jobs-*.json")))
                    if (File.GetLastWriteTimeUtc(old) < DateTime.UtcNow.AddDays(-2)) File.Delete(old);
            } catch (Exception) { }
            // The byte-order mark lets Windows PowerShell read the script's Cyrillic text as UTF-8
            // instead of the system code page. The jobs file is written the same way and read with
            // -Encoding UTF8.
            var utf8bom = new UTF8Encoding(true);
            // The same random 12-character id names both the script and its jobs file, so separate
            // runs don't overwrite each other's files.
            string id = Guid.NewGuid().ToString("N").Substring(0, 12);
            string script = Path.Combine(updatesRoot, "run-install-" + id + ".ps1");
            string jobs = Path.Combine(updatesRoot, "jobs-" + id + ".json");
            string log = LogPath(updatesRoot);
            // Converting CRLF to LF first and then every LF to CRLF gives uniform CRLF line
            // endings with no doubled carriage returns.
            File.WriteAllText(script, UpdateCore.InstallerScript.Replace("\r\n", "\n").Replace("\n", "\r\n"), utf8bom);

            // jobs: что ставить, архив с ожидаемой SHA-256, рабочая папка и годы Revit
            var jobList = new List<object>();
            // These keys are the ones the script reads from each job. "work" falls back to the
            // parent of Dir, which is the work folder because Dir is its "pkg" subfolder.
            foreach (var pk in pkgs) jobList.Add(new Dictionary<string, object> {
                ["name"] = pk.Title, ["version"] = pk.Version, ["zip"] = pk.Zip, ["sha256"] = pk.Sha256,
                ["work"] = pk.WorkDir ?? Path.GetDirectoryName(pk.Dir), ["years"] = pk.RevitYears.Select(y => (object)(long)y).ToList() });
            File.WriteAllText(jobs, MiniJson.Write(jobList, 0), utf8bom);

            // PowerShell — из подписанного Windows (System32), а не из PATH: защита на случай поддельного powershell в %PATH%
            string psExe = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System), "WindowsPowerShell", "v1.0", "powershell.exe");
            // If the System32 copy is missing, the bare name is resolved through PATH when the
            // process starts.
            if (!File.Exists(psExe)) psExe = "powershell.exe";
            // The process name is placed on the command line unquoted, so it is limited to
            // letters, digits, underscore, dot and hyphen.
            if (!Regex.IsMatch(processName, @"^[A-Za-z0-9_.\-]+$")) throw new ArgumentException("processName");
            // Bypass lets the generated, unsigned script run under any execution policy. The
            // window is hidden both through PowerShell's switch and through CreateNoWindow.
            return new ProcessStartInfo(psExe,
                "-NoProfile -NonInteractive -ExecutionPolicy Bypass -WindowStyle Hidden -File " + Quote(script)
                + " -Jobs " + Quote(jobs) + " -Log " + Quote(log) + " -ProcessName " + processName
                + " -MaxWaitMinutes " + maxWaitMinutes.ToString(CultureInfo.InvariantCulture)) {
                UseShellExecute = false, CreateNoWindow = true, WindowStyle = ProcessWindowStyle.Hidden };
        }
        /// <summary>
        /// Strips embedded double quotes, then wraps the string in quotes.
        /// </summary>
        static string Quote(string s) { return "\"" + s.Replace("\"", "") + "\""; }

        // Запускает установку обновлений.
        public static Process StartInstaller(IList<PreparedPackage> pkgs, string updatesRoot) {
            // UpdateExceptions raised while building the command pass through unchanged. Any other
            // failure, from file writes or Process.Start, becomes an Install error. The returned
            // process is not waited on here.
            try { return Process.Start(BuildInstallerCommand(pkgs, updatesRoot)); }
            catch (UpdateException) { throw; }
            catch (Exception ex) { throw new UpdateException(UpdateErrorKind.Install, "Не удалось запустить установщик: " + ex.Message); }
        }

        /// <summary>
        /// Turns any exception into a user-facing message. UnauthorizedAccessException is not an
        /// IOException, so it needs its own branch before the general file-error case.
        /// </summary>
        public static string Describe(Exception ex) {
            var ue = ex as UpdateException;
            if (ue != null) return ue.Message;
            if (ex is OperationCanceledException) return "Операция отменена.";
            if (ex is UnauthorizedAccessException) return "Нет доступа к папке обновлений: " + ex.Message;
            if (ex is IOException) return "Ошибка работы с файлами: " + ex.Message;
            return "Непредвиденная ошибка: " + ex.Message;
        }

        /// <summary>
        /// Fields are used as follows: Id names the work folder, AssemblyName is matched by
        /// DetectInstalled, AddinFile decides which years PickYears includes, and DirName locates
        /// the DLL on disk.
        /// </summary>
        public static readonly PluginDef[] Known = new[] {
            new PluginDef { Id="IxtaTix", Title="IXTATIX", AssemblyName="IxtaTix.Revit", AddinFile="IxtaTix.addin", DirName="IxtaTix" },
            new PluginDef { Id="PelraNoZones", Title="PELRANO Зоны", AssemblyName="PelraNoZones.Revit", AddinFile="PelraNoZones.addin", DirName="PelraNoZones" }
        };
    }
}
