/*
 * Checks that edits to the collector's settings file take effect on the next request without a
 * restart. Each test rewrites the file through Site.ChangeConfig, makes one Call.aspx request and
 * puts the file back in a finally block, so a failed request cannot leave the shared site changed.
 * Results are matched by a fresh GUID message, so items from other tests never match.
 */
using System;
using System.Net;
using System.Net.Http;
using Xunit;

namespace AppInfoCenter.Collector.Tests
{
    /// <summary>
    /// Joins the "Site" collection: its classes share one Site and xUnit runs them one after
    /// another, never in parallel against the same config file.
    /// </summary>
    [Collection("Site")]
    public class ConfigurationTests
    {
        private readonly Site site;

        public ConfigurationTests(Site site)
        {
            this.site = site;
        }

        [Fact]
        public void AChangedConfigFileIsUsedFromTheNextRequestOn()
        {
            string m = Guid.NewGuid().ToString("N");
            try
            {
                site.ChangeConfig("DefaultCategoryName=\"NormalLog\"", "DefaultCategoryName=\"Changed\"");
                site.Get("Call.aspx?do=log&m=" + m);
            }
            finally
            {
                site.RestoreConfig();
            }
            // Asserted only after the restore: the item was collected under the changed setting,
            // and Received keeps polling for up to 30 seconds.
            Assert.Equal("Changed", (string)site.Received(m)["CategoryName"]);
        }

        [Fact]
        public void AChangedHandledExceptionMappingIsUsedFromTheNextRequestOn()
        {
            string m = Guid.NewGuid().ToString("N");
            HttpResponseMessage response;
            try
            {
                site.ChangeConfig("MappedStrategyName=\"IncludeAllInfo\"", "MappedStrategyName=\"RedirectToErrorPage\"");
                response = site.Get("Call.aspx?do=handle&m=" + m);
            }
            finally
            {
                site.RestoreConfig();
            }
            // Under RedirectToErrorPage a handled exception answers 302 to /Error.aspx rather than
            // the page's own output.
            Assert.Equal(HttpStatusCode.Found, response.StatusCode);
            Assert.Equal("/Error.aspx", response.Headers.Location.OriginalString);
        }

        [Theory]
        [InlineData("<AppInfoCenter Enabled=\"true\">", "<AppInfoCenter Enabled=\"false\">", "log")]
        [InlineData("<LogModule Enabled=\"true\"", "<LogModule Enabled=\"false\"", "log")]
        [InlineData("<ExceptionModule Enabled=\"true\"", "<ExceptionModule Enabled=\"false\"", "handle")]
        [InlineData("<ExceptionModule Enabled=\"true\"", "<ExceptionModule Enabled=\"false\"", "throw")]
        public void DisabledCollectionSendsNothing(string enabled, string disabled, string call)
        {
            // The message the service prints for each call, e.g. call "handle" with m "abc" gives
            // "ArgumentNullException: mapped abc".
            string m = Guid.NewGuid().ToString("N"), text = call == "log" ? m : call == "handle" ? "ArgumentNullException: mapped " + m : "InvalidOperationException: " + m;
            try
            {
                site.ChangeConfig(enabled, disabled);
                site.Get("Call.aspx?do=" + call + "&m=" + m);
            }
            finally
            {
                site.RestoreConfig();
            }
            // Once the "-sent" copy from the restored settings has arrived, Find shows whether the
            // disabled request's item ever came.
            site.Get("Call.aspx?do=" + call + "&m=" + m + "-sent");
            site.Received(text + "-sent");
            Assert.Null(site.Find(text));
        }
    }
}
