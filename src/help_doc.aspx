<%@ Page Language="C#" AutoEventWireup="true" CodeBehind="help_doc.aspx.cs" Inherits="Json_API_TelviRen.help_doc" %>

<!DOCTYPE html>
<html>
<head runat="server">
    <title>Json API TelviRen - Help</title>
</head>
<body>
    <form id="form1" runat="server">
        <h1>Json API TelviRen</h1>
        <p>Every call is a POST with a JSON body. ApiKey is the name of a connection string in Web.config; SP is the stored procedure's name.</p>
        <h2>POST api/Parameters</h2>
        <pre>{"ApiKey":"your key","SP":"procedure name"}</pre>
        <p>Answers ParameterList: each parameter's ParameterName, ParameterType and OutPutParameter.</p>
        <h2>POST api/Execute</h2>
        <pre>{"ApiKey":"your key","SP":"procedure name","ParameterValues":[["@name","value"],...]}</pre>
        <p>Runs the procedure with those values. Answers Results: its result tables, then one table OutputN for each output parameter.</p>
        <h2>Message</h2>
        <p>Both answers hold Message: Message[0] is "OK" or "Error", Message[1] says what happened.</p>
    </form>
</body>
</html>
