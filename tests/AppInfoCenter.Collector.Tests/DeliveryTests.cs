/*
 * Follows items through a remote service outage. While the service is stopped, items wait in the
 * collector's queues, as the Health.axd counters show, and are delivered once it is back. Then a
 * bare TCP listener takes the submission without answering and web.config is touched to end the
 * application. The queue must be saved as files under App_Data/AppInfoCenterMemoryQueue, then
 * delivered and the folder emptied after a restart.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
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
            // Reads one counter's Value from the Health.axd?d=1 JSON array; Single throws if the
            // name is missing or repeated.
            Func<string, int> counter = name => (int)JArray.Parse(site.Text("Health.axd?d=1")).Single(c => (string)c["CounterName"] == name)["Value"];
            Assert.True(counter("LogQueueLength") >= 6);
            // With the service down, its memory queue length is expected to read -1.
            Assert.Equal(-1, counter("Memory Queue Length"));
            site.StartRemoteService();
            site.Received("level " + queued);
            // Polls every 100 ms until the log queue is empty, failing after 30 seconds.
            for (var end = DateTime.Now.AddSeconds(30); counter("LogQueueLength") > 0; Thread.Sleep(100))
            {
                Assert.True(DateTime.Now < end, "the queue was not sent");
            }

            // The service takes the first item's batch and fails it only once the application is ending.
            site.StopRemoteService();
            // Listens on the service's port, so the collector connects, sends its batch and waits
            // for an answer that never comes.
            var service = new TcpListener(IPAddress.Loopback, site.RemotePort);
            service.Start();
            site.Get("Call.aspx?do=log&m=" + saved);
            var submit = service.AcceptTcpClientAsync();
            Assert.True(submit.Wait(30000));
            // A changed web.config makes ASP.NET end the application while that batch is still
            // pending.
            File.SetLastWriteTime(Path.Combine(site.Folder, "web.config"), DateTime.Now);
            Thread.Sleep(3000);
            submit.Result.Close();
            service.Stop();
            for (var end = DateTime.Now.AddSeconds(60); !Directory.Exists(folder) || Directory.GetFiles(folder).Length < 7; Thread.Sleep(200))
            {
                Assert.True(DateTime.Now < end, "the queue was not saved on application end");
            }
            // A file that is not a saved queue; the final assertion expects it to be cleared along
            // with the rest.
            File.WriteAllText(Path.Combine(folder, "broken.log"), "broken");
            site.StartRemoteService();
            // A request starts the application again, which reloads the saved files.
            site.Get("Default.aspx");
            site.Received("level " + saved);
            Assert.Empty(Directory.GetFiles(folder));
        }
    }
}
