/*
 * Flags choosing which request parts and the stack trace to include; every flag starts false.
 */
namespace AppInfoCenter.Common.Entity
{
    public class IncludeInfoStrategy
    {
        /// <summary>
        /// A fixed default name is used unless it is overwritten.
        /// </summary>
        public string Name = "DefaultIncludeInfoStrategy";

        public bool IncludeServerVariables;

        public bool IncludeQueryStrings;

        public bool IncludeForms;

        public bool IncludeRequestCookies;

        public bool IncludeResponseCookies;

        public bool IncludeStackTrace;
    }
}
