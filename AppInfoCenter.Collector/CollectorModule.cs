/*
 * Collects diagnostics from an ASP.NET application and puts them on an in-memory queue
 * (MemoryQueue) for later processing. CollectorModule hooks into the request pipeline.
 * BeginRequest reloads configuration when flagged and stores a request ID and a running stopwatch
 * in HttpContext.Items. EndRequest reads that stopwatch, can append a render-time comment to
 * pages, and queues ASP.NET trace info. Error picks a handling strategy for unhandled exceptions,
 * queues the exception and may redirect. HealthHandler serves a self-refreshing page of
 * performance counters, and Framework gives application code static entry points for logging,
 * exception handling and timing. All of these read the shared static ConfigProvider settings.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Diagnostics;
using System.Text;
using System.Text.RegularExpressions;
using System.Web;
using System.Web.Caching;
using System.Web.Configuration;
using System.Web.Security;
using System.Collections;
using System.Threading;
using Newtonsoft.Json;
using AppInfoCenter.Common.Entity;
using AppInfoCenter.Common;
using AppInfoCenter.Common.Interface;
using System.Data.Common;

namespace AppInfoCenter.Collector
{
    #region CollectorModule

    public class CollectorModule : IHttpModule
    {
        #region Fields

        /// <summary>
        /// Static, so every module instance in the AppDomain shares it; it makes the cache
        /// check-then-insert of the exception-identity dictionary one step, so two threads cannot
        /// both create it.
        /// </summary>
        private static object exceptionIdentityLocker = new object();

        #endregion

        #region IHttpModule Members

        /// <summary>
        /// The module owns no resources, so there is nothing to release.
        /// </summary>
        public void Dispose()
        {
        }

        /// <summary>
        /// BeginRequest must run before EndRequest in the same request, because it stores the
        /// stopwatch that EndRequest reads from context.Items.
        /// </summary>
        public void Init(HttpApplication application)
        {
            application.BeginRequest += new EventHandler(application_BeginRequest);
            application.EndRequest += new EventHandler(application_EndRequest);
            application.Error += new EventHandler(application_Error);
        }

        #endregion

        #region Collect ASP.NET Trace Info

        /// <summary>
        /// Runs at the end of every request: gets the elapsed time, may write it into page output,
        /// then decides whether to queue an ASP.NET trace record.
        /// </summary>
        private void application_EndRequest(object sender, EventArgs e)
        {
            #region If App Info Center is disabled

            if (!ConfigProvider.Enabled)
            {
                return;
            }

            #endregion

            #region Variable Declaration

            var context = HttpContext.Current;

            // Health page requests are skipped, so polling neither appends an HTML comment to the
            // JSON output nor queues trace records.
            if (context == null || context.Handler is HealthHandler)
            {
                return;
            }

            // Stays 0 when BeginRequest stored no stopwatch, for example because the module was
            // disabled at that point; the render comment then shows "0 ms".
            long requestDuration = 0;

            #endregion

            #region Get Request Duration

            if (context.Items.Contains(ConfigProvider.RequestStopwatchKey))
            {
                // The stopwatch is never stopped; reading ElapsedMilliseconds while it runs gives
                // the time from BeginRequest up to this point.
                var stopwatch = context.Items[ConfigProvider.RequestStopwatchKey] as System.Diagnostics.Stopwatch;

                if (stopwatch != null)
                {
                    requestDuration = stopwatch.ElapsedMilliseconds;
                }
            }

            #endregion

            #region Embed Page Render Time

            // Only Page handlers get the comment, so non-HTML responses such as handlers returning
            // JSON are left unchanged; output looks like "<!--machine, time, 153 ms-->" placed
            // after the page markup.
            if (ConfigProvider.Common.EmbedInfoToPage && (context.Handler is System.Web.UI.Page))
            {
                context.Response.Write("<!--");
                context.Response.Write(context.Server.MachineName);
                context.Response.Write(", ");
                // Uses the server's current culture for the date format.
                context.Response.Write(DateTime.Now.ToString());
                context.Response.Write(", ");
                context.Response.Write(requestDuration.ToString() + " ms");
                context.Response.Write("-->");
            }

            #endregion

            #region Collect ASP.NET Trace

            // Trace records need three things: the standard system.web/trace section enabled, the
            // module's own trace switch on, and the current time inside [StartDate, EndDate). For
            // a window of 09:00 to 10:00, a request at exactly 10:00 is not logged.
            var traceSection = System.Configuration.ConfigurationManager.GetSection("system.web/trace") as TraceSection;

            if (traceSection != null && traceSection.Enabled
                && ConfigProvider.PerformanceModule.AspNetTraceLog.Enabled
                && DateTime.Now < ConfigProvider.PerformanceModule.AspNetTraceLog.EndDate
                && DateTime.Now >= ConfigProvider.PerformanceModule.AspNetTraceLog.StartDate)
            {
                bool log = false;

                #region Decide Whether To Log This Request

                // A flag set by Framework.RequireLogAspNetTraceForThisRequest forces logging and
                // skips the include and exclude patterns entirely.
                if (context.Items[ConfigProvider.RequestAspNetTraceFlagKey] != null)
                {
                    log = true;
                }

                else
                {
                    var appRelativeCurrentExecutionFilePath = context.Request.AppRelativeCurrentExecutionFilePath;

                    // All include patterns are tried, then all exclude patterns, so an exclude
                    // match always wins. Example: with include "^~/admin/" and exclude "\.axd$",
                    // the path "~/admin/x.axd" is first set to log and then reset. Empty include
                    // lists leave log false, and patterns are unanchored unless written with ^ or
                    // $.
                    foreach (string include in ConfigProvider.PerformanceModule.AspNetTraceLog.Includes)
                    {
                        if (Regex.IsMatch(appRelativeCurrentExecutionFilePath, include))
                        {
                            log = true;
                        }
                    }

                    foreach (string exclude in ConfigProvider.PerformanceModule.AspNetTraceLog.Excludes)
                    {
                        if (Regex.IsMatch(appRelativeCurrentExecutionFilePath, exclude))
                        {
                            log = false;
                        }
                    }
                }

                #endregion

                if (log)
                {
                    // The builder may return null, in which case nothing is queued; the duration
                    // is attached after building so the record carries this request's stopwatch
                    // time.
                    var info = InfoBuilder.BuildAspNetTraceInfo();

                    if (info == null)
                    {
                        return;
                    }

                    info.PageExecutionTime = requestDuration;
                    MemoryQueue.Enqueue(info);
                }
            }

            #endregion
        }

        #endregion

        #region Counter Unhandled Exception

        /// <summary>
        /// Handles unhandled errors: unwraps, suppresses repeats, chooses a strategy, queues the
        /// exception and may redirect.
        /// </summary>
        private void application_Error(object sender, EventArgs e)
        {
            #region If App Info Center is disabled

            // Both the global switch and the exception module switch must be on.
            if (!ConfigProvider.Enabled || !ConfigProvider.ExceptionModule.Enabled)
            {
                return;
            }

            #endregion

            #region Variable Declaration

            var context = HttpContext.Current;

            // Without a context or Server there is no way to read the last error, so nothing is
            // done.
            if (context == null || context.Server == null)
            {
                return;
            }

            Exception exception = context.Server.GetLastError();

            if (exception == null)
            {
                return;
            }

            #endregion

            #region Unwrap Inner Exception

            // Unwraps only one level. ASP.NET wraps page exceptions in HttpUnhandledException, so
            // this recovers the application's own exception; an HttpException with no inner
            // exception is kept as it is.
            if (((exception is HttpUnhandledException) || (exception is HttpException)) && exception.InnerException != null)
            {
                exception = exception.InnerException;
            }

            #endregion

            #region Ignore Continues Exception

            // When combining is on, the identity is the MD5 hex hash of message plus stack trace.
            // The first occurrence creates a dictionary cached with an absolute expiry
            // CombineResetInterval ms from creation. Later additions do not extend that expiry, so
            // all identities are forgotten together when it lapses. An identical exception seen
            // before then returns early, skipping both logging and redirect, so ASP.NET's own
            // error handling applies to it.
            if (ConfigProvider.ExceptionModule.Combine)
            {
                string exceptionIdentity = FormsAuthentication.HashPasswordForStoringInConfigFile(exception.Message + exception.StackTrace, "md5");

                lock (exceptionIdentityLocker)
                {
                    if (context.Cache[ConfigProvider.CacheExceptionIdentityKey] == null)
                    {
                        var exceptionIdentities = new Dictionary<string, string>();

                        exceptionIdentities.Add(exceptionIdentity, string.Empty);
                        context.Cache.Insert(
                            ConfigProvider.CacheExceptionIdentityKey,
                            exceptionIdentities,
                            null,
                            DateTime.Now.AddMilliseconds(ConfigProvider.ExceptionModule.CombineResetInterval),
                            Cache.NoSlidingExpiration);
                    }
                    else
                    {
                        var exceptionIdentities = context.Cache[ConfigProvider.CacheExceptionIdentityKey] as Dictionary<string, string>;

                        // If the cache entry is not a dictionary, neither branch matches and the
                        // exception is logged without being recorded for combining.
                        if (exceptionIdentities != null && exceptionIdentities.ContainsKey(exceptionIdentity))
                        {
                            return;
                        }
                        else if (exceptionIdentities != null)
                        {
                            exceptionIdentities.Add(exceptionIdentity, string.Empty);
                        }
                    }
                }
            }

            #endregion

            #region Get Suitable Exception Handle Strategy

            // Fallback strategy: log the exception, no redirect, status 200; the preset
            // RedirectUrl is only used if a mapped strategy replaces this one with Redirect set.
            var strategy = new ExceptionHandleStrategy()
            {
                IncludeInfoStrategy = new IncludeInfoStrategy(),
                Name = ConfigProvider.ExceptionModule.UnhandledException.DefaultStrategyName,
                Handle = true,
                Redirect = false,
                ResponseStatusCode = 200,
                RedirectUrl = ConfigProvider.ExceptionModule.HandleStrategy.DefaultRedirectUrl
            };

            // Walks from the concrete type up through BaseType, matching mappings by simple type
            // name without namespace. For ArgumentNullException it checks ArgumentNullException,
            // ArgumentException, SystemException, Exception and Object in that order. The first
            // mapping whose strategy name exists in StrategyList wins; a mapping naming an unknown
            // strategy falls through to the base type.
            for (var type = exception.GetType(); type != null; type = type.BaseType)
            {
                if (ConfigProvider.ExceptionModule.UnhandledException.ExceptionHandleStrategyMappingList.ContainsKey(type.Name))
                {
                    var mapping = ConfigProvider.ExceptionModule.UnhandledException.ExceptionHandleStrategyMappingList[type.Name];

                    if (mapping != null)
                    {
                        var result = ConfigProvider.ExceptionModule.HandleStrategy.StrategyList.Find(s => s.Name == mapping.StrategyName);

                        if (result != null)
                        {
                            strategy = result;

                            break;
                        }
                    }
                }
            }

            #endregion

            #region Handle and Redirect

            // Stays empty when the strategy does not handle the exception or the builder returns
            // null, so the redirect then carries "?ID=" with no value.
            string exceptionID = string.Empty;

            if (strategy.Handle)
            {
                var info = InfoBuilder.BuildExceptionInfo(exception, strategy);

                if (info != null)
                {
                    info.CategoryName = ConfigProvider.ExceptionModule.UnhandledException.CategoryName;
                    exceptionID = info.ID.ToString();
                    MemoryQueue.Enqueue(info);
                }
            }

            if (strategy.Redirect && !string.IsNullOrEmpty(strategy.RedirectUrl))
            {
                context.Response.StatusCode = strategy.ResponseStatusCode;

                // With RedirectUrl "/Error" this gives "/Error/?ID=" followed by the queued
                // record's ID; a BusinessException with a FriendlyMessage adds "&Message=" and
                // that text as it is.
                string redirectUrl = string.Format("{0}/?ID={1}", strategy.RedirectUrl, exceptionID);

                var businessException = exception as BusinessException;

                if (businessException != null && !string.IsNullOrEmpty(businessException.FriendlyMessage))
                {
                    redirectUrl += string.Format("&Message={0}", businessException.FriendlyMessage);
                }

                // Clearing the error stops ASP.NET from rendering its own error page. Redirect
                // with endResponse false does not abort the thread, so the pipeline continues
                // normally after this handler.
                context.Server.ClearError();
                context.Response.Redirect(redirectUrl, false);
            }

            #endregion
        }

        #endregion

        #region Initialize Config

        /// <summary>
        /// Runs first in each request: applies pending configuration changes, then stamps the
        /// request with an ID and a stopwatch.
        /// </summary>
        private void application_BeginRequest(object sender, EventArgs e)
        {
            #region Init Config

            // Interlocked.Exchange reads and resets the flag atomically, so among concurrent
            // requests exactly one sees 1 and reloads; it runs before the Enabled check so a
            // reload can also switch the module back on.
            if (Interlocked.Exchange(ref ConfigProvider.NeedUpdate, 0) == 1)
            {
                ConfigProvider.Init();
            }

            #endregion

            #region If App Info Center is disabled

            if (!ConfigProvider.Enabled)
            {
                return;
            }

            #endregion

            #region Variable Declaration

            var context = HttpContext.Current;

            // Requests skipped here get no stopwatch, which leaves EndRequest's duration at 0 if
            // it still runs for them.
            if (context == null || context.Handler is HealthHandler)
            {
                return;
            }

            #endregion

            #region Recored Request Info

            // Request Identity
            context.Items[ConfigProvider.RequestIdentityKey] = Guid.NewGuid();

            // Request Stopwatch
            context.Items[ConfigProvider.RequestStopwatchKey] = System.Diagnostics.Stopwatch.StartNew();

            #endregion
        }

        #endregion
    }

    #endregion

    #region HealthHandler

    /// <summary>
    /// Serves a live counters page: a plain request returns an HTML shell, and the shell's script
    /// polls the same URL for JSON.
    /// </summary>
    public class HealthHandler : IHttpHandler
    {
        #region IHttpHandler Members

        /// <summary>
        /// Not reusable, so ASP.NET creates a new handler instance for each request.
        /// </summary>
        public bool IsReusable
        {
            get
            {
                return false;
            }
        }

        public void ProcessRequest(HttpContext context)
        {
            #region Ajax Request

            // Any value of "d" selects the JSON branch; the page's script sends "d=a" plus the
            // current date text so each poll has a distinct URL.
            if (context.Request.QueryString["d"] != null)
            {
                context.Response.ContentType = "text/plain";
                context.Response.ContentEncoding = Encoding.UTF8;
                context.Response.Write(GetPerformanceCounterJsonString());

                return;
            }

            #endregion

            #region Normal Request

            context.Response.ContentType = "text/html";
            context.Response.ContentEncoding = Encoding.UTF8;

            Helper.WriteHtmlLine(context.Response, "<html>");
            Helper.WriteHtmlLine(context.Response, "<head>");

            // The script library is loaded from a public CDN, so the page only refreshes where
            // that host is reachable.
            Helper.WriteHtmlLine(
                context.Response,
                "<script src=\"http://ajax.microsoft.com/ajax/jQuery/jquery-1.4.2.min.js\"></script>");
            Helper.WriteHtmlLine(
                context.Response,
                "<script language=\"javascript\" type=\"text/javascript\">");
            // The current URL is JavaScript-string-encoded before being embedded. Every
            // RefreshInterval milliseconds the script fetches the JSON, clears #content and writes
            // one "Category / Instance / Counter : Value" line per item.
            Helper.WriteHtmlLine(
                context.Response,
                "$(document).ready(function() { window.setInterval(function() { $.getJSON(\""
                + HttpUtility.JavaScriptStringEncode(context.Request.Url.ToString()) + "?d=a&r=\" + new Date().toString(), function(data) { var items = eval(data); $(\"#content\").html(\"\"); for (var i = 0; i < items.length; i++) { $(\"#content\").append(items[i].CategoryName + \" / \" + items[i].InstanceName + \" / \" + items[i].CounterName + \" : \" + items[i].Value + \"<br/>\"); } }); }, "
                + ConfigProvider.PerformanceModule.HealthHandler.RefreshInterval + "); })");
            Helper.WriteHtmlLine(context.Response, "</script>");

            Helper.WriteHtmlLine(context.Response, "</head>");
            Helper.WriteHtmlLine(context.Response, "<body>");
            Helper.WriteHtmlLine(context.Response, "<div id=\"content\"></div>");
            Helper.WriteHtmlLine(context.Response, "</body>");

            #endregion
        }

        #endregion

        #region Private Methods

        /// <summary>
        /// Builds the JSON list in a fixed order: configured counters first, then the three local
        /// queue lengths, then the remote processor queue length. The property names must match
        /// those the page script reads.
        /// </summary>
        private string GetPerformanceCounterJsonString()
        {
            var list = new List<PerformanceCounterItem>();

            foreach (var item in ConfigProvider.PerformanceModule.HealthHandler.PerformanceCounterItems)
            {
                float value = 0;

                try
                {
                    // A new counter is opened on each call. Rate-type counters return 0 on a first
                    // NextValue because they need two samples, so only raw counters show
                    // meaningful values here.
                    var pc = new PerformanceCounter(item.CategoryName, item.CounterName, item.InstanceName);
                    value = pc.NextValue();
                }
                catch
                {
                    // Any failure, such as a missing category or instance, reports -1. The finally
                    // block still adds the item, so every configured counter appears exactly once
                    // in the output.
                    value = -1;
                }
                finally
                {
                    list.Add(
                        new PerformanceCounterItem()
                        {
                            CategoryName = item.CategoryName,
                            CounterName = item.CounterName,
                            InstanceName = item.InstanceName,
                            Value = value
                        });
                }
            }

            #region Add AppInfoCenter Counter

            list.Add(new PerformanceCounterItem()
            {
                CategoryName = "AppInfoCenter",
                InstanceName = "Collector",
                CounterName = "LogQueueLength",
                Value = MemoryQueue.GetLogQueueLength()
            });

            list.Add(new PerformanceCounterItem()
            {
                CategoryName = "AppInfoCenter",
                InstanceName = "Collector",
                CounterName = "ExceptionQueueLength",
                Value = MemoryQueue.GetExceptionQueueLength()
            });

            list.Add(new PerformanceCounterItem()
            {
                CategoryName = "AppInfoCenter",
                InstanceName = "Collector",
                CounterName = "AspNetTraceQueueLength",
                Value = MemoryQueue.GetAspNetTraceQueueLength()
            });

            #endregion

            #region Add Memory Queue Counter

            // Stays -1 if the remoting call fails; the empty catch swallows the error and finally
            // still adds the entry.
            int length = -1;

            try
            {
                var service = Helper.GetRemotingClientObject<IRemoteService>();
                length = service.GetMemoryQueueLength();
            }
            catch { }
            finally
            {
                list.Add(new PerformanceCounterItem()
                {
                    CategoryName = "AppInfoCenter",
                    InstanceName = "Processor",
                    CounterName = "Memory Queue Length",
                    Value = length
                });
            }

            #endregion

            return JsonConvert.SerializeObject(list);
        }

        #endregion
    }

    #endregion

    #region Framework

    /// <summary>
    /// Static API for application code. Every path first checks the global switch and the module
    /// switch, then builds an info record and puts it on MemoryQueue.
    /// </summary>
    public class Framework
    {
        #region CPU Time

        [System.Runtime.InteropServices.DllImport("kernel32.dll")]
        extern static IntPtr GetCurrentThread();

        [System.Runtime.InteropServices.DllImport("kernel32.dll", SetLastError = true)]
        [return: System.Runtime.InteropServices.MarshalAs(
            System.Runtime.InteropServices.UnmanagedType.Bool)]
        private static extern bool GetThreadTimes(IntPtr hThread, out
            long lpCreationTime, out long lpExitTime,
            out long lpKernelTime, out long lpUserTime);

        /// <summary>
        /// GetThreadTimes reports times in 100-nanosecond units; creation and exit times are
        /// discarded into the same variable, and kernel plus user time together give total CPU time
        /// for this thread.
        /// </summary>
        private static long GetCurrentThreadTimes()
        {
            long l;
            long kernelTime, userTime;
            GetThreadTimes(GetCurrentThread(), out l, out l, out kernelTime, out userTime);

            return kernelTime + userTime;
        }

        #endregion

        #region RequireLogAspNetTraceForThisRequest

        /// <summary>
        /// Only sets a per-request flag; outside a request it does nothing. Logging still needs the
        /// trace section, the module switch and the time window checked in EndRequest.
        /// </summary>
        public static void RequireLogAspNetTraceForThisRequest()
        {
            if (HttpContext.Current != null)
            {
                HttpContext.Current.Items[ConfigProvider.RequestAspNetTraceFlagKey] = true;
            }
        }

        #endregion

        #region LogPerformanceInfo

        public delegate void ActionDelegate();

        /// <summary>
        /// Logs only when measurement succeeded, meaning debugging is enabled, using the
        /// performance category and the name as the message at Debug level.
        /// </summary>
        public static void LogPerformanceInfo(
            string name,
            int iteration,
            ActionDelegate action)
        {
            var performanceInfo = GetPerformanceInfo(name, iteration, action);

            if (performanceInfo != null)
            {
                LogWithPerformanceInfo(
                    ConfigProvider.LogModule.DefaultPerformanceLogCategoryName,
                    name,
                    performanceInfo);
            }
        }

        /// <summary>
        /// Runs the action iteration times on the current thread and reports wall time, thread CPU
        /// time, heap size and GC counts; returns null when debugging is off, on invalid arguments
        /// or on any failure.
        /// </summary>
        public static PerformanceInfo GetPerformanceInfo(
            string name,
            int iteration,
            ActionDelegate action)
        {
            #region If current is not debugging mode

            // Depends on the current request's debug compilation flag, so timing only happens in
            // debug builds of the site.
            if (!Helper.IsDebug())
            {
                return null;
            }

            #endregion

            try
            {
                // Raising process and thread priority reduces interference from other work while
                // timing.
                System.Diagnostics.Process.GetCurrentProcess().PriorityClass = System.Diagnostics.ProcessPriorityClass.High;
                Thread.CurrentThread.Priority = ThreadPriority.Highest;

                if (string.IsNullOrEmpty(name) || action == null)
                {
                    return null;
                }

                var performanceInfo = new PerformanceInfo();
                performanceInfo.Name = name;
                performanceInfo.IterationCount = iteration;

                #region Record GC collection counts

                // Reads the heap size without forcing a collection.
                GC.GetTotalMemory(false);

                // Snapshots each generation's collection count so the loop's own collections can
                // be found by subtraction.
                int[] gcGeneration = new int[GC.MaxGeneration + 1];

                for (int i = 0; i <= GC.MaxGeneration; i++)
                {
                    gcGeneration[i] = GC.CollectionCount(i);
                }

                #endregion

                var stopwatch = new Stopwatch();
                stopwatch.Start();

                // CPU time is sampled for the current thread only, so work the action hands to
                // other threads is not counted.
                long cpuStart = GetCurrentThreadTimes();

                // With iteration 0 the loop is skipped and the divisions below throw
                // DivideByZeroException, which the catch turns into a null result.
                for (int i = 0; i < iteration; i++)
                {
                    action.Invoke();
                }

                stopwatch.Stop();

                long cpuTime = GetCurrentThreadTimes() - cpuStart;
                long memory = GC.GetTotalMemory(false);

                // Example: 1,234 ms over 10 iterations gives "1,234 ms" total and "123 ms" each,
                // using integer division. A CPU time of 25,000 ticks becomes 2,500,000 ns total
                // and 250,000 ns per iteration. Thousands separators follow the current culture.
                performanceInfo.TotalTimeElapsed = stopwatch.ElapsedMilliseconds.ToString("N0") + " ms";
                performanceInfo.TimeElapsed = (stopwatch.ElapsedMilliseconds / iteration).ToString("N0") + " ms";
                performanceInfo.TotalCPUTime = (cpuTime * 100).ToString("N0") + " ns";
                performanceInfo.CPUTime = (cpuTime * 100 / iteration).ToString("N0") + " ns";
                // This is the heap size after the run, not the change caused by it.
                performanceInfo.TotalMemory = memory.ToString("N0") + " bytes";

                #region GC.CollectionCount

                performanceInfo.GCCollections = new Dictionary<int, int>();

                for (int i = 0; i <= GC.MaxGeneration; i++)
                {
                    // Example: a gen-0 count of 12 before and 15 after records 3 collections for
                    // generation 0.
                    int count = (GC.CollectionCount(i) - gcGeneration[i]);
                    performanceInfo.GCCollections.Add(i, count);
                }

                #endregion

                return performanceInfo;
            }
            catch
            {
                return null;
            }
        }

        #endregion

        #region HandleException

        /// <summary>
        /// Entry point for caught exceptions; the overloads chain from here to category, then
        /// strategy lookup, then the final overload that builds and queues the record.
        /// </summary>
        public static void HandleException(
            Exception exception,
            bool reThrow)
        {
            if (!ConfigProvider.Enabled)
            {
                return;
            }

            #region If exception module is disabled

            if (!ConfigProvider.ExceptionModule.Enabled)
            {
                return;
            }

            #endregion

            HandleException(ConfigProvider.ExceptionModule.HandledException.CategoryName, exception, reThrow);
        }

        public static void HandleException(
            string categoryName,
            Exception exception,
            bool reThrow)
        {
            if (!ConfigProvider.Enabled)
            {
                return;
            }

            #region If exception module is disabled

            if (!ConfigProvider.ExceptionModule.Enabled)
            {
                return;
            }

            #endregion

            ExceptionHandleStrategy strategy = null;

            // Same type-hierarchy walk as for unhandled errors, but using the handled-exception
            // mappings; exception must not be null, and strategy stays null when nothing matches,
            // which selects the default later.
            for (var type = exception.GetType(); type != null; type = type.BaseType)
            {
                if (ConfigProvider.ExceptionModule.HandledException.ExceptionHandleStrategyMappingList.ContainsKey(type.Name))
                {
                    var mapping = ConfigProvider.ExceptionModule.HandledException.ExceptionHandleStrategyMappingList[type.Name];

                    if (mapping != null)
                    {
                        var result = ConfigProvider.ExceptionModule.HandleStrategy.StrategyList.Find(s => s.Name == mapping.StrategyName);

                        if (result != null)
                        {
                            strategy = result;

                            break;
                        }
                    }
                }
            }

            HandleException(categoryName, exception, strategy, reThrow);
        }

        public static void HandleException(
            string categoryName,
            Exception exception,
            string strategyName,
            bool reThrow)
        {
            if (!ConfigProvider.Enabled)
            {
                return;
            }

            #region If exception module is disabled

            if (!ConfigProvider.ExceptionModule.Enabled)
            {
                return;
            }

            #endregion

            // An unknown strategy name yields null, which the final overload replaces with the
            // default strategy.
            var strategy = ConfigProvider.ExceptionModule.HandleStrategy.StrategyList.Find(s => s.Name == strategyName);

            HandleException(categoryName, exception, strategy, reThrow);
        }

        public static void HandleException(
            string categoryName,
            Exception exception,
            ExceptionHandleStrategy strategy,
            bool reThrow)
        {
            if (!ConfigProvider.Enabled)
            {
                return;
            }

            #region If exception module is disabled

            if (!ConfigProvider.ExceptionModule.Enabled)
            {
                return;
            }

            #endregion

            #region Variable Declaration

            // Without an HTTP context the method returns here, so nothing is logged and reThrow is
            // not honoured either.
            var context = HttpContext.Current;

            if (context == null)
            {
                return;
            }

            #endregion

            #region If exception category is not set

            // Only null is replaced; an empty category name is kept.
            if (categoryName == null)
            {
                categoryName = ConfigProvider.ExceptionModule.HandledException.CategoryName;
            }

            #endregion

            #region Handle Exception

            if (strategy == null)
            {
                // Default for handled exceptions: log it, no redirect and no redirect URL.
                strategy = new ExceptionHandleStrategy()
                {
                    IncludeInfoStrategy = new IncludeInfoStrategy(),
                    Name = ConfigProvider.ExceptionModule.HandledException.DefaultStrategyName,
                    Handle = true,
                    Redirect = false,
                    ResponseStatusCode = 200
                };
            }

            if (strategy.Handle)
            {
                var info = InfoBuilder.BuildExceptionInfo(exception, strategy);

                if (info != null)
                {
                    info.CategoryName = categoryName;
                    MemoryQueue.Enqueue(info);
                }
            }

            #endregion

            #region Throw Or Redirect

            // Rethrowing takes precedence over redirecting. The redirect does not end the response
            // and does not clear any server error, because the caller has already caught the
            // exception.
            if (reThrow)
            {
                throw exception;
            }
            else if (strategy.Redirect && !string.IsNullOrEmpty(strategy.RedirectUrl))
            {
                context.Response.StatusCode = strategy.ResponseStatusCode;
                context.Response.Redirect(strategy.RedirectUrl, false);
            }

            #endregion
        }

        #endregion

        #region Log

        /// <summary>
        /// Log overloads fill in a default category, then a default level, and end in
        /// LogWithPerformanceInfo, which finds the strategy and queues the record.
        /// </summary>
        public static void Log(string message)
        {
            Log(ConfigProvider.LogModule.DefaultCategoryName, message);
        }

        public static void Log(string categoryName, string message)
        {
            if (!ConfigProvider.Enabled)
            {
                return;
            }

            #region If logging is diabled

            if (!ConfigProvider.LogModule.Enabled)
            {
                return;
            }

            #endregion

            Log(ConfigProvider.LogModule.DefaultLogLevel, categoryName, message);
        }

        #region Log with different level

        #region LogDebug

        public static void LogDebug(string message)
        {
            LogDebug(ConfigProvider.LogModule.DefaultCategoryName, message);
        }

        public static void LogDebug(string categoryName, string message)
        {
            if (!ConfigProvider.Enabled)
            {
                return;
            }

            #region If logging is diabled

            if (!ConfigProvider.LogModule.Enabled)
            {
                return;
            }

            #endregion

            Log(LogLevel.Debug, categoryName, message);
        }

        #endregion
        #region LogInfo

        public static void LogInfo(string message)
        {
            LogInfo(ConfigProvider.LogModule.DefaultCategoryName, message);
        }

        public static void LogInfo(string categoryName, string message)
        {
            if (!ConfigProvider.Enabled)
            {
                return;
            }

            #region If logging is diabled

            if (!ConfigProvider.LogModule.Enabled)
            {
                return;
            }

            #endregion

            Log(LogLevel.Info, categoryName, message);
        }

        #endregion
        #region LogWarning

        public static void LogWarning(string message)
        {
            LogWarning(ConfigProvider.LogModule.DefaultCategoryName, message);
        }

        public static void LogWarning(string categoryName, string message)
        {
            if (!ConfigProvider.Enabled)
            {
                return;
            }

            #region If logging is diabled

            if (!ConfigProvider.LogModule.Enabled)
            {
                return;
            }

            #endregion

            Log(LogLevel.Warning, categoryName, message);
        }

        #endregion
        #region LogError

        public static void LogError(string message)
        {
            LogError(ConfigProvider.LogModule.DefaultCategoryName, message);
        }

        public static void LogError(string categoryName, string message)
        {
            if (!ConfigProvider.Enabled)
            {
                return;
            }

            #region If logging is diabled

            if (!ConfigProvider.LogModule.Enabled)
            {
                return;
            }

            #endregion

            Log(LogLevel.Error, categoryName, message);
        }

        #endregion

        #endregion

        public static void Log(LogLevel level, string categoryName, string message)
        {
            if (!ConfigProvider.Enabled)
            {
                return;
            }

            #region If logging is diabled

            if (!ConfigProvider.LogModule.Enabled)
            {
                return;
            }

            #endregion

            LogWithPerformanceInfo(level, categoryName, message, null);
        }

        /// <summary>
        /// Used for timing results; the level is always Debug here.
        /// </summary>
        internal static void LogWithPerformanceInfo(
            string categoryName,
            string message,
            PerformanceInfo performanceInfo)
        {
            if (!ConfigProvider.Enabled)
            {
                return;
            }

            #region If logging is diabled

            if (!ConfigProvider.LogModule.Enabled)
            {
                return;
            }

            #endregion

            LogWithPerformanceInfo(LogLevel.Debug, categoryName, message, performanceInfo);
        }

        /// <summary>
        /// Looks up the strategy named after the level's enum name, so LogLevel.Warning matches a
        /// strategy named "Warning"; a missing match is passed on as null.
        /// </summary>
        internal static void LogWithPerformanceInfo(
            LogLevel level,
            string categoryName,
            string message,
            PerformanceInfo performanceInfo)
        {
            var strategy = ConfigProvider.LogModule.StrategyList.Find(s => s.Name == level.ToString());

            LogWithPerformanceInfo(level, categoryName, message, strategy, performanceInfo);
        }

        internal static void LogWithPerformanceInfo(
            LogLevel level,
            string categoryName,
            string message,
            LogStrategy strategy,
            PerformanceInfo performanceInfo)
        {
            if (!ConfigProvider.Enabled)
            {
                return;
            }

            #region If logging is diabled

            if (!ConfigProvider.LogModule.Enabled)
            {
                return;
            }

            #endregion

            #region If strategy is null

            // Fallback when no strategy matches: Debug records get LogInRelease false, while Info,
            // Warning and Error get true. A level outside these four keeps the new strategy's
            // default values and no name.
            if (strategy == null)
            {
                strategy = new LogStrategy();
                strategy.IncludeInfoStrategy = new IncludeInfoStrategy();

                switch (level)
                {
                    case LogLevel.Debug:
                        {
                            strategy.LogInRelease = false;
                            strategy.Name = "DefaultDebugLogStrategy";
                            break;
                        }
                    case LogLevel.Info:
                        {
                            strategy.LogInRelease = true;
                            strategy.Name = "DefaultInfoLogStrategy";
                            break;
                        }
                    case LogLevel.Warning:
                        {
                            strategy.LogInRelease = true;
                            strategy.Name = "DefaultWarningLogStrategy";
                            break;
                        }
                    case LogLevel.Error:
                        {
                            strategy.LogInRelease = true;
                            strategy.Name = "DefaultErrorLogStrategy";
                            break;
                        }
                }
            }

            #endregion

            // The builder may return null, in which case nothing is queued.
            var info = InfoBuilder.BuildLogInfo(level, categoryName, message, strategy);

            if (info == null)
            {
                return;
            }

            if (performanceInfo != null)
            {
                info.PerformanceInfo = performanceInfo;
            }

            MemoryQueue.Enqueue(info);
        }

        #endregion
    }
    #endregion

    #region Helper

    /// <summary>
    /// Small shared utilities for remoting, HTML output and debug detection.
    /// </summary>
    internal static class Helper
    {
        /// <summary>
        /// Activator.GetObject creates a .NET Remoting proxy for the configured URL without
        /// contacting the server. Connection errors surface on the first method call, as in the
        /// health handler's queue-length request.
        /// </summary>
        public static T GetRemotingClientObject<T>()
        {
            return (T)Activator.GetObject(typeof(T), ConfigProvider.Common.RemoteServiceUrl);
        }

        /// <summary>
        /// Writes the text followed by the platform newline, keeping the generated HTML readable.
        /// </summary>
        public static void WriteHtmlLine(HttpResponse response, string s)
        {
            response.Write(s);
            response.Write(Environment.NewLine);
        }

        /// <summary>
        /// Reads HttpContext.Current, so it is meaningful only while a request is being processed.
        /// </summary>
        public static bool IsDebug()
        {
            return HttpContext.Current.IsDebuggingEnabled;
        }
    }

    #endregion
}
