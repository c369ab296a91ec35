<%@ Application Inherits="BradaTro.Web.Global" %>
