<%@ Page Language="C#" Inherits="siteadmin_logout" %>
