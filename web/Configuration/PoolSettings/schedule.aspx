<%@ Page Language="C#" AutoEventWireup="false" Inherits="BradaTro.Web.Configuration.PoolSettings.Schedule" %>
<%@ Register TagPrefix="loc" Namespace="LANDETRO.Common.Web.Localization" Assembly="LANDETRO.Common" %>
<!DOCTYPE html>
<html>
<head>
	<title>Mail Archive - Swap schedule</title>
	<link rel="stylesheet" type="text/css" href="../../styles.css" />
</head>
<body>
<loc:StringsProvider id="StringsProvider1" runat="server" />
<form id="Form1" method="post" runat="server">
	<h2><asp:Label id="txtHeading" runat="server">Swap schedule</asp:Label></h2>
	<p><asp:Label id="txtWelcome" runat="server">Choose when the next database of the pool becomes the active one.</asp:Label></p>
	<table>
		<tr><td><asp:Label id="txtStartDate" runat="server">Start</asp:Label></td><td><asp:DropDownList id="startMonth" runat="server" /> <asp:DropDownList id="startYear" runat="server" /></td></tr>
		<tr><td colspan="2"><h4><asp:Label id="txtSchedule" runat="server">Schedule</asp:Label></h4></td></tr>
		<tr><td><asp:Label id="txtRecurrence" runat="server">Every</asp:Label></td>
			<td><asp:TextBox id="Month" runat="server" Columns="3" /> <asp:Label id="txtMonth" runat="server">month(s)</asp:Label>
				<asp:RequiredFieldValidator EnableClientScript="false" id="MonthReqValidator" runat="server" ControlToValidate="Month" Display="Dynamic" ErrorMessage="Enter the number of months." />
				<asp:CompareValidator EnableClientScript="false" id="MonthValidator" runat="server" ControlToValidate="Month" Type="Integer" Operator="GreaterThanEqual" ValueToCompare="1" Display="Dynamic" ErrorMessage="Enter a whole number of at least 1." /></td></tr>
		<tr><td><asp:Label id="txtDay" runat="server">Day</asp:Label></td><td>1</td></tr>
		<tr><td><asp:Label id="txtStartTime" runat="server">At</asp:Label></td><td><asp:DropDownList id="Time" runat="server" /></td></tr>
		<tr><td><asp:Label id="txtAction" runat="server">Enabled</asp:Label></td><td><asp:CheckBox id="ScheduleAction" runat="server" /></td></tr>
	</table>
	<p class="buttons">
		<asp:Button id="btnFinish" runat="server" Text="Finish" />
		<asp:Button id="btnCancel" runat="server" Text="Cancel" CausesValidation="false" />
	</p>
</form>
</body>
</html>
