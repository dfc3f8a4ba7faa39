/*
 * A serializable snapshot of an HTTP exchange. It holds the logon user, method, URL and referrer
 * as strings, plus name-value copies of server variables, query string, form fields, request
 * cookies and response cookies.
 */
using System;
using System.Collections.Specialized;

namespace AppInfoCenter.Common.Entity
{
    [Serializable]
    public class HttpContextInfo
    {
        public string LogonUser { get; set; }

        public string HttpMethod { get; set; }

        public string URL { get; set; }

        public string URLReferrer { get; set; }

        public NameValueCollection ServerVariables { get; set; }

        public NameValueCollection QueryStrings { get; set; }

        public NameValueCollection Forms { get; set; }

        public NameValueCollection RequestCookies { get; set; }

        public NameValueCollection ResponseCookies { get; set; }
    }
}
