using System;
using System.IO;
using System.Linq;
using System.Threading;
using Newtonsoft.Json.Linq;
using Xunit;

namespace AppInfoCenter.Collector.Tests
{
    [Collection("Site")]
    public class DeliveryTests
    {
        private readonly Site site;

        public DeliveryTests(Site site)
        {
            this.site = site;
        }

        [Fact]
        public void ItemsWaitForTheServiceAndAreSavedAndReloadedAcrossARestart()
        {
            string queued = Guid.NewGuid().ToString("N"), saved = Guid.NewGuid().ToString("N");
            string folder = Path.Combine(site.Folder, "App_Data/AppInfoCenterMemoryQueue");

            site.StopRemoteService();
            site.Get("Call.aspx?do=log&m=" + queued);
            var counters = JArray.Parse(site.Text("Health.axd?d=1"));
            Assert.True((int)counters.Single(c => (string)c["CounterName"] == "LogQueueLength")["Value"] >= 6);
            Assert.Equal(-1, (int)counters.Single(c => (string)c["CounterName"] == "Memory Queue Length")["Value"]);
            site.StartRemoteService();
            site.Received("level " + queued);

            site.StopRemoteService();
            site.Get("Call.aspx?do=log&m=" + saved);
            File.SetLastWriteTime(Path.Combine(site.Folder, "web.config"), DateTime.Now);
            for (var end = DateTime.Now.AddSeconds(60); !Directory.Exists(folder) || Directory.GetFiles(folder).Length < 7; Thread.Sleep(200))
            {
                Assert.True(DateTime.Now < end, "the queue was not saved on application end");
            }
            site.StartRemoteService();
            site.Get("Default.aspx");
            site.Received("level " + saved);
            Assert.Empty(Directory.GetFiles(folder));
        }
    }
}
