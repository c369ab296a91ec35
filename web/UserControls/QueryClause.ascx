<%@ Control Language="C#" AutoEventWireup="false" Inherits="BradaTro.Web.UserControls.QueryClause" %>
<%@ Register TagPrefix="loc" Namespace="LANDETRO.Common.Web.Localization" Assembly="LANDETRO.Common" %>
<loc:StringsProvider id="StringsProvider1" runat="server" />
<div class="clause">
	<asp:DropDownList id="dropBooleanOperator" runat="server" />
	<asp:DropDownList id="dropField" runat="server" AutoPostBack="true" />
	<asp:PlaceHolder id="phClause" runat="server" />
</div>
