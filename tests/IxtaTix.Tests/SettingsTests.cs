/*
 * Tests that Config and AgrConfig save to JSON under Config.Dir and fall back to defaults when the
 * file is missing, damaged or unwritable. The constructor points XDG_CONFIG_HOME at a fresh
 * temporary folder and checks that Config.Dir follows it. Dispose restores the old value and
 * deletes the folder. The collection attribute keeps the tests that change this process-wide
 * variable from running in parallel.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Xunit;

namespace IxtaTix.Tests
{
    // Config.Dir lies under the user's application data, which Mono takes from XDG_CONFIG_HOME:
    // each test points it at a fresh temporary folder.
    [Collection("XDG_CONFIG_HOME")]
    public class SettingsTests : IDisposable
    {
        readonly string tmp = Path.Combine(Path.GetTempPath(), "ixtatix-settings-" + Guid.NewGuid().ToString("N"));
        /// <summary>
        /// Null when the variable was unset; setting it back to null removes it again.
        /// </summary>
        readonly string oldXdg = Environment.GetEnvironmentVariable("XDG_CONFIG_HOME");

        public SettingsTests()
        {
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", tmp);
            // Each test uses a new folder, so this only passes if Config.Dir is worked out from
            // the variable on every read.
            Assert.StartsWith(tmp, Config.Dir);
        }

        public void Dispose()
        {
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", oldXdg);
            // Failures are ignored, for example when no test created the folder.
            try { Directory.Delete(tmp, true); } catch (Exception) { }
        }

        [Fact]
        public void SavedSettingsAreFoundByTheNextLoad()
        {
            Config c = Config.Load();
            Assert.True(c.QRooms);                                  // no file yet: the defaults
            c.IdsPaths = new List<string> { @"C:\IDS\Стадия П.ids", "b.ids" };
            c.Assign["b.ids"] = new List<string> { "АР", "КР" };
            // A key containing quotes checks that escaping survives the save and load round trip.
            c.ModelMapping["Модель \"АР\""] = @"C:\map\ifc.txt";
            c.Req2026 = true;
            c.QRooms = false;
            c.Save();

            Config d = Config.Load();
            Assert.Equal(c.IdsPaths, d.IdsPaths);
            Assert.Equal(new[] { "АР", "КР" }, d.Assign["b.ids"]);
            Assert.Equal(@"C:\map\ifc.txt", d.ModelMapping["Модель \"АР\""]);
            Assert.True(d.Req2026);
            Assert.False(d.QRooms);
        }

        [Fact]
        public void AgrConfigKeepsValuesInAgrJson()
        {
            AgrConfig a = AgrConfig.Load();
            a.Set("tep_models", new List<string> { "АР", "ОВ" });
            a.Set("bld_num", true);
            a.Set("codes_dict", new Dictionary<string, object> { ["Кухня"] = "01.02" });
            a.Save();

            AgrConfig b = AgrConfig.Load();
            Assert.Equal(new[] { "АР", "ОВ" }, b.List("tep_models"));
            Assert.True(b.B("bld_num", false));
            Assert.Equal("01.02", b.Map("codes_dict")["Кухня"]);
        }

        [Fact]
        public void DamagedSettingsGiveTheDefaults()
        {
            Directory.CreateDirectory(Config.Dir);
            string file = Path.Combine(Config.Dir, "settings.json");
            // Truncated JSON makes Load ignore the whole file, so IdsPaths is the empty default.
            File.WriteAllText(file, "{\"IdsPaths\": [\"a.ids\",");
            Config c = Config.Load();
            Assert.Empty(c.IdsPaths);

            // Keys of the wrong type keep their defaults; the others are read.
            File.WriteAllText(file, "{\"QRooms\": \"нет\", \"LastMapping\": null, \"ModelMapping\": [1], \"Req2026\": true}");
            c = Config.Load();
            Assert.True(c.QRooms);
            Assert.Equal("", c.LastMapping);
            Assert.Empty(c.ModelMapping);
            Assert.True(c.Req2026);

            // A folder that cannot be created: Save swallows the failure.
            Directory.Delete(Config.Dir, true);
            // A file now sits where the folder should be, so creating the folder fails. The test
            // passes only if neither Save throws.
            File.WriteAllText(Config.Dir, "");
            new Config().Save();
            new AgrConfig().Save();
        }
    }
}
