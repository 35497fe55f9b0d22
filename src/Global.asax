<%@ Application Codebehind="Global.asax.cs" Inherits="BackEndTemplate.MvcApplication" Language="C#" %>
