//------------------------------------------------------------------------------
// The controls of edisgatewayrequest.aspx.
//------------------------------------------------------------------------------

public partial class EDISGatewayRequest
{
    protected global::System.Web.UI.HtmlControls.HtmlLink stylePerProduct;
    protected global::System.Web.UI.HtmlControls.HtmlGenericControl divedis;
    protected global::System.Web.UI.HtmlControls.HtmlGenericControl divMessage;
    protected global::System.Web.UI.HtmlControls.HtmlForm form1;
}
