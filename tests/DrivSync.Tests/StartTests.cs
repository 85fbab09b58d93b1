/*
 * Sends ready and checks that user, stats with a live status, history, a shown licence banner and
 * a sign-in request are all pushed after the mark.
 */
using Xunit;

namespace DrivSync.Tests
{
    public class StartTests
    {
        [Fact]
        public void ReadyPushesUserStatsHistoryAndLicenceBanner()
        {
            var app = App.Instance;
            int mark = app.Mark();
            app.Send("ready");
            app.Expect(mark, "setUser");
            Assert.Contains(" Drive · ", app.Expect(mark, "updateStats")[0].GetProperty("liveStatus").GetString());
            app.Expect(mark, "setHistory");
            var banner = app.Expect(mark, "updateLicense")[0];
            Assert.True(banner.GetProperty("show").GetBoolean());
            // With no account the page is asked to show the sign-in.
            app.Expect(mark, "showAuth");
        }
    }
}
