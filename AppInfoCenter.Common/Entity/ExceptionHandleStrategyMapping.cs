/*
 * Pairs an exception type name with a strategy name, both kept as plain strings.
 */
namespace AppInfoCenter.Common.Entity
{
    public class ExceptionHandleStrategyMapping
    {
        public string ExceptionType { get; set; }

        public string StrategyName { get; set; }
    }
}
