<%@ Page Language="C#" Inherits="siteadmin_left" %>
<!DOCTYPE html>
<html>
<head>
    <meta charset="utf-8" />
    <title>菜单</title>
</head>
<body>
    <ul>
        <li><a href="Prize.aspx" target="main">转发记录</a></li>
        <li><a href="list.aspx" target="main">问题列表</a></li>
        <li><a href="logout.aspx" target="_top">退出</a></li>
    </ul>
</body>
</html>
