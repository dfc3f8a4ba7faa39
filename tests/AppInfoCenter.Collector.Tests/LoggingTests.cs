/*
 * Checks log items end to end: one do=log request to Call.aspx must yield seven items with the
 * expected level, category, site name, page and a request identity shared by that request alone.
 * It also checks that a page under Release/ drops debug output, and that a performance measurement
 * carries its name, iteration count and CPU times. Each test waits for items by message through
 * Site.Received.
 */
using System;
using System.Linq;
using Xunit;

namespace AppInfoCenter.Collector.Tests
{
    [Collection("Site")]
    public class LoggingTests
    {
        private readonly Site site;

        public LoggingTests(Site site)
        {
            this.site = site;
        }

        [Fact]
        public void LogCallsReachTheServiceWithLevelCategoryAndRequest()
        {
            string m = Guid.NewGuid().ToString("N");
            site.Get("Call.aspx?do=log&m=" + m);
            site.Get("Default.aspx");

            // The seven items one do=log request produces, by message, with the LogLevel and
            // category each is expected to carry.
            var expected = new[]
            {
                new { Text = m, Level = 2, Category = "NormalLog" },
                new { Text = "category " + m, Level = 2, Category = "Orders" },
                new { Text = "debug " + m, Level = 1, Category = "NormalLog" },
                new { Text = "info " + m, Level = 2, Category = "Orders" },
                new { Text = "warning " + m, Level = 3, Category = "NormalLog" },
                new { Text = "error " + m, Level = 4, Category = "NormalLog" },
                new { Text = "level " + m, Level = 3, Category = "Levels" },
            };
            // Fetched in table order, so items[i] lines up with expected[i]; each lookup waits up
            // to 30 seconds.
            var items = expected.Select(e => site.Received(e.Text)).ToList();
            for (int i = 0; i < items.Count; i++)
            {
                // "Type" is not part of the item's JSON; Site.Find adds it from the first printed
                // column.
                Assert.Equal("LogInfo", (string)items[i]["Type"]);
                Assert.Equal(expected[i].Level, (int)items[i]["LogLevel"]);
                Assert.Equal(expected[i].Category, (string)items[i]["CategoryName"]);
                Assert.Equal("Example", (string)items[i]["WebsiteName"]);
                Assert.Equal("/Call.aspx", (string)items[i]["PageName"]);
            }
            Assert.NotEqual(Guid.Empty, (Guid)items[0]["RequestIdentity"]);
            // All seven items share one RequestIdentity, and a later request to Default.aspx gets
            // a different one.
            Assert.Single(items.Select(item => (Guid)item["RequestIdentity"]).Distinct());
            Assert.NotEqual((Guid)items[0]["RequestIdentity"], (Guid)site.Received("Default.aspx was shown")["RequestIdentity"]);
        }

        [Fact]
        public void LevelsNotLoggedInReleaseAreDroppedOutsideDebug()
        {
            string m = Guid.NewGuid().ToString("N");
            site.Get("Release/Log.aspx?m=" + m);

            site.Received("info " + m);
            // The info line from the same page arrived, yet no debug line exists.
            Assert.Null(site.Find("debug " + m));
        }

        [Fact]
        public void PerformanceInfoIsLoggedWithIterationsAndCpuTimes()
        {
            string m = Guid.NewGuid().ToString("N");
            // The page's output starts with "True".
            Assert.Equal("True", site.Text("Call.aspx?do=performance&m=" + m).Substring(0, 4));

            var item = site.Received(m);
            Assert.Equal("PerformanceLog", (string)item["CategoryName"]);
            Assert.Equal(m, (string)item["PerformanceInfo"]["Name"]);
            Assert.Equal(3, (int)item["PerformanceInfo"]["IterationCount"]);
            // Requires a non-zero total written with digits and commas and a " ns" suffix, e.g.
            // "1,234 ns"; "0 ns" fails.
            Assert.Matches(@"^[1-9][\d,]* ns$", (string)item["PerformanceInfo"]["TotalCPUTime"]);
            Assert.EndsWith(" ns", (string)item["PerformanceInfo"]["CPUTime"]);
        }
    }
}
