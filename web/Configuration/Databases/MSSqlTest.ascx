<%@ Control Language="C#" AutoEventWireup="false" Inherits="BradaTro.Web.Configuration.Databases.MSSqlTest" %>
<%@ Register TagPrefix="loc" Namespace="LANDETRO.Common.Web.Localization" Assembly="LANDETRO.Common" %>
<loc:StringsProvider id="StringsProvider1" runat="server" />
<h3><asp:Label id="txtHeading" runat="server">Checking the logins</asp:Label></h3>
<asp:PlaceHolder id="plhCreateArchiving" runat="server">
	<p><asp:Label id="txtCreateArchiving" runat="server">Creating the archiving login</asp:Label>: <asp:Label id="txtCreateArchivingResult" runat="server" CssClass="result" /></p>
	<asp:PlaceHolder id="plhCreateArchivingFailQuestion" runat="server" Visible="false"><p><asp:Label id="txtCreateArchivingFailQuestion" runat="server">The login could not be created. Go on with it as it is?</asp:Label> <asp:Button id="butCreateArchivingContinue" runat="server" Text="Continue" /></p></asp:PlaceHolder>
</asp:PlaceHolder>
<asp:PlaceHolder id="plhCreateBrowsing" runat="server">
	<p><asp:Label id="txtCreateBrowsing" runat="server">Creating the browsing login</asp:Label>: <asp:Label id="txtCreateBrowsingResult" runat="server" CssClass="result" /></p>
	<asp:PlaceHolder id="plhCreateBrowsingFailQuestion" runat="server" Visible="false"><p><asp:Label id="txtCreateBrowsingFailQuestion" runat="server">The login could not be created. Go on with it as it is?</asp:Label> <asp:Button id="butCreateBrowsingContinue" runat="server" Text="Continue" /></p></asp:PlaceHolder>
</asp:PlaceHolder>
<asp:PlaceHolder id="plhTestArchiving" runat="server">
	<p><asp:Label id="txtTestArchiving" runat="server">Testing the archiving login</asp:Label>: <asp:Label id="txtTestArchivingResult" runat="server" CssClass="result" /></p>
	<asp:PlaceHolder id="plhTestArchivingError" runat="server" Visible="false"><p><asp:Label id="txtTestArchivingError" runat="server" CssClass="error" /></p></asp:PlaceHolder>
</asp:PlaceHolder>
<asp:PlaceHolder id="plhTestBrowsing" runat="server">
	<p><asp:Label id="txtTestBrowsing" runat="server">Testing the browsing login</asp:Label>: <asp:Label id="txtTestBrowsingResult" runat="server" CssClass="result" /></p>
	<asp:PlaceHolder id="plhTestBrowsingError" runat="server" Visible="false"><p><asp:Label id="txtTestBrowsingError" runat="server" CssClass="error" /></p></asp:PlaceHolder>
</asp:PlaceHolder>
<p><asp:Label id="txtDone" runat="server" CssClass="result">The logins are ready.</asp:Label></p>
