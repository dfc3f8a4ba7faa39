/*
 * Records where an entry originated: machine name and IP, host site and application paths,
 * process, thread and app domain, the assembly, module, type and method, and a stack trace as
 * text.
 */
using System;

namespace AppInfoCenter.Common.Entity
{
    [Serializable]
    public class LocationInfo
    {
        public string MachineName { get; set; }

        public string MachineIP { get; set; }

        public string HostSiteName { get; set; }

        public string HostApplicationPhysicalPath { get; set; }

        public string HostApplicationVirtualPath { get; set; }

        public string ProcessName { get; set; }

        public int ProcessId { get; set; }

        /// <summary>
        /// This is the managed thread id, not an operating-system thread id.
        /// </summary>
        public int ManagedThreadId { get; set; }

        public string AppDomainName { get; set; }

        public string AssemblyName { get; set; }

        public string ModuleName { get; set; }

        public string TypeName { get; set; }

        public string MethodName { get; set; }

        public string StackTrace { get; set; }
    }
}
