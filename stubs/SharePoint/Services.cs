// Plain stand-in for SharePoint Server's farm and utilities (Microsoft.SharePoint.Administration,
// .Utilities), which can't be had here: only the members that the web part calls.
using System;

namespace Microsoft.SharePoint.Administration
{
    public class SPFarm
    {
        public static SPFarm Local
        {
            get { return new SPFarm(); }
        }

        public Version BuildVersion
        {
            get { return new Version((string)SiteData.Site.Attribute("buildVersion")); }
        }
    }
}

namespace Microsoft.SharePoint.Utilities
{
    public static class SPUtility
    {
        // the server's clock, in the web's regional time zone
        public static DateTime GetServerNow(SPWeb web)
        {
            return web.RegionalSettings.TimeZone.UTCToLocalTime(DateTime.UtcNow);
        }
    }
}
