<%@ Control Language="C#" AutoEventWireup="true" Inherits="TwitterWebPart.TwitterWebPart.TwitterWebPartUserControl" %>
<script type="text/javascript">
    function LogOutbtn() { document.getElementById('<%= hfbtnLogOut.ClientID %>').click(); }
</script>
<table id="tblLogin" runat="server">
    <tr><td><asp:Button ID="btnLogin" runat="server" Text="Sign in with Twitter" OnClick="btnLogin_Click" /></td></tr>
</table>
<table id="tblWebPart" runat="server">
    <tr><td><asp:Image ID="imgTwitter" runat="server" AlternateText="Twitter" /> <div id="divUserName" runat="server"></div></td></tr>
    <tr><td><div id="divMain" runat="server"></div></td></tr>
    <tr><td><div id="divCopyright" runat="server"></div></td></tr>
</table>
<asp:Button ID="hfbtnLogOut" runat="server" Text="Log out" OnClick="hfbtnLogOut_Click" style="display: none" />
<asp:Button ID="hfbtnReload" runat="server" Text="Reload" OnClick="hfbtnReload_Click" />
