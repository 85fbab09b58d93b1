/*
 * Tests for Dropbox storage: saving the app key and root path, connecting and disconnecting, and
 * backing up under the root path. They also cover renewing the access token. Connect saves the key
 * and waits for the storage state to report connected, and every test that needs a connection
 * calls it first. The token test builds DropboxConfig objects itself and calls
 * DropboxOAuthService.EnsureValidAccessTokenAsync on them. That call either returns the stored
 * token or refreshes it, depending on the expiry time, and writes a new token and expiry back into
 * the same config object.
 */
using System;
using System.IO;
using System.Linq;
using System.Text.Json;
using BACKUP;
using Xunit;

namespace DrivSync.Tests
{
    public class DropboxTests
    {
        const string AppKey = "stand-in-app-key";

        /// <summary>
        /// Reads the Dropbox section of the saved config file.
        /// </summary>
        static JsonElement Saved() => App.ReadConfig().GetProperty("Dropbox");

        static void Connect(App app)
        {
            app.Call("saveDropbox", new { appKey = AppKey, rootPath = "" }, "setStorageState", a => a[0].GetProperty("dropboxConfigured").GetBoolean());
            // The wait ends only when setStorageState reports dropboxConnected, allowing up to 40.
            app.Call("connectDropbox", null, "setStorageState", a => a[0].GetProperty("dropboxConnected").GetBoolean(), 40);
        }

        [Fact]
        public void SaveNormalisesTheRootPath()
        {
            var app = App.Instance;
            // "Backups\\Daily/" becomes "/Backups/Daily": backslashes turn into slashes, a leading
            // slash is added and the trailing one is dropped.
            var state = app.Call("saveDropbox", new { appKey = AppKey, rootPath = "Backups\\Daily/" }, "setStorageState")[0];
            Assert.Equal("/Backups/Daily", state.GetProperty("dropboxRoot").GetString());
            Assert.Equal("/Backups/Daily", Saved().GetProperty("RootPath").GetString());
            // A blank root falls back to "/DrivSync". Saving without appKey keeps the stored key,
            // as the next line checks.
            Assert.Equal("/DrivSync", app.Call("saveDropbox", new { rootPath = " " }, "setStorageState")[0].GetProperty("dropboxRoot").GetString());
            Assert.Equal(AppKey, Saved().GetProperty("AppKey").GetString());
        }

        [Fact]
        public void ConnectNeedsAnAppKeyThenSignsInAndDisconnectForgets()
        {
            var app = App.Instance;
            // An empty appKey clears the stored key, and connecting without a key gives a warning
            // toast instead of a sign-in.
            app.Call("saveDropbox", new { appKey = "" }, "toast");
            Assert.Equal("", Saved().GetProperty("AppKey").GetString());
            Assert.Equal("warning", app.Call("connectDropbox", null, "toast")[1].GetString());

            Connect(app);
            var state = app.Call("getStorageState", null, "setStorageState")[0];
            Assert.Equal("Stand-in User (user@example.com)", state.GetProperty("dropboxAccount").GetString());
            Assert.NotEqual("", Saved().GetProperty("RefreshToken").GetString());

            // Disconnecting clears the access token, the refresh token and the account name from
            // the config.
            Assert.False(app.Call("disconnectDropbox", null, "setStorageState")[0].GetProperty("dropboxConnected").GetBoolean());
            Assert.Equal("", Saved().GetProperty("AccessToken").GetString());
            Assert.Equal("", Saved().GetProperty("RefreshToken").GetString());
            Assert.Equal("", Saved().GetProperty("AccountName").GetString());
        }

        [Fact]
        public void BackupGoesUnderTheRootPathAndAnUpdateReplaces()
        {
            var app = App.Instance;
            Connect(app);
            // A fresh root keeps this run's files apart from those of earlier runs.
            string root = "Tests/" + Guid.NewGuid().ToString("N").Substring(0, 6);
            app.Call("saveDropbox", new { rootPath = root }, "setStorageState");
            int mark = app.Mark();
            // activeStorage 2 is Dropbox, and the state should report it connected right away.
            var state = app.Call("saveStorageProvider", new { activeStorage = 2 }, "setStorageState", a => a[0].GetProperty("activeStorage").GetInt32() == 2)[0];
            Assert.True(state.GetProperty("isConnected").GetBoolean());
            Assert.Equal("Dropbox", state.GetProperty("activeName").GetString());
            app.Expect(mark, "setStatus", a => a[0].GetString().Contains("Dropbox") && a[0].GetString().StartsWith("🟢"));

            string dir = Cloud.Dir("d6"), name = Path.GetFileName(dir);
            Directory.CreateDirectory(Path.Combine(dir, "sub"));
            File.WriteAllText(Path.Combine(dir, "a.txt"), "first");
            File.WriteAllText(Path.Combine(dir, "sub", "b.txt"), "bee");
            int index = Cloud.AddSource(app, name, dir, DuplicateAction.Overwrite);
            Cloud.RunSource(app, index);
            // Files land at root/Backup_System/source name/relative path in the Dropbox store.
            string folder = Path.Combine(App.Stubs, "store", "dropbox", root, "Backup_System", name);
            Assert.Equal("first", File.ReadAllText(Path.Combine(folder, "a.txt")));
            Assert.Equal("bee", File.ReadAllText(Path.Combine(folder, "sub", "b.txt")));

            Cloud.Change(Path.Combine(dir, "a.txt"), "second", 1);
            Cloud.RunSource(app, index);
            // With Overwrite, the changed a.txt replaces its copy and no second file appears.
            Assert.Equal(new[] { "a.txt" }, Directory.GetFiles(folder).Select(Path.GetFileName));
            Assert.Equal("second", File.ReadAllText(Path.Combine(folder, "a.txt")));
        }

        [Fact]
        public void TokenIsRefreshedNearExpiryAndKeptWhenRefreshFails()
        {
            Connect(App.Instance);
            string refresh = Saved().GetProperty("RefreshToken").GetString();
            // Expiry times are written in round-trip "o" format, in UTC.
            string Soon(double minutes) => DateTime.UtcNow.AddMinutes(minutes).ToString("o");

            // Within two minutes of its expiry a token is renewed before use.
            var cfg = new DropboxConfig { AppKey = AppKey, AccessToken = "old", RefreshToken = refresh, TokenExpiryUtc = Soon(1) };
            string token = new DropboxOAuthService(cfg).EnsureValidAccessTokenAsync().GetAwaiter().GetResult();
            Assert.NotEqual("old", token);
            Assert.Equal(token, cfg.AccessToken);
            Assert.True(DateTime.Parse(cfg.TokenExpiryUtc).ToUniversalTime() > DateTime.UtcNow.AddHours(3));

            // A token still valid is used as it is; a refused refresh keeps the old one.
            cfg = new DropboxConfig { AppKey = AppKey, AccessToken = "valid", RefreshToken = "revoked", TokenExpiryUtc = Soon(60) };
            Assert.Equal("valid", new DropboxOAuthService(cfg).EnsureValidAccessTokenAsync().GetAwaiter().GetResult());
            string expiry = Soon(-5);
            // An expiry 5 minutes in the past forces a refresh, which is refused. The old token is
            // returned and the expiry string is left exactly as it was.
            cfg = new DropboxConfig { AppKey = AppKey, AccessToken = "old", RefreshToken = "revoked", TokenExpiryUtc = expiry };
            Assert.Equal("old", new DropboxOAuthService(cfg).EnsureValidAccessTokenAsync().GetAwaiter().GetResult());
            Assert.Equal(expiry, cfg.TokenExpiryUtc);
        }
    }
}
