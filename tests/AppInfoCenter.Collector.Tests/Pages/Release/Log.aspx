<%@ Page Language="C#" %>
<%
    // Not in debug: the Debug level's LogStrategy has LogInRelease false.
    AppInfoCenter.Collector.Framework.LogDebug("debug " + Request["m"]);
    AppInfoCenter.Collector.Framework.LogInfo("info " + Request["m"]);
%>
