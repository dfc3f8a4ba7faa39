/*
 * Shared header for the exception, log and trace records that IRemoteService.ProcessException
 * takes mixed in one list: two Guids, a server timestamp and source names.
 */
using System;

namespace AppInfoCenter.Common.Entity
{
    [Serializable]
    public abstract class AbstractInfo
    {
        public Guid ID { get; set; }

        public Guid RequestIdentity { get; set; }

        public DateTime WebServerTime { get; set; }

        public string CategoryName { get; set; }

        public string MachineIP { get; set; }

        public string DomainName { get; set; }

        public string WebsiteName { get; set; }

        public string PageName { get; set; }
    }
}
