<%@ Control Language="C#" AutoEventWireup="false" Inherits="BradaTro.Web.Configuration.Databases.DbTest" %>
<%@ Register TagPrefix="loc" Namespace="LANDETRO.Common.Web.Localization" Assembly="LANDETRO.Common" %>
<loc:StringsProvider id="StringsProvider1" runat="server" />
<h3><asp:Label id="txtHeading" runat="server">Preparing the database</asp:Label></h3>
<asp:PlaceHolder id="plhConnection" runat="server">
	<p><asp:Label id="txtConnection" runat="server">Connecting to the database</asp:Label>: <asp:Label id="txtConnectionResult" runat="server" CssClass="result" /></p>
	<asp:PlaceHolder id="plhConnectionError" runat="server" Visible="false"><p><asp:Label id="txtConnectionError" runat="server" CssClass="error" /></p></asp:PlaceHolder>
	<asp:PlaceHolder id="plhCreateFileQuestion" runat="server" Visible="false"><p><asp:Label id="txtCreateFileQuestion" runat="server">The database file does not exist. Create it?</asp:Label> <asp:Button id="butCreateFile" runat="server" Text="Create" /></p></asp:PlaceHolder>
</asp:PlaceHolder>
<asp:PlaceHolder id="plhCreateFile" runat="server">
	<p><asp:Label id="txtCreateFile" runat="server">Creating the database file</asp:Label>: <asp:Label id="txtCreateFileResult" runat="server" CssClass="result" /></p>
	<asp:PlaceHolder id="plhCreateFileError" runat="server" Visible="false"><p><asp:Label id="txtCreateFileError" runat="server" CssClass="error" /></p></asp:PlaceHolder>
</asp:PlaceHolder>
<asp:PlaceHolder id="plhCreateTables" runat="server">
	<p><asp:Label id="txtCreateTables" runat="server">Creating the tables</asp:Label>: <asp:Label id="txtCreateTablesResult" runat="server" CssClass="result" /></p>
	<asp:PlaceHolder id="plhCreateTablesError" runat="server" Visible="false"><p><asp:Label id="txtCreateTablesError" runat="server" CssClass="error" /></p></asp:PlaceHolder>
</asp:PlaceHolder>
<asp:PlaceHolder id="plhCheckVersion" runat="server">
	<p><asp:Label id="txtCheckVersion" runat="server">Checking the version</asp:Label>: <asp:Label id="txtCheckVersionResult" runat="server" CssClass="result" /></p>
	<asp:PlaceHolder id="plhCheckVersionError" runat="server" Visible="false"><p><asp:Label id="txtCheckVersionError" runat="server" CssClass="error" /></p></asp:PlaceHolder>
	<asp:PlaceHolder id="plhUpgradeQuestion" runat="server" Visible="false"><p><asp:Label id="txtUpgradeQuestion" runat="server">The database has an older version. Upgrade it?</asp:Label> <asp:Button id="butUpgrade" runat="server" Text="Upgrade" /></p></asp:PlaceHolder>
</asp:PlaceHolder>
<asp:PlaceHolder id="plhUpgrade" runat="server">
	<p><asp:Label id="txtUpgrade" runat="server">Upgrading the database</asp:Label>: <asp:Label id="txtUpgradeResult" runat="server" CssClass="result" /></p>
	<asp:PlaceHolder id="plhUpgradeError" runat="server" Visible="false"><p><asp:Label id="txtUpgradeError" runat="server" CssClass="error" /></p></asp:PlaceHolder>
</asp:PlaceHolder>
<asp:PlaceHolder id="plhCheckSchema" runat="server">
	<p><asp:Label id="txtCheckSchema" runat="server">Checking the tables</asp:Label>: <asp:Label id="txtCheckSchemaResult" runat="server" CssClass="result" /></p>
	<asp:PlaceHolder id="plhCheckSchemaError" runat="server" Visible="false"><p><asp:Label id="txtCheckSchemaError" runat="server" CssClass="error" /></p></asp:PlaceHolder>
	<asp:PlaceHolder id="plhDeleteQuestion" runat="server" Visible="false"><p><asp:Label id="txtDeleteQuestion" runat="server">The database holds other tables. Delete them?</asp:Label> <asp:Button id="butDelete" runat="server" Text="Delete" /></p></asp:PlaceHolder>
</asp:PlaceHolder>
<asp:PlaceHolder id="plhDeleteObjects" runat="server">
	<p><asp:Label id="txtDeleteObjects" runat="server">Deleting the tables</asp:Label>: <asp:Label id="txtDeleteObjectsResult" runat="server" CssClass="result" /></p>
	<asp:PlaceHolder id="plhDeleteObjectsError" runat="server" Visible="false"><p><asp:Label id="txtDeleteObjectsError" runat="server" CssClass="error" /></p></asp:PlaceHolder>
</asp:PlaceHolder>
<asp:PlaceHolder id="plhSecurity" runat="server">
	<p><asp:Label id="txtSecurity" runat="server">Updating the access tokens</asp:Label>: <asp:Label id="txtSecurityResult" runat="server" CssClass="result" /></p>
	<asp:PlaceHolder id="plhSecurityError" runat="server" Visible="false"><p><asp:Label id="txtSecurityError" runat="server" CssClass="error" /></p></asp:PlaceHolder>
</asp:PlaceHolder>
<asp:PlaceHolder id="plhFulltext" runat="server">
	<p><asp:Label id="txtFulltext" runat="server">Setting up full-text search</asp:Label>: <asp:Label id="txtFulltextResult" runat="server" CssClass="result" /></p>
	<asp:PlaceHolder id="plhFulltextError" runat="server" Visible="false"><p><asp:Label id="txtFulltextError" runat="server" CssClass="error" /></p></asp:PlaceHolder>
</asp:PlaceHolder>
<p><asp:Label id="txtDone" runat="server" CssClass="result">The database is ready.</asp:Label></p>
