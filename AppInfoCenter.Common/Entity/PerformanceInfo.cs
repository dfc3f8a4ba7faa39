/*
 * A performance measurement whose timing and memory figures are already strings, rendered as HTML
 * text by ToString. The parameterless ToString calls the two-argument form with empty prefix and
 * suffix.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace AppInfoCenter.Common.Entity
{
    [Serializable]
    public class PerformanceInfo
    {
        public int IterationCount { get; set; }

        public string Name { get; set; }

        public string TimeElapsed { get; set; }

        public string TotalTimeElapsed { get; set; }

        public string CPUTime { get; set; }

        public string TotalCPUTime { get; set; }

        public string TotalMemory { get; set; }

        public Dictionary<int, int> GCCollections { get; set; }

        public override string ToString()
        {
            return ToString(string.Empty, string.Empty);
        }

        public string ToString(string prefix, string suffix)
        {
            StringBuilder sb = new StringBuilder();
            sb.Append(prefix);
            // Each field ends with a <br/> tag. Values are inserted as they are, without HTML
            // encoding, and a null string prints as empty.
            sb.AppendFormat("Name : {0} <br/> IterationCount : {1} <br/>" +
                "TimeElapsed : {2} <br/>TotalTimeElapsed : {3} <br/>" +
                "CPUTime : {4} <br/>TotalCPUTime : {5} <br/>TotalMemory : {6}<br/>",
                Name, IterationCount, TimeElapsed, TotalTimeElapsed,
                CPUTime, TotalCPUTime, TotalMemory);

            // A null GCCollections just omits these lines. Otherwise each pair adds one line in
            // the dictionary's enumeration order: key 0 with value 12 gives "GCCollections 0 : 12
            // <br/>".
            if (GCCollections != null)
            {
                foreach (KeyValuePair<int, int> item in GCCollections)
                {
                    sb.AppendFormat("GCCollections {0} : {1} <br/>", item.Key, item.Value);
                }
            }
            sb.Append(suffix);

            return sb.ToString();
        }
    }
}
