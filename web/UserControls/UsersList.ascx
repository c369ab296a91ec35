<%@ Control Language="C#" AutoEventWireup="false" Inherits="BradaTro.Web.UserControls.UsersList" %>
<%@ Register TagPrefix="loc" Namespace="LANDETRO.Common.Web.Localization" Assembly="LANDETRO.Common" %>
<%@ Register TagPrefix="rad" Namespace="Telerik.WebControls" Assembly="Telerik.WebControls" %>
<loc:StringsProvider id="StringsProvider1" runat="server" />
<rad:RadComboBox id="comboUsers" runat="server" AutoPostBack="true" />
