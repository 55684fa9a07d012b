<%@ Page Language="C#" AutoEventWireup="true" CodeBehind="Default.aspx.cs" Inherits="Cyratec.App.SinaFeed.Web._Default" %>
<html>
<body>
    <form id="form1" runat="server">
    </form>
</body>
</html>
