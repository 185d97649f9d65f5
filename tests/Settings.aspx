<%@ Page Language="C#" %>
<%@ Register Assembly="TelvoZo" Namespace="TelvoZo.TelvoZo" TagPrefix="tz" %>
<%-- Test-only page: the example's part, with any of its settings taken from the query string --%>
<script runat="server">
    protected void Page_Init(object sender, EventArgs e)
    {
        string dir = Server.MapPath("~/TelvoZo/");
        Directory1.xsllink = dir + "LorlatroTreeView.xsl";
        Directory1.xsllink2 = dir + "LorlatroContact.xsl";
        Directory1.xsllink3 = dir + "LorlatroSelect.xsl";
        foreach (string k in Request.QueryString)
        {
            System.ComponentModel.PropertyDescriptor p = System.ComponentModel.TypeDescriptor.GetProperties(Directory1)[k];
            p.SetValue(Directory1, p.Converter.ConvertFromInvariantString(Request.QueryString[k]));
        }
    }
</script>
<!DOCTYPE html>
<html>
<head runat="server"><meta charset="utf-8" /><title>TelvoZo test</title></head>
<body>
    <form id="form1" runat="server">
        <tz:TelvoZo ID="Directory1" runat="server" qrypath="LDAP://localhost:3890/DC=home,DC=local"
            qrylogin="CN=admin,DC=home,DC=local" qrypass="secret" csslink="/TelvoZo/TelvoZo.css" />
    </form>
</body>
</html>
