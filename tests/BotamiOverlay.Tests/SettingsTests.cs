/*
 * Round-trips AppSettings through settings.json under a fresh XDG_DATA_HOME, and checks that an
 * unreadable file falls back to defaults.
 */
using System;
using System.IO;
using Xunit;

namespace BotamiOverlay.Tests {
    public class SettingsTests {
        [Fact]
        public void SaveThenLoadKeepsValuesAndTokenStoredOnlyEncrypted() {
            // AppSettings.Folder follows XDG_DATA_HOME, so each test starts with an empty settings
            // folder.
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", Machine.NewFolder());
            AppSettings settings = new AppSettings { Mode = "mini", Opacity = 0.5, MiniCount = 3, MiniBounds = new[] { 1, 2, 300, 40 } };
            settings.SetToken("secret-token-123");
            settings.Save();

            AppSettings loaded = AppSettings.Load();
            Assert.Equal("mini", loaded.Mode);
            Assert.Equal(0.5, loaded.Opacity);
            Assert.Equal(3, loaded.MiniCount);
            Assert.Equal(new[] { 1, 2, 300, 40 }, loaded.MiniBounds);
            Assert.Equal("secret-token-123", loaded.GetToken());
            // The token comes back through GetToken, but its plain text does not appear in the
            // file.
            Assert.DoesNotContain("secret-token-123", File.ReadAllText(Path.Combine(AppSettings.Folder, "settings.json")));
        }

        [Fact]
        public void CorruptFileLoadsDefaults() {
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", Machine.NewFolder());
            Directory.CreateDirectory(AppSettings.Folder);
            // Text that is not JSON must load as defaults rather than throw.
            File.WriteAllText(Path.Combine(AppSettings.Folder, "settings.json"), "not json");

            AppSettings loaded = AppSettings.Load();
            Assert.Equal("full", loaded.Mode);
            // The defaults are full mode, opacity 0.92 and no token.
            Assert.Equal(0.92, loaded.Opacity);
            Assert.Null(loaded.GetToken());
        }
    }
}
