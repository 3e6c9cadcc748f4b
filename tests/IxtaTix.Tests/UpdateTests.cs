/*
 * Tests the updater end to end against a local HTTP server on 127.0.0.1. Tests point the override
 * environment variable at that server, then fetch the manifest, detect the installed version,
 * download and check the package, and write the installer job files. Other tests check the
 * manifest's address allowlist and digest format, and the fallback to the fixed manifest address.
 * Each test instance gets its own temp folder and server, and Dispose stops the server, restores
 * the variable and deletes the folder. The override is process-wide, so these tests depend on the
 * assembly-level setting that turns off parallel test runs.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using Xunit;

namespace IxtaTix.Tests
{
    // The updater against the update-server stand-in (stubs/UpdateServer) on 127.0.0.1.
    public class UpdateTests : IDisposable
    {
        /// <summary>
        /// xUnit creates one instance per test, so every test gets its own folder under the system
        /// temp path.
        /// </summary>
        readonly string tmp = Path.Combine(Path.GetTempPath(), "ixtatix-update-" + Guid.NewGuid().ToString("N"));
        /// <summary>
        /// Saved before any test changes it so that Dispose can restore the process-wide value.
        /// </summary>
        readonly string oldUrl = Environment.GetEnvironmentVariable(UpdateCore.EnvOverride);
        readonly UpdateServer.Server srv = new UpdateServer.Server(lifetimeSeconds: 120);

        public void Dispose()
        {
            srv.Dispose();
            Environment.SetEnvironmentVariable(UpdateCore.EnvOverride, oldUrl);
            // Cleanup errors, such as a file still being locked, are ignored so they cannot fail a
            // test that already passed.
            try { Directory.Delete(tmp, true); } catch (Exception) { }
        }

        UpdateEntry Fetch()
        {
            // The override must be set before every fetch. The "IxtaTix" key must be in the
            // manifest, or the indexer throws.
            Environment.SetEnvironmentVariable(UpdateCore.EnvOverride, srv.ManifestUrl);
            return UpdateCore.FetchManifest(CancellationToken.None).Plugins["IxtaTix"];
        }

        [Fact]
        public void ChecksDownloadsAndSchedulesFromTheLocalServer()
        {
            UpdateEntry e = Fetch();
            Assert.Equal("1.0.1", e.Version);
            // «Проверить» finds the running add-in by its assembly name; 1.0.1 is newer.
            InstalledInfo ii = UpdateCore.DetectInstalled(UpdateCore.Known[0], "2024", AppDomain.CurrentDomain.GetAssemblies(), tmp);
            Assert.Equal("1.0.0", ii.Best);
            // A positive result means the first version is newer, which is what makes an update
            // available.
            Assert.True(UpdateCore.CompareVersions(e.Version, ii.Best) > 0);

            // Revit 2025 already has the add-in, 2026 has not: 2024 (running) and 2025 are picked.
            string appData = Path.Combine(tmp, "appdata");
            // Passing appData makes AddinsDir resolve under the temp folder instead of the real
            // profile. An empty .addin file is enough for the test to expect 2025 to count as
            // installed.
            Directory.CreateDirectory(UpdateCore.AddinsDir("2025", appData));
            File.WriteAllText(Path.Combine(UpdateCore.AddinsDir("2025", appData), "IxtaTix.addin"), "");
            string root = Path.Combine(tmp, "updates");
            long seen = 0;
            PreparedPackage p = UpdateCore.Prepare(e, UpdateCore.Known[0], "2024", root, (got, total) => seen = got, CancellationToken.None, appData);
            Assert.Equal(new[] { 2024, 2025 }, p.RevitYears);
            Assert.True(File.Exists(Path.Combine(p.Dir, "install.ps1")));
            // The archive's 2026 folder is still unpacked even though 2026 is not among the years
            // picked.
            Assert.True(File.Exists(Path.Combine(p.Dir, "2026", "readme.txt")));
            Assert.Equal(srv.Zip.Length, seen);

            // Scheduling writes the installer script and a job list PowerShell can read.
            UpdateCore.BuildInstallerCommand(new List<PreparedPackage> { p }, root);
            string jobs = Directory.GetFiles(root, "jobs-*.json").Single();
            // A leading BOM is trimmed before parsing. MiniJson returns numbers as doubles, which
            // is why the years are compared as 2024.0 and 2025.0.
            var job = (Dictionary<string, object>)((List<object>)MiniJson.Parse(File.ReadAllText(jobs).TrimStart('\uFEFF')))[0];
            Assert.Equal(p.Zip, job["zip"]);
            Assert.Equal(srv.Sha256, job["sha256"]);
            Assert.Equal(new object[] { 2024.0, 2025.0 }, ((List<object>)job["years"]).ToArray());
            Assert.Single(Directory.GetFiles(root, "run-install-*.ps1"));
        }

        [Fact]
        public void BytesNotMatchingTheShaOrAMissingYearAreRefused()
        {
            UpdateEntry e = Fetch();
            string root = Path.Combine(tmp, "updates");
            // Revit 2023 has no folder in the archive, so preparing for it fails with an Archive
            // error.
            var ex = Assert.Throws<UpdateException>(() => UpdateCore.Prepare(e, UpdateCore.Known[0], "2023", root, null, CancellationToken.None, tmp));
            Assert.Equal(UpdateErrorKind.Archive, ex.Kind);

            e.Sha256 = new string('0', 64);
            // With the expected digest replaced, the downloaded bytes no longer match it.
            ex = Assert.Throws<UpdateException>(() => UpdateCore.Prepare(e, UpdateCore.Known[0], "2024", root, null, CancellationToken.None, tmp));
            Assert.Equal(UpdateErrorKind.Hash, ex.Kind);
            // Neither refused attempt may leave a downloaded zip anywhere under root.
            Assert.Empty(Directory.GetFiles(root, "*.zip", SearchOption.AllDirectories));
        }

        [Fact]
        public void ManifestUrlsOutsideTheAllowlistAreRejected()
        {
            // Only http://127.0.0.1 counts as loopback; another host never passes.
            foreach (string url in new[] { srv.ManifestUrl.Replace("127.0.0.1", "localhost"), "https://example.com/Ixlebex/latest.json" })
            {
                Environment.SetEnvironmentVariable(UpdateCore.EnvOverride, url);
                var ex = Assert.Throws<UpdateException>(() => UpdateCore.FetchManifest());
                Assert.Equal(UpdateErrorKind.Rejected, ex.Kind);
            }
        }

        /// <summary>
        /// An https address in the allowed repository; the tests derive their rejected variants
        /// from it.
        /// </summary>
        const string Good = "https://raw.githubusercontent.com/Ixlebex/Revit-Plugin-PELRANO-/main/IxtaTix-2.1.0.zip";

        static string Manifest(string url, string sha)
        {
            // Builds a minimal schema-1 manifest by string concatenation, with url and sha
            // inserted without escaping.
            return "{\"schema\": 1, \"plugins\": {\"IxtaTix\": {\"version\": \"2.1.0\", \"url\": \"" + url + "\", \"sha256\": \"" + sha + "\"}}}";
        }

        [Fact]
        public void ManifestEntriesNeedAnAllowedZipAddressAndAHexSha()
        {
            // The GitHub repository over https passes; the digest is kept in lower case.
            string sha = new string('a', 64);
            Assert.Equal(sha, UpdateCore.ParseManifest(Manifest(Good, sha.ToUpperInvariant())).Plugins["IxtaTix"].Sha256);
            // 'g' is not a hex digit, so this is a malformed manifest, not a rejected address.
            Assert.Equal(UpdateErrorKind.BadManifest, Assert.Throws<UpdateException>(() => UpdateCore.ParseManifest(Manifest(Good, new string('g', 64)))).Kind);
            // The same address over plain http is refused.
            Assert.Equal(UpdateErrorKind.Rejected, Assert.Throws<UpdateException>(() => UpdateCore.ParseManifest(Manifest(Good.Replace("https:", "http:"), sha))).Kind);
            // A loopback manifest may not send the download elsewhere.
            Assert.Equal(UpdateErrorKind.Rejected, Assert.Throws<UpdateException>(() => UpdateCore.ParseManifest(Manifest("http://10.0.0.1/IxtaTix.zip", sha), true)).Kind);
        }

        [Fact]
        public void WithoutTheVariableTheFixedHostIsTheOnlySource()
        {
            // Clearing the variable leaves only the built-in manifest address.
            Environment.SetEnvironmentVariable(UpdateCore.EnvOverride, null);
            bool lb;
            Assert.Equal(UpdateCore.ManifestUrl, UpdateCore.EffectiveManifestUrl(out lb));
            Assert.False(lb);
            // Outside loopback mode, a redirect to the local server's zip is not allowed.
            Assert.False(UpdateCore.IsAllowedRedirect(srv.ZipUrl, lb));
        }
    }
}
