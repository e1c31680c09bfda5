<%@ Page Language="C#" Inherits="AdminPageBase" %>
<!DOCTYPE html>
<html>
<head>
    <meta charset="utf-8" />
    <title>管理后台</title>
</head>
<frameset cols="180,*">
    <frame src="left.aspx" name="left" />
    <frame src="Prize.aspx" name="main" />
</frameset>
</html>
