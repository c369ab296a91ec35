<%@ WebService Language="C#" Class="BradaTro.Web.Services.Search" %>
