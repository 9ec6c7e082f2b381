<%@ Page Language="C#" AutoEventWireup="true" CodeBehind="edisgatewayrequest.aspx.cs" Inherits="EDISGatewayRequest" %>

<!DOCTYPE html>
<html>
<head runat="server">
    <title>eDIS</title>
    <link id="stylePerProduct" runat="server" rel="stylesheet" type="text/css" />
</head>
<body>
    <div id="divedis" runat="server">
        <p>Please wait, you are being taken to the depository.</p>
        <% if (strNSDLMultiISIN == "true") { %>
        <form id="formNSDLMultiISIN" method="post" action="<%: strNSDLRequestPath %>">
            <input type="hidden" name="transactionType" value="<%: strTransactiontype %>" />
            <input type="hidden" name="requestor" value="<%: strRequestor %>" />
            <input type="hidden" name="requestorId" value="<%: strRequestorID %>" />
            <input type="hidden" name="requestReference" value="<%: strReqRef %>" />
            <input type="hidden" name="channel" value="<%: strChannel %>" />
            <input type="hidden" name="orderReqDtls" value="<%: strOrdrDtls %>" />
            <input type="hidden" name="requestTime" value="<%: strRequestTime %>" />
            <input type="hidden" name="digitalSignature" value="<%: strDigSign %>" />
        </form>
        <script type="text/javascript">document.getElementById('formNSDLMultiISIN').submit();</script>
        <% } %>
    </div>
    <div id="divMessage" runat="server"><%: strMessage %></div>
    <form id="form1" runat="server">
    </form>
    <% if (strReqparams == "true") { %>
    <script type="text/javascript">document.getElementById('form1').submit();</script>
    <% } %>
</body>
</html>
