<%@ Control Language="C#" AutoEventWireup="false" Inherits="BradaTro.Web.SearchControls.GenericDateTime" %>
<%@ Register TagPrefix="loc" Namespace="LANDETRO.Common.Web.Localization" Assembly="LANDETRO.Common" %>
<loc:StringsProvider id="StringsProvider1" runat="server" />
<asp:DropDownList id="dropComparisonOperator" runat="server" />
<asp:TextBox id="txtValue" runat="server" Columns="20" />
<a id="lnkCalendar" runat="server" href="javascript:void(0)" title="Calendar"><img src="images/calendar.gif" alt="Calendar" border="0" /></a>
