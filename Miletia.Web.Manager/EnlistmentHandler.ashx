<%@ WebHandler Language="C#" Class="Miletia.Web.Manager.EnlistmentHandler" %>
