/*
 * Tests exceptions raised through Call.aspx. Handled ones (do=handle) must reach the service with
 * the request details their mapped strategy includes. Unhandled ones must be filed under
 * "UnhandledException" and redirected as their strategy says. Repeats of the same unhandled
 * exception are sent once until the reset interval passes. Expected items are found by the
 * "ExceptionType: message" text the service prints.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Http;
using System.Threading;
using Xunit;

namespace AppInfoCenter.Collector.Tests
{
    [Collection("Site")]
    public class ExceptionTests
    {
        private readonly Site site;

        public ExceptionTests(Site site)
        {
            this.site = site;
        }

        [Fact]
        public void HandledExceptionsReachTheServiceWithTheirStrategysInfo()
        {
            string m = Guid.NewGuid().ToString("N");
            // A POST with a form field, a query string and a cookie gives each context collection
            // a known key to look for.
            var request = new HttpRequestMessage(HttpMethod.Post, "Call.aspx?do=handle&m=" + m)
            {
                Content = new FormUrlEncodedContent(new Dictionary<string, string> { { "field", "value" } })
            };
            request.Headers.Add("Cookie", "visitor=1");
            // The client has UseCookies off, so the Cookie header added above is sent as written.
            var response = site.Client.SendAsync(request).Result;
            // The page still answers normally after handling; its body starts with "rethrown".
            Assert.StartsWith("rethrown", response.Content.ReadAsStringAsync().Result);

            // ArgumentNullException walks up to the ArgumentException mapping, whose strategy includes everything.
            var mapped = site.Received("ArgumentNullException: mapped " + m);
            Assert.Equal("HandledException", (string)mapped["CategoryName"]);
            var context = mapped["HttpContextInfo"];
            Assert.Contains("m", context["QueryStrings"].ToObject<string[]>());
            Assert.Contains("field", context["Forms"].ToObject<string[]>());
            Assert.Contains("visitor", context["RequestCookies"].ToObject<string[]>());
            // Server variables and response cookies are only checked for being non-empty, since
            // their keys are not set by the test.
            Assert.NotEmpty(context["ServerVariables"]);
            Assert.NotEmpty(context["ResponseCookies"]);

            // No mapping, or an unknown strategy name: the default strategy, which includes none of them.
            foreach (var text in new[] { "InvalidOperationException: default " + m, "ArgumentException: unknown " + m })
            {
                var item = site.Received(text);
                Assert.Equal("Orders", (string)item["CategoryName"]);
                foreach (var part in new[] { "QueryStrings", "Forms", "RequestCookies", "ResponseCookies", "ServerVariables" })
                {
                    // Each excluded collection is serialized as JSON null, not as an empty array.
                    Assert.Equal(Newtonsoft.Json.Linq.JTokenType.Null, item["HttpContextInfo"][part].Type);
                }
            }
            // The exception that reached the page's own catch is filed as "HandledException" even
            // though the others used "Orders".
            Assert.Equal("HandledException", (string)site.Received("InvalidOperationException: rethrown " + m)["CategoryName"]);
        }

        [Fact]
        public void UnhandledExceptionsAreCapturedAndRedirectedByTheirStrategy()
        {
            string m = Guid.NewGuid().ToString("N");
            // A BusinessException left unhandled; its strategy redirects with the item's ID and a
            // message.
            var response = site.Get("Call.aspx?do=business&m=" + m);

            var item = site.Received("BusinessException: " + m);
            Assert.Equal("UnhandledException", (string)item["CategoryName"]);
            Assert.Equal(HttpStatusCode.Found, response.StatusCode);
            // The redirect carries the same ID the service received, tying the error page to the
            // stored item.
            Assert.Equal("/Error.aspx/?ID=" + item["ID"] + "&Message=Busy", response.Headers.Location.OriginalString);

            // ArgumentNullException walks up to the ArgumentException mapping; no mapping: no redirect.
            response = site.Get("Call.aspx?do=argument&m=" + m);
            Assert.Equal("/Error.aspx/?ID=" + site.Received("ArgumentNullException: " + m)["ID"], response.Headers.Location.OriginalString);
            response = site.Get("Call.aspx?do=throw&m=" + m);
            // An exception with no mapping gets no redirect and the request ends as 500.
            Assert.Equal(HttpStatusCode.InternalServerError, response.StatusCode);
            Assert.Equal("UnhandledException", (string)site.Received("InvalidOperationException: " + m)["CategoryName"]);
        }

        [Fact]
        public void RepeatedUnhandledExceptionsAreCombinedUntilTheInterval()
        {
            string first = Guid.NewGuid().ToString("N"), repeated = Guid.NewGuid().ToString("N");
            Thread.Sleep(6000); // CombineResetInterval: what came before is forgotten
            // Three requests: first once, then repeated twice, each still answering 500.
            site.Get("Call.aspx?do=throw&m=" + first);
            site.Get("Call.aspx?do=throw&m=" + repeated);
            Assert.Equal(HttpStatusCode.InternalServerError, site.Get("Call.aspx?do=throw&m=" + repeated).StatusCode);
            site.Received("InvalidOperationException: " + first);
            site.Received("InvalidOperationException: " + repeated);
            // A second wait past the interval, so first is sent again; the "-sent" request marks
            // when that has been delivered.
            Thread.Sleep(6000);
            site.Get("Call.aspx?do=throw&m=" + first);
            site.Get("Call.aspx?do=throw&m=" + first + "-sent");
            site.Received("InvalidOperationException: " + first + "-sent");

            // repeated was combined into one item, while first was sent once before and once after
            // the interval.
            Assert.Equal(1, site.Count("InvalidOperationException: " + repeated));
            Assert.Equal(2, site.Count("InvalidOperationException: " + first));
        }
    }
}
