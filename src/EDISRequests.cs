/*
 * Plain data classes for the eDIS requests, whose property names are the JSON keys that the tests
 * read from the page's output. An NSDL single-ISIN request nests order details under ordrDtls and
 * demat block details under dmatBlkDtls. A multi-ISIN request uses orderDtls with a list of
 * securities. A CDSL request is a flat object that carries its scrips in RecordDtls.
 * EDISAPIResposne is the value type of the dictionary cached under "EDISAPIResp".
 */
using System.Collections;
using Newtonsoft.Json.Linq;

/// <summary>
/// What the page registers for a ReqId in the "EDISAPIResp" cache entry.
/// </summary>
public class EDISAPIResposne
{
    public string reqId { get; set; }
    public string userId { get; set; }
    public string groupId { get; set; }
}

public class EDISNSDLRequest
{
    public EDISNSDLOrderRequest ordrDtls { get; set; }
    public EDISNSDLBrokerRequest dmatBlkDtls { get; set; }
}

public class EDISNSDLOrderRequest
{
    public string brokerOrdrNo { get; set; }
    public string isin { get; set; }
    public string isinName { get; set; }
    public string exchangeCd { get; set; }
    public string product { get; set; }
    public string instrument { get; set; }
    /// <summary>
    /// The single-ISIN order carries quantity as a string, and the tests expect "5" for a Qty of 5.
    /// </summary>
    public string quantity { get; set; }
    public string orderTime { get; set; }
}

public class EDISNSDLBrokerRequest
{
    public string dpId { get; set; }
    public string clientId { get; set; }
    public string validityDt { get; set; }
    public string cmbpId { get; set; }
    public string stockBrkrMarginAcc { get; set; }
    public string stockBrkrClntCollAcc { get; set; }
    public string clientUCC { get; set; }
    public string tmId { get; set; }
    public string idtcmbpId { get; set; }
}

public class EDISMULTINSDLRequest
{
    /// <summary>
    /// The key here is spelled orderDtls, while the single-ISIN class uses ordrDtls, and each test
    /// reads its own spelling, so the two must stay different.
    /// </summary>
    public EDISMultiNSDLOrderRequest orderDtls { get; set; }
    public EDISMultiNSDLBrokerRequest dmatBlkDtls { get; set; }
}

public class EDISMultiNSDLOrderRequest
{
    public string brokerOrdrNo { get; set; }
    public string numOfSecurities { get; set; }
    public string exchangeCd { get; set; }
    public string segment { get; set; }
    /// <summary>
    /// The ArrayList is untyped. The multi-ISIN test reads quantity in each entry as a number, for
    /// example 5000 and 7000 for the scrips sent with Qty 5 and 7.
    /// </summary>
    public ArrayList secDtls { get; set; }
}

public class EDISMultiNSDLBrokerRequest
{
    public string dpId { get; set; }
    public string clientId { get; set; }
    public string validityDt { get; set; }
    public string cmbpId { get; set; }
    public string clientUCC { get; set; }
    public string tmId { get; set; }
    public string idtcmbpId { get; set; }
}

public class EDISCDSLRequest
{
    public string ReqType { get; set; }
    public string ReqIdentifier { get; set; }
    public string ReqTime { get; set; }
    public string ReturnURL { get; set; }
    public string DPId { get; set; }
    public string BOID { get; set; }
    public string CMID { get; set; }
    public string TMID { get; set; }
    public string EXID { get; set; }
    public string NumOfDays { get; set; }
    public string SettleId { get; set; }
    public string CtrBOID { get; set; }
    public string TrRsnCode { get; set; }
    public string ExecDate { get; set; }
    public string Filler1 { get; set; }
    public string Filler2 { get; set; }
    /// <summary>
    /// The JArray holds one object per scrip with ReqRefNo, ISIN and Qty. When scrips carry their
    /// own SettlmtCycle, each object also gets its own ExecDate and the top-level ExecDate is left
    /// empty.
    /// </summary>
    public JArray RecordDtls { get; set; }
}
