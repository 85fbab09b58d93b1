/*
 * Checks folder listing and the file browser through the program's messages. A listFolder request
 * is answered with setFolderContents, whose entries carry a name, a directory flag, a backup
 * status and a formatted size; a missing folder answers with notFound instead. The browser test
 * saves a source path first, so the tree the browser opens with has that path among its roots.
 */
using System.IO;
using System.Linq;
using System.Windows.Forms;
using BACKUP;
using Xunit;

namespace DrivSync.Tests
{
    public class FilesTests
    {
        [Fact]
        public void FolderIsListedWithBackupStatus()
        {
            var app = App.Instance;
            string dir = Directory.CreateDirectory(Path.Combine(App.Home, "d14")).FullName;
            Directory.CreateDirectory(Path.Combine(dir, "sub"));
            File.WriteAllText(Path.Combine(dir, "a.txt"), "abc");

            // The predicate takes only the setFolderContents reply whose path is this folder, so a
            // listing of another folder is not read by mistake.
            var listing = app.Call("listFolder", new { path = dir }, "setFolderContents", a => a[0].TryGetProperty("path", out var p) && p.GetString() == dir)[0];
            // Entries are keyed by name; ToDictionary throws if two entries share a name.
            var entries = listing.GetProperty("entries").EnumerateArray().ToDictionary(e => e.GetProperty("name").GetString());
            Assert.True(entries["sub"].GetProperty("isDir").GetBoolean());
            Assert.Equal((int)BackupStatus.NotTracked, entries["a.txt"].GetProperty("status").GetInt32());
            // The file holds three characters, "abc", so its size is expected as "3 B".
            Assert.Equal("3 B", entries["a.txt"].GetProperty("size").GetString());
        }

        [Fact]
        public void MissingFolderAnswersDenied()
        {
            var answer = App.Instance.Call("listFolder", new { path = Path.Combine(App.Home, "no-such-folder") }, "setFolderContents")[0];
            Assert.Equal("denied", answer.GetProperty("notFound").GetString());
        }

        [Fact]
        public void FileBrowserOpensOnTheConfiguredPaths()
        {
            var app = App.Instance;
            string dir = Directory.CreateDirectory(Path.Combine(App.Home, "d14-browse")).FullName;
            app.Call("savePath", new { index = -1, source = new { name = "Browse me", path = dir } }, "setPaths");
            app.Send("openFileBrowser");
            var browser = app.WaitForWindow<FileBrowserForm>();
            // Only the top-level node texts of the first TreeView are read. This runs on the UI
            // thread because the WinForms controls belong to it.
            var roots = app.OnUi(() => AllControls(browser).OfType<TreeView>().First().Nodes.Cast<TreeNode>().Select(n => n.Text).ToArray());
            app.OnUi(() => { browser.Close(); return 0; });
            // A root node may show either the saved name or the path, so either match is accepted.
            Assert.Contains(roots, t => t.Contains("Browse me") || t.Contains(dir));
        }

        /// <summary>
        /// Depth-first walk that yields each control before its descendants, recursing through
        /// every nested Controls collection.
        /// </summary>
        static System.Collections.Generic.IEnumerable<Control> AllControls(Control c)
            => c.Controls.Cast<Control>().SelectMany(x => new[] { x }.Concat(AllControls(x)));
    }
}
