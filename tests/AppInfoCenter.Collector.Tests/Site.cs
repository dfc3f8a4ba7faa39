/*
 * Test fixture for the "Site" collection. It copies example/ and the test Pages/ into a temporary
 * folder and points the config's tcp URL at a free port. It then runs example/run with the ports
 * in its environment and waits for Default.aspx to answer. Every process it starts has its output
 * read line by line, and lines with five tab-separated fields, as RemoteService.exe prints them,
 * are kept. Received, Find and Count search these by their fourth field.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Text.RegularExpressions;
using System.Threading;
using Newtonsoft.Json.Linq;
using Xunit;

namespace AppInfoCenter.Collector.Tests
{
    // The example site started with example/run on free ports, from a copy of example/ that also holds
    // the pages under Pages/; gathers the items that the remote-service stand-in prints.
    public sealed class Site : IDisposable
    {
        /// <summary>
        /// The repository folder, found by walking up to AppInfoCenter.sln.
        /// </summary>
        public readonly string Root;
        /// <summary>
        /// A new folder per fixture, deleted by Dispose.
        /// </summary>
        public readonly string Folder = Path.Combine(Path.GetTempPath(), "aic-" + Guid.NewGuid().ToString("N"));
        public readonly int RemotePort = FreePort();
        /// <summary>
        /// No automatic redirects, so tests see the 302 and its Location; no cookie container, so
        /// requests carry only the Cookie headers they add.
        /// </summary>
        public readonly HttpClient Client = new HttpClient(new HttpClientHandler { AllowAutoRedirect = false, UseCookies = false });
        /// <summary>
        /// The config text with the port replaced, which ChangeConfig edits and RestoreConfig
        /// writes back.
        /// </summary>
        private readonly string config;
        /// <summary>
        /// Printed lines, added from output event threads and read by tests, so every access locks
        /// the list.
        /// </summary>
        private readonly List<string> items = new List<string>();
        private readonly List<Process> processes = new List<Process>();

        public Site()
        {
            Root = AppDomain.CurrentDomain.BaseDirectory;
            while (!File.Exists(Path.Combine(Root, "AppInfoCenter.sln")))
            {
                // TrimEnd makes "/a/b/" become "/a", where GetDirectoryName of "/a/b/" would
                // return "/a/b" and never move up.
                Root = Path.GetDirectoryName(Root.TrimEnd('/'));
            }
            Copy(Path.Combine(Root, "example"), Folder);
            // Copied second with overwrite, so a test page replaces an example file of the same
            // path.
            Copy(Path.Combine(Root, "tests/AppInfoCenter.Collector.Tests/Pages"), Folder);
            config = Regex.Replace(File.ReadAllText(ConfigPath), @"tcp://127\.0\.0\.1:\d+/", "tcp://127.0.0.1:" + RemotePort + "/");
            File.WriteAllText(ConfigPath, config);

            int httpPort = FreePort();
            Client.BaseAddress = new Uri("http://127.0.0.1:" + httpPort + "/");
            Start("bash", Path.Combine(Root, "example/run"), new Dictionary<string, string>
            {
                { "SITE", Folder }, { "HTTP_PORT", httpPort.ToString() }, { "FCGI_PORT", FreePort().ToString() }, { "BUILD", "0" }
            });
            // Retries every half second; non-2xx answers throw too, and the filter lets the last
            // failure escape after 120 seconds.
            for (var end = DateTime.Now.AddSeconds(120); ; Thread.Sleep(500))
            {
                try
                {
                    Get("Default.aspx").EnsureSuccessStatusCode();
                    break;
                }
                catch (Exception) when (DateTime.Now < end)
                {
                }
            }
        }

        public string ConfigPath
        {
            get { return Path.Combine(Folder, "Config/AppInfoCenter.config"); }
        }

        public HttpResponseMessage Get(string path)
        {
            return Client.GetAsync(path).Result;
        }

        public string Text(string path)
        {
            return Get(path).Content.ReadAsStringAsync().Result;
        }

        // The item whose message (or "ExceptionType: message") is text, with its type added as "Type".
        public JObject Received(string text)
        {
            // Polls every 100 ms for up to 30 seconds, then fails the test.
            for (var end = DateTime.Now.AddSeconds(30); DateTime.Now < end; Thread.Sleep(100))
            {
                var item = Find(text);
                if (item != null)
                {
                    return item;
                }
            }
            throw new Xunit.Sdk.XunitException("the remote service did not receive " + text);
        }

        public JObject Find(string text)
        {
            lock (items)
            {
                // The first matching line wins; every kept line has exactly five fields, so
                // indexes 3 and 4 exist.
                var fields = items.Select(line => line.Split('\t')).FirstOrDefault(f => f[3] == text);
                if (fields == null)
                {
                    return null;
                }
                var item = JObject.Parse(fields[4]);
                item["Type"] = fields[0];
                return item;
            }
        }

        public int Count(string text)
        {
            lock (items)
            {
                // Counts every match, so a combined or repeated item shows up here as more than
                // one.
                return items.Count(line => line.Split('\t')[3] == text);
            }
        }

        public int ReceivedCount
        {
            get { lock (items) { return items.Count; } }
        }

        // Changes the collector's settings file, or puts it back as it was, and gives its watcher time.
        public void ChangeConfig(string from, string to)
        {
            // Always edits the baseline, so changes never stack; if from is not found the file is
            // written unchanged.
            File.WriteAllText(ConfigPath, config.Replace(from, to));
            Thread.Sleep(3000);
        }

        public void RestoreConfig()
        {
            File.WriteAllText(ConfigPath, config);
            Thread.Sleep(3000);
        }

        public void StopRemoteService()
        {
            // The trailing space keeps port 5000 from also matching a process on port 50001.
            Process.Start("pkill", "-f \"RemoteService.exe " + RemotePort + " \"").WaitForExit();
            Thread.Sleep(500);
        }

        public void StartRemoteService()
        {
            lock (items)
            {
                // Cleared so lookups see only what the new service prints, and ReceivedCount
                // starts at zero.
                items.Clear();
            }
            Start("mono", Path.Combine(Root, "stubs/RemoteService/bin/Debug/net48/RemoteService.exe") + " " + RemotePort + " RemoteService", null);
            Thread.Sleep(2000);
        }

        public void Dispose()
        {
            foreach (var process in processes)
            {
                // Sends SIGTERM and waits up to 10 seconds for each process before the folder is
                // deleted.
                Process.Start("kill", "-TERM " + process.Id).WaitForExit();
                process.WaitForExit(10000);
            }
            Directory.Delete(Folder, true);
        }

        private void Start(string file, string arguments, Dictionary<string, string> environment)
        {
            // Redirected output needs UseShellExecute off.
            var info = new ProcessStartInfo(file, arguments) { UseShellExecute = false, RedirectStandardOutput = true };
            foreach (var pair in environment ?? new Dictionary<string, string>())
            {
                info.EnvironmentVariables[pair.Key] = pair.Value;
            }
            var process = new Process { StartInfo = info };
            process.OutputDataReceived += (sender, e) =>
            {
                // Data is null when the stream ends; lines of other shapes, such as the start-up
                // banner, are skipped.
                if (e.Data != null && e.Data.Split('\t').Length == 5)
                {
                    lock (items)
                    {
                        items.Add(e.Data);
                    }
                }
            };
            process.Start();
            process.BeginOutputReadLine();
            processes.Add(process);
        }

        private static void Copy(string from, string to)
        {
            // Skips App_Data/, so the copy starts without files the collector keeps there.
            foreach (var file in Directory.GetFiles(from, "*", SearchOption.AllDirectories).Where(f => !f.Contains("/App_Data/")))
            {
                // e.g. from "/r/example" and file "/r/example/Config/a.config" give
                // "Config/a.config" under to.
                var target = Path.Combine(to, file.Substring(from.Length + 1));
                Directory.CreateDirectory(Path.GetDirectoryName(target));
                File.Copy(file, target, true);
            }
        }

        private static int FreePort()
        {
            // Port 0 lets the OS pick an unused port, which is read back and released for the
            // caller to bind.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }
    }

    /// <summary>
    /// xUnit creates one Site before the collection's first test and disposes it after the last.
    /// </summary>
    [CollectionDefinition("Site")]
    public class SiteCollection : ICollectionFixture<Site>
    {
    }
}
