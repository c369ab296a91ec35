<%@ Control Language="C#" AutoEventWireup="false" Inherits="BradaTro.Web.SearchControls.MSSqlFullText" %>
<%@ Register TagPrefix="loc" Namespace="LANDETRO.Common.Web.Localization" Assembly="LANDETRO.Common" %>
<loc:StringsProvider id="StringsProvider1" runat="server" />
<asp:DropDownList id="dropComparisonOperator" runat="server" />
<asp:TextBox id="txtValue" runat="server" Columns="40" />
<a id="lnkHelp" runat="server" href="javascript:void(0)" title="Help"><img src="images/help.gif" alt="Help" border="0" /></a>
