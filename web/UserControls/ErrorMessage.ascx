<%@ Control Language="C#" AutoEventWireup="false" Inherits="BradaTro.Web.UserControls.ErrorMessage" %>
<div class="error">
	<h3>The request could not be completed</h3>
	<p><asp:Label id="txtEventId" runat="server" /><asp:Label id="txtError" runat="server" /></p>
</div>
