/*
 * Named handling settings: handle and redirect flags, a redirect URL, a response status code and
 * an IncludeInfoStrategy.
 */
namespace AppInfoCenter.Common.Entity
{
    public class ExceptionHandleStrategy
    {
        public string Name;

        public string RedirectUrl;

        public bool Handle;

        public bool Redirect;

        public int ResponseStatusCode;

        public IncludeInfoStrategy IncludeInfoStrategy;
    }
}
