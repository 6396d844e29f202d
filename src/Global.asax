<%@ Application Codebehind="Global.asax.cs" Inherits="Json_API_TelviRen.WebApiApplication" Language="C#" %>
