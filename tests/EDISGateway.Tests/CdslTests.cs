/*
 * End-to-end tests of the CDSL path. Each test sends a GET through Gateway to the running page,
 * decrypts the TransDtls field with an AES key and checks the JSON against rows in tblEDISRequest
 * and tblSettlementCalendar. Manager M1 has its own broker row and key. M2 has no row and falls
 * back on the default row and the key configured in web.config. The tests share the live database,
 * so the test that deletes a calendar row puts it back in a finally block.
 */
using System;
using System.Data;
using System.Linq;
using FT.GenericBL;
using Newtonsoft.Json.Linq;
using Xunit;

public class CdslTests
{
    /// <summary>
    /// The key that M1's TransDtls decrypts with. The fallback test uses EDIS_CDSL_ENCRDECR_KEY
    /// instead.
    /// </summary>
    const string BrokerKeyOfM1 = "cdsl-broker-m1-key";

    /// <summary>
    /// Pairs in more are appended after the fixed ones, which is how tests add SettlmtCycle and
    /// amo.
    /// </summary>
    static string Request(string managerIP, string reqId, string scrips, params string[] more)
    {
        return Gateway.Get(Gateway.Query(new[] { "Depository", "CDSL", "dpId", "12010900", "clientId", "1201090000012345", "ProductCode", "WAVE", "managerIP", managerIP,
            "userCode", "U1", "userId", "C001", "exchangeCd", "NSE", "ReqId", reqId, "ScripDetails", scrips }.Concat(more).ToArray()));
    }

    /// <summary>
    /// Mode 'D' decrypts, so the key must be the one the page encrypted this manager's request
    /// with.
    /// </summary>
    static JObject TransDtls(string html, string key)
    {
        return JObject.Parse(ConfigManager.AESEncodeDecode(Gateway.Field(html, "TransDtls"), 'D', key));
    }

    /// <summary>
    /// Writes day, month and four-digit year with no separators, the form that ExecDate takes.
    /// </summary>
    static string Date(object date)
    {
        return Convert.ToDateTime(date).ToString("ddMMyyyy");
    }

    [Fact]
    public void CdslRequest_IsRecorded_EncryptedWithTheBrokersKey_AndPosted()
    {
        // The log size is taken before the request, so LogSince reads only what this request
        // wrote.
        long logLength = Gateway.LogLength();
        string reqId = Gateway.NewReqId();
        string html = Request("M1", reqId, Gateway.TwoScrips);

        Assert.Equal(Gateway.Setting("EDIS_CDSL_SERVICE_URL"), Gateway.Action(Gateway.Form(html, "form1")));
        // DPId is the dpId without its first two characters: "12010900" gives "010900".
        Assert.Equal("010900", Gateway.Field(html, "DPId"));
        Assert.StartsWith("12010900", Gateway.Field(html, "ReqId"));
        Assert.Equal("1.1", Gateway.Field(html, "Version"));
        JObject request = TransDtls(html, BrokerKeyOfM1);
        Assert.Equal("1201090000000002", (string)request["CMID"]);
        Assert.Equal("TM0002", (string)request["TMID"]);
        // NumOfDays is the number of days from today to the settlement date; a settlement two days
        // ahead gives "2".
        DateTime settlement = Convert.ToDateTime(Gateway.Calendar("T2", "N")["dtSettlementDate"]);
        Assert.Equal(Date(settlement), (string)request["ExecDate"]);
        Assert.Equal((settlement - DateTime.Today).Days.ToString(), (string)request["NumOfDays"]);

        // Rows are ordered by nRefNum so they line up with the order of RecordDtls.
        DataTable rows = Gateway.Rows("SELECT nRefNum, sISIN, sISINName, nQty FROM tblEDISRequest WHERE sReqId = @p0 ORDER BY nRefNum", reqId);
        Assert.Equal(new[] { "RELIANCE", "M&M LTD" }, rows.Rows.Cast<DataRow>().Select(r => (string)r["sISINName"]));
        // ReqRefNo is "IN300101" followed by nRefNum padded to ten digits; nRefNum 42 gives
        // IN3001010000000042.
        var expected = new JArray(rows.Rows.Cast<DataRow>().Select(r => new JObject(
            new JProperty("ReqRefNo", GenericMethods.GenarateEDISUniqueRefNo("IN300101", r["nRefNum"].ToString())),
            new JProperty("ISIN", r["sISIN"]), new JProperty("Qty", r["nQty"].ToString()))));
        Assert.True(JToken.DeepEquals(expected, request["RecordDtls"]), request["RecordDtls"].ToString());
        Assert.DoesNotContain("AddReqId", Gateway.LogSince(logLength));
    }

    [Fact]
    public void ScripsWithSettlementCycles_UseTheApiVersion_AndEachItsOwnExecDate()
    {
        // Each scrip names its own settlement cycle, which switches the page to per-record dates.
        string scrips = "[{\"ISIN\":\"INE002A01018\",\"ISINName\":\"RELIANCE\",\"Qty\":\"5\",\"SettlmtCycle\":\"T2\"},{\"ISIN\":\"INE009A01021\",\"ISINName\":\"M&M LTD\",\"Qty\":\"7\",\"SettlmtCycle\":\"T1\"}]";
        string html = Request("M1", Gateway.NewReqId(), scrips);

        // With per-scrip cycles the Version field is EDIS_CDSL_API_VERSION rather than "1.1".
        Assert.Equal(Gateway.Setting("EDIS_CDSL_API_VERSION"), Gateway.Field(html, "Version"));
        JObject request = TransDtls(html, BrokerKeyOfM1);
        Assert.Equal("", (string)request["ExecDate"]);
        Assert.Equal(Date(Gateway.Calendar("T2", "N")["dtSettlementDate"]), (string)request["RecordDtls"][0]["ExecDate"]);
        Assert.Equal(Date(Gateway.Calendar("T1", "N")["dtSettlementDate"]), (string)request["RecordDtls"][1]["ExecDate"]);
    }

    [Fact]
    public void ManagerWithoutARow_FallsBackOnTheDefaultRow_AndTheConfiguredKey()
    {
        // M2 has no row of its own, so the default row's CMID and the configured key apply.
        string html = Request("M2", Gateway.NewReqId(), Gateway.TwoScrips);

        JObject request = TransDtls(html, Gateway.Setting("EDIS_CDSL_ENCRDECR_KEY"));
        Assert.Equal("1201090000000001", (string)request["CMID"]);
        Assert.Equal(2, request["RecordDtls"].Count());
    }

    [Theory]
    [InlineData("T2", "N")]
    [InlineData("T2", "Y")]
    [InlineData("T1", "N")]
    [InlineData("T1", "Y")]
    public void SettlementDate_IsTheCalendarRowOfTheCycleAndAmo(string cycle, string amo)
    {
        string reqId = Gateway.NewReqId();
        string html = Request("M1", reqId, Gateway.TwoScrips, "SettlmtCycle", cycle, "amo", amo);

        // The cycle and AMO flag choose today's calendar row, and its settlement number is stored
        // as sSettlementNo.
        DataRow calendar = Gateway.Calendar(cycle, amo);
        Assert.Equal(Date(calendar["dtSettlementDate"]), (string)TransDtls(html, BrokerKeyOfM1)["ExecDate"]);
        Assert.Equal(calendar["nSettlementNo"].ToString(), Gateway.Rows("SELECT sSettlementNo FROM tblEDISRequest WHERE sReqId = @p0", reqId).Rows[0][0]);
    }

    [Fact]
    public void WithoutACalendarRow_TheSettlementDateIsTodayPlusThePagesDays()
    {
        // The row is read before the delete so the finally block can put it back.
        DataRow calendar = Gateway.Calendar("T2", "N");
        Gateway.Rows("DELETE FROM tblSettlementCalendar WHERE dtTradingDate = CURDATE() AND sSettlementCycle = 'T2' AND cAMO = 'N'");
        try
        {
            string html = Request("M1", Gateway.NewReqId(), Gateway.TwoScrips);

            // With no row, the page adds 2 days, or 4 on Thursday and Friday.
            int days = Gateway.FallbackDays();
            JObject request = TransDtls(html, BrokerKeyOfM1);
            Assert.Equal(DateTime.Today.AddDays(days).ToString("ddMMyyyy"), (string)request["ExecDate"]);
            Assert.Equal(days.ToString(), (string)request["NumOfDays"]);
        }
        finally
        {
            // The insert is positional, so the values must follow the table's column order: cycle,
            // AMO, trading date, settlement date, number.
            Gateway.Rows("INSERT INTO tblSettlementCalendar VALUES ('T2', 'N', @p0, @p1, @p2)", calendar["dtTradingDate"], calendar["dtSettlementDate"], calendar["nSettlementNo"]);
        }
    }
}
