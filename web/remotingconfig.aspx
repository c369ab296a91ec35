<%@ Page Language="C#" AutoEventWireup="false" Inherits="BradaTro.Web.RemotingConfig" %>
<!DOCTYPE html>
<html>
<head><title>Attendant connection</title></head>
<body>
<form id="Form1" method="post" runat="server">
	<h3>Connection to the Attendant</h3>
	<table>
		<tr><td>Host:</td><td><asp:TextBox id="txtHost" runat="server" /></td></tr>
		<tr><td>Port:</td><td><asp:TextBox id="txtPort" runat="server" /></td></tr>
	</table>
	<asp:Button id="butTest" runat="server" Text="Test" />
	<asp:Button id="butSave" runat="server" Text="Save" />
	<p>
		<asp:Label id="txtError" runat="server" EnableViewState="false" Visible="false" CssClass="error">The Attendant cannot be reached at this address, or the settings could not be saved.</asp:Label>
		<asp:Label id="txtSuccess" runat="server" EnableViewState="false" Visible="false">Done.</asp:Label>
	</p>
</form>
</body>
</html>
