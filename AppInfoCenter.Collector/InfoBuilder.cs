/*
 * Builds the log, exception and ASP.NET trace entities from the HTTP request being served. Each
 * builder creates its entity and fills the shared fields through BuildBasicInfo. The log and
 * exception builders then add location and HTTP context data shaped by the caller's
 * IncludeInfoStrategy. Every builder reads HttpContext.Current, so it has to run on a thread that
 * is handling a request. Location comes from an exception's target method, or else from the first
 * stack frame whose type is neither Framework nor InfoBuilder.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Collections.Specialized;
using System.IO;
using System.Web;
using System.Web.Hosting;
using System.Diagnostics;
using System.Data;
using System.Threading;

using AppInfoCenter.Common.Entity;

namespace AppInfoCenter.Collector
{
    internal class InfoBuilder
    {
        #region Fields

        /// <summary>
        /// Captured once when the type initializes; every entry reuses it for the process name and
        /// id.
        /// </summary>
        static Process CurrentProcess = Process.GetCurrentProcess();

        #endregion

        #region Properties

        /// <summary>
        /// Read again on each access, so every call sees the request bound to the calling thread.
        /// </summary>
        private static HttpContext Context
        {
            get { return HttpContext.Current; }
        }
        
        #endregion

        #region Methods

        /// <summary>
        /// Returns null, building nothing, when strategy.LogInRelease is false and Helper.IsDebug
        /// reports false. MemoryQueue.Enqueue ignores a null entry.
        /// </summary>
        internal static LogInfo BuildLogInfo(LogLevel level, string categoryName, string message, LogStrategy strategy)
        {
            if (!strategy.LogInRelease && !Helper.IsDebug()) return null;

            LogInfo info = new LogInfo();
            info.Message = message;
            info.LogLevel = level;
            BuildBasicInfo(info);
            // A null exception makes BuildLocationInfo walk the current call stack to find the
            // calling method.
            info.LocationInfo = BuildLocationInfo(null, strategy.IncludeInfoStrategy);
            info.HttpContextInfo = BuildHttpContextInfo(strategy.IncludeInfoStrategy);

            // This must run after BuildBasicInfo, which sets CategoryName to the type name, here
            // LogInfo. A non-empty caller category replaces that default; a null or empty one
            // keeps it.
            if (!string.IsNullOrEmpty(categoryName))
                info.CategoryName = categoryName;

            return info;
        }

        /// <summary>
        /// Unlike BuildLogInfo, there is no release or debug check here, so an ExceptionInfo is
        /// always returned. Location comes from the exception's TargetSite when it has one.
        /// </summary>
        internal static ExceptionInfo BuildExceptionInfo(Exception exception, ExceptionHandleStrategy strategy)
        {
            ExceptionInfo info = new ExceptionInfo();
            info.Exception = exception;
            BuildBasicInfo(info);
            info.LocationInfo = BuildLocationInfo(info.Exception, strategy.IncludeInfoStrategy);
            info.HttpContextInfo = BuildHttpContextInfo(strategy.IncludeInfoStrategy);
            return info;
        }

        /// <summary>
        /// Reads the request's trace data by invoking TraceContext's non-public GetData method
        /// through reflection. It then removes each table whose IncludeInfo flag in the
        /// AspNetTraceLog configuration is off. Returns null when there is no context or trace,
        /// when the method is not found, or when it returns something other than a DataSet.
        /// </summary>
        internal static AspNetTraceInfo BuildAspNetTraceInfo()
        {
            if (Context == null || Context.Trace == null)
                return null;
            // BuildBasicInfo runs before the null checks that follow, so its work is discarded
            // whenever one of them returns null.
            AspNetTraceInfo info = new AspNetTraceInfo();
            BuildBasicInfo(info);
            TraceContext traceCtx = HttpContext.Current.Trace;
            if (traceCtx == null)
                return null;
            MethodInfo getDataMethod = traceCtx.GetType().GetMethod("GetData", BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.InvokeMethod);
            if (getDataMethod == null)
                return null;
            DataSet ds = getDataMethod.Invoke(traceCtx, null) as DataSet;
            if (ds == null)
                return null;
            // info.Data and ds are the same object, so the table removals below change what the
            // entity carries.
            info.Data = ds;
            if (!ConfigProvider.PerformanceModule.AspNetTraceLog.IncludeInfo.Trace_Application_State)
                ds.Tables.Remove("Trace_Application_State");
            if (!ConfigProvider.PerformanceModule.AspNetTraceLog.IncludeInfo.Trace_Control_Tree)
                ds.Tables.Remove("Trace_Control_Tree");
            if (!ConfigProvider.PerformanceModule.AspNetTraceLog.IncludeInfo.Trace_Form_Collection)
                ds.Tables.Remove("Trace_Form_Collection");
            if (!ConfigProvider.PerformanceModule.AspNetTraceLog.IncludeInfo.Trace_Headers_Collection)
                ds.Tables.Remove("Trace_Headers_Collection");
            if (!ConfigProvider.PerformanceModule.AspNetTraceLog.IncludeInfo.Trace_Querystring_Collection)
                ds.Tables.Remove("Trace_Querystring_Collection");
            if (!ConfigProvider.PerformanceModule.AspNetTraceLog.IncludeInfo.Trace_Request)
                ds.Tables.Remove("Trace_Request");
            if (!ConfigProvider.PerformanceModule.AspNetTraceLog.IncludeInfo.Trace_Request_Cookies_Collection)
                ds.Tables.Remove("Trace_Request_Cookies_Collection");
            if (!ConfigProvider.PerformanceModule.AspNetTraceLog.IncludeInfo.Trace_Response_Cookies_Collection)
                ds.Tables.Remove("Trace_Response_Cookies_Collection");
            if (!ConfigProvider.PerformanceModule.AspNetTraceLog.IncludeInfo.Trace_Response_Headers_Collection)
                ds.Tables.Remove("Trace_Response_Headers_Collection");
            if (!ConfigProvider.PerformanceModule.AspNetTraceLog.IncludeInfo.Trace_Server_Variables)
                ds.Tables.Remove("Trace_Server_Variables");
            if (!ConfigProvider.PerformanceModule.AspNetTraceLog.IncludeInfo.Trace_Session_State)
                ds.Tables.Remove("Trace_Session_State");
            if (!ConfigProvider.PerformanceModule.AspNetTraceLog.IncludeInfo.Trace_Trace_Information)
                ds.Tables.Remove("Trace_Trace_Information");
            return info;
        }

        /// <summary>
        /// Fills the fields every entity shares. ID is a new random Guid and the time is the
        /// server's local time. CategoryName defaults to the concrete type name. The machine
        /// address comes from the Local_Addr server variable, followed by the URL host, the request
        /// path and the configured website name.
        /// </summary>
        private static void BuildBasicInfo(AbstractInfo basicInfo)
        {
            basicInfo.ID = Guid.NewGuid();
            basicInfo.WebServerTime = DateTime.Now;
            basicInfo.CategoryName = basicInfo.GetType().Name;
            basicInfo.MachineIP = Context.Request.ServerVariables["Local_Addr"];
            basicInfo.DomainName = Context.Request.Url.Host;
            basicInfo.PageName = Context.Request.Path.ToString();
            basicInfo.WebsiteName = ConfigProvider.Common.WebsiteName;
            // Set only when the pipeline stored a value under ConfigProvider.RequestIdentityKey in
            // HttpContext.Items. The direct cast requires that value to be a boxed Guid.
            if (Context.Items.Contains(ConfigProvider.RequestIdentityKey))
                basicInfo.RequestIdentity = (Guid)Context.Items[ConfigProvider.RequestIdentityKey];
        }

        /// <summary>
        /// Combines hosting data (site name, physical and virtual paths, machine, AppDomain, thread
        /// and process) with the assembly, module, type and method of the code that triggered the
        /// entry.
        /// </summary>
        private static LocationInfo BuildLocationInfo(Exception exception, IncludeInfoStrategy includeInfoStrategy)
        {
            LocationInfo locationInfo = new LocationInfo();
            locationInfo.MachineIP = Context.Request.ServerVariables["Local_Addr"];
            locationInfo.HostSiteName = HostingEnvironment.SiteName;
            locationInfo.HostApplicationPhysicalPath = HostingEnvironment.ApplicationPhysicalPath;
            locationInfo.HostApplicationVirtualPath = HostingEnvironment.ApplicationVirtualPath;
            locationInfo.MachineName = Context.Server.MachineName;
            if (AppDomain.CurrentDomain != null)
                locationInfo.AppDomainName = AppDomain.CurrentDomain.FriendlyName;
            if (Thread.CurrentThread != null)
                locationInfo.ManagedThreadId = Thread.CurrentThread.ManagedThreadId;
            locationInfo.ProcessName = CurrentProcess.ProcessName;
            locationInfo.ProcessId = CurrentProcess.Id;
            MethodBase targetMethod = null;
            // When there is an exception, the method that threw it is used, and this branch never
            // assigns StackTrace.
            if (exception != null && exception.TargetSite != null)
            {
                targetMethod = exception.TargetSite;
            }
            else
            {
                StackTrace trace = new StackTrace();
                StackTrace filteredTrace = null;
                StackFrame[] frames = trace.GetFrames();
                StackFrame targetFrame = null;
                // Frame 0 is this method. Suppose a page calls a Framework method that calls
                // BuildLogInfo. Frames 0 to 2 are then BuildLocationInfo, BuildLogInfo and the
                // Framework method, so i reaches 3 and the page method becomes the target.
                for (int i = 0; i < frames.Length; i++)
                {
                    if (frames[i].GetMethod().ReflectedType != typeof(Framework)
                        && frames[i].GetMethod().ReflectedType != typeof(InfoBuilder))
                    {
                        targetFrame = frames[i];
                        // This trace is built in the same method as the first one, so skipping i
                        // frames starts it at that same call site. The true argument asks for file
                        // and line data where symbols allow.
                        filteredTrace = new StackTrace(i, true);
                        break;
                    }
                }
                targetMethod = targetFrame.GetMethod();
                // When the strategy leaves the stack trace out, an empty string is stored instead
                // of leaving the field unset.
                if (includeInfoStrategy.IncludeStackTrace)
                    locationInfo.StackTrace = filteredTrace.ToString();
                else
                    locationInfo.StackTrace = string.Empty;
            }
            if (targetMethod != null)
            {
                locationInfo.AssemblyName = targetMethod.Module.Assembly.ToString();
                locationInfo.ModuleName = targetMethod.Module.ToString();
                locationInfo.TypeName = targetMethod.ReflectedType.ToString();
                locationInfo.MethodName = targetMethod.ToString();
            }
            return locationInfo;
        }

        /// <summary>
        /// Copies request details into an HttpContextInfo. Each optional collection is created only
        /// when its strategy flag is on, so an excluded collection stays null.
        /// </summary>
        private static HttpContextInfo BuildHttpContextInfo(IncludeInfoStrategy includeInfoStrategy)
        {
            HttpContextInfo info = new HttpContextInfo();
            HttpRequest request = Context.Request;
            if (request != null)
            {
                try
                {
                    // LogonUserIdentity throws NotImplementedException on some hosts. In that case
                    // the Windows identity of the current thread is recorded instead.
                    info.LogonUser = request.LogonUserIdentity.Name;
                }
                catch (NotImplementedException)
                {
                    info.LogonUser = System.Security.Principal.WindowsIdentity.GetCurrent().Name;
                }
                info.HttpMethod = request.HttpMethod;
                info.URL = request.Url.ToString();
                info.URLReferrer = request.UrlReferrer == null ? string.Empty : request.UrlReferrer.ToString();
                if (includeInfoStrategy.IncludeQueryStrings)
                {
                    info.QueryStrings = new NameValueCollection();
                    // Adding copies the entries into a new collection, so the stored info does not
                    // hold the request's own collection.
                    info.QueryStrings.Add(request.QueryString);
                }
                if (includeInfoStrategy.IncludeForms)
                {
                    info.Forms = new NameValueCollection();
                    info.Forms.Add(request.Form);
                }
                if (includeInfoStrategy.IncludeServerVariables)
                {
                    info.ServerVariables = new NameValueCollection();
                    for (int i = 0; i < request.ServerVariables.Count; i++)
                    {
                        // ALL_RAW and ALL_HTTP each repeat the full set of request headers in one
                        // value, so they are skipped. Variables with null or empty values are
                        // skipped too.
                        if (string.Compare(request.ServerVariables.GetKey(i), "ALL_RAW", true) != 0
                            && string.Compare(request.ServerVariables.GetKey(i), "ALL_HTTP", true) != 0
                            && !String.IsNullOrEmpty(request.ServerVariables[i]))
                            info.ServerVariables.Add(request.ServerVariables.GetKey(i), request.ServerVariables[i]);
                    }
                }
                if (includeInfoStrategy.IncludeRequestCookies)
                {
                    HttpCookieCollection cCol = request.Cookies;
                    // When the request has no cookies, RequestCookies stays null rather than
                    // becoming an empty collection.
                    if (cCol != null && cCol.Count > 0)
                    {
                        info.RequestCookies = new NameValueCollection();
                        // NameValueCollection.Add appends, so two cookies with the same name end
                        // up as one key with both values.
                        for (int i = 0; i < cCol.Count; i++)
                            info.RequestCookies.Add(cCol[i].Name, cCol[i].Value);
                    }
                }
            }
            HttpResponse response = Context.Response;
            // Response cookies are read whether or not the request section above ran.
            if (response != null && includeInfoStrategy.IncludeResponseCookies)
            {
                HttpCookieCollection cCol = response.Cookies;
                if (cCol != null && cCol.Count > 0)
                {
                    info.ResponseCookies = new NameValueCollection();
                    for (int i = 0; i < cCol.Count; i++)
                        info.ResponseCookies.Add(cCol[i].Name, cCol[i].Value);
                }
            }
            return info;
        }

        #endregion
    }
}
