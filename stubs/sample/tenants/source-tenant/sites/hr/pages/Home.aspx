<%@ Page Language="C#" %>
<html><body><h1>Human Resources</h1><p>News, policies and contacts.</p></body></html>
