<%@ Control Language="C#" AutoEventWireup="false" Inherits="BradaTro.Web.SearchControls.GenericText" %>
<%@ Register TagPrefix="loc" Namespace="LANDETRO.Common.Web.Localization" Assembly="LANDETRO.Common" %>
<loc:StringsProvider id="StringsProvider1" runat="server" />
<asp:DropDownList id="dropComparisonOperator" runat="server" />
<asp:TextBox id="txtValue" runat="server" Columns="40" />
