/*
 * An exception record: the Exception object itself plus HttpContextInfo and LocationInfo
 * snapshots.
 */
using System;

namespace AppInfoCenter.Common.Entity
{
    [Serializable]
    public class ExceptionInfo : AbstractInfo
    {
        public Exception Exception { get; set; }

        public HttpContextInfo HttpContextInfo { get; set; }

        public LocationInfo LocationInfo { get; set; }
    }
}
