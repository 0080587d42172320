<%@ Page Language="C#" AutoEventWireup="true" Inherits="Valretia.Page.Default" ValidateRequest="false" EnableViewState="false" %>
