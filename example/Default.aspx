<%@ Page Language="C#" %>
<% AppInfoCenter.Collector.Framework.LogInfo("Example", "Default.aspx was shown"); %>
<html>
<body>
    <p>The AppInfoCenter collector is loaded: see the comment at the end of this page, and Health.axd.</p>
</body>
</html>
