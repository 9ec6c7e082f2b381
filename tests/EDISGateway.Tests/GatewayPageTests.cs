/*
 * Tests of the page's checks before any depository work. They cover the message for an unknown
 * depository and the stylesheet chosen per product and theme. They also check that a plain query,
 * a Base64 "enct" query and a form POST get the same answer, and cover the ReqId length limit and
 * the logging of an exception.
 */
using Xunit;

public class GatewayPageTests
{
    /// <summary>
    /// theme=D with WAVE picks the dark stylesheet, while AERO without a theme picks the light one.
    /// </summary>
    const string UnknownDepository = "Depository=XYZ&dpId=12345678&clientId=1234567800000001&ProductCode=WAVE&theme=D&managerIP=M1";

    [Fact]
    public void UnknownDepository_ShowsItsMessage_WithTheProductsTheme()
    {
        string html = Gateway.Get(UnknownDepository);
        Assert.Equal("Depository should be either NSDL or CDSL. Kindly contact the Administrator", Gateway.Message(html));
        Assert.Equal("CSS/style_dark_wave_vars.css", Gateway.StyleLink(html));

        html = Gateway.Get(UnknownDepository.Replace("ProductCode=WAVE&theme=D", "ProductCode=AERO"));
        Assert.Equal("CSS/style_light_aero_vars.css", Gateway.StyleLink(html));
    }

    [Fact]
    public void EncodedQueryAndFormPost_AnswerAsTheQuery()
    {
        string expected = Gateway.Message(Gateway.Get(UnknownDepository));
        // enct carries the Base64 of the whole query string.
        string encoded = System.Convert.ToBase64String(System.Text.Encoding.ASCII.GetBytes(UnknownDepository));
        Assert.Equal(expected, Gateway.Message(Gateway.Get("enct=" + System.Uri.EscapeDataString(encoded))));
        Assert.Equal(expected, Gateway.Message(Gateway.Post(UnknownDepository)));
    }

    [Fact]
    public void ReqIdOver25Characters_IsRefused()
    {
        // Twenty-six characters is one over the limit, and no TransDtls is produced.
        string html = Gateway.Get(UnknownDepository.Replace("XYZ", "CDSL") + "&ReqId=" + new string('R', 26));
        Assert.Equal("Request Id length should not be greater than 25 characters.", Gateway.Message(html));
        Assert.Null(Gateway.Field(html, "TransDtls"));
    }

    [Fact]
    public void Exception_ShowsItsMessage_AndIsLogged()
    {
        long logLength = Gateway.LogLength();
        // Dropping dpId triggers a null reference, which the page logs and answers with its
        // general message.
        string html = Gateway.Get(UnknownDepository.Replace("dpId=12345678&", ""));
        Assert.Equal("Something went wrong. Kindly contact the Administrator", Gateway.Message(html));
        Assert.Contains("EDIS Request Exception:  | Object reference not set to an instance of an object", Gateway.LogSince(logLength));
    }
}
