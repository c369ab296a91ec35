<%@ Control Language="C#" AutoEventWireup="false" Inherits="BradaTro.Web.UserControls.Footer" %>
<div class="footer">Mail Archive</div>
