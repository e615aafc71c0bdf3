<%@ Application Inherits="Miletia.Web.Service.Global" Language="C#" %>
