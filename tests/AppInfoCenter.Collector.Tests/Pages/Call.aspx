<%@ Page Language="C#" %>
<%@ Import Namespace="AppInfoCenter.Collector" %>
<%@ Import Namespace="AppInfoCenter.Common" %>
<%@ Import Namespace="AppInfoCenter.Common.Entity" %>
<%
    // Calls the collector's public calls as a site would; m is the message that marks the items.
    string m = Request["m"];
    switch (Request["do"])
    {
        case "log":
            Framework.Log(m);
            Framework.Log("Orders", "category " + m);
            Framework.LogDebug("debug " + m);
            Framework.LogInfo("Orders", "info " + m);
            Framework.LogWarning("warning " + m);
            Framework.LogError("error " + m);
            Framework.Log(LogLevel.Warning, "Levels", "level " + m);
            break;
        case "performance":
            Framework.LogPerformanceInfo(m, 3, delegate { for (int i = 0; i < 100000; i++) { m.GetHashCode(); } });
            Response.Write(Framework.GetPerformanceInfo("", 1, delegate { }) == null && Framework.GetPerformanceInfo(m, 1, null) == null);
            break;
        case "handle":
            Framework.HandleException(new ArgumentNullException(null, "mapped " + m), false);
            Framework.HandleException("Orders", new InvalidOperationException("default " + m), false);
            Framework.HandleException("Orders", new ArgumentException("unknown " + m), "NoSuchStrategy", false);
            try
            {
                Framework.HandleException(new InvalidOperationException("rethrown " + m), true);
            }
            catch (InvalidOperationException)
            {
                Response.Write("rethrown");
            }
            break;
        case "throw":
            throw new InvalidOperationException(m);
        case "argument":
            throw new ArgumentNullException(null, m);
        case "business":
            throw new BusinessException("Busy", m);
    }
%>
