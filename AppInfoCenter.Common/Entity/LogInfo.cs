/*
 * A log record carrying a message and level, plus performance, request and location details.
 */
using System;

namespace AppInfoCenter.Common.Entity
{
    [Serializable]
    public class LogInfo : AbstractInfo
    {
        public string Message { get; set; }

        public LogLevel LogLevel { get; set; }

        public PerformanceInfo PerformanceInfo { get; set; }

        public HttpContextInfo HttpContextInfo { get; set; }

        public LocationInfo LocationInfo { get; set; }
    }
}
