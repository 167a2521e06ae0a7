<%@ Application Codebehind="Global.asax.cs" Inherits="Brabenia.TimeCard.WebServer.MvcApplication" Language="C#" %>
