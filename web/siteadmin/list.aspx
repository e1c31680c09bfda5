<%@ Page Language="C#" Inherits="siteadmin_Question_list" %>
<%@ Register Assembly="Web" Namespace="Wuqi.Webdiyer" TagPrefix="webdiyer" %>
<!DOCTYPE html>
<html>
<head>
    <meta charset="utf-8" />
    <title>问题列表</title>
</head>
<body>
    <form id="form1" runat="server">
        <asp:Button ID="SearchBtn" runat="server" Text="搜索" OnClick="btnSearch_Click" />
        <table>
            <asp:Repeater ID="Repeater_UserList" runat="server">
                <ItemTemplate>
                    <tr>
                        <td><%# Eval("USERNAME") %></td>
                        <td><%# GetQuestion(Eval("QUESTIONID")) %></td>
                        <td><%# GetDateTime(Eval("POSTTIME"), true) %></td>
                    </tr>
                </ItemTemplate>
            </asp:Repeater>
        </table>
        <webdiyer:AspNetPager ID="pager" runat="server" PageSize="10" OnPageChanged="page1_PageChanged" />
    </form>
</body>
</html>
