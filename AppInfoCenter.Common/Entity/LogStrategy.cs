/*
 * Named logging settings: a release-build flag and which details to include.
 */
namespace AppInfoCenter.Common.Entity
{
    public class LogStrategy
    {
        public string Name;

        public bool LogInRelease;

        public IncludeInfoStrategy IncludeInfoStrategy;
    }
}
