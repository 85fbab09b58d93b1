/*
 * Drives the source-path actions of the running program through its messages and checks both the
 * pushed setPaths rows and the saved configuration file. Rows in a pushed list are found by name
 * with IndexOf, and saved sources by their Name with SavedSource. The first test adds, edits,
 * disables and deletes one source. The second checks that an empty path is refused with a warning
 * toast and that a refused edit leaves an existing source unchanged.
 */
using System.IO;
using System.Linq;
using System.Text.Json;
using Xunit;

namespace DrivSync.Tests
{
    public class PathsTests
    {
        /// <summary>
        /// Position of the first row whose camelCase name matches, or -1 when none does, so a row
        /// can be checked absent with &lt; 0.
        /// </summary>
        static int IndexOf(JsonElement paths, string name)
            => paths.EnumerateArray().ToList().FindIndex(p => p.GetProperty("name").GetString() == name);

        /// <summary>
        /// The saved file uses PascalCase keys, unlike the pushed rows; Single throws when the name
        /// is missing or repeated, so each test uses names of its own.
        /// </summary>
        static JsonElement SavedSource(string name)
            => App.ReadConfig().GetProperty("Backup").GetProperty("SourcePaths").EnumerateArray().Single(s => s.GetProperty("Name").GetString() == name);

        [Fact]
        public void SourceIsAddedEditedToggledAndDeleted()
        {
            var app = App.Instance;
            string dir = Directory.CreateDirectory(Path.Combine(App.Home, "d2-source")).FullName;

            // Index -1 adds a new source; the wait holds until the pushed list contains D2.
            var paths = app.Call("savePath", new { index = -1, source = new { name = "D2", path = dir } }, "setPaths", a => IndexOf(a[0], "D2") >= 0)[0];
            int index = IndexOf(paths, "D2");
            Assert.Equal(dir, SavedSource("D2").GetProperty("Path").GetString());

            // Saving with the found index edits that row, so the renamed row must stay at the same
            // position.
            paths = app.Call("savePath", new { index, source = new { name = "D2 docs", path = dir, allowedExtensions = "*.txt" } }, "setPaths", a => IndexOf(a[0], "D2 docs") == index)[0];
            Assert.Equal("*.txt", paths[index].GetProperty("allowedExtensions").GetString());
            Assert.Equal("*.txt", SavedSource("D2 docs").GetProperty("AllowedExtensions").GetString());

            // Disabling is checked both in the pushed row and in the saved IsEnabled flag.
            app.Call("togglePath", new { index, enabled = false }, "setPaths", a => !a[0][index].GetProperty("isEnabled").GetBoolean());
            Assert.False(SavedSource("D2 docs").GetProperty("IsEnabled").GetBoolean());

            // Deletion must remove the source from the saved file too, not just from the pushed
            // list.
            app.Call("deletePath", new { index }, "setPaths", a => IndexOf(a[0], "D2 docs") < 0);
            Assert.DoesNotContain(App.ReadConfig().GetProperty("Backup").GetProperty("SourcePaths").EnumerateArray(), s => s.GetProperty("Name").GetString() == "D2 docs");
        }

        [Fact]
        public void EmptyPathIsRefusedWithAWarning()
        {
            var app = App.Instance;
            var toast = app.Call("savePath", new { index = -1, source = new { name = "nothing", path = "" } }, "toast");
            Assert.Equal("warning", toast[1].GetString());
            Assert.DoesNotContain(App.ReadConfig().GetProperty("Backup").GetProperty("SourcePaths").EnumerateArray(), s => s.GetProperty("Name").GetString() == "nothing");

            // A refused edit of a saved source leaves it as it was, for the next save too.
            string dir = Directory.CreateDirectory(Path.Combine(App.Home, "d2-kept")).FullName;
            int index = IndexOf(app.Call("savePath", new { index = -1, source = new { name = "D2 kept", path = dir } }, "setPaths", a => IndexOf(a[0], "D2 kept") >= 0)[0], "D2 kept");
            Assert.Equal("warning", app.Call("savePath", new { index, source = new { name = "D2 emptied", path = "" } }, "toast")[1].GetString());
            // The toggle's reply shows the row after the refused edit, which must still carry the
            // name and path saved before it.
            var row = app.Call("togglePath", new { index, enabled = true }, "setPaths")[0][index];
            Assert.Equal(("D2 kept", dir), (row.GetProperty("name").GetString(), row.GetProperty("path").GetString()));
            Assert.Equal(dir, SavedSource("D2 kept").GetProperty("Path").GetString());
            // Removes the source so later tests see no leftover D2 kept row.
            app.Call("deletePath", new { index }, "setPaths", a => IndexOf(a[0], "D2 kept") < 0);
        }
    }
}
