// Plain stand-in for SharePoint Server's object model (Microsoft.SharePoint), which can't be had here:
// only the members that the web part and the example call. The site's content comes from the web
// application's App_Data/site.xml; nothing of it is written in code.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Web;
using System.Xml.Linq;

namespace Microsoft.SharePoint
{
    internal static class SiteData
    {
        private static XElement site;

        internal static XElement Site
        {
            get { return site ?? (site = XElement.Load(Path.Combine(HttpRuntime.AppDomainAppPath, "App_Data", "site.xml"))); }
        }

        internal static IEnumerable<XElement> Users
        {
            get { return Site.Elements("user"); }
        }
    }

    public class SPContext
    {
        public static SPContext Current
        {
            get { return HttpContext.Current == null ? null : new SPContext(); }
        }

        public SPWeb Web
        {
            get { return new SPWeb(); }
        }

        public string ListItemDisplayName
        {
            get { return Path.GetFileNameWithoutExtension(HttpContext.Current.Request.FilePath); }
        }
    }

    public class SPSite : IDisposable
    {
        public SPSite(string requestUrl)
        {
            // Only a URL equal to the web's own, ignoring case and a trailing slash, opens a site
            // in this stub; SharePoint also opens a site collection from the URL of any page or
            // subsite inside it.
            if (!string.Equals(requestUrl.TrimEnd('/'), new SPWeb().Url.TrimEnd('/'), StringComparison.OrdinalIgnoreCase))
                throw new FileNotFoundException("The site " + requestUrl + " could not be found.");
        }

        public SPUser Owner
        {
            get { return OpenWeb().AllUsers[(string)SiteData.Site.Attribute("owner")]; }
        }

        public SPWeb OpenWeb()
        {
            return new SPWeb();
        }

        public void Dispose()
        {
        }
    }

    public class SPWeb : IDisposable
    {
        public string Title
        {
            get { return (string)SiteData.Site.Attribute("title"); }
        }

        public string Url
        {
            get { return (string)SiteData.Site.Attribute("url"); }
        }

        public SPUser CurrentUser
        {
            get { return AllUsers[(string)SiteData.Site.Attribute("currentUser")]; }
        }

        public SPUserCollection AllUsers
        {
            get { return new SPUserCollection(SiteData.Users); }
        }

        public SPUserCollection SiteAdministrators
        {
            get { return new SPUserCollection(SiteData.Users.Where(u => (bool?)u.Attribute("admin") == true)); }
        }

        public SPList SiteUserInfoList
        {
            get { return new SPList(); }
        }

        public SPRegionalSettings RegionalSettings
        {
            get { return new SPRegionalSettings(); }
        }

        public void Dispose()
        {
        }
    }

    public class SPRegionalSettings
    {
        public SPTimeZone TimeZone
        {
            get { return new SPTimeZone(); }
        }
    }

    public class SPTimeZone
    {
        public DateTime UTCToLocalTime(DateTime date)
        {
            return date.AddMinutes((double)SiteData.Site.Attribute("utcOffsetMinutes"));
        }
    }

    public class SPUser
    {
        private readonly XElement user;

        internal SPUser(XElement user)
        {
            this.user = user;
        }

        public string LoginName { get { return (string)user.Attribute("login"); } }
        public string Name { get { return (string)user.Attribute("name"); } }
        public string Email { get { return (string)user.Attribute("email"); } }
        public int ID { get { return (int)user.Attribute("id"); } }
    }

    public class SPUserCollection : IEnumerable
    {
        private readonly List<SPUser> users;

        internal SPUserCollection(IEnumerable<XElement> users)
        {
            this.users = users.Select(u => new SPUser(u)).ToList();
        }

        public int Count
        {
            get { return users.Count; }
        }

        public SPUser this[string loginName]
        {
            // A login that is not in the collection gives null in this stub, unlike SharePoint,
            // which throws an SPException.
            get { return users.Find(u => string.Equals(u.LoginName, loginName, StringComparison.OrdinalIgnoreCase)); }
        }

        public IEnumerator GetEnumerator()
        {
            return users.GetEnumerator();
        }
    }

    public class SPList
    {
        public SPListItemCollection Items
        {
            get { return new SPListItemCollection(); }
        }
    }

    public class SPListItemCollection
    {
        public SPListItem GetItemById(int id)
        {
            XElement user = SiteData.Users.FirstOrDefault(u => (int)u.Attribute("id") == id);
            if (user == null)
                throw new ArgumentException("Item does not exist. It may have been deleted by another user.");
            return new SPListItem(user);
        }
    }

    public class SPListItem
    {
        private readonly XElement user;

        internal SPListItem(XElement user)
        {
            this.user = user;
        }

        public object this[string fieldName]
        {
            get
            {
                if (!Fields.Any(f => f.InternalName == fieldName))
                    throw new ArgumentException("Column '" + fieldName + "' does not exist.");
                string value = (string)user.Element(fieldName);
                return string.IsNullOrEmpty(value) ? null : value;
            }
        }

        public IEnumerable<SPField> Fields
        {
            get { return SiteData.Site.Elements("field").Select(f => new SPField((string)f.Attribute("title"), (string)f.Attribute("name"))); }
        }
    }

    public class SPField
    {
        internal SPField(string title, string internalName)
        {
            Title = title;
            InternalName = internalName;
        }

        public string Title { get; private set; }
        public string InternalName { get; private set; }
    }

    public static class SPSecurity
    {
        public delegate void CodeToRunElevated();

        public static void RunWithElevatedPrivileges(CodeToRunElevated secureCode)
        {
            // Runs the delegate with the caller's own identity, unlike SharePoint, which runs it
            // under the application pool account.
            secureCode();
        }
    }
}
