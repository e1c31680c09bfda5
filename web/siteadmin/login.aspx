<%@ Page Language="C#" Inherits="siteadmin_login" %>
<!DOCTYPE html>
<html>
<head>
    <meta charset="utf-8" />
    <title>管理登录</title>
</head>
<body>
    <form id="form1" runat="server">
        用户名：<asp:TextBox ID="txtusername" runat="server" />
        密码：<asp:TextBox ID="txtpwd" runat="server" TextMode="Password" />
        <asp:ImageButton ID="btnLogin" runat="server" ImageUrl="../images/blank.gif" AlternateText="登录" OnClick="btnLogin_Click" />
    </form>
</body>
</html>
