<%@ Page Language="C#" AutoEventWireup="false" Inherits="BradaTro.Web.message" %>
<%@ Register TagPrefix="loc" Namespace="LANDETRO.Common.Web.Localization" Assembly="LANDETRO.Common" %>
<%@ Register TagPrefix="uc" TagName="Header" Src="~/UserControls/Header.ascx" %>
<%@ Register TagPrefix="uc" TagName="Footer" Src="~/UserControls/Footer.ascx" %>
<%@ Register TagPrefix="uc" TagName="ConnectionsList" Src="~/UserControls/ConnectionsList.ascx" %>
<%@ Register TagPrefix="uc" TagName="UsersList" Src="~/UserControls/UsersList.ascx" %>
<%@ Register TagPrefix="uc" TagName="Conversations" Src="~/UserControls/Conversations.ascx" %>
<%@ Register TagPrefix="uc" TagName="MessageHeader" Src="~/UserControls/MessageHeader.ascx" %>
<%@ Register TagPrefix="uc" TagName="MessageBody" Src="~/UserControls/MessageBody.ascx" %>
<%@ Register TagPrefix="uc" TagName="InternetHeaders" Src="~/UserControls/InternetHeaders.ascx" %>
<!DOCTYPE html>
<html>
<head>
	<title>Mail Archive - Message</title>
	<link rel="stylesheet" type="text/css" href="styles.css" />
	<script type="text/javascript">
	// print mode: the body is fetched from body.aspx into the element
	function DisplayBody(element, url)
	{
		var request = new XMLHttpRequest();
		request.open("GET", url, false);
		request.send();
		element.innerHTML = request.responseText;
	}
	</script>
</head>
<body>
<loc:StringsProvider id="StringsProvider1" runat="server" />
<uc:Header id="Header1" runat="server" ShowTabs="true" TabName="Browse" />
<form id="Form1" method="post" runat="server">
	<div style="display: none">
		<uc:ConnectionsList id="connectionsList" runat="server" />
		<uc:UsersList id="usersList" runat="server" />
	</div>
	<asp:Label id="txtError" runat="server" EnableViewState="false" Visible="false" CssClass="error" />
	<uc:Conversations id="ctlThreads" runat="server" ShowSingleThread="true" />
	<uc:MessageHeader id="ctlMessageHeader" runat="server" />
	<asp:Panel id="plhUtils" runat="server" CssClass="utils">
		<a id="lnkPrint" runat="server" target="_blank"><asp:Label id="txtPrint" runat="server">Print</asp:Label></a> |
		<a id="lnkSource" runat="server"><asp:Label id="txtSource" runat="server">Download source</asp:Label></a> |
		Forward to: <asp:TextBox id="txtSendTo" runat="server" Columns="30" />
		<asp:RequiredFieldValidator id="reqEmail" runat="server" ControlToValidate="txtSendTo" Display="Dynamic" CssClass="error" />
		<asp:CustomValidator id="emailValidator" runat="server" ControlToValidate="txtSendTo" Display="Dynamic" CssClass="error" />
		<asp:ImageButton id="butSendImg" runat="server" ImageUrl="~/images/send.gif" AlternateText="Send" />
		<asp:LinkButton id="butSend" runat="server">Send</asp:LinkButton>
		<asp:PlaceHolder id="pnlVerify" runat="server">
			| <asp:ImageButton id="butVerifyImg" runat="server" ImageUrl="~/images/verify.gif" AlternateText="Verify" CausesValidation="false" />
			<asp:LinkButton id="butVerify" runat="server" CausesValidation="false">Verify signature</asp:LinkButton>
		</asp:PlaceHolder>
	</asp:Panel>
	<asp:Panel id="plhDetails" runat="server">
		<uc:InternetHeaders id="ctlInternetHeaders" runat="server" />
	</asp:Panel>
	<uc:MessageBody id="ctlMessageBody" runat="server" />
</form>
<uc:Footer id="Footer1" runat="server" />
</body>
</html>
