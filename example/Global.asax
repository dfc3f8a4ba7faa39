<%@ Application Language="C#" %>
<script runat="server">

    void Application_Start(object sender, EventArgs e)
    {
        AppInfoCenter.Collector.MemoryQueue.Start();
    }

    void Application_End(object sender, EventArgs e)
    {
        AppInfoCenter.Collector.MemoryQueue.End();
    }

</script>
