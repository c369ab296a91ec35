<%@ Control Language="C#" AutoEventWireup="false" Inherits="BradaTro.Web.UserControls.Header" %>
<%@ Register TagPrefix="uc" TagName="PageTabs" Src="~/UserControls/PageTabs.ascx" %>
<div class="header"><span class="product">Mail Archive</span> <%= Server.HtmlEncode(Title) %></div>
<uc:PageTabs id="ctlPageTabs" runat="server" />
