<%@ Application Inherits="services.mvc.file.WebApiApplication" Language="C#" %>
