<%@ Page Language="C#" Inherits="siteadmin_Prize" %>
<%@ Register Assembly="Web" Namespace="Wuqi.Webdiyer" TagPrefix="webdiyer" %>
<!DOCTYPE html>
<html>
<head>
    <meta charset="utf-8" />
    <title>转发记录</title>
</head>
<body>
    <form id="theForm" runat="server">
        用户ID：<asp:TextBox ID="txtUserid" runat="server" />
        内容：<asp:TextBox ID="txtContent" runat="server" />
        <asp:Button ID="SearchBtn" runat="server" Text="搜索" OnClick="btnSearch_Click" />
        <asp:LinkButton ID="LinkButton1" runat="server" OnClick="LBtnShow_Click" Text="显示选中" />
        <asp:LinkButton ID="LBtnHide" runat="server" OnClick="LBtnHide_Click" Text="屏蔽选中" />
        <table>
            <asp:Repeater ID="Repeater_UserList" runat="server" OnItemDataBound="OnListDataBound">
                <ItemTemplate>
                    <tr>
                        <td><input type="checkbox" name="checkInfoID" value='<%# Eval("ID") %>' /></td>
                        <td><%# Eval("USERID") %></td>
                        <td><%# Eval("USERNAME") %></td>
                        <td><%# Eval("FENS") %></td>
                        <td><%# Eval("SHARECONTENT") %></td>
                        <td><asp:Label ID="txtType" runat="server" /></td>
                        <td><%# GetDateTime(Eval("INPUTDATE"), true) %></td>
                        <td><asp:LinkButton ID="CK_Pass" runat="server" CommandName="CK_Pass" CommandArgument='<%# Eval("ID") %>' OnCommand="OnBtnCommand" /></td>
                    </tr>
                </ItemTemplate>
            </asp:Repeater>
        </table>
        <webdiyer:AspNetPager ID="pager" runat="server" PageSize="10" OnPageChanged="page1_PageChanged" />
    </form>
</body>
</html>
