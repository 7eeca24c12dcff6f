<%@ Application Codebehind="Global.asax.cs" Inherits="PelveBex.EvilOfDarkness.Server.Authentication.WebApiApplication" Language="C#" %>
