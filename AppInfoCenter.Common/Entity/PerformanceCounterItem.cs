/*
 * One counter sample identified by category, instance and counter name, holding a float value.
 */
namespace AppInfoCenter.Common.Entity
{
    public class PerformanceCounterItem
    {
        public string CategoryName { get; set; }

        public string InstanceName { get; set; }

        public string CounterName { get; set; }

        public float Value { get; set; }
    }
}
