/*
 * Checks what pages return: ordinary pages end with a render comment, the Health.axd handler does
 * not, and its page holds a polling script. Its JSON counters include the three queue lengths, and
 * the service's memory queue length equals the number of items the fixture has gathered.
 */
using System.Linq;
using Newtonsoft.Json.Linq;
using Xunit;

namespace AppInfoCenter.Collector.Tests
{
    [Collection("Site")]
    public class PageTests
    {
        private readonly Site site;

        public PageTests(Site site)
        {
            this.site = site;
        }

        [Fact]
        public void PagesCarryTheRenderCommentAndHealthDoesNot()
        {
            // The comment has two comma-separated fields then a millisecond count, e.g. "<!--a, b,
            // 12 ms-->" at the very end.
            Assert.Matches(@"<!--[^,]+, [^,]+, \d+ ms-->$", site.Text("Default.aspx"));
            Assert.DoesNotContain("<!--", site.Text("Health.axd"));
        }

        [Fact]
        public void HealthShowsThePollingScriptAndTheCounters()
        {
            Assert.Contains("}, 2000); })", site.Text("Health.axd"));

            JArray counters;
            int received;
            // Re-reads the counters until no item arrived during the request, so both sides of the
            // final comparison describe the same moment.
            do
            {
                received = site.ReceivedCount;
                counters = JArray.Parse(site.Text("Health.axd?d=1"));
            }
            while (received != site.ReceivedCount);

            var names = counters.Select(c => (string)c["CounterName"]).ToList();
            Assert.Contains("LogQueueLength", names);
            Assert.Contains("ExceptionQueueLength", names);
            Assert.Contains("AspNetTraceQueueLength", names);
            // ReceivedCount counts lines gathered since the service was last started, as the
            // service's queue counts items since its own start.
            Assert.Equal(received, (int)counters.Single(c => (string)c["CounterName"] == "Memory Queue Length")["Value"]);
        }
    }
}
