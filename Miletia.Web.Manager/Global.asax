<%@ Application Inherits="Miletia.Web.Manager.Global" Language="C#" %>
