<%@ WebHandler Language="C#" Class="Miletia.Web.Manager.Handler" %>
