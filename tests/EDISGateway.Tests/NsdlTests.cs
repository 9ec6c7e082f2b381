/*
 * End-to-end tests of the NSDL path. A single-ISIN request posts form1 to EDIS_NSDL_SERVICE_URL
 * with a signed field list. A request with several scrips posts formNSDLMultiISIN to
 * EDISNSDLRequest.aspx instead. Each test checks the posted fields against the tblEDISRequest rows
 * and the default broker row. It verifies digitalSignature with the site's certificate over a
 * string rebuilt in the page's exact order. The certificate test moves the file aside and restores
 * it in a finally block.
 */
using System;
using System.Data;
using System.IO;
using System.Linq;
using Newtonsoft.Json.Linq;
using Xunit;

public class NsdlTests
{
    /// <summary>
    /// The product goes out as "1" and comes back as "01" in orderReqDtls, but stays "1" in the
    /// signed string.
    /// </summary>
    static readonly string[] OneIsin = { "isin", "INE002A01018", "isinName", "RELIANCE", "quantity", "5", "product", "1", "instrument", "EQ" };

    static string Request(string managerIP, string exchange, string reqId, params string[] more)
    {
        return Gateway.Get(Gateway.Query(new[] { "Depository", "NSDL", "dpId", "IN300200", "clientId", "12345678", "ProductCode", "AERO", "managerIP", managerIP,
            "userCode", "U1", "userId", "C001", "exchangeCd", exchange, "ReqId", reqId, "sessionID", "S1", "channel", "WEB" }.Concat(more).ToArray()));
    }

    /// <summary>
    /// Ordering by nRefNum puts the rows in the order the scrips were sent.
    /// </summary>
    static DataTable Recorded(string reqId)
    {
        return Gateway.Rows("SELECT * FROM tblEDISRequest WHERE sReqId = @p0 ORDER BY nRefNum", reqId);
    }

    [Fact]
    public void OneIsin_IsSigned_Recorded_AndPosted()
    {
        string reqId = Gateway.NewReqId();
        // M2 has no NSDL row, so the default row (empty sManagerId) supplies the broker details.
        string form = Gateway.Form(Request("M2", "NSE", reqId, OneIsin), "form1");

        Assert.Equal(Gateway.Setting("EDIS_NSDL_SERVICE_URL"), Gateway.Action(form));
        DataRow row = Recorded(reqId).Rows[0];
        DataRow broker = Gateway.Rows("SELECT sSuccessURL, sFailURL FROM tblEDISDetails WHERE sManagerId = '' AND sDepository = 'NSDL'").Rows[0];
        // stockrkrclntcollacc is dpId followed by clientId: IN300200 plus 12345678 gives
        // IN30020012345678.
        var fields = new[] { "transactionType", "DIS", "requestor", "Sample Broker", "requestorId", "IN300200", "requestReference", (string)row["sBrkrOrdrNo"], "sessionId", "S1",
            "channel", "WEB", "stockrkrclntcollacc", "IN30020012345678", "successUrl", (string)broker["sSuccessURL"], "failUrl", (string)broker["sFailURL"] };
        for (int i = 0; i < fields.Length; i += 2)
        {
            Assert.Equal(fields[i + 1], Gateway.Field(form, fields[i]));
        }

        string orderReqDtls = Gateway.Field(form, "orderReqDtls");
        JObject order = JObject.Parse(orderReqDtls);
        Assert.Equal("INE002A01018", (string)order["ordrDtls"]["isin"]);
        Assert.Equal("5", (string)order["ordrDtls"]["quantity"]);
        Assert.Equal("01", (string)order["ordrDtls"]["product"]);
        Assert.Equal("12345678", (string)order["dmatBlkDtls"]["clientId"]);
        Assert.Equal("IN567890", (string)order["dmatBlkDtls"]["cmbpId"]);
        Assert.Equal("TM0001", (string)order["dmatBlkDtls"]["tmId"]);
        // validityDt is today's T2 non-AMO settlement date written as dd-MM-yyyy.
        Assert.Equal(Convert.ToDateTime(Gateway.Calendar("T2", "N")["dtSettlementDate"]).ToString("dd-MM-yyyy"), (string)order["dmatBlkDtls"]["validityDt"]);
        // The stored JSON must match the posted string character for character.
        Assert.Equal(orderReqDtls, row["sOrderDtls"]);

        string signature = Gateway.Field(form, "digitalSignature");
        int days = Gateway.FallbackDays();
        // Any change in field order, spelling (channel appears as both channel and Channel) or the
        // empty idtcmbpId changes the signed bytes and fails verification.
        string signed = Gateway.Setting("EDIS_NSDL_SERVICE_URL") + "?transactionType=DIS&requestor=Sample Broker&requestorId=IN300200&requestReference=" + row["sBrkrOrdrNo"] + "&sessionId=S1&channel=WEB&Channel=WEB&"
            + "dpId=IN300200&clientId=12345678&ISIN=INE002A01018&blkQuantity=5&ValidityDate=" + DateTime.Today.AddDays(days).ToString("dd-MM-yyyy") + "&product=1&"
            + "cmbpId=IN567890&stockBrkrMarginAcc=IN30020012345678&stockBrkrClntCollAcc=IN30020012345678&clientUCC=C001&tmId=TM0001&idtcmbpId=&"
            + "requestTime=" + Gateway.Field(form, "requestTime") + "&successUrl=" + broker["sSuccessURL"] + "&failUrl=" + broker["sFailURL"];
        Assert.True(Gateway.Verifies(signature, signed));
    }

    [Fact]
    public void SeveralIsins_AreRecorded_AndTheViewPostsTheSignedRequest()
    {
        string reqId = Gateway.NewReqId();
        string html = Request("M2", "NSE", reqId, "ScripDetails", Gateway.TwoScrips);

        // With several scrips, form1 carries no transactionType and formNSDLMultiISIN is the form
        // that posts.
        Assert.Null(Gateway.Field(Gateway.Form(html, "form1"), "transactionType"));
        string form = Gateway.Form(html, "formNSDLMultiISIN");
        string edisUrl = Gateway.Setting("EDIS_NEWNETNET_EDIS_URL");
        // The action replaces the last path segment of EDIS_NEWNETNET_EDIS_URL: ".../x/Page.aspx"
        // becomes ".../x/EDISNSDLRequest.aspx".
        Assert.Equal(edisUrl.Substring(0, edisUrl.LastIndexOf('/')) + "/EDISNSDLRequest.aspx", Gateway.Action(form));
        DataTable rows = Recorded(reqId);
        Assert.Equal(new[] { "INE002A01018", "INE009A01021" }, rows.Rows.Cast<DataRow>().Select(r => (string)r["sISIN"]));
        // The first row's sBrkrOrdrNo is the reference for the whole batch.
        string reference = (string)rows.Rows[0]["sBrkrOrdrNo"];
        Assert.Equal("DMI", Gateway.Field(form, "transactionType"));
        Assert.Equal(reference, Gateway.Field(form, "requestReference"));

        string orderReqDtls = Gateway.Field(form, "orderReqDtls");
        JObject order = JObject.Parse(orderReqDtls);
        Assert.Equal(reference, (string)order["orderDtls"]["brokerOrdrNo"]);
        Assert.Equal("2", (string)order["orderDtls"]["numOfSecurities"]);
        // Quantities sent as 5 and 7 appear as the numbers 5000 and 7000.
        Assert.Equal(new[] { 5000, 7000 }, order["orderDtls"]["secDtls"].Select(s => (int)s["quantity"]));
        Assert.Equal("IN567890", (string)order["dmatBlkDtls"]["cmbpId"]);

        // The multi-ISIN signature covers fewer fields, with orderReqDtls inline, and is built on
        // EDIS_NSDL_MULTI_ISIN_SERVICE_URL rather than the form's action.
        string signed = Gateway.Setting("EDIS_NSDL_MULTI_ISIN_SERVICE_URL") + "?transactionType=DMI&requestor=" + Gateway.Field(form, "requestor") + "&requestorId=" + Gateway.Field(form, "requestorId")
            + "&requestReference=" + reference + "&channel=" + Gateway.Field(form, "channel") + "&orderReqDtls=" + orderReqDtls + "&requestTime=" + Gateway.Field(form, "requestTime");
        Assert.True(Gateway.Verifies(Gateway.Field(form, "digitalSignature"), signed));
    }

    [Theory]
    [InlineData("M1", "NSE", "BSE", "TMB0002")]
    [InlineData("M2", "MSE", "MSE", "TMM0001")]
    public void TheBrokersPreferredExchange_AndItsTradingMemberId_AreTaken(string managerIP, string exchange, string expectedExchange, string expectedTmId)
    {
        string form = Gateway.Form(Request(managerIP, exchange, Gateway.NewReqId(), OneIsin), "form1");

        JObject order = JObject.Parse(Gateway.Field(form, "orderReqDtls"));
        Assert.Equal(expectedExchange, (string)order["ordrDtls"]["exchangeCd"]);
        Assert.Equal(expectedTmId, (string)order["dmatBlkDtls"]["tmId"]);
    }

    [Fact]
    public void WithoutACertificate_TheRequestIsRefused()
    {
        // The certificate is moved aside, and the finally block moves it back so later tests can
        // still sign.
        File.Move(Gateway.CertificateFile, Gateway.CertificateFile + ".moved");
        try
        {
            string html = Request("M2", "NSE", Gateway.NewReqId(), OneIsin);
            Assert.Equal("Broker details or Certificate not found. Kindly contact the Administrator", Gateway.Message(html));
        }
        finally
        {
            File.Move(Gateway.CertificateFile + ".moved", Gateway.CertificateFile);
        }
    }
}
