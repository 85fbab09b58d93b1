/*
 * Checks that settings sent by saveSettings are pushed back in setConfig and written to the config
 * file, and that the settings window shows a saved value and saves an edit. The window test then
 * waits for setHistory before it ends.
 */
using System.Linq;
using System.Windows.Forms;
using BACKUP;
using Xunit;

namespace DrivSync.Tests
{
    public class SettingsTests
    {
        [Fact]
        public void SettingsAreStoredAndPushedBack()
        {
            var app = App.Instance;
            // The wait holds until the pushed drive section shows the new folder name.
            app.Call("saveSettings", new { backupFolderName = "D13 folder", backupNamePrefix = "D13", runAtStartup = false }, "setConfig",
                a => a[0].GetProperty("drive").GetProperty("backupFolderName").GetString() == "D13 folder");
            var config = app.Call("getConfig", null, "setConfig")[0];
            Assert.Equal("D13", config.GetProperty("backup").GetProperty("backupNamePrefix").GetString());
            Assert.False(config.GetProperty("backup").GetProperty("runAtStartup").GetBoolean());
            // The folder name is saved under GoogleDrive, not under Backup.
            Assert.Equal("D13 folder", App.ReadConfig().GetProperty("GoogleDrive").GetProperty("BackupFolderName").GetString());
        }

        [Fact]
        public void SettingsWindowShowsAndSavesTheSettings()
        {
            var app = App.Instance;
            app.Call("saveSettings", new { backupFolderName = "Shown folder" }, "setConfig");
            app.Send("openSettings");
            var window = app.WaitForWindow<SettingsForm>();
            int mark = app.Mark();
            app.OnUi(() =>
            {
                // The box is found by the value saved just before, so Single fails if the window
                // did not load it.
                var box = window.Controls.OfType<TextBox>().Single(t => t.Text == "Shown folder");
                box.Text = "Saved folder";
                window.Controls.OfType<Button>().Single(b => b.Text.Contains("حفظ")).PerformClick();
                return 0;
            });
            Assert.Equal("Saved folder", App.ReadConfig().GetProperty("GoogleDrive").GetProperty("BackupFolderName").GetString());
            Assert.True(window.IsDisposed || !window.Visible);
            // Saving reconnects Drive; its end (the history refresh) is awaited, so a late connect
            // cannot switch the storage under the next test.
            app.Expect(mark, "setHistory");
        }
    }
}
