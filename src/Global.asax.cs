/*
 * At application start, stores an empty ReqId-keyed dictionary under "EDISAPIResp" in the cache;
 * it never expires and is not removable.
 */
using System;
using System.Collections.Generic;
using System.Web;
using System.Web.Caching;

public class Global : HttpApplication
{
    protected void Application_Start(object sender, EventArgs e)
    {
        HttpRuntime.Cache.Insert("EDISAPIResp", new Dictionary<string, EDISAPIResposne>(), null, Cache.NoAbsoluteExpiration, Cache.NoSlidingExpiration, CacheItemPriority.NotRemovable, null);
    }
}
