<%@ Page Language="C#" Inherits="index" %>
<!DOCTYPE html>
<html>
<head>
    <meta charset="utf-8" />
    <title>挤车微挑战</title>
    <script type="text/javascript">
        function sendType(own) {
            document.getElementById('statusText').disabled = !own;
            document.getElementById('dr_option').disabled = own;
        }
    </script>
</head>
<body>
    <form id="form1" runat="server">
        <asp:ImageButton ID="sinaButton" runat="server" ImageUrl="images/blank.gif" AlternateText="用新浪微博登录" OnClick="sinaButton_Click" />
        <div>
            <asp:DropDownList ID="dr_list1" runat="server" />
            <asp:DropDownList ID="dr_list2" runat="server" />
            <asp:DropDownList ID="dr_list3" runat="server" />
        </div>
        <div>
            <asp:RadioButton ID="rd_1" runat="server" GroupName="sendtype" Text="挤车秘籍" onclick="sendType(false)" />
            <asp:DropDownList ID="dr_option" runat="server">
                <asp:ListItem Value="">请选择秘籍</asp:ListItem>
                <asp:ListItem>侧身收腹，抓紧扶手，跟着人流稳步上车。</asp:ListItem>
                <asp:ListItem>提前站到车门两侧，等人下完再上。</asp:ListItem>
                <asp:ListItem>背包挪到胸前，脚下站稳不抢不挤。</asp:ListItem>
            </asp:DropDownList>
        </div>
        <div>
            <asp:RadioButton ID="rd_2" runat="server" GroupName="sendtype" Text="自己填写" onclick="sendType(true)" />
            <asp:TextBox ID="statusText" runat="server" TextMode="MultiLine" />
        </div>
        <asp:ImageButton ID="update" runat="server" ImageUrl="images/blank.gif" AlternateText="发布" OnClick="update_Click" />
        <% if (send_ok == "ok") { %><p>发布成功</p><% } %>
        <asp:Repeater ID="Repeater_UserList" runat="server">
            <ItemTemplate>
                <div class="post">
                    <img src='<%# Eval("PHOTO") %>' alt="" />
                    <b><%# Eval("USERNAME") %></b>
                    <p><%# CutTitle(Eval("SHARECONTENT")) %></p>
                    <span><%# GetDateTime(Eval("INPUTDATE"), true) %></span>
                    <asp:LinkButton ID="Url" runat="server" CommandName="Url" CommandArgument='<%# Eval("USERID") + and + Eval("STATUS_ID") %>' OnCommand="OnBtnCommand" Text="查看" />
                    <asp:LinkButton ID="Send" runat="server" CommandName="Send" CommandArgument='<%# Eval("STATUS_ID") %>' OnCommand="OnBtnCommand" Text="转发" />
                    <asp:LinkButton ID="Favorite" runat="server" CommandName="Favorite" CommandArgument='<%# Eval("STATUS_ID") %>' OnCommand="OnBtnCommand" Text="收藏" />
                    <asp:LinkButton ID="Comment" runat="server" CommandName="Comment" CommandArgument='<%# Eval("STATUS_ID") %>' OnCommand="OnBtnCommand" Text="评论" />
                </div>
            </ItemTemplate>
        </asp:Repeater>
    </form>
</body>
</html>
