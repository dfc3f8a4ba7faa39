/*
 * Holds the collector's settings in static fields, grouped in nested static classes that each
 * start with a default. Init fills these fields from an XML file while it runs inside an ASP.NET
 * request. Init first resolves the file path, which an appSettings entry may replace. It then
 * registers a cache entry that depends on that file, so an edit raises NeedUpdate through the
 * removal callback, and parses the document section by section. The IncludeInfo strategies are
 * read first because the exception and log strategies look them up by name. Values absent from the
 * file keep whatever the fields held before, so a reload only overwrites what the file states.
 */
using AppInfoCenter.Common.Entity;
using System;
using System.Collections.Generic;
using System.Threading;
using System.Xml;
using System.Web;
using System.Web.Caching;
using System.Configuration;
using System.Runtime.CompilerServices;

namespace AppInfoCenter.Collector
{
    /// <summary>
    /// All state is static and shared across the AppDomain, so every request and thread sees the
    /// same settings, and one Init call changes them for all.
    /// </summary>
    public class ConfigProvider
    {
        /// <summary>
        /// Set to 1 by the cache removal callback when the file-watch entry leaves the cache.
        /// Interlocked.Exchange makes the store atomic. Init neither reads nor resets it.
        /// </summary>
        internal static Int32 NeedUpdate = 0;
        /// <summary>
        /// Key names exposed to the rest of the assembly; Init does not read these four.
        /// </summary>
        internal static readonly string RequestIdentityKey = "RequestIdentity";
        internal static readonly string RequestStopwatchKey = "RequestStopwatch";
        internal static readonly string RequestAspNetTraceFlagKey = "RequestAspNetTraceFlag";
        internal static readonly string CacheExceptionIdentityKey = "ExceptionIdentity";

        /// <summary>
        /// Key of the cache entry that serves as a file watch. Its stored value is an empty string;
        /// only its file dependency and removal callback matter.
        /// </summary>
        private static readonly string CacheAppInfoCenterConfigFilePathDependencyKey = "CacheAppInfoCenterConfigFilePathDependency";
        /// <summary>
        /// appSettings key whose value, when present, replaces the config file path below.
        /// </summary>
        private static readonly string WebConfigAppInfoCenterConfigFilePathKey = "AppInfoCenterConfigFilePath";
        /// <summary>
        /// Default virtual path, mapped to a physical path by Server.MapPath in Init. Once an
        /// appSettings value replaces it, the new path stays for the rest of the process, because
        /// nothing restores the default.
        /// </summary>
        private static string AppInfoCenterConfigFilePath = "~/Config/AppInfoCenter.config";

        /// <summary>
        /// Master switch taken from the root element's Enabled attribute. Text other than true or
        /// false (case-insensitive, surrounding spaces allowed) sets it to false, because
        /// Boolean.TryParse writes false on failure.
        /// </summary>
        internal static Boolean Enabled = true;
        /// <summary>
        /// Named flag sets read from the IncludeInfo section. Exception and log strategies pick
        /// entries out of this list by name while Init runs, so it must be filled before those
        /// sections.
        /// </summary>
        internal static List<IncludeInfoStrategy> IncludeInfoStrategyList = new List<IncludeInfoStrategy>();

        /// <summary>
        /// Removal callback for the file-watch cache entry. The reason argument is not checked, so
        /// any removal raises the flag: a file change, the cache trimming the entry, or an explicit
        /// remove.
        /// </summary>
        private static void AppInfoCenterConfigFileUpdated(string key, object value, CacheItemRemovedReason reason)
        {
            Interlocked.Exchange(ref NeedUpdate, 1);
        }


        /// <summary>
        /// Synchronized on a static method locks on the ConfigProvider type. Two concurrent Init
        /// calls therefore run one after the other rather than clearing and filling the same lists
        /// at the same time.
        /// </summary>
        [MethodImpl(MethodImplOptions.Synchronized)]
        internal static void Init()
        {
            // Needs a live request, because MapPath and the Cache come from HttpContext. Without
            // one, Init returns and every field keeps its current value.
            if (HttpContext.Current == null || HttpContext.Current.Server == null || HttpContext.Current.Cache == null)
            {
                return;
            }
            if (ConfigurationManager.AppSettings[WebConfigAppInfoCenterConfigFilePathKey] != null)
            {
                AppInfoCenterConfigFilePath = ConfigurationManager.AppSettings[WebConfigAppInfoCenterConfigFilePathKey];
            }
            // Example: with no appSettings entry and the application rooted at C:\site,
            // ~/Config/AppInfoCenter.config maps to C:\site\Config\AppInfoCenter.config.
            String filePath = HttpContext.Current.Server.MapPath(AppInfoCenterConfigFilePath);
            // Insert replaces any earlier entry under the same key, so repeated Init calls keep
            // one watch on the current path. The watch is registered before the file is loaded, so
            // an edit made after a failed parse below still raises NeedUpdate.
            HttpContext.Current.Cache.Insert(CacheAppInfoCenterConfigFilePathDependencyKey, "", new CacheDependency(filePath),
                                          Cache.NoAbsoluteExpiration,
                                          Cache.NoSlidingExpiration,
                                          CacheItemPriority.Normal,
                                          new CacheItemRemovedCallback(AppInfoCenterConfigFileUpdated));
            #region 解析文件
            XmlDocument xDoc = new XmlDocument();
            // Load throws on a missing or malformed file, and nothing here catches it. The
            // exception then leaves Init before any field has been changed.
            xDoc.Load(filePath);
            // The document element must be named AppInfoCenter; otherwise Init returns and the
            // previous settings stay in force.
            XmlNode xRoot = xDoc.SelectSingleNode("AppInfoCenter");
            if (xRoot == null)
            {
                return;
            }

            if (xRoot.Attributes["Enabled"] != null)
            {
                // Boolean.TryParse writes false when the text does not parse, so Enabled="1" or
                // Enabled="yes" turns the collector off instead of keeping the default true. The
                // same holds for every TryParse into a field below; Int32.TryParse falls back to 0
                // instead.
                Boolean.TryParse(xRoot.Attributes["Enabled"].InnerText, out ConfigProvider.Enabled);
            }

            //IncludeInfoStrategy list
            XmlNode xnIncludeInfo = xRoot.SelectSingleNode("IncludeInfo");
            // The list is cleared only when an IncludeInfo element exists. Without that element,
            // the strategies from an earlier load remain.
            if (xnIncludeInfo != null)
            {
                XmlNodeList xnStrategyList = xnIncludeInfo.SelectNodes("Strategy");
                IncludeInfoStrategyList.Clear();
                foreach (XmlNode xnStrategy in xnStrategyList)
                {
                    if (xnStrategy is XmlComment)
                    {
                        continue;
                    }
                    // Every flag starts false, so an attribute left out of a Strategy element
                    // means that kind of data is excluded.
                    IncludeInfoStrategy iiStrategy = new IncludeInfoStrategy()
                    {
                        IncludeForms = false,
                        IncludeQueryStrings = false,
                        IncludeRequestCookies = false,
                        IncludeResponseCookies = false,
                        IncludeServerVariables = false,
                        IncludeStackTrace = false,
                    };
                    if (xnStrategy.Attributes["Name"] != null)
                    {
                        // Names are not checked for uniqueness. Later lookups by name take the
                        // first strategy with a matching name.
                        iiStrategy.Name = xnStrategy.Attributes["Name"].InnerText;
                    }
                    if (xnStrategy.Attributes["IncludeForms"] != null)
                    {
                        Boolean.TryParse(xnStrategy.Attributes["IncludeForms"].InnerText, out iiStrategy.IncludeForms);
                    }
                    if (xnStrategy.Attributes["IncludeQueryStrings"] != null)
                    {
                        Boolean.TryParse(xnStrategy.Attributes["IncludeQueryStrings"].InnerText, out iiStrategy.IncludeQueryStrings);
                    }
                    if (xnStrategy.Attributes["IncludeRequestCookies"] != null)
                    {
                        Boolean.TryParse(xnStrategy.Attributes["IncludeRequestCookies"].InnerText, out iiStrategy.IncludeRequestCookies);
                    }
                    if (xnStrategy.Attributes["IncludeResponseCookies"] != null)
                    {
                        Boolean.TryParse(xnStrategy.Attributes["IncludeResponseCookies"].InnerText, out iiStrategy.IncludeResponseCookies);
                    }
                    if (xnStrategy.Attributes["IncludeServerVariables"] != null)
                    {
                        Boolean.TryParse(xnStrategy.Attributes["IncludeServerVariables"].InnerText, out iiStrategy.IncludeServerVariables);
                    }
                    if (xnStrategy.Attributes["IncludeStackTrace"] != null)
                    {
                        Boolean.TryParse(xnStrategy.Attributes["IncludeStackTrace"].InnerText, out iiStrategy.IncludeStackTrace);
                    }
                    IncludeInfoStrategyList.Add(iiStrategy);
                }

            }

            #region 通用配置部分
            XmlNode xCommon = xRoot.SelectSingleNode("Common");
            if (xCommon != null)
            {
                if (xCommon.SelectSingleNode("RemoteServiceUrl") != null)
                {
                    Common.RemoteServiceUrl = xCommon.SelectSingleNode("RemoteServiceUrl").InnerText;
                }
                // WebsiteName falls back to the hosting site name only when Common exists without
                // a WebsiteName element. With no Common element at all, it keeps its previous
                // value, which is initially empty.
                if (xCommon.SelectSingleNode("WebsiteName") != null)
                {
                    Common.WebsiteName = xCommon.SelectSingleNode("WebsiteName").InnerText;
                }
                else
                {
                    Common.WebsiteName = System.Web.Hosting.HostingEnvironment.SiteName;
                }
                if (xCommon.SelectSingleNode("SaveToLocalWhenServiceUnavailable") != null)
                {
                    Boolean.TryParse(xCommon.SelectSingleNode("SaveToLocalWhenServiceUnavailable").InnerText, out Common.SaveToLocalWhenServiceUnavailable);
                }
                if (xCommon.SelectSingleNode("EmbedInfoToPage") != null)
                {
                    Boolean.TryParse(xCommon.SelectSingleNode("EmbedInfoToPage").InnerText, out Common.EmbedInfoToPage);
                }
                if (xCommon.SelectSingleNode("LocalMemoryQueuePath") != null)
                {
                    // The element text goes through MapPath, while the built-in default path is
                    // never mapped. MapPath resolves relative text against the current request's
                    // path, so a ~/ prefix is what fixes the location to the application root.
                    Common.LocalMemoryQueuePath = HttpContext.Current.Server.MapPath(xCommon.SelectSingleNode("LocalMemoryQueuePath").InnerText);
                }
                if (xCommon.SelectSingleNode("MemoryQueueCheckInterval") != null)
                {
                    // A non-numeric value sets the interval to 0 rather than keeping 100, because
                    // Int32.TryParse writes 0 on failure.
                    Int32.TryParse(xCommon.SelectSingleNode("MemoryQueueCheckInterval").InnerText, out Common.MemoryQueueCheckInterval);
                }
                if (xCommon.SelectSingleNode("MemoryQueueCheckIntervalWhenServiceUnavailable") != null)
                {
                    Int32.TryParse(xCommon.SelectSingleNode("MemoryQueueCheckIntervalWhenServiceUnavailable").InnerText, out Common.MemoryQueueCheckIntervalWhenServiceUnavailable);
                }
                if (xCommon.SelectSingleNode("WorkThreadCount") != null)
                {
                    // Example: WorkThreadCount containing "four" sets the count to 0, not to the
                    // processor-count default.
                    Int32.TryParse(xCommon.SelectSingleNode("WorkThreadCount").InnerText, out Common.WorkThreadCount);
                }
            }
            #endregion

            #region 异常处理模块配置部分
            XmlNode xException = xRoot.SelectSingleNode("ExceptionModule");
            if (xException != null)
            {
                if (xException.Attributes["Enabled"] != null)
                {
                    // These settings are attributes on the ExceptionModule element itself, whereas
                    // the Common settings above are child elements whose text is parsed.
                    Boolean.TryParse(xException.Attributes["Enabled"].InnerText, out ExceptionModule.Enabled);
                }
                if (xException.Attributes["SubmitToServerBatchSize"] != null)
                {
                    Int32.TryParse(xException.Attributes["SubmitToServerBatchSize"].InnerText, out ExceptionModule.SubmitToServerBatchSize);
                }
                if (xException.Attributes["MemoryQueueMaxCount"] != null)
                {
                    Int32.TryParse(xException.Attributes["MemoryQueueMaxCount"].InnerText, out ExceptionModule.MemoryQueueMaxCount);
                }
                if (xException.Attributes["Combine"] != null)
                {
                    Boolean.TryParse(xException.Attributes["Combine"].InnerText, out ExceptionModule.Combine);
                }
                if (xException.Attributes["CombineResetInterval"] != null)
                {
                    Int32.TryParse(xException.Attributes["CombineResetInterval"].InnerText, out ExceptionModule.CombineResetInterval);
                }


                //未处理异常部分
                XmlNode xnUnhandledException = xException.SelectSingleNode("UnhandledException");
                if (xnUnhandledException != null)
                {

                    if (xnUnhandledException.Attributes["CategoryName"] != null)
                    {
                        ExceptionModule.UnhandledException.CategoryName = xnUnhandledException.Attributes["CategoryName"].InnerText;
                    }
                    XmlNode xnExceptionHandleStrategyMapping = xnUnhandledException.SelectSingleNode("ExceptionHandleStrategyMapping");
                    if (xnExceptionHandleStrategyMapping != null)
                    {
                        XmlNodeList xnMappingList = xnExceptionHandleStrategyMapping.SelectNodes("Mapping");
                        // The dictionary is cleared only when an ExceptionHandleStrategyMapping
                        // element exists, so removing that element keeps the old mappings.
                        ExceptionModule.UnhandledException.ExceptionHandleStrategyMappingList.Clear();
                        foreach (XmlNode xnMapping in xnMappingList)
                        {
                            if (xnMapping is XmlComment)
                            {
                                continue;
                            }
                            ExceptionHandleStrategyMapping mapping = new ExceptionHandleStrategyMapping();
                            if (xnMapping.Attributes["ExceptionType"] != null)
                            {
                                mapping.ExceptionType = xnMapping.Attributes["ExceptionType"].InnerText;
                            }
                            if (xnMapping.Attributes["MappedStrategyName"] != null)
                            {
                                mapping.StrategyName = xnMapping.Attributes["MappedStrategyName"].InnerText;
                            }
                            // Keyed by the ExceptionType text, and a repeated type keeps its first
                            // Mapping. Example: two Mappings for the same type that name
                            // strategies A then B leave the type mapped to A.
                            if (!ExceptionModule.UnhandledException.ExceptionHandleStrategyMappingList.ContainsKey(mapping.ExceptionType))
                            {
                                ExceptionModule.UnhandledException.ExceptionHandleStrategyMappingList.Add(mapping.ExceptionType, mapping);
                            }
                        }
                    }
                }

                //已处理异常部分
                XmlNode xnHandledException = xException.SelectSingleNode("HandledException");
                if (xnHandledException != null)
                {
                    if (xnHandledException.Attributes["CategoryName"] != null)
                    {
                        ExceptionModule.HandledException.CategoryName = xnHandledException.Attributes["CategoryName"].InnerText;
                    }
                    XmlNode xnExceptionHandleStrategyMapping = xnHandledException.SelectSingleNode("ExceptionHandleStrategyMapping");
                    if (xnExceptionHandleStrategyMapping != null)
                    {
                        XmlNodeList xnMappingList = xnExceptionHandleStrategyMapping.SelectNodes("Mapping");
                        // Same rules as the unhandled mappings: the dictionary is cleared only
                        // when the element exists, and the first Mapping per exception type wins.
                        ExceptionModule.HandledException.ExceptionHandleStrategyMappingList.Clear();
                        foreach (XmlNode xnMapping in xnMappingList)
                        {
                            if (xnMapping is XmlComment)
                            {
                                continue;
                            }
                            ExceptionHandleStrategyMapping mapping = new ExceptionHandleStrategyMapping();
                            if (xnMapping.Attributes["ExceptionType"] != null)
                            {
                                mapping.ExceptionType = xnMapping.Attributes["ExceptionType"].InnerText;
                            }
                            if (xnMapping.Attributes["MappedStrategyName"] != null)
                            {
                                mapping.StrategyName = xnMapping.Attributes["MappedStrategyName"].InnerText;
                            }
                            if (!ExceptionModule.HandledException.ExceptionHandleStrategyMappingList.ContainsKey(mapping.ExceptionType))
                            {
                                ExceptionModule.HandledException.ExceptionHandleStrategyMappingList.Add(mapping.ExceptionType, mapping);
                            }
                        }
                    }
                }

                //异常处理策略部分
                XmlNode xnHandleStrategy = xException.SelectSingleNode("HandleStrategy");
                if (xnHandleStrategy != null)
                {
                    // DefaultRedirectUrl is read before the strategies because each new strategy
                    // copies it as its starting RedirectUrl. Reading it afterwards would leave the
                    // strategies holding the previous default.
                    if (xnHandleStrategy.Attributes["DefaultRedirectUrl"] != null)
                    {
                        ExceptionModule.HandleStrategy.DefaultRedirectUrl = xnHandleStrategy.Attributes["DefaultRedirectUrl"].InnerText;
                    }

                    XmlNodeList xnStrategyList = xnHandleStrategy.SelectNodes("Strategy");
                    // Cleared whenever HandleStrategy exists, even if it holds no Strategy
                    // elements, in which case the list ends up empty.
                    ExceptionModule.HandleStrategy.StrategyList.Clear();
                    foreach (XmlNode xnStrategy in xnStrategyList)
                    {
                        if (xnStrategy is XmlComment)
                        {
                            continue;
                        }
                        // Defaults for attributes left out: handled, no redirect, status 200, and
                        // the section's current default redirect URL.
                        ExceptionHandleStrategy strategy = new ExceptionHandleStrategy()
                        {
                            Handle = true,
                            Redirect = false,
                            RedirectUrl = ConfigProvider.ExceptionModule.HandleStrategy.DefaultRedirectUrl,
                            ResponseStatusCode = 200,
                        };
                        // A Strategy without a Name attribute is skipped entirely, because the Add
                        // happens only inside this block.
                        if (xnStrategy.Attributes["Name"] != null)
                        {
                            strategy.Name = xnStrategy.Attributes["Name"].InnerText;
                            // Without an IncludeInfoStrategy attribute, the strategy gets a newly
                            // constructed IncludeInfoStrategy with the type's own defaults, not
                            // the explicit all-false values used in the IncludeInfo section.
                            IncludeInfoStrategy iiStrategy = new IncludeInfoStrategy();
                            if (xnStrategy.Attributes["IncludeInfoStrategy"] != null)
                            {
                                String includeInfoStrategyName = xnStrategy.Attributes["IncludeInfoStrategy"].InnerText;
                                // Find returns the first strategy whose Name matches, or the
                                // type's default value when none matches. A misspelled name
                                // therefore does not fall back to the fresh instance created
                                // above.
                                iiStrategy = IncludeInfoStrategyList.Find(s => s.Name == includeInfoStrategyName);
                            }
                            strategy.IncludeInfoStrategy = iiStrategy;
                            if (xnStrategy.Attributes["RedirectUrl"] != null)
                            {
                                strategy.RedirectUrl = xnStrategy.Attributes["RedirectUrl"].InnerText;
                            }
                            if (xnStrategy.Attributes["Handle"] != null)
                            {
                                Boolean.TryParse(xnStrategy.Attributes["Handle"].InnerText, out strategy.Handle);
                            }
                            if (xnStrategy.Attributes["Redirect"] != null)
                            {
                                Boolean.TryParse(xnStrategy.Attributes["Redirect"].InnerText, out strategy.Redirect);
                            }
                            if (xnStrategy.Attributes["ResponseStatusCode"] != null)
                            {
                                // A non-numeric status code becomes 0, because Int32.TryParse
                                // writes 0 on failure.
                                Int32.TryParse(xnStrategy.Attributes["ResponseStatusCode"].InnerText, out strategy.ResponseStatusCode);
                            }
                            ExceptionModule.HandleStrategy.StrategyList.Add(strategy);
                        }
                    }
                }

            }
            #endregion

            #region 性能模块配置部分
            XmlNode xnPerformance = xRoot.SelectSingleNode("PerformanceModule");
            if (xnPerformance != null)
            {

                //ASP.NET跟踪日志部分节点
                XmlNode xnAspNetTraceLog = xnPerformance.SelectSingleNode("AspNetTraceLog");
                if (xnAspNetTraceLog != null)
                {
                    if (xnAspNetTraceLog.Attributes["Enabled"] != null)
                    {
                        Boolean.TryParse(xnAspNetTraceLog.Attributes["Enabled"].InnerText, out PerformanceModule.AspNetTraceLog.Enabled);
                    }
                    if (xnAspNetTraceLog.Attributes["MemoryQueueMaxCount"] != null)
                    {
                        Int32.TryParse(xnAspNetTraceLog.Attributes["MemoryQueueMaxCount"].InnerText, out PerformanceModule.AspNetTraceLog.MemoryQueueMaxCount);
                    }
                    if (xnAspNetTraceLog.Attributes["SubmitToServerBatchSize"] != null)
                    {
                        Int32.TryParse(xnAspNetTraceLog.Attributes["SubmitToServerBatchSize"].InnerText, out PerformanceModule.AspNetTraceLog.SubmitToServerBatchSize);
                    }
                    if (xnAspNetTraceLog.Attributes["StartDate"] != null)
                    {
                        // DateTime.TryParse reads the text using the current culture. Unparseable
                        // text sets the date to DateTime.MinValue.
                        DateTime.TryParse(xnAspNetTraceLog.Attributes["StartDate"].InnerText, out PerformanceModule.AspNetTraceLog.StartDate);
                    }
                    if (xnAspNetTraceLog.Attributes["EndDate"] != null)
                    {
                        // An unparseable EndDate also becomes DateTime.MinValue, replacing the
                        // MaxValue default rather than keeping it.
                        DateTime.TryParse(xnAspNetTraceLog.Attributes["EndDate"].InnerText, out PerformanceModule.AspNetTraceLog.EndDate);
                    }
                    XmlNode xnTraceIncludeInfo = xnAspNetTraceLog.SelectSingleNode("IncludeInfo");
                    if (xnTraceIncludeInfo != null)
                    {
                        // The trace flags are child elements whose text is parsed. Each defaults
                        // to true, and text that does not parse as a Boolean turns that flag off.
                        if (xnTraceIncludeInfo.SelectSingleNode("Trace_Request") != null)
                        {
                            Boolean.TryParse(xnTraceIncludeInfo.SelectSingleNode("Trace_Request").InnerText, out PerformanceModule.AspNetTraceLog.IncludeInfo.Trace_Request);
                        }
                        if (xnTraceIncludeInfo.SelectSingleNode("Trace_Control_Tree") != null)
                        {
                            Boolean.TryParse(xnTraceIncludeInfo.SelectSingleNode("Trace_Control_Tree").InnerText, out PerformanceModule.AspNetTraceLog.IncludeInfo.Trace_Control_Tree);
                        }
                        if (xnTraceIncludeInfo.SelectSingleNode("Trace_Session_State") != null)
                        {
                            Boolean.TryParse(xnTraceIncludeInfo.SelectSingleNode("Trace_Session_State").InnerText, out PerformanceModule.AspNetTraceLog.IncludeInfo.Trace_Session_State);
                        }
                        if (xnTraceIncludeInfo.SelectSingleNode("Trace_Application_State") != null)
                        {
                            Boolean.TryParse(xnTraceIncludeInfo.SelectSingleNode("Trace_Application_State").InnerText, out PerformanceModule.AspNetTraceLog.IncludeInfo.Trace_Application_State);
                        }
                        if (xnTraceIncludeInfo.SelectSingleNode("Trace_Request_Cookies_Collection") != null)
                        {
                            Boolean.TryParse(xnTraceIncludeInfo.SelectSingleNode("Trace_Request_Cookies_Collection").InnerText, out PerformanceModule.AspNetTraceLog.IncludeInfo.Trace_Request_Cookies_Collection);
                        }
                        if (xnTraceIncludeInfo.SelectSingleNode("Trace_Response_Cookies_Collection") != null)
                        {
                            Boolean.TryParse(xnTraceIncludeInfo.SelectSingleNode("Trace_Response_Cookies_Collection").InnerText, out PerformanceModule.AspNetTraceLog.IncludeInfo.Trace_Response_Cookies_Collection);
                        }
                        if (xnTraceIncludeInfo.SelectSingleNode("Trace_Headers_Collection") != null)
                        {
                            Boolean.TryParse(xnTraceIncludeInfo.SelectSingleNode("Trace_Headers_Collection").InnerText, out PerformanceModule.AspNetTraceLog.IncludeInfo.Trace_Headers_Collection);
                        }
                        if (xnTraceIncludeInfo.SelectSingleNode("Trace_Response_Headers_Collection") != null)
                        {
                            Boolean.TryParse(xnTraceIncludeInfo.SelectSingleNode("Trace_Response_Headers_Collection").InnerText, out PerformanceModule.AspNetTraceLog.IncludeInfo.Trace_Response_Headers_Collection);
                        }
                        if (xnTraceIncludeInfo.SelectSingleNode("Trace_Form_Collection") != null)
                        {
                            Boolean.TryParse(xnTraceIncludeInfo.SelectSingleNode("Trace_Form_Collection").InnerText, out PerformanceModule.AspNetTraceLog.IncludeInfo.Trace_Form_Collection);
                        }
                        if (xnTraceIncludeInfo.SelectSingleNode("Trace_Querystring_Collection") != null)
                        {
                            Boolean.TryParse(xnTraceIncludeInfo.SelectSingleNode("Trace_Querystring_Collection").InnerText, out PerformanceModule.AspNetTraceLog.IncludeInfo.Trace_Querystring_Collection);
                        }
                        if (xnTraceIncludeInfo.SelectSingleNode("Trace_Trace_Information") != null)
                        {
                            Boolean.TryParse(xnTraceIncludeInfo.SelectSingleNode("Trace_Trace_Information").InnerText, out PerformanceModule.AspNetTraceLog.IncludeInfo.Trace_Trace_Information);
                        }
                        if (xnTraceIncludeInfo.SelectSingleNode("Trace_Server_Variables") != null)
                        {
                            Boolean.TryParse(xnTraceIncludeInfo.SelectSingleNode("Trace_Server_Variables").InnerText, out PerformanceModule.AspNetTraceLog.IncludeInfo.Trace_Server_Variables);
                        }
                    }

                    XmlNode xnIncludes = xnAspNetTraceLog.SelectSingleNode("Includes");
                    // Includes is cleared whenever AspNetTraceLog exists, even without an Includes
                    // element. This differs from the strategy lists above, which are cleared only
                    // when their own container element exists.
                    PerformanceModule.AspNetTraceLog.Includes.Clear();
                    if (xnIncludes != null)
                    {
                        XmlNodeList xnItems = xnIncludes.SelectNodes("Item");
                        foreach (XmlNode xnItem in xnItems)
                        {
                            if (xnItem is XmlComment)
                            {
                                continue;
                            }
                            // Items are stored as raw inner text in file order; duplicates and
                            // empty strings are kept.
                            PerformanceModule.AspNetTraceLog.Includes.Add(xnItem.InnerText);
                        }

                    }
                    XmlNode xnExcludes = xnAspNetTraceLog.SelectSingleNode("Excludes");
                    // Excludes follows the same rule: any AspNetTraceLog element empties it, and
                    // then it is refilled from the Excludes items.
                    PerformanceModule.AspNetTraceLog.Excludes.Clear();
                    if (xnExcludes != null)
                    {
                        XmlNodeList xnItems = xnExcludes.SelectNodes("Item");
                        foreach (XmlNode xnItem in xnItems)
                        {
                            if (xnItem is XmlComment)
                            {
                                continue;
                            }
                            PerformanceModule.AspNetTraceLog.Excludes.Add(xnItem.InnerText);
                        }

                    }
                }

                //系统性能部分节点
                XmlNode xnHealthHandler = xnPerformance.SelectSingleNode("HealthHandler");
                if (xnHealthHandler != null)
                {
                    XmlNode xnItems = xnHealthHandler.SelectSingleNode("Items");
                    if (xnItems != null)
                    {
                        // RefreshInterval is an attribute on Items, not on HealthHandler, so it is
                        // read only when an Items element exists.
                        if (xnItems.Attributes["RefreshInterval"] != null)
                        {
                            Int32.TryParse(xnItems.Attributes["RefreshInterval"].InnerText, out PerformanceModule.HealthHandler.RefreshInterval);
                        }

                        var xnItemList = xnItems.SelectNodes("Item");
                        // Cleared only when Items exists; otherwise the counters from an earlier
                        // load remain.
                        PerformanceModule.HealthHandler.PerformanceCounterItems.Clear();
                        foreach (XmlNode xnItem in xnItemList)
                        {
                            if (xnItem is XmlComment)
                            {
                                continue;
                            }
                            PerformanceCounterItem pItem = new PerformanceCounterItem();
                            if (xnItem.Attributes["CategoryName"] != null)
                            {
                                pItem.CategoryName = xnItem.Attributes["CategoryName"].InnerText;
                            }
                            if (xnItem.Attributes["InstanceName"] != null)
                            {
                                pItem.InstanceName = xnItem.Attributes["InstanceName"].InnerText;
                            }
                            if (xnItem.Attributes["CounterName"] != null)
                            {
                                pItem.CounterName = xnItem.Attributes["CounterName"].InnerText;
                            }
                            // An Item is kept only when all three names are non-empty. For
                            // example, an Item without InstanceName is dropped rather than added
                            // with a blank instance.
                            if (!String.IsNullOrEmpty(pItem.CategoryName)
                                && !String.IsNullOrEmpty(pItem.CounterName)
                                && !String.IsNullOrEmpty(pItem.InstanceName))
                            {
                                PerformanceModule.HealthHandler.PerformanceCounterItems.Add(pItem);
                            }
                        }
                    }
                }
            }
            #endregion

            #region 日志模块配置部分
            XmlNode xnLog = xRoot.SelectSingleNode("LogModule");
            if (xnLog != null)
            {
                if (xnLog.Attributes["Enabled"] != null)
                {
                    Boolean.TryParse(xnLog.Attributes["Enabled"].InnerText, out LogModule.Enabled);
                }
                if (xnLog.Attributes["SubmitToServerBatchSize"] != null)
                {
                    Int32.TryParse(xnLog.Attributes["SubmitToServerBatchSize"].InnerText, out LogModule.SubmitToServerBatchSize);
                }
                if (xnLog.Attributes["MemoryQueueMaxCount"] != null)
                {
                    Int32.TryParse(xnLog.Attributes["MemoryQueueMaxCount"].InnerText, out LogModule.MemoryQueueMaxCount);
                }
                if (xnLog.Attributes["DefaultLogLevel"] != null)
                {
                    // Enum.Parse here is case-sensitive and accepts a member name or a number; a
                    // number with no named member still parses. Text it rejects throws, and the
                    // empty catch then leaves DefaultLogLevel at its previous value. Example:
                    // "info" in lower case keeps Info, unlike the TryParse fields, which drop to
                    // false or 0.
                    try
                    {
                        LogModule.DefaultLogLevel = (LogLevel)Enum.Parse(typeof(LogLevel), xnLog.Attributes["DefaultLogLevel"].InnerText);
                    }
                    catch { }
                }
                if (xnLog.Attributes["DefaultCategoryName"] != null)
                {
                    LogModule.DefaultCategoryName = xnLog.Attributes["DefaultCategoryName"].InnerText;
                }
                if (xnLog.Attributes["DefaultPerformanceLogCategoryName"] != null)
                {
                    LogModule.DefaultPerformanceLogCategoryName = xnLog.Attributes["DefaultPerformanceLogCategoryName"].InnerText;
                }

                XmlNode xnLogStrategy = xnLog.SelectSingleNode("LogStrategy");
                if (xnLogStrategy != null)
                {
                    XmlNodeList xnLogLevelList = xnLogStrategy.SelectNodes("LogLevel");
                    // StrategyList is cleared whenever LogStrategy exists, and a LogLevel element
                    // without a Name attribute is skipped.
                    LogModule.StrategyList.Clear();
                    foreach (XmlNode xnLogLevel in xnLogLevelList)
                    {
                        if (xnLogLevel is XmlComment)
                        {
                            continue;
                        }
                        LogStrategy liStrategy = new LogStrategy();
                        if (xnLogLevel.Attributes["Name"] != null)
                        {
                            liStrategy.Name = xnLogLevel.Attributes["Name"].InnerText;
                            var iiStrategy = new IncludeInfoStrategy();
                            if (xnLogLevel.Attributes["IncludeInfoStrategy"] != null)
                            {
                                String includeInfoStrategyName = xnLogLevel.Attributes["IncludeInfoStrategy"].InnerText;
                                // Same lookup as the exception strategies: the first matching
                                // name, or the type's default value when none matches.
                                iiStrategy = IncludeInfoStrategyList.Find(s => s.Name == includeInfoStrategyName);
                            }
                            liStrategy.IncludeInfoStrategy = iiStrategy;
                            if (xnLogLevel.Attributes["LogInRelease"] != null)
                            {
                                Boolean.TryParse(xnLogLevel.Attributes["LogInRelease"].InnerText, out liStrategy.LogInRelease);
                            }
                            LogModule.StrategyList.Add(liStrategy);
                        }

                    }
                }
            }
            #endregion
            #endregion
        }


        /// <summary>
        /// Settings shared by all modules, filled from the text of the Common element's children.
        /// </summary>
        internal static class Common
        {
            internal static String RemoteServiceUrl = String.Empty;

            internal static Boolean EmbedInfoToPage = true;
            internal static Boolean SaveToLocalWhenServiceUnavailable = true;
            internal static String LocalMemoryQueuePath = "AppInfoCenterMemoryQueue";
            /// <summary>
            /// Defaults to the processor count the runtime reports when this class is initialized.
            /// </summary>
            internal static Int32 WorkThreadCount = Environment.ProcessorCount;
            internal static Int32 MemoryQueueCheckInterval = 100;
            internal static Int32 MemoryQueueCheckIntervalWhenServiceUnavailable = 10000;
            internal static String WebsiteName = String.Empty;
        }

        /// <summary>
        /// Trace-log and performance-counter settings, filled from the PerformanceModule section.
        /// </summary>
        internal static class PerformanceModule
        {
            internal static class AspNetTraceLog
            {
                /// <summary>
                /// Trace logging starts off and is turned on only through the AspNetTraceLog
                /// Enabled attribute.
                /// </summary>
                internal static Boolean Enabled = false;

                internal static Int32 SubmitToServerBatchSize = 100;
                internal static Int32 MemoryQueueMaxCount = 2000;

                internal static List<String> Includes = new List<String>();
                internal static List<String> Excludes = new List<String>();

                /// <summary>
                /// StartDate and EndDate default to the widest possible range.
                /// </summary>
                internal static DateTime StartDate = DateTime.MinValue;
                internal static DateTime EndDate = DateTime.MaxValue;

                internal static class IncludeInfo
                {
                    internal static Boolean Trace_Request = true;
                    internal static Boolean Trace_Control_Tree = true;
                    internal static Boolean Trace_Session_State = true;
                    internal static Boolean Trace_Application_State = true;
                    internal static Boolean Trace_Request_Cookies_Collection = true;
                    internal static Boolean Trace_Response_Cookies_Collection = true;
                    internal static Boolean Trace_Headers_Collection = true;
                    internal static Boolean Trace_Response_Headers_Collection = true;
                    internal static Boolean Trace_Form_Collection = true;
                    internal static Boolean Trace_Querystring_Collection = true;
                    internal static Boolean Trace_Trace_Information = true;
                    internal static Boolean Trace_Server_Variables = true;
                }
            }
            internal static class HealthHandler
            {
                internal static Int32 RefreshInterval = 1000;
                internal static List<PerformanceCounterItem> PerformanceCounterItems = new List<PerformanceCounterItem>();
            }
        }

        /// <summary>
        /// Log settings from the LogModule attributes, plus the per-level entries built in Init.
        /// </summary>
        internal static class LogModule
        {
            internal static Boolean Enabled = true;

            internal static Int32 SubmitToServerBatchSize = 100;
            internal static Int32 MemoryQueueMaxCount = 10000;

            internal static LogLevel DefaultLogLevel = LogLevel.Info;
            internal static String DefaultCategoryName = "NormalLog";
            internal static String DefaultPerformanceLogCategoryName = "PerformanceLog";

            internal static List<LogStrategy> StrategyList = new List<LogStrategy>();
        }

        /// <summary>
        /// Exception settings from the ExceptionModule attributes and its three child sections.
        /// </summary>
        internal static class ExceptionModule
        {
            internal static Boolean Enabled = true;

            internal static Int32 SubmitToServerBatchSize = 100;
            internal static Int32 MemoryQueueMaxCount = 10000;

            internal static Boolean Combine = true;
            internal static Int32 CombineResetInterval = 6000;

            internal static class HandleStrategy
            {
                /// <summary>
                /// Starting RedirectUrl copied into each HandleStrategy entry. Init replaces it
                /// from the DefaultRedirectUrl attribute before building those entries.
                /// </summary>
                internal static String DefaultRedirectUrl = "http://error.shop.example";

                internal static List<ExceptionHandleStrategy> StrategyList = new List<ExceptionHandleStrategy>();
            }

            internal static class UnhandledException
            {
                internal static String CategoryName = "UnhandledException";
                /// <summary>
                /// Init never sets DefaultStrategyName, so it keeps this built-in value.
                /// </summary>
                internal static String DefaultStrategyName = "DefaultUnhandledExceptionStrategy";

                /// <summary>
                /// Keyed by exception type text; Init clears and refills it from the
                /// UnhandledException mappings.
                /// </summary>
                internal static Dictionary<String, ExceptionHandleStrategyMapping> ExceptionHandleStrategyMappingList = new Dictionary<String, ExceptionHandleStrategyMapping>();
            }
            internal static class HandledException
            {
                internal static String CategoryName = "HandledException";
                /// <summary>
                /// Like the unhandled section, Init never assigns this DefaultStrategyName.
                /// </summary>
                internal static String DefaultStrategyName = "DefaultHandledExceptionStrategy";

                internal static Dictionary<String, ExceptionHandleStrategyMapping> ExceptionHandleStrategyMappingList = new Dictionary<String, ExceptionHandleStrategyMapping>();
            }
        }
    }
}
