// Reaches the gateway that ./start runs: its page over HTTP, its database, its web.config, log and certificate.
using System;
using System.Data;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml.Linq;
using MySqlConnector;

[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

/// <summary>
/// Helpers shared by all tests: one HttpClient for the page, plus readers for the site's
/// web.config, database, log and certificate.
/// </summary>
static class Gateway
{
    public const string Url = "http://127.0.0.1:8080/edisgatewayrequest.aspx";
    /// <summary>
    /// These scrips carry no SettlmtCycle, so the request-level cycle applies to them.
    /// </summary>
    public const string TwoScrips = "[{\"ISIN\":\"INE002A01018\",\"ISINName\":\"RELIANCE\",\"Qty\":\"5\"},{\"ISIN\":\"INE009A01021\",\"ISINName\":\"M&M LTD\",\"Qty\":\"7\"}]";
    public static readonly string Site = FindSite();
    static readonly XDocument Config = XDocument.Load(Path.Combine(Site, "web.config"));
    static readonly HttpClient Client = new HttpClient();

    static string FindSite()
    {
        string dir = AppDomain.CurrentDomain.BaseDirectory;
        // The trailing '/' is trimmed so each pass climbs one directory. Reaching the root without
        // finding src/web.config ends in an exception.
        while (!File.Exists(Path.Combine(dir, "src", "web.config")))
        {
            dir = Path.GetDirectoryName(dir.TrimEnd('/'));
        }
        return Path.Combine(dir, "src");
    }

    public static string Setting(string key)
    {
        // Takes the first add element with that key anywhere in web.config; a missing key makes
        // First throw.
        return Config.Descendants("add").First(e => (string)e.Attribute("key") == key).Attribute("value").Value;
    }

    public static string Query(params string[] pairs)
    {
        // Even positions are names and odd positions are values; only values are escaped. Integer
        // division drops an odd trailing element, so 5 elements give 2 pairs.
        return string.Join("&", Enumerable.Range(0, pairs.Length / 2).Select(i => pairs[2 * i] + "=" + Uri.EscapeDataString(pairs[2 * i + 1])));
    }

    public static string Get(string query)
    {
        // .Result blocks the test until the reply arrives, and GetStringAsync throws on a
        // non-success status.
        return Client.GetStringAsync(Url + "?" + query).Result;
    }

    public static string Post(string body)
    {
        // Unlike Get, this returns the body whatever the status.
        return Client.PostAsync(Url, new StringContent(body, Encoding.UTF8, "application/x-www-form-urlencoded")).Result.Content.ReadAsStringAsync().Result;
    }

    public static string NewReqId()
    {
        // The 20 hex characters keep ReqIds unique and under the page's limit of 25.
        return Guid.NewGuid().ToString("N").Substring(0, 20);
    }

    public static string Message(string html)
    {
        // Returns the first divMessage content, or an empty string when there is none.
        return Regex.Match(html, "<div id=\"divMessage\">(.*?)</div>").Groups[1].Value;
    }

    public static string StyleLink(string html)
    {
        return Regex.Match(html, "id=\"stylePerProduct\"[^>]*href=\"([^\"]*)\"").Groups[1].Value;
    }

    /// <summary>The form of that id, whole.</summary>
    public static string Form(string html, string id)
    {
        // Singleline lets the pattern span lines, and the non-greedy match stops at the first
        // </form> after that id.
        return Regex.Match(html, "<form[^>]*id=\"" + id + "\".*?</form>", RegexOptions.Singleline).Value;
    }

    public static string Action(string form)
    {
        // Attribute values come back HTML-encoded, so for example &amp; is decoded to &.
        return WebUtility.HtmlDecode(Regex.Match(form, "<form[^>]* action=\"([^\"]*)\"").Groups[1].Value);
    }

    public static string Field(string html, string name)
    {
        // This assumes name comes before value in the tag. Null means the field is absent, which
        // tests assert directly.
        Match match = Regex.Match(html, "name=\"" + name + "\"[^>]*?value=\"([^\"]*)\"");
        return match.Success ? WebUtility.HtmlDecode(match.Groups[1].Value) : null;
    }

    public static DataTable Rows(string sql, params object[] values)
    {
        // Uses the first connection string in web.config. Fill opens and closes the connection
        // itself, and DELETE or INSERT statements return an empty table.
        string connection = Config.Descendants("connectionStrings").Elements("add").First().Attribute("connectionString").Value;
        using (var command = new MySqlCommand(sql, new MySqlConnection(connection)))
        {
            for (int i = 0; i < values.Length; i++)
            {
                command.Parameters.AddWithValue("@p" + i, values[i]);
            }
            var table = new DataTable();
            new MySqlDataAdapter(command).Fill(table);
            return table;
        }
    }

    /// <summary>Today's calendar row of the cycle and AMO.</summary>
    public static DataRow Calendar(string cycle, string amo)
    {
        // If today has no row for the cycle and AMO, Rows[0] throws, so tests need a seeded
        // calendar.
        return Rows("SELECT * FROM tblSettlementCalendar WHERE dtTradingDate = CURDATE() AND sSettlementCycle = @p0 AND cAMO = @p1", cycle, amo).Rows[0];
    }

    /// <summary>The page's days past today when the calendar has no row, for T2 without AMO.</summary>
    public static int FallbackDays()
    {
        // For example, a Thursday plus 4 days lands on a Monday.
        return DateTime.Today.DayOfWeek == DayOfWeek.Thursday || DateTime.Today.DayOfWeek == DayOfWeek.Friday ? 4 : 2;
    }

    static string LogFile
    {
        get { return Path.Combine(Site, Setting("LOG_FILE")); }
    }

    public static long LogLength()
    {
        // Returns 0 when the log does not exist yet, so LogSince then reads from the start.
        return File.Exists(LogFile) ? new FileInfo(LogFile).Length : 0;
    }

    public static string LogSince(long length)
    {
        // FileShare.ReadWrite lets this open the log while the site may hold it for writing.
        using (var stream = new FileStream(LogFile, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
        {
            stream.Seek(length, SeekOrigin.Begin);
            return new StreamReader(stream).ReadToEnd();
        }
    }

    public static string CertificateFile
    {
        get { return Path.Combine(Site, Setting("SSL_CERT_NAME")); }
    }

    public static bool Verifies(string signature, string data)
    {
        using (var certificate = new X509Certificate2(CertificateFile, Setting("SSL_CERT_PWD")))
        {
            // The check uses the public key with the same SHA-256 and PKCS#1 padding that
            // DigitalSign signs with.
            return certificate.GetRSAPublicKey().VerifyData(Encoding.UTF8.GetBytes(data), Convert.FromBase64String(signature), HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        }
    }
}
