using System;
using System.Collections.Generic;
using System.Web;

public class Global : HttpApplication
{
    protected void Application_Start(object sender, EventArgs e)
    {
        HttpRuntime.Cache["EDISAPIResp"] = new Dictionary<string, EDISAPIResposne>();
    }
}
