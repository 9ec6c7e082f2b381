/*
 * Turns an incoming request into a hidden form aimed at one of two depository service URLs, chosen
 * by comparing the Depository parameter with Constants.C_S_NSDL and Constants.C_S_CDSL. Page_Load
 * reads the parameters and looks up broker settings and settlement dates. It stores the request
 * through stp_WAInsertAndUpdateEDISReq, builds a JSON order, then signs it (C_S_NSDL) or
 * AES-encrypts it (C_S_CDSL) and places the result in hidden fields, with form1.Action set to the
 * service URL. GetSettlementDate reads the dsSettlementDate that Page_Load loads, so it is only
 * meaningful after that load. AddReqId records the request id under a reference number in a
 * dictionary taken from the application cache, and that dictionary is shared by every request.
 */
#region Using Directives
using FT.Constant;
using FT.GenericBL;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Net.Security;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Web;
using System.Web.UI.WebControls;
#endregion
public partial class EDISGatewayRequest : FT.BasePageUI
{
    /// <summary>
    /// Set to "true" only after the hidden form has been filled and form1.Action set; it stays
    /// empty on every error path.
    /// </summary>
    public string strReqparams = string.Empty;
    /// <summary>
    /// Starts as the depository's service URL and is replaced by the multi-ISIN URL in that branch;
    /// whatever it holds at the end becomes form1.Action.
    /// </summary>
    public string strPath = string.Empty;
    /// <summary>
    /// User-facing error text; each path that shows divMessage sets it first.
    /// </summary>
    public string strMessage = string.Empty;
    /// <summary>
    /// Read from the application cache when the page object is built, so every page instance sees
    /// the same dictionary; if the cache has no "EDISAPIResp" entry this is null and AddReqId's
    /// lock throws into its own catch.
    /// </summary>
    Dictionary<string, EDISAPIResposne> dceDISAPIResponse = (Dictionary<string, EDISAPIResposne>)HttpContext.Current.Cache["EDISAPIResp"];
    /// <summary>
    /// Holds "true" only when the C_S_NSDL multi-ISIN branch runs; it is reset to "" near the start
    /// of each Page_Load.
    /// </summary>
    public string strNSDLMultiISIN = string.Empty;
    public string strUserId = string.Empty, strGroupId = string.Empty, strReqId = string.Empty;
    public string strTransactiontype = string.Empty;
    public string strRequestor = string.Empty;
    public string strRequestorID = string.Empty;
    /// <summary>
    /// For C_S_NSDL, the BrkrOrdrno returned by the stored procedure (or strReqRefNo in the
    /// multi-ISIN fallback); for C_S_CDSL, the last unique reference built in the record loop.
    /// </summary>
    public string strReqRef = string.Empty;
    public string strChannel = string.Empty;
    public string strRequestTime = string.Empty;
    /// <summary>
    /// For C_S_NSDL, a digital signature over the exact request URL string; for C_S_CDSL, the AES
    /// cipher text of the order JSON. An empty value is treated as failure by both branches.
    /// </summary>
    public string strDigSign = string.Empty;
    public string strOrdrDtls = string.Empty;
    public string strNSDLRequestPath = string.Empty;
    public string strNSDLResponsePath = string.Empty;
    public string strOrderISIN = string.Empty;
    public string strTheme = string.Empty;
    public string strProductCode = string.Empty;

    /// <summary>
    /// Loaded only when manager info is found. Table 0 serves T2 non-AMO, table 1 T2 AMO, table 2
    /// T1 non-AMO and table 3 T1 AMO; each reads row 0's dtSettlementDate, dtTradingDate and
    /// nSettlementNo.
    /// </summary>
    private DataSet dsSettlementDate;
    /// <summary>
    /// Both retry values are parsed from configuration only in the multi-ISIN branch and keep their
    /// default of zero otherwise.
    /// </summary>
    public int nNSDLMultiISIN_Tries;
    public int nNSDLMultiRetry_Interval;

    /// <summary>
    /// Runs the whole request in one pass: parse input, resolve broker and settlement data,
    /// validate, then take one depository branch that stores the request and builds the hidden
    /// form. Any exception falls to the final catch, which hides the form and shows a generic
    /// message.
    /// </summary>
    protected void Page_Load(object sender, EventArgs e)
    {
        try
        {
            // The raw query string is logged before the input source is chosen, so it is logged
            // even when the data actually comes from the form body or the enct parameter.
            string strReceivedData = Convert.ToString(Request.QueryString);
            ErrorLog.WriteLog("EDISGatewayRequest.aspx", "EDIS Request data= ", strReceivedData);

            // Both panels start hidden; each later branch turns on exactly one of them.
            divMessage.Visible = false;
            divedis.Visible = false;
            System.Collections.Specialized.NameValueCollection nameValueDataColl = new System.Collections.Specialized.NameValueCollection();

            // Input precedence: a POST body with any keys wins, then a base64 "enct" query value,
            // then the plain query string.
            if (Request.Form != null && Request.Form.Keys.Count > 0)
            {
                nameValueDataColl = Request.Form;
                ErrorLog.WriteLog("EDISGatewayRequest.aspx", "EDIS Form Request data= ", string.Join("|", nameValueDataColl));
            }
            else if (Request.QueryString["enct"] != null)
            {
                String decodedUrl = string.Empty;
                byte[] base64EncodedBytes = null;
                try
                {
                    // Invalid base64 is swallowed and leaves the byte array null, so decodedUrl
                    // stays empty.
                    base64EncodedBytes = Convert.FromBase64String(Convert.ToString(Request.QueryString["enct"]));
                }
                catch { }
                if (base64EncodedBytes != null)
                {
                    decodedUrl = System.Text.Encoding.ASCII.GetString(base64EncodedBytes);
                }

                // An empty decodedUrl parses to an empty collection, so every lookup below returns
                // null; strDPId.Length then throws and the outer catch shows the generic message.
                nameValueDataColl = HttpUtility.ParseQueryString(decodedUrl);
            }
            else
            {
                nameValueDataColl = Request.QueryString;
            }

            ErrorLog.WriteLog("EDISGatewayRequest.aspx", "EDIS Form Request data= ", string.Join("|", nameValueDataColl));

            String clientIPAddress = string.Empty;
            try
            {
                // Only the first address in X-Forwarded-For is kept, e.g. "a, b" gives "a";
                // REMOTE_ADDR is used only when the header is absent.
                clientIPAddress = Request.ServerVariables["HTTP_X_FORWARDED_FOR"];

                if (clientIPAddress != null)
                {
                    clientIPAddress = clientIPAddress.Split(new char[] { ',' })[0].Trim();
                }

                if (clientIPAddress == null)
                {
                    clientIPAddress = Request.ServerVariables["REMOTE_ADDR"];
                }
            }
            catch (Exception ex)
            {
                // A failure while reading the address is logged and leaves it empty; the request
                // still goes on.
                clientIPAddress = string.Empty;
                FT.LogWriter.WriteLog("EDISGatewayRequest.cs", "PageLoad IP Address:", ex.Message);
            }


            string strDepositoryCd = nameValueDataColl["Depository"];

            // Any Depository value other than C_S_NSDL selects the CDSL URL here; values matching
            // neither constant are rejected later, when the branch is chosen.
            strPath = strDepositoryCd == Constants.C_S_NSDL ? ConfigManager.EDIS_NSDL_SERVICE_URL : ConfigManager.EDIS_CDSL_SERVICE_URL;
            string strUserCode = nameValueDataColl["userCode"];
            string strManagerIP = nameValueDataColl["managerIP"];
            string strSessionID = nameValueDataColl["sessionID"];
            strChannel = nameValueDataColl["channel"];
            // The reference is userCode followed by the whole-second count from GetTime, so two
            // requests from one user in the same second get the same value.
            string strReqRefNo = strUserCode + GetTime();

            // A literal "null" string is treated like a missing value, and an empty ISIN is used
            // instead.
            string strISIN = string.IsNullOrWhiteSpace(nameValueDataColl["isin"]) ? string.Empty : nameValueDataColl["isin"] == "null" ? string.Empty : nameValueDataColl["isin"];
            string strISIN_Name = nameValueDataColl["isinName"];
            string strExchangeCode = nameValueDataColl["exchangeCd"];
            // ProductType defaults to "D" when it is missing, blank or the text "null".
            string strProductType = string.IsNullOrWhiteSpace(nameValueDataColl["ProductType"]) ? "D" : nameValueDataColl["ProductType"] == "null" ? "D" : nameValueDataColl["ProductType"];
            string strProduct = nameValueDataColl["product"];
            string strInstrument = nameValueDataColl["instrument"];
            // Quantity defaults to "0"; a non-numeric value survives here but makes
            // Convert.ToInt32 throw at the insert, which ends in the outer catch.
            string strQuantity = string.IsNullOrWhiteSpace(nameValueDataColl["quantity"]) ? "0" : nameValueDataColl["quantity"] == "null" ? "0" : nameValueDataColl["quantity"];
            strReqRef = string.Empty;
            string strDPId = nameValueDataColl["dpId"];
            string strClientId = nameValueDataColl["clientId"];
            strRequestor = string.Empty; strRequestorID = string.Empty;

            // C_S_NSDL gets an ISO-style timestamp with "+0530" appended as literal text, not
            // taken from the server's zone; all other depositories get a compact ddMMyyyyHHmmss
            // form.
            strRequestTime = strDepositoryCd == Constants.C_S_NSDL ? DateTime.Now.ToString("yyyy-MM-ddTHH:mm:ss") + "+0530" : DateTime.Now.ToString("ddMMyyyyHHmmss");
            string strSuccessUrl = string.Empty;
            string strFailUrl = string.Empty;
            string strTMId = string.Empty;
            strOrdrDtls = string.Empty;
            string strBrokerEncryKey = string.Empty;

            // Thursday or Friday gives 4 days, any other day 2. strCDSL_ValidityDate is fixed from
            // this value, so later changes to validityDays do not reach it.
            double validityDays = DateTime.Now.DayOfWeek.ToString() == "Thursday" || DateTime.Now.DayOfWeek.ToString() == "Friday" ? 4 : 2;
            string strCDSL_ValidityDate = DateTime.Now.AddDays(validityDays).ToString("dd-MM-yyyy");
            string strCDSL_Timestamp = DateTime.Now.ToString("yyyy-MM-ddTHH:mm:ss") + "+0530";
            strProductCode = nameValueDataColl["ProductCode"];
            strDigSign = string.Empty;
            string ScripDetails = nameValueDataColl["ScripDetails"];
            //Extra Added for CDSL multiISIN
            string CDSLVersion = "1.1";
            // Becomes true only when ScripDetails mentions SettlmtCycle, the depository is
            // C_S_CDSL and the configured API version is not "1.1". The scrips then carry their
            // own cycles, and the single-date calculations below are skipped.
            bool IsSettlmtCycleExist = false;
            if (ScripDetails != null && ScripDetails.Contains("SettlmtCycle") && strDepositoryCd == Constants.C_S_CDSL)
            {
                CDSLVersion = ConfigManager.EDIS_CDSL_API_VERSION;
                IsSettlmtCycleExist = CDSLVersion == "1.1" ? false : true;
            }
            strUserId = nameValueDataColl["userId"];
            strGroupId = nameValueDataColl["groupId"];
            strReqId = nameValueDataColl["ReqId"];
            bool nsdlMultiISINStatus = false;
            strNSDLMultiISIN = "";
            string strSettlementDate = string.Empty;
            ErrorLog.WriteLog("EDISGatewayRequest.cs", "strUserId , strGroupId , strReqId", strUserId + " , " + strGroupId + " , " + strReqId);
            string strBrokerEncryKValue = string.Empty;
            // The DP id is left-padded to six characters and followed by GetTime, e.g. "1234"
            // becomes "001234" plus the seconds. Longer ids are kept whole, and a null id throws
            // here.
            string strManagerDPId = (strDPId.Length == 6 ? strDPId : strDPId.PadLeft(6, '0')) + this.GetTime();
            string strAMO = Convert.ToString(nameValueDataColl["amo"]);
            DateTime tradeDate = DateTime.Now;
            string strSettlementNo = "";
            // AMO defaults to "N". Values other than "Y" and "N" match no settlement branch, so
            // the settlement date stays empty.
            strAMO = string.IsNullOrEmpty(strAMO) ? "N" : Convert.ToString(nameValueDataColl["amo"]);

            string strSettlementCycle = Convert.ToString(nameValueDataColl["SettlmtCycle"]);
            // If no SettlmtCycle parameter is given but ScripDetails mentions one, the cycle is
            // "T1". Otherwise it is emptied when scrips carry their own cycles, defaults to "T2"
            // when missing, or is used as given.
            if (string.IsNullOrEmpty(strSettlementCycle) && ScripDetails != null && ScripDetails.Contains("SettlmtCycle"))
            {
                strSettlementCycle = "T1";
            }
            else
            {
                strSettlementCycle = IsSettlmtCycleExist ? string.Empty : string.IsNullOrEmpty(strSettlementCycle) ? "T2" : strSettlementCycle;
            }

            strTheme = Convert.ToString(nameValueDataColl["theme"]);
            // A null ProductCode throws on ToUpper. "WAVE" picks the wave stylesheets and any
            // other code the aero ones; theme "D" (any case) picks the dark variant.
            if (strProductCode.ToUpper() == "WAVE")
            {
                if (!string.IsNullOrEmpty(strTheme) && strTheme.ToUpper() == "D")
                {
                    stylePerProduct.Attributes.Add("href", "CSS/style_dark_wave_vars.css");
                }
                else
                {
                    stylePerProduct.Attributes.Add("href", "CSS/style_light_wave_vars.css");
                }
            }
            else
            {
                if (!string.IsNullOrEmpty(strTheme) && strTheme.ToUpper() == "D")
                {
                    stylePerProduct.Attributes.Add("href", "CSS/style_dark_aero_vars.css");
                }
                else
                {
                    stylePerProduct.Attributes.Add("href", "CSS/style_light_aero_vars.css");
                }
            }

            strOrderISIN = strISIN;

            ErrorLog.WriteLog("EDISGatewayRequest.cs", "PageLoad", "CDSL API version: " + CDSLVersion + " Settlement Cycle: " + strSettlementCycle);
            //if request through CDSLMulti or otm future then no need to calculate
            if (!IsSettlmtCycleExist)
            {
                if (strAMO == "Y")
                {
                    if (strSettlementCycle == "T1")
                    {
                        validityDays = DateTime.Now.DayOfWeek.ToString() == "Thursday" || DateTime.Now.DayOfWeek.ToString() == "Friday" ? 4 : 2;
                    }
                    if (strSettlementCycle == "T2")
                    {
                        validityDays = DateTime.Now.DayOfWeek.ToString() == "Thursday" || DateTime.Now.DayOfWeek.ToString() == "Friday" ? 5 : 3;
                    }
                }
                else
                {
                    if (strSettlementCycle == "T1")
                    {
                        validityDays = DateTime.Now.DayOfWeek.ToString() == "Friday" ? 3 : 1;
                    }
                    if (strSettlementCycle == "T2")
                    {
                        validityDays = DateTime.Now.DayOfWeek.ToString() == "Thursday" || DateTime.Now.DayOfWeek.ToString() == "Friday" ? 4 : 2;
                    }
                }
            }
            // When no manager rows come back, broker values stay empty and no settlement lookup
            // runs. strRequestorID is then empty, so the C_S_NSDL branch ends at the
            // broker-details message.
            DataSet dsManagerInfo = FT.GenericBL.GenericMethods.GetEDISDetails(strManagerIP);
            if (dsManagerInfo != null && dsManagerInfo.Tables.Count > 0 && dsManagerInfo.Tables[0].Rows.Count > 0)
            {
                DataTable dtManagerInfo = dsManagerInfo.Tables[0];
                string condition = "";
                // The mode "1" matches the row by DP id; any other mode matches it by manager IP.
                // Both also match the depository.
                if (ConfigManager.EDIS_DP_CHECK_MODE == "1")
                {
                    // Single quotes are doubled so that the value stays one string literal inside
                    // the DataTable.Select expression, e.g. O'Neil becomes O''Neil.
                    condition = "sDPId = '" + (strDPId ?? string.Empty).Replace("'", "''") + "' and sDepository = '" + (strDepositoryCd ?? string.Empty).Replace("'", "''") + "'";
                }
                else
                {
                    condition = "sManagerId = '" + (strManagerIP ?? string.Empty).Replace("'", "''") + "' and sDepository = '" + (strDepositoryCd ?? string.Empty).Replace("'", "''") + "'";
                }

                DataRow[] EDISData = dtManagerInfo.Select(condition);
                if (EDISData.Length == 0)
                {
                    // When nothing matches, the code falls back to the row with an empty
                    // sManagerId for the same depository, used as a default broker setup.
                    EDISData = dtManagerInfo.Select("sManagerId = '" + string.Empty + "' and sDepository = '" + (strDepositoryCd ?? string.Empty).Replace("'", "''") + "'");
                }

                if (EDISData.Length > 0)
                {
                    // These fields are read by column position, so the first table's column order
                    // has to stay as it is for requestor, ids, URLs, strBrokerEncryKey and strTMId
                    // to line up.
                    strRequestor = Convert.ToString(EDISData[0].ItemArray[1]);
                    strRequestorID = Convert.ToString(EDISData[0].ItemArray[0]);
                    strSuccessUrl = Convert.ToString(EDISData[0].ItemArray[4]);
                    strFailUrl = Convert.ToString(EDISData[0].ItemArray[5]);
                    strBrokerEncryKey = Convert.ToString(EDISData[0].ItemArray[6]);
                    strTMId = Convert.ToString(EDISData[0].ItemArray[7]);
                    if (dtManagerInfo.Columns.Contains("sEncryptionKey"))
                    {
                        // The stored key is run through AESEncodeDecode in 'D' mode. The result
                        // replaces the configured CDSL key when the order is encrypted later.
                        strBrokerEncryKValue = ConfigManager.AESEncodeDecode(Convert.ToString(EDISData[0]["sEncryptionKey"]), 'D', "ENCRYPTION_KEY_PLACEHOLDER");
                    }
                    if (strDepositoryCd == Constants.C_S_NSDL && dtManagerInfo.Columns.Contains("sPrefExchange"))
                    {
                        // For C_S_NSDL only, a preferred exchange on the broker row overrides the
                        // request's exchange unless it is blank or "0".
                        strExchangeCode = string.IsNullOrWhiteSpace(EDISData[0]["sPrefExchange"].ToString()) || Convert.ToString(EDISData[0]["sPrefExchange"]) == "0" ? strExchangeCode : Convert.ToString(EDISData[0]["sPrefExchange"]);
                    }
                    // strTMId comes from the exchange-specific column when that column exists;
                    // otherwise it keeps column 7.
                    if (strExchangeCode == "NSE")
                    {
                        strTMId = Convert.ToString(EDISData[0].ItemArray[7]);
                    }
                    else if (dtManagerInfo.Columns.Contains("sTradingMemberIdBSE") && strExchangeCode == "BSE")
                    {
                        strTMId = Convert.ToString(EDISData[0]["sTradingMemberIdBSE"]);
                    }
                    else if (dtManagerInfo.Columns.Contains("sTradingMemberIdMSE") && strExchangeCode == "MSE")
                    {
                        strTMId = Convert.ToString(EDISData[0]["sTradingMemberIdMSE"]);
                    }

                    // A blank exchange-specific value falls back to column 7.
                    if (string.IsNullOrWhiteSpace(strTMId))
                    {
                        strTMId = Convert.ToString(EDISData[0].ItemArray[7]);
                    }
                }

                // Settlement data is fetched once here and kept in the field so that
                // GetSettlementDate can read it later for per-scrip cycles.
                dsSettlementDate = FT.GenericBL.GenericMethods.GetSettlementDetails();
                if (!IsSettlmtCycleExist)
                {
                    if (strSettlementCycle == "T1")
                    {
                        if (strAMO == "N")
                        {
                            if (dsSettlementDate != null && dsSettlementDate.Tables.Count > 2)
                            {
                                if (dsSettlementDate.Tables[2].Rows.Count > 0)
                                {
                                    strSettlementDate = dsSettlementDate.Tables[2].Rows[0]["dtSettlementDate"].ToString();
                                    tradeDate = Convert.ToDateTime(dsSettlementDate.Tables[2].Rows[0]["dtTradingDate"]);
                                    strSettlementNo = Convert.ToString(dsSettlementDate.Tables[2].Rows[0]["nSettlementNo"]);
                                }
                                else if (dsSettlementDate.Tables.Count > 3)
                                {
                                    if (dsSettlementDate.Tables[3].Rows.Count > 0)
                                    {
                                        strSettlementDate = dsSettlementDate.Tables[3].Rows[0]["dtSettlementDate"].ToString();
                                        tradeDate = Convert.ToDateTime(dsSettlementDate.Tables[3].Rows[0]["dtTradingDate"]);
                                        strSettlementNo = Convert.ToString(dsSettlementDate.Tables[3].Rows[0]["nSettlementNo"]);
                                    }
                                    else
                                    {
                                        // With no settlement row, the date is today plus
                                        // validityDays, stored as a culture-formatted string; it
                                        // is parsed back with the same culture further down.
                                        strSettlementDate = Convert.ToString(DateTime.Now.AddDays(validityDays));
                                    }
                                }
                                else
                                {
                                    strSettlementDate = Convert.ToString(DateTime.Now.AddDays(validityDays));
                                }
                            }
                            else
                            {
                                strSettlementDate = Convert.ToString(DateTime.Now.AddDays(validityDays));
                            }
                        }
                        else if (strAMO == "Y")
                        {
                            if (dsSettlementDate != null && dsSettlementDate.Tables.Count > 3)
                            {
                                if (dsSettlementDate.Tables[3].Rows.Count > 0)
                                {
                                    strSettlementDate = Convert.ToString(dsSettlementDate.Tables[3].Rows[0]["dtSettlementDate"]);
                                    tradeDate = Convert.ToDateTime(dsSettlementDate.Tables[3].Rows[0]["dtTradingDate"]);
                                    strSettlementNo = Convert.ToString(dsSettlementDate.Tables[3].Rows[0]["nSettlementNo"]);
                                }
                                else
                                {
                                    strSettlementDate = Convert.ToString(DateTime.Now.AddDays(validityDays));
                                }
                            }
                            else
                            {
                                strSettlementDate = Convert.ToString(DateTime.Now.AddDays(validityDays));
                            }
                        }
                    }
                    else
                    {
                        // Every cycle other than "T1", including "T2", takes this branch.
                        if (strAMO == "N")
                        {
                            if (dsSettlementDate != null && dsSettlementDate.Tables.Count > 0 && dsSettlementDate.Tables[0].Rows.Count > 0)
                            {
                                strSettlementDate = dsSettlementDate.Tables[0].Rows[0]["dtSettlementDate"].ToString();
                                tradeDate = Convert.ToDateTime(dsSettlementDate.Tables[0].Rows[0]["dtTradingDate"]);
                                strSettlementNo = Convert.ToString(dsSettlementDate.Tables[0].Rows[0]["nSettlementNo"]);
                            }
                            else
                            {
                                strSettlementDate = Convert.ToString(DateTime.Now.AddDays(validityDays));
                            }
                        }
                        else if (strAMO == "Y")
                        {
                            if (dsSettlementDate != null && dsSettlementDate.Tables.Count > 1)
                            {
                                if (dsSettlementDate.Tables[1].Rows.Count > 0)
                                {
                                    strSettlementDate = Convert.ToString(dsSettlementDate.Tables[1].Rows[0]["dtSettlementDate"]);
                                    tradeDate = Convert.ToDateTime(dsSettlementDate.Tables[1].Rows[0]["dtTradingDate"]);
                                    strSettlementNo = Convert.ToString(dsSettlementDate.Tables[1].Rows[0]["nSettlementNo"]);
                                }
                                else
                                {
                                    strSettlementDate = Convert.ToString(DateTime.Now.AddDays(validityDays));
                                }
                            }
                            else
                            {
                                strSettlementDate = Convert.ToString(DateTime.Now.AddDays(validityDays));
                            }
                        }
                    }
                }
            }

            // A request id longer than 25 trimmed characters stops the request after the lookups
            // but before any insert, so AddReqId is not reached either.
            if (strReqId != null && strReqId.Trim().Length > 25)
            {
                strMessage = "Request Id length should not be greater than 25 characters.";
                divedis.Visible = false;
                divMessage.Visible = true;
                return;
            }

            StringBuilder sb = new StringBuilder();
            // A missing settlement date means today; this value goes to the stored procedure as
            // the validity date.
            DateTime EDISValidityDate = !string.IsNullOrWhiteSpace(strSettlementDate) ? Convert.ToDateTime(strSettlementDate) : DateTime.Now;
            ErrorLog.WriteLog("EDISGatewayRequest.aspx", "SettlementDate", EDISValidityDate.ToString() + ",nSettlementNo : " + strSettlementNo + ",sTradingDate :" + tradeDate);

            // For an unknown depository only the message is shown, but AddReqId below still runs
            // with an empty strReqRef.
            if (strDepositoryCd != Constants.C_S_NSDL && strDepositoryCd != Constants.C_S_CDSL)
            {
                strMessage = "Depository should be either NSDL or CDSL. Kindly contact the Administrator";
                divedis.Visible = false;
                divMessage.Visible = true;
            }
            else if (strDepositoryCd == Constants.C_S_NSDL)
            {
                strTransactiontype = string.Empty;
                divedis.Visible = true;
                // This test always passes, since string concatenation never yields null.
                if (strReqRefNo != null)
                {
                    string MultiISINPath = ConfigManager.EDIS_NSDL_MULTI_ISIN_SERVICE_URL;
                    //check if request is multiISIN 
                    if (!string.IsNullOrWhiteSpace(ScripDetails) && !string.IsNullOrWhiteSpace(strReqId) && !string.IsNullOrWhiteSpace(MultiISINPath.Trim()))
                    {
                        ErrorLog.WriteLog("EDISGatewayRequest.aspx", "EDIS MultiISIN start: ", MultiISINPath);
                        nsdlMultiISINStatus = true;
                        strTransactiontype = "DMI";
                        strNSDLMultiISIN = "true";

                        string EDISNewPath = ConfigManager.EDIS_NEWNETNET_EDIS_URL;
                        // Everything after the last "/" is dropped and sibling page names are
                        // appended, e.g. "a/b/c.aspx" gives "a/b/EDISNSDLRequest.aspx". A URL with
                        // no "/" makes Substring throw.
                        EDISNewPath = EDISNewPath.Substring(0, EDISNewPath.LastIndexOf("/"));
                        strNSDLRequestPath = EDISNewPath + "/EDISNSDLRequest.aspx";
                        strNSDLResponsePath = EDISNewPath + "/EDISNSDLResponse.aspx";
                        //tries
                        this.nNSDLMultiISIN_Tries = Convert.ToInt32(ConfigManager.EDIS_MULTI_ISIN_RESP_RETRY_TRIES);
                        //interval
                        this.nNSDLMultiRetry_Interval = Convert.ToInt32(ConfigManager.EDIS_MULTI_ISIN_RESP_RETRY_INTERVAL_MS);

                        //make order details object
                        EDISMULTINSDLRequest orderDetails = new EDISMULTINSDLRequest();

                        // ScripDetails has to be a JSON array; anything else throws into the outer
                        // catch.
                        var obj = JArray.Parse(ScripDetails);
                        string strScripDetailsXML = FT.GenericBL.GenericMethods.CreateScripDetailsXML(obj);

                        DataSet dsReq = null;
                        Microsoft.Practices.EnterpriseLibrary.Data.Database _database = Microsoft.Practices.EnterpriseLibrary.Data.DatabaseFactory.CreateDatabase(FT.GenericBL.GenericConfigManager.WEBADMIN_CONN_STRING, true);

                        // Parameters are passed by position, so their order has to match the
                        // procedure's parameter list exactly; the scrip array goes in as XML.
                        dsReq = _database.ExecuteDataSet("stp_WAInsertAndUpdateEDISReq", strDepositoryCd, strDPId, strClientId, strISIN, strTransactiontype,
                                                                                                    "New", strRequestor, strRequestorID, strReqRefNo, Convert.ToInt32(strQuantity), strChannel, strRequestTime, strOrdrDtls,
                                                                                                    strDigSign, "InProgress", strProductCode, strUserCode, strScripDetailsXML, clientIPAddress, strUserId, strGroupId, strISIN_Name,
                                                                                                    strExchangeCode, EDISValidityDate, strProductType, strReqId, strAMO, tradeDate, strSettlementNo, strSettlementCycle);

                        // Tables[0] holds one row per stored security. Tables[1] carries
                        // BrkrOrdrno, and when it has no rows strReqRefNo is used as the order
                        // number instead.
                        if (dsReq != null && dsReq.Tables[0].Rows.Count > 0)
                        {
                            orderDetails.orderDtls = new EDISMultiNSDLOrderRequest();
                            if (dsReq != null && dsReq.Tables[1].Rows.Count > 0)
                            {
                                strReqRef = Convert.ToString(dsReq.Tables[1].Rows[0]["BrkrOrdrno"]);
                            }
                            else
                            {
                                strReqRef = strReqRefNo.Trim();
                            }
                            orderDetails.orderDtls.brokerOrdrNo = strReqRef;
                            // The count includes every returned row, even rows that the ISIN match
                            // below leaves out of secDtls.
                            orderDetails.orderDtls.numOfSecurities = dsReq.Tables[0].Rows.Count.ToString();
                            orderDetails.orderDtls.exchangeCd = strExchangeCode.Trim();
                            orderDetails.orderDtls.segment = "00";
                            orderDetails.orderDtls.secDtls = new ArrayList();

                            for (int i = 0; i < dsReq.Tables[0].Rows.Count; i++)
                            {
                                // A row is kept only if its sISIN also appears in ScripDetails;
                                // seqNo uses the row index, so skipped rows leave gaps in the
                                // numbering.
                                string strISINCover = (from x in obj where (string)x["ISIN"] == dsReq.Tables[0].Rows[i]["sISIN"].ToString() select ((string)x["ISIN"])).FirstOrDefault();
                                if (!string.IsNullOrWhiteSpace(strISINCover))
                                {
                                    // Quantities are scaled by 1000, e.g. nQty 25 is sent as
                                    // 25000; single quotes in the name become backticks.
                                    var addSec = new
                                    {
                                        seqNo = i + 1,
                                        isin = dsReq.Tables[0].Rows[i]["sISIN"].ToString().Trim(),
                                        isinName = dsReq.Tables[0].Rows[i]["sISINName"].ToString().Trim().Replace("'", "`"),
                                        quantity = Convert.ToInt32(dsReq.Tables[0].Rows[i]["nQty"].ToString().Trim()) * 1000
                                    };
                                    orderDetails.orderDtls.secDtls.Add(addSec);
                                }
                            }
                            orderDetails.dmatBlkDtls = new EDISMultiNSDLBrokerRequest();
                            orderDetails.dmatBlkDtls.dpId = strDPId.Trim();
                            orderDetails.dmatBlkDtls.clientId = strClientId.Trim();
                            // The settlement date is reformatted as dd-MM-yyyy; without one,
                            // strCDSL_ValidityDate is used.
                            orderDetails.dmatBlkDtls.validityDt = string.IsNullOrWhiteSpace(strSettlementDate) ? strCDSL_ValidityDate : Convert.ToDateTime(strSettlementDate).ToString("dd-MM-yyyy");
                            orderDetails.dmatBlkDtls.cmbpId = strBrokerEncryKey.Trim();
                            orderDetails.dmatBlkDtls.clientUCC = !string.IsNullOrWhiteSpace(strUserId) ? strUserId.Trim() : strUserId;
                            orderDetails.dmatBlkDtls.tmId = strTMId;
                            orderDetails.dmatBlkDtls.idtcmbpId = string.Empty;

                            strOrdrDtls = JsonConvert.SerializeObject(orderDetails);


                            strPath = ConfigManager.EDIS_NSDL_MULTI_ISIN_SERVICE_URL;
                            // The values are appended as they are, and the signature is computed
                            // over this exact string, so any change in field order or content
                            // gives a different signature.
                            sb.Append(strPath + "?");
                            sb.Append("transactionType=" + strTransactiontype + "&requestor=" + strRequestor + "&requestorId=" + strRequestorID + "&");
                            sb.Append("requestReference=" + strReqRef + "&");
                            sb.Append("channel=" + strChannel + "&orderReqDtls=" + strOrdrDtls + "&");
                            sb.Append("requestTime=" + strRequestTime);

                            ErrorLog.WriteLog("EDISGatewayRequest.aspx", "EDIS MultiISIN Final Req: ", sb.ToString());
                            string url = sb.ToString();

                            // Only this branch sets strDigSign for multi-ISIN; if Tables[0] was
                            // empty it stays empty, and the request ends at the broker-details
                            // message.
                            strDigSign = GenericMethods.DigitalSign(ConfigManager.SSL_CERT_NAME, ConfigManager.SSL_CERT_PWD, url);
                        }
                    }
                    else
                    {

                        ErrorLog.WriteLog("EDISGatewayRequest.aspx", "EDIS SingleISIN NSDL start: ", "strPath :" + strPath);

                        // The product is trimmed only when not blank; a null product then throws
                        // on Length.
                        strProduct = !string.IsNullOrWhiteSpace(strProduct) ? strProduct.Trim() : strProduct;

                        EDISNSDLRequest orderDetails = new EDISNSDLRequest();
                        // A one-character product is left-padded, e.g. "5" becomes "05". A null
                        // ISIN name or instrument throws on Trim.
                        orderDetails.ordrDtls = new EDISNSDLOrderRequest() { brokerOrdrNo = strReqRefNo.Trim(), isin = strISIN.Trim(), isinName = strISIN_Name.Trim(), exchangeCd = strExchangeCode.Trim(), product = strProduct.Length == 1 ? strProduct.PadLeft(2, '0') : strProduct.Trim(), instrument = strInstrument.Trim(), quantity = strQuantity.Trim(), orderTime = strCDSL_Timestamp.Trim() };
                        orderDetails.dmatBlkDtls = new EDISNSDLBrokerRequest();
                        orderDetails.dmatBlkDtls.dpId = strDPId.Trim();
                        orderDetails.dmatBlkDtls.clientId = strClientId.Trim();
                        orderDetails.dmatBlkDtls.validityDt = string.IsNullOrWhiteSpace(strSettlementDate) ? strCDSL_ValidityDate : Convert.ToDateTime(strSettlementDate).ToString("dd-MM-yyyy");
                        orderDetails.dmatBlkDtls.cmbpId = strBrokerEncryKey.Trim();
                        // Both account fields are the untrimmed DP id joined with the trimmed
                        // client id.
                        orderDetails.dmatBlkDtls.stockBrkrMarginAcc = strDPId + strClientId.Trim();
                        orderDetails.dmatBlkDtls.stockBrkrClntCollAcc = strDPId + strClientId.Trim();
                        orderDetails.dmatBlkDtls.clientUCC = !string.IsNullOrWhiteSpace(strUserId) ? strUserId.Trim() : strUserId;
                        orderDetails.dmatBlkDtls.tmId = strTMId;
                        orderDetails.dmatBlkDtls.idtcmbpId = string.Empty;
                        strOrdrDtls = JsonConvert.SerializeObject(orderDetails);

                        strTransactiontype = "DIS";

                        //NSDL Request
                        DataSet dsReq = null;
                        Microsoft.Practices.EnterpriseLibrary.Data.Database _database = Microsoft.Practices.EnterpriseLibrary.Data.DatabaseFactory.CreateDatabase(FT.GenericBL.GenericConfigManager.WEBADMIN_CONN_STRING, true);

                        // The same procedure as the multi-ISIN path, with null in place of the
                        // scrip XML.
                        dsReq = _database.ExecuteDataSet("stp_WAInsertAndUpdateEDISReq", strDepositoryCd, strDPId, strClientId, strISIN, strTransactiontype,
                                                                                                "New", strRequestor, strRequestorID, strReqRefNo, Convert.ToInt32(strQuantity), strChannel, strRequestTime, strOrdrDtls,
                                                                                                strDigSign, "InProgress", strProductCode, strUserCode, null, clientIPAddress, strUserId, strGroupId, strISIN_Name,
                                                                                                strExchangeCode, EDISValidityDate, strProductType, strReqId, strAMO, tradeDate, strSettlementNo, strSettlementCycle);

                        // Without a BrkrOrdrno row, strReqRef stays empty and the check below
                        // shows the broker-details message.
                        if (dsReq != null && dsReq.Tables[1].Rows.Count > 0)
                        {
                            strReqRef = Convert.ToString(dsReq.Tables[1].Rows[0]["BrkrOrdrno"]);
                        }

                        sb.Append(strPath + "?");
                        sb.Append("transactionType=" + strTransactiontype + "&requestor=" + strRequestor + "&requestorId=" + strRequestorID + "&");
                        sb.Append("requestReference=" + strReqRef + "&sessionId=" + strSessionID + "&");
                        // The channel is sent twice under "channel" and "Channel"; both belong to
                        // the signed string.
                        sb.Append("channel=" + strChannel + "&Channel=" + strChannel + "&");
                        sb.Append("dpId=" + strDPId + "&" + "clientId=" + strClientId + "&" + "ISIN=" + strISIN + "&");
                        sb.Append("blkQuantity=" + strQuantity + "&" + "ValidityDate=" + strCDSL_ValidityDate + "&product=" + strProduct + "&");
                        sb.Append("cmbpId=" + strBrokerEncryKey + "&" + "stockBrkrMarginAcc=" + strDPId + strClientId + "&" + "stockBrkrClntCollAcc=" + strDPId + strClientId + "&");
                        // strUserId.Trim() throws when userId is missing.
                        sb.Append("clientUCC=" + strUserId.Trim() + "&" + "tmId=" + strTMId + "&" + "idtcmbpId=" + string.Empty + "&");
                        sb.Append("requestTime=" + strRequestTime + "&" + "successUrl=" + strSuccessUrl + "&" + "failUrl=" + strFailUrl);


                        string url = sb.ToString();

                        // The signature covers this URL, while the posted form carries the JSON
                        // order in strOrdrDtls.
                        strDigSign = GenericMethods.DigitalSign(ConfigManager.SSL_CERT_NAME, ConfigManager.SSL_CERT_PWD, url);
                    }
                }

                // A reference, a requestor id and a signature are all needed; a missing broker row
                // or a failed signature ends here.
                if (!string.IsNullOrWhiteSpace(strReqRef) && strRequestorID != "" && strDigSign != "")
                {
                    ErrorLog.WriteLog("EDISGatewayRequest.aspx", "EDIS Unique Reference Number: " + strReqRef, "DB Reference Number: " + strReqRef + " ProductType: " + strProductType);
                    // Multi-ISIN adds no hidden fields and does not set form1.Action or
                    // strReqparams; its values stay only in the public fields.
                    if (!nsdlMultiISINStatus)
                    {
                        // Each value goes into its own HiddenField with a fixed ID, all added to
                        // form1.
                        HiddenField HdnTransactionType = new HiddenField();
                        HdnTransactionType.ID = "transactionType";
                        HdnTransactionType.Value = strTransactiontype;
                        form1.Controls.Add(HdnTransactionType);

                        HiddenField HdnRequestor = new HiddenField();
                        HdnRequestor.ID = "requestor";
                        HdnRequestor.Value = strRequestor;
                        form1.Controls.Add(HdnRequestor);

                        HiddenField HdnRequestorId = new HiddenField();
                        HdnRequestorId.ID = "requestorId";
                        HdnRequestorId.Value = strRequestorID;
                        form1.Controls.Add(HdnRequestorId);

                        HiddenField HdnRequestReference = new HiddenField();
                        HdnRequestReference.ID = "requestReference";
                        HdnRequestReference.Value = strReqRef;
                        form1.Controls.Add(HdnRequestReference);

                        HiddenField HdnSessionId = new HiddenField();
                        HdnSessionId.ID = "sessionId";
                        HdnSessionId.Value = strSessionID;
                        form1.Controls.Add(HdnSessionId);

                        HiddenField HdnChannel = new HiddenField();
                        HdnChannel.ID = "channel";
                        HdnChannel.Value = strChannel;
                        form1.Controls.Add(HdnChannel);

                        HiddenField HdnStockBrkrClntCollAcc = new HiddenField();
                        HdnStockBrkrClntCollAcc.ID = "stockrkrclntcollacc";
                        HdnStockBrkrClntCollAcc.Value = strDPId + strClientId;
                        form1.Controls.Add(HdnStockBrkrClntCollAcc);

                        HiddenField HdnRequestTime = new HiddenField();
                        HdnRequestTime.ID = "requestTime";
                        HdnRequestTime.Value = strRequestTime;
                        form1.Controls.Add(HdnRequestTime);

                        HiddenField HdnSuccessUrl = new HiddenField();
                        HdnSuccessUrl.ID = "successUrl";
                        HdnSuccessUrl.Value = strSuccessUrl;
                        form1.Controls.Add(HdnSuccessUrl);

                        HiddenField HdnFailUrl = new HiddenField();
                        HdnFailUrl.ID = "failUrl";
                        HdnFailUrl.Value = strFailUrl;
                        form1.Controls.Add(HdnFailUrl);

                        HiddenField HdnDigitalSignature = new HiddenField();
                        HdnDigitalSignature.ID = "digitalSignature";
                        HdnDigitalSignature.Value = strDigSign;
                        form1.Controls.Add(HdnDigitalSignature);

                        HiddenField HdnOrderReqDtls = new HiddenField();
                        HdnOrderReqDtls.ID = "orderReqDtls";
                        HdnOrderReqDtls.Value = strOrdrDtls;
                        form1.Controls.Add(HdnOrderReqDtls);

                        // The form posts to strPath, which is the single-ISIN service URL when
                        // this block runs.
                        form1.Action = strPath;

                        // The form is hidden and the flag is set to "true" only after every field
                        // has been added.
                        form1.Style.Add("display", "none");
                        strReqparams = "true";
                    }

                    ErrorLog.WriteLog("EDISGatewayRequest.aspx", "EDIS Request Form Data for NSDL", "User Id:" + strUserId + " - transactionType:DIS - requestor:" + strRequestor + " - requestorId:" + strRequestorID + " - requestReference:" + strReqRef + " - sessionId:" +
                                                                                                    strSessionID + " - channel:" + strChannel + " - stockrkrclntcollacc:" + strDPId + strClientId + " - requestTime:" + strRequestTime + " - successUrl:" + strSuccessUrl + " - failUrl:" + strFailUrl + " - digitalSignature:" +
                                                                                                    strDigSign + " - Validity Date: " + strCDSL_ValidityDate + " - orderReqDtls:" + strOrdrDtls + " - ProductType: " + strProductType);
                }
                else
                {
                    // Reached when no broker row was found, the procedure gave no reference, or
                    // signing gave nothing.
                    strMessage = "Broker details or Certificate not found. Kindly contact the Administrator";
                    divedis.Visible = false;
                    divMessage.Visible = true;
                }
            }
            else if (strDepositoryCd == Constants.C_S_CDSL)
            {
                JArray requestDtls = new JArray();
                JObject recordDtls = null;
                divedis.Visible = true;
                // "NSE" maps to "12", "BSE" to "11" and any other exchange to an empty value.
                string strExchange = (strExchangeCode == "NSE" ? "12" : (strExchangeCode == "BSE" ? "11" : ""));
                // Only the last six characters of the DP id are kept, e.g. "AB123456" becomes
                // "123456"; this shortened id is what gets stored and posted.
                strDPId = strDPId.Length <= 6 ? strDPId : strDPId.Substring(strDPId.Length - 6);
                EDISCDSLRequest orderDetails = new EDISCDSLRequest();
                orderDetails.ReqType = "D";
                orderDetails.ReqIdentifier = "S";
                orderDetails.ReqTime = strRequestTime;
                orderDetails.ReturnURL = strSuccessUrl;
                orderDetails.DPId = strDPId;
                orderDetails.BOID = strClientId;
                orderDetails.CMID = strBrokerEncryKey;
                orderDetails.TMID = strTMId;
                orderDetails.EXID = strExchange;
                // NumOfDays counts whole days from today to the settlement date, e.g. settlement
                // two days ahead gives "2". It is "0" without a date and empty when scrips carry
                // their own cycles.
                orderDetails.NumOfDays = IsSettlmtCycleExist ? "" : string.IsNullOrWhiteSpace(strSettlementDate) ? "0" : (Convert.ToDateTime(strSettlementDate).Date - DateTime.Now.Date).Days.ToString();
                orderDetails.SettleId = string.Empty;
                orderDetails.CtrBOID = string.Empty;
                orderDetails.TrRsnCode = string.Empty;
                // ExecDate follows the same three cases in ddMMyyyy form.
                orderDetails.ExecDate = IsSettlmtCycleExist ? string.Empty : string.IsNullOrWhiteSpace(strSettlementDate) ? DateTime.Now.ToString("ddMMyyyy") : Convert.ToDateTime(strSettlementDate).ToString("ddMMyyyy");
                orderDetails.Filler1 = string.Empty;
                orderDetails.Filler2 = string.Empty;

                // Without ScripDetails there is no insert and RecordDtls is left unset, but the
                // order is still encrypted and posted.
                if (!string.IsNullOrWhiteSpace(ScripDetails))
                {
                    var obj = JArray.Parse(ScripDetails);
                    if (IsSettlmtCycleExist)
                    {
                        // Each scrip gets its date from its own cycle through GetSettlementDate,
                        // written back as MM/dd/yyyy before the XML is built, so the stored rows
                        // carry per-scrip dates.
                        for (int i = 0; i < obj.Count; i++)
                        {
                            obj[i]["SettlmtNo"] = "";
                            string scripCycleDate = GetSettlementDate(strAMO, Convert.ToString(obj[i]["SettlmtCycle"]));
                            obj[i]["SettlmtDate"] = (string.IsNullOrWhiteSpace(scripCycleDate) ? DateTime.Now.ToString("MM/dd/yyyy") : Convert.ToDateTime(scripCycleDate).ToString("MM/dd/yyyy"));
                            ErrorLog.WriteLog("EDISGatewayResponse.aspx", "CDSL scripwise.SettlmtDate: ", obj[i]["ISIN"] + "," + obj[i]["SettlmtDate"].ToString());
                        }
                    }
                    string strScripDetailsXML = FT.GenericBL.GenericMethods.CreateScripDetailsXML(obj);
                    DataSet dsReq = null;
                    Microsoft.Practices.EnterpriseLibrary.Data.Database _database = Microsoft.Practices.EnterpriseLibrary.Data.DatabaseFactory.CreateDatabase(FT.GenericBL.GenericConfigManager.WEBADMIN_CONN_STRING, true);
                    // Only the client id from position 8 onward is stored, e.g. a 16-character id
                    // keeps its last 8; shorter ids throw. strManagerDPId is used as the
                    // reference.
                    dsReq = _database.ExecuteDataSet("stp_WAInsertAndUpdateEDISReq", strDepositoryCd, strDPId, strClientId.Substring(8), strISIN, "DIS", "New", strRequestor, strRequestorID, strManagerDPId, Convert.ToInt32(strQuantity),
                                                            strChannel, strRequestTime, strOrdrDtls, strDigSign, "InProgress", strProductCode, strUserCode, strScripDetailsXML, clientIPAddress,
                                                            strUserId, strGroupId, strISIN_Name, strExchangeCode, EDISValidityDate, strProductType, strReqId, strAMO, tradeDate, strSettlementNo, strSettlementCycle);

                    ErrorLog.WriteLog("EDISGatewayResponse.aspx", "CDSL : ", "Edis Rquest Inserted successfully" + strReqId + "," + strUserId);
                    if (dsReq != null && dsReq.Tables[0].Rows.Count > 0)
                    {
                        for (int i = 0; i < dsReq.Tables[0].Rows.Count; i++)
                        {
                            // Rows whose ISIN is absent from ScripDetails are skipped, but
                            // strReqRef is still overwritten with their nRefNum.
                            string strISINCover = (from x in obj where (string)x["ISIN"] == dsReq.Tables[0].Rows[i]["sISIN"].ToString() select ((string)x["ISIN"])).FirstOrDefault();
                            strReqRef = Convert.ToString(dsReq.Tables[0].Rows[i]["nRefNum"]);
                            if (!string.IsNullOrWhiteSpace(strISINCover))
                            {
                                ErrorLog.WriteLog("EDISGatewayRequest.aspx", "EDIS Unique Reference Number: " + GenericMethods.GenarateEDISUniqueRefNo(strRequestorID, strReqRef), "DB Reference Number: " + strReqRef + " ProductType: " + strProductType);
                                // The unique reference is built from the requestor id and the
                                // row's nRefNum; the same call also runs once more for the log
                                // line just above.
                                strReqRef = GenericMethods.GenarateEDISUniqueRefNo(strRequestorID, strReqRef);
                                recordDtls = JObject.FromObject(new
                                {
                                    ReqRefNo = strReqRef,
                                    ISIN = dsReq.Tables[0].Rows[i]["sISIN"].ToString().Trim(),
                                    Qty = dsReq.Tables[0].Rows[i]["nQty"].ToString().Trim()
                                });
                                if (IsSettlmtCycleExist)
                                {
                                    // obj[i] is picked by the result row's index, so this pairing
                                    // needs the procedure's rows to come back in ScripDetails
                                    // order; extra rows throw on the index.
                                    JObject objScrip = (JObject)obj[i];
                                    if (objScrip.ContainsKey("SettlmtCycle"))
                                    {
                                        string execDate = GetSettlementDate(strAMO, Convert.ToString(objScrip["SettlmtCycle"]));
                                        // The per-record date comes from the scrip's cycle and
                                        // falls back to today when no date is found.
                                        recordDtls["ExecDate"] = string.IsNullOrWhiteSpace(execDate) ? DateTime.Now.ToString("ddMMyyyy") : Convert.ToDateTime(execDate).ToString("ddMMyyyy");

                                    }

                                    recordDtls["SettleId"] = "";
                                }
                                requestDtls.Add(recordDtls);

                                recordDtls = null;
                            }
                        }
                        // RecordDtls is assigned only when the insert returned rows.
                        orderDetails.RecordDtls = requestDtls;
                    }
                }
                // The full order, header and records, is serialized once and then encrypted as one
                // block.
                strOrdrDtls = JsonConvert.SerializeObject(orderDetails);
                // The broker's own decoded key wins; the configured key is used only when none was
                // found.
                if (string.IsNullOrWhiteSpace(strBrokerEncryKValue))
                {
                    strDigSign = FT.GenericBL.GenericMethods.AESEncryptData(strOrdrDtls, FT.GenericBL.ConfigManager.EDIS_CDSL_ENCRDECR_KEY);
                }
                else
                {
                    strDigSign = FT.GenericBL.GenericMethods.AESEncryptData(strOrdrDtls, strBrokerEncryKValue);
                }


                // An empty cipher means encryption gave nothing, so the error message is shown
                // instead of the form.
                if (!string.IsNullOrWhiteSpace(strDigSign))
                {
                    HiddenField HdnDPId = new HiddenField();
                    HdnDPId.ID = "DPId";
                    HdnDPId.Value = strDPId;
                    form1.Controls.Add(HdnDPId);

                    HiddenField HdnReqId = new HiddenField();
                    HdnReqId.ID = "ReqId";
                    // The posted ReqId is strManagerDPId (padded DP id plus seconds), the same
                    // value passed to the stored procedure.
                    HdnReqId.Value = strManagerDPId;
                    form1.Controls.Add(HdnReqId);

                    HiddenField HdnVersion = new HiddenField();
                    HdnVersion.ID = "Version";
                    HdnVersion.Value = CDSLVersion;
                    form1.Controls.Add(HdnVersion);

                    HiddenField HdnTransDtls = new HiddenField();
                    HdnTransDtls.ID = "TransDtls";
                    HdnTransDtls.Value = strDigSign;
                    form1.Controls.Add(HdnTransDtls);

                    form1.Action = strPath;

                    form1.Style.Add("display", "none");
                    strReqparams = "true";
                    // The log line shows strReqRefNo as the ReqId, though the form posts
                    // strManagerDPId.
                    ErrorLog.WriteLog("EDISGatewayRequest.aspx", "EDIS Request Form Data for CDSL", "User Id:" + strUserId + " - DPId:" + strDPId + " - ReqId:" + strReqRefNo + " - Version: " + CDSLVersion + " - TransDtls:" + strDigSign + " - Order Details: " + strOrdrDtls + " - ProductType: " + strProductType);
                }
                else
                {
                    strMessage = "Encryption Key is Invalid or not found. Kindly contact the Administrator";
                    divedis.Visible = false;
                    divMessage.Visible = true;
                }
            }
            // The length test always passes here, because longer ids returned earlier. C_S_CDSL
            // keys the entry by strReqRefNo, every other depository by strReqRef.
            if (strReqId != null && strReqId.Trim().Length <= 25)
            {
                AddReqId(strReqId.Trim(), strDepositoryCd == Constants.C_S_CDSL ? strReqRefNo : strReqRef, strUserId, strGroupId);
            }
        }
        catch (Exception ex)
        {
            // Any exception, including parse errors, missing parameters and index failures, ends
            // here with the generic message and a logged exception text.
            divedis.Visible = false;
            strMessage = "Something went wrong. Kindly contact the Administrator";
            divMessage.Visible = true;
            ErrorLog.WriteLog("EDISGatewayRequest.aspx", "EDIS Request Exception: ", ex.Message);
        }
    }

    /// <summary>
    /// Has the shape of a certificate-validation callback and accepts a certificate only when there
    /// are no SSL policy errors.
    /// </summary>
    private bool customCertificateValidation(Object sender, X509Certificate cert, X509Chain chain, SslPolicyErrors error)
    {
        return error == SslPolicyErrors.None;
    }

    /// <summary>
    /// Gives the local current time as whole seconds since 1970-01-01. Rebuilding the DateTime
    /// drops milliseconds, so TotalSeconds has no fraction and converts to a plain digit string.
    /// </summary>
    string GetTime()
    {
        int dy = DateTime.Now.Day;
        int mnth = DateTime.Now.Month;
        int year = DateTime.Now.Year;

        int hour = DateTime.Now.Hour;
        int minute = DateTime.Now.Minute;
        int second = DateTime.Now.Second;

        DateTime dt = new DateTime(year, mnth, dy, hour, minute, second);

        DateTime dtnew = new DateTime(1970, 1, 1, 0, 0, 0);

        TimeSpan ts = dt - dtnew;

        return Convert.ToString(ts.TotalSeconds);
    }

    /// <summary>
    /// Records the request id, user and group for a reference number in the shared cache
    /// dictionary; errors are logged and never reach Page_Load.
    /// </summary>
    private void AddReqId(string strReqId, string strReqRefId, string strUserId, string strGroupId)
    {
        try
        {
            EDISAPIResposne objEDISAPIResposne = new EDISAPIResposne();
            objEDISAPIResposne.reqId = strReqId;
            objEDISAPIResposne.userId = strUserId;
            objEDISAPIResposne.groupId = strGroupId;
            // Locking the shared dictionary keeps concurrent requests from adding at the same
            // time; a null dictionary makes lock throw, which the catch logs.
            lock (dceDISAPIResponse)
            {
                // For a duplicate reference the first entry is kept and the new one is dropped.
                if (!dceDISAPIResponse.ContainsKey(strReqRefId))
                {
                    dceDISAPIResponse.Add(strReqRefId, objEDISAPIResposne);
                }
            }
        }
        catch (Exception ex)
        {
            ErrorLog.WriteLog("EDISGatewayRequest.aspx", "AddReqId: ", ex.Message);
        }

    }

    /// <summary>
    /// Returns one scrip's settlement date as a culture-formatted string from the loaded
    /// dsSettlementDate, using the same table mapping as Page_Load. It falls back to today plus a
    /// weekday-based day count, and returns "" when AMO is neither "Y" nor "N".
    /// </summary>
    private string GetSettlementDate(string strAMO, string strSettlementCycle)
    {
        string strSettlementDate = "";
        // This default is used only by branches that do not set their own count.
        double validityDays = DateTime.Now.DayOfWeek.ToString() == "Thursday" || DateTime.Now.DayOfWeek.ToString() == "Friday" ? 4 : 2;
        if (strSettlementCycle == "T1")
        {
            if (strAMO == "N")
            {
                validityDays = DateTime.Now.DayOfWeek.ToString() == "Friday" ? 3 : 1;
                // Unlike Page_Load, T1 non-AMO here does not fall back to table 3 when table 2 is
                // empty; it goes straight to the computed date.
                if (dsSettlementDate != null && dsSettlementDate.Tables.Count > 2)
                {
                    if (dsSettlementDate.Tables[2].Rows.Count > 0)
                    {
                        strSettlementDate = dsSettlementDate.Tables[2].Rows[0]["dtSettlementDate"].ToString();
                    }
                    else
                    {
                        strSettlementDate = Convert.ToString(DateTime.Now.AddDays(validityDays));
                    }
                }
                else
                {
                    strSettlementDate = Convert.ToString(DateTime.Now.AddDays(validityDays));
                }
            }
            else if (strAMO == "Y")
            {
                validityDays = DateTime.Now.DayOfWeek.ToString() == "Thursday" || DateTime.Now.DayOfWeek.ToString() == "Friday" ? 4 : 2;
                if (dsSettlementDate != null && dsSettlementDate.Tables.Count > 3)
                {
                    if (dsSettlementDate.Tables[3].Rows.Count > 0)
                    {
                        strSettlementDate = Convert.ToString(dsSettlementDate.Tables[3].Rows[0]["dtSettlementDate"]);
                    }
                    else
                    {
                        strSettlementDate = Convert.ToString(DateTime.Now.AddDays(validityDays));
                    }
                }
                else
                {
                    strSettlementDate = Convert.ToString(DateTime.Now.AddDays(validityDays));
                }
            }
        }
        else
        {
            if (strAMO == "N")
            {
                // Any cycle other than "T1" uses the T2 day counts: 4 or 2 without AMO, 5 or 3
                // with AMO "Y".
                validityDays = DateTime.Now.DayOfWeek.ToString() == "Thursday" || DateTime.Now.DayOfWeek.ToString() == "Friday" ? 4 : 2;
                if (dsSettlementDate != null && dsSettlementDate.Tables.Count > 0 && dsSettlementDate.Tables[0].Rows.Count > 0)
                {
                    strSettlementDate = dsSettlementDate.Tables[0].Rows[0]["dtSettlementDate"].ToString();
                }
                else
                {
                    strSettlementDate = Convert.ToString(DateTime.Now.AddDays(validityDays));
                }
            }
            else if (strAMO == "Y")
            {
                validityDays = DateTime.Now.DayOfWeek.ToString() == "Thursday" || DateTime.Now.DayOfWeek.ToString() == "Friday" ? 5 : 3;
                // dsSettlementDate is still null when Page_Load found no manager info, so every
                // call then takes the computed fallback.
                if (dsSettlementDate != null && dsSettlementDate.Tables.Count > 1)
                {
                    if (dsSettlementDate.Tables[1].Rows.Count > 0)
                    {
                        strSettlementDate = Convert.ToString(dsSettlementDate.Tables[1].Rows[0]["dtSettlementDate"]);
                    }
                    else
                    {
                        strSettlementDate = Convert.ToString(DateTime.Now.AddDays(validityDays));
                    }
                }
                else
                {
                    strSettlementDate = Convert.ToString(DateTime.Now.AddDays(validityDays));
                }
            }
        }

        // The string is parsed by the caller with Convert.ToDateTime, so it has to stay in a
        // format the current culture can read back.
        return strSettlementDate;
    }
}
