<%@ Application Inherits="WebSite.Global" Language="C#" %>
