<%@ Page Language="C#" %>
<%@ Register Assembly="TelvoZo" Namespace="TelvoZo.TelvoZo" TagPrefix="tz" %>
<%-- Stand-in for a SharePoint page: the page that holds the part and gives it its settings --%>
<script runat="server">
    protected void Page_Init(object sender, EventArgs e)
    {
        string dir = Server.MapPath("~/TelvoZo/");
        Directory1.xsllink = dir + "LorlatroTreeView.xsl";
        Directory1.xsllink2 = dir + "LorlatroContact.xsl";
        Directory1.xsllink3 = dir + "LorlatroSelect.xsl";
        Directory1.xmllink = Server.MapPath("~/App_Data/LorlatroDirectory.xml");
    }
</script>
<!DOCTYPE html>
<html>
<head runat="server">
    <meta charset="utf-8" />
    <title>TelvoZo</title>
</head>
<body>
    <form id="form1" runat="server">
        <tz:TelvoZo ID="Directory1" runat="server" qrypath="LDAP://localhost:3890/DC=home,DC=local"
            qrylogin="CN=admin,DC=home,DC=local" qrypass="secret" csslink="/TelvoZo/TelvoZo.css" />
    </form>
</body>
</html>
