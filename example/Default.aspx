<%@ Page Language="C#" %>
<%@ Register TagPrefix="WebPartPages" Namespace="Microsoft.SharePoint.WebPartPages" Assembly="Microsoft.SharePoint" %>
<%@ Register TagPrefix="AlnoNor" Namespace="AlnoNor" Assembly="AlnoNor" %>
<%@ Register TagPrefix="Example" Namespace="Example" Assembly="Example" %>
<script runat="server">
    // as SharePoint's web part manager would: connect the filter to the web part's consumer connection point
    protected void Page_Load(object sender, EventArgs e)
    {
        welcome.SetConnectionInterface(filter);
    }
</script>
<html>
<head><title>Welcome</title></head>
<body>
<form runat="server">
<Example:FilterProvider ID="filter" runat="server" Value="Europe" />
<WebPartPages:WebPartZone ID="zone" runat="server">
    <AlnoNor:TaldaNor ID="welcome" runat="server" Title="Welcome" Template="Good {timeofday} {username}" Localization="morning;afternoon;evening"
        ShowPhoto="true" ImageSize="50" CSS="padding:5px;font-size:14px" Options="dateformat=D" UserId="" />
</WebPartPages:WebPartZone>
</form>
</body>
</html>
