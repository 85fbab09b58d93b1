/*
 * Tests for Google Drive storage. The Drive service behind them keeps its files as a folder tree
 * under App.Stubs/store/google, so each test checks its uploads by reading that tree. The Cloud
 * helper class is shared with the Dropbox tests. It makes unique folders, picks files in the app's
 * open dialog by typing a path and clicking Open, and adds sources with a duplicate action. It
 * also runs one source until setBackupRunning goes true and then false, and reads version ids from
 * file_tracker.db. A Drive backup needs ConnectDrive first and DisconnectDrive in a finally, which
 * leaves the shared app signed out for the other tests.
 */
using System;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Windows.Forms;
using BACKUP;
using Microsoft.Data.Sqlite;
using Xunit;

namespace DrivSync.Tests
{
    /// <summary>What the Drive, retention and Dropbox tests share.</summary>
    static class Cloud
    {
        /// <summary>
        /// A client secret of the "installed" kind. SecretOfAWebClientIsRefused renames that key to
        /// "web" to get a secret the app refuses.
        /// </summary>
        public const string Installed = "{\"installed\":{\"client_id\":\"1234.apps.googleusercontent.com\",\"client_secret\":\"stand-in\",\"redirect_uris\":[\"http://localhost\"]}}";

        /// <summary>
        /// The 6-hex-digit suffix makes each folder unique. Tests use its file name as a unique
        /// source name.
        /// </summary>
        public static string Dir(string name) => Directory.CreateDirectory(Path.Combine(App.Home, name + "-" + Guid.NewGuid().ToString("N").Substring(0, 6))).FullName;

        public static string DriveStore => Path.Combine(App.Stubs, "store", "google");

        /// <summary>Sends the action and picks the file in the open-file dialog it shows, as a user does.</summary>
        public static void PickFile(App app, string action, string file)
        {
            // A snapshot of the forms already open, so that the dialog is the first visible form
            // that is not in it.
            var before = app.OnUi(() => Application.OpenForms.Cast<Form>().ToList());
            app.Send(action);
            Form dialog = null;
            // Waits up to 75 tries 200 ms apart, the sleep running after each try.
            for (int i = 0; i < 75 && dialog == null; i++, System.Threading.Thread.Sleep(200))
                dialog = app.OnUi(() => Application.OpenForms.Cast<Form>().FirstOrDefault(f => f.Visible && !before.Contains(f)));
            app.OnUi(() =>
            {
                var all = Controls(dialog).ToList();
                // The first editable (DropDown) combo box is taken as the file-name box.
                all.OfType<ComboBox>().First(c => c.DropDownStyle == ComboBoxStyle.DropDown).Text = file;
                // The "&" is stripped so that a button captioned "&Open" with a mnemonic still
                // matches.
                all.OfType<Button>().First(b => b.Text.Replace("&", "") == "Open").PerformClick();
                return 0;
            });
        }

        /// <summary>
        /// Walks every nested control depth-first, each parent before its children, because the
        /// dialog's box and button can sit inside containers.
        /// </summary>
        static System.Collections.Generic.IEnumerable<Control> Controls(Control c)
            => c.Controls.Cast<Control>().SelectMany(x => new[] { x }.Concat(Controls(x)));

        /// <summary>Google Drive signed in with an installed-app secret and made the active storage.</summary>
        public static void ConnectDrive(App app)
        {
            string secret = Path.Combine(Dir("secret"), "client_secret.json");
            File.WriteAllText(secret, Installed);
            PickFile(app, "drivePickSecret", secret);
            // Sign-in may take up to 40 before setDriveState reports connected.
            app.Call("driveSignIn", null, "setDriveState", a => a[0].GetProperty("connected").GetBoolean(), 40);
            // activeStorage 0 is Drive. The wait lasts until the state shows Drive both active and
            // connected.
            app.Call("saveStorageProvider", new { activeStorage = 0 }, "setStorageState", a => a[0].GetProperty("activeStorage").GetInt32() == 0 && a[0].GetProperty("isConnected").GetBoolean());
        }

        /// <summary>Signs Drive out again, as the other tests expect to find it.</summary>
        public static void DisconnectDrive(App app) => app.Call("driveSignOut", null, "setDriveState");

        /// <summary>Adds a source and returns its index.</summary>
        public static int AddSource(App app, string name, string path, DuplicateAction onDuplicate)
        {
            var paths = app.Call("savePath", new { index = -1, source = new { name, path, actionOnDuplicate = (int)onDuplicate } }, "setPaths",
                a => a[0].EnumerateArray().Any(p => p.GetProperty("name").GetString() == name))[0];
            return paths.EnumerateArray().ToList().FindIndex(p => p.GetProperty("name").GetString() == name);
        }

        /// <summary>Runs one source now and waits for the end of the run.</summary>
        public static void RunSource(App app, int index)
        {
            int mark = app.Mark();
            app.Send("runSourceNow", new { index });
            // Waits for the run to start, and then for it to end with a limit of 60. Any error
            // toast in between fails the run.
            app.Expect(mark, "setBackupRunning", a => a[0].GetBoolean());
            app.Expect(mark, "setBackupRunning", a => !a[0].GetBoolean(), 60);
            Assert.DoesNotContain(app.Toasts(mark), t => t.StartsWith("error"));
        }

        /// <summary>A changed file: written later than its last backup by more than the program's slack.</summary>
        public static void Change(string file, string text, int minutes)
        {
            File.WriteAllText(file, text);
            // The write time is set minutes ahead of now. With minutes = 1 that is 60 s, well past
            // the slack.
            File.SetLastWriteTime(file, DateTime.Now.AddMinutes(minutes));
        }

        /// <summary>The storage ids of a file's versions in the given state.</summary>
        public static string[] Ids(string path, string status)
        {
            // The path is lowercased to match how LogicalPath is stored. group_concat gives null
            // when no rows match, which turns into an empty array.
            using var conn = new SqliteConnection("Filename=" + Path.Combine(App.ConfigDir, "file_tracker.db"));
            conn.Open();
            using var cmd = new SqliteCommand("SELECT group_concat(DriveFileId) FROM BackupVersions WHERE LogicalPath=@P AND Status=@S", conn);
            cmd.Parameters.AddWithValue("@P", path.ToLowerInvariant());
            cmd.Parameters.AddWithValue("@S", status);
            return (cmd.ExecuteScalar() as string ?? "").Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
        }
    }

    public class DriveTests
    {
        [Fact]
        public void SecretIsPickedThenSignInConnectsAndSignOutForgets()
        {
            var app = App.Instance;
            // Starts signed out, waiting until the state no longer shows connected.
            app.Call("driveSignOut", null, "setDriveState", a => !a[0].GetProperty("connected").GetBoolean());
            string secret = Path.Combine(Cloud.Dir("d5"), "client_secret.json");
            File.WriteAllText(secret, Cloud.Installed);
            int mark = app.Mark();
            Cloud.PickFile(app, "drivePickSecret", secret);
            // Picking a secret moves the state to needSignIn and records the file's path.
            Assert.Equal("needSignIn", app.Expect(mark, "setDriveState", a => a[0].GetProperty("filePath").GetString() == secret)[0].GetProperty("state").GetString());

            // With the secret file gone the state falls back to needSecret. Moving the file back
            // restores it for the sign-in.
            File.Move(secret, secret + ".away");
            Assert.Equal("needSecret", app.Call("driveState", null, "setDriveState")[0].GetProperty("state").GetString());
            File.Move(secret + ".away", secret);

            var state = app.Call("driveSignIn", null, "setDriveState", a => a[0].GetProperty("connected").GetBoolean(), 40)[0];
            Assert.Equal("connected", state.GetProperty("state").GetString());
            Assert.Equal("Stand-in User", state.GetProperty("user").GetString());

            // A new start connects with the stored token, without a sign-in window.
            var again = GoogleDriveHelper.CreateDriveServiceAsync_Embedded(secret, null, false).GetAwaiter().GetResult();
            Assert.Equal("Stand-in User", GoogleDriveHelper.GetUserInfoAsync(again).GetAwaiter().GetResult());

            // Signing out forgets the stored token. A later service creation returns null and
            // records needs_signin.
            Assert.Equal("needSignIn", app.Call("driveSignOut", null, "setDriveState")[0].GetProperty("state").GetString());
            Assert.Null(GoogleDriveHelper.CreateDriveServiceAsync_Embedded(secret, null, false).GetAwaiter().GetResult());
            Assert.Equal("needs_signin", GoogleDriveHelper.LastError.Code);
        }

        [Fact]
        public void SecretOfAWebClientIsRefused()
        {
            var app = App.Instance;
            app.Call("driveSignOut", null, "setDriveState");
            string secret = Path.Combine(Cloud.Dir("d5-web"), "client_secret.json");
            File.WriteAllText(secret, Cloud.Installed.Replace("\"installed\"", "\"web\""));
            int mark = app.Mark();
            Cloud.PickFile(app, "browseClientSecret", secret);
            // The web secret is still saved in the config. It is only refused at sign-in.
            app.Expect(mark, "setConfig", a => a[0].GetProperty("drive").GetProperty("clientSecretFile").GetString() == secret);

            mark = app.Mark();
            // The sign-in fails with invalid_secret, and the error toast names client_secret.json.
            Assert.False(app.Call("driveSignIn", null, "setDriveState")[0].GetProperty("connected").GetBoolean());
            Assert.Equal("invalid_secret", GoogleDriveHelper.LastError.Code);
            Assert.Contains(app.Toasts(mark), t => t.StartsWith("error: ") && t.Contains("client_secret.json"));
        }

        [Fact]
        public void BackupMakesFoldersOnceAndOverwritesInPlace()
        {
            var app = App.Instance;
            Cloud.ConnectDrive(app);
            // Always signs out afterwards, even when the backup checks fail.
            try { Backup(app); }
            finally { Cloud.DisconnectDrive(app); }
        }

        static void Backup(App app)
        {
            string dir = Cloud.Dir("d5-backup"), name = Path.GetFileName(dir);
            Directory.CreateDirectory(Path.Combine(dir, "sub"));
            File.WriteAllText(Path.Combine(dir, "a.txt"), "first");
            File.WriteAllText(Path.Combine(dir, "sub", "b.txt"), "bee");
            // Overwrite makes a changed file replace its copy in place.
            int index = Cloud.AddSource(app, name, dir, DuplicateAction.Overwrite);

            Cloud.RunSource(app, index);
            string folder = Path.Combine(Cloud.DriveStore, "Backup_System", name);
            Assert.Equal("first", File.ReadAllText(Path.Combine(folder, "a.txt")));
            Assert.Equal("bee", File.ReadAllText(Path.Combine(folder, "sub", "b.txt")));

            // a.txt changes and c.txt is new, so the second run must send both into folders that
            // already exist.
            Cloud.Change(Path.Combine(dir, "a.txt"), "second", 1);
            File.WriteAllText(Path.Combine(dir, "sub", "c.txt"), "sea");
            Cloud.RunSource(app, index);
            // Only a.txt sits at the folder's top level, so the overwrite left no second or
            // renamed copy beside it.
            Assert.Equal(new[] { "a.txt" }, Directory.GetFiles(folder).Select(Path.GetFileName));
            Assert.Equal("second", File.ReadAllText(Path.Combine(folder, "a.txt")));
            Assert.Equal("sea", File.ReadAllText(Path.Combine(folder, "sub", "c.txt")));
            // Folders are looked up before being made: one of each name.
            Assert.Single(Directory.GetDirectories(Cloud.DriveStore, "Backup_System*"));
            Assert.Single(Directory.GetDirectories(Path.Combine(Cloud.DriveStore, "Backup_System"), name + "*"));
            // The only subfolder is "sub", made once and reused for c.txt.
            Assert.Single(Directory.GetDirectories(folder));
            // Each new Drive file is a version; the overwrite in place is not.
            Assert.Single(Cloud.Ids(Path.Combine(dir, "a.txt"), "active"));
            Assert.Single(Cloud.Ids(Path.Combine(dir, "sub", "c.txt"), "active"));
        }
    }
}
