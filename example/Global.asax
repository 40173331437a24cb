<%@ Application Language="C#" Inherits="Ixrovik.Example.Global" %>
