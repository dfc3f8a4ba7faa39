/*
 * A trace record that adds a page execution time and a DataSet of trace data.
 */
using System;
using System.Data;


namespace AppInfoCenter.Common.Entity
{
    [Serializable]
    public class AspNetTraceInfo : AbstractInfo
    {
        public long PageExecutionTime { get; set; }

        public DataSet Data { get; set; }
    }
}
