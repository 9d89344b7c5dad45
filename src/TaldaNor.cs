/*
 * Renders a greeting for one SharePoint user by filling brace placeholders in an HTML template
 * with user profile fields, site data, request values and a time-of-day word. Personalizable
 * properties hold the template, options, localization words, CSS and photo settings.
 * CreateChildControls decides whether the part is disabled and sets its CSS class, and
 * RenderContents performs all lookups, substitutions and output. A field connection, when wired,
 * hands a filter value to ReceiveField through SetConnectionInterface, and that value later
 * replaces {filter}. The fields lit and dmp carry state between steps: lit accumulates the output
 * HTML, and dmp collects a trace log that is written out only when the trace option is on.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Linq;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.UI.WebControls.WebParts;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;
using Microsoft.SharePoint.Utilities;
using Microsoft.SharePoint.WebPartPages;
using System.Web;


namespace AlnoNor
{
    public class TaldaNor : System.Web.UI.WebControls.WebParts.WebPart
    {
        /// <summary>
        /// Default template; each {name} token is replaced in RenderContents, and any token that no
        /// step recognises stays in the output as written.
        /// </summary>
        protected string _Template = "Good {timeofday} {username}";
        protected bool _ShowPhoto = true;
        /// <summary>
        /// Photo width in pixels, kept as text; an empty value adds no width style to any photo
        /// markup.
        /// </summary>
        protected string _ImageSize = "50";
        protected string _CSS = "padding:5px;font-size:14px";
        /// <summary>
        /// Three words separated by semicolons, used for hours 0–11, 12–17 and 18–23; a value with
        /// fewer than three parts falls back to this default at render time.
        /// </summary>
        protected string _Localization = "morning;afternoon;evening";
        /// <summary>
        /// Account name of the user to greet; empty means the current user.
        /// </summary>
        protected string _UserId = "";
        /// <summary>
        /// Pipe-separated entries of the form name=value, such as wpclass, dateformat, css and
        /// trace; CreateChildControls reads wpclass and RenderContents reads the others.
        /// </summary>
        protected string _Options = "";
        /// <summary>
        /// Set from the trace option at each render; when true, extra steps are logged into dmp and
        /// dmp is written below the content.
        /// </summary>
        private bool trace = false;
        /// <summary>
        /// HTML built during RenderContents; the elevated delegates capture this field and update
        /// it directly.
        /// </summary>
        private string lit = "";
        /// <summary>
        /// Trace log made of list items; errors from the user-list lookups are added even when
        /// trace is off, but the log is only shown when it is on.
        /// </summary>
        private string dmp = "";
        /// <summary>
        /// Value received from the connected provider; while it is empty, {filter} is left
        /// unreplaced.
        /// </summary>
        private string filterValue = "";
        /// <summary>
        /// Set in CreateChildControls; when true, RenderContents writes nothing.
        /// </summary>
        private bool isDisabled = false;
        private IWebPartField myProvider;

        /// <summary>
        /// Each property below is persisted through personalization and shown in the tool pane
        /// because of WebBrowsable; the accessors only wrap the protected fields, so nothing is
        /// validated on set.
        /// </summary>
        [WebDescription("Enter the user welcome HTML template"),
        Personalizable(), WebBrowsable(true),
        WebDisplayName("Template")]
        public string Template
        {
            get { return _Template; }
            set { _Template = value; }
        }

        [Personalizable(),
        WebDescription("optionally show the user's profile photo"),
        WebBrowsable(true),
        WebDisplayName("Display User Photo")]
        public bool ShowPhoto
        {
            get { return _ShowPhoto; }
            set { _ShowPhoto = value; }
        }

        [WebDescription("Enter the user photo width in pixels (leave empty to use the default width)"),
        Personalizable(), WebBrowsable(true),
        WebDisplayName("Image Width")]
        public string ImageSize
        {
            get { return _ImageSize; }
            set { _ImageSize = value; }
        }

        [WebDisplayName("CSS Style"),
        WebDescription("Enter the optional CSS style for the web part"),
        WebBrowsable(true),
        Personalizable()]
        public string CSS
        {
            get { return _CSS; }
            set { _CSS = value; }
        }

        [WebBrowsable(true),
        Personalizable(),
        WebDescription("Enter the localized strings"),
        WebDisplayName("Localization")]
        public string Localization
        {
            get { return _Localization; }
            set { _Localization = value; }
        }

        [WebDescription("optionally enter the account name of a specific Sharepoint user. Leave empty to refer to the current user"),
        WebDisplayName("User ID"),
        Personalizable(), WebBrowsable(true)]
        public string UserId
        {
            get { return _UserId; }
            set { _UserId = value; }
        }

        [Personalizable(), WebBrowsable(true),
        WebDisplayName("Options"),
        WebDescription("Enter additional web part options as needed")]
        public string Options
        {
            get { return _Options; }
            set { _Options = value; }
        }

        /// <summary>
        /// Returns a collection holding only MyEditor, whose ID is this part's ID plus a suffix, so
        /// each instance on a page yields a distinct editor ID.
        /// </summary>
        public override EditorPartCollection CreateEditorParts()
        {
            ArrayList editors = new ArrayList();
            MyEditor myEditor = new MyEditor();
            myEditor.ID = this.ID + "_editorPart";
            editors.Add(myEditor);

            // Create your new EditorPartCollection.
            return new EditorPartCollection(editors);
        }


        /// <summary>
        /// Callback handed to the provider. A null or DBNull value leaves the previous filterValue
        /// in place; any other value is cast to string, which throws for non-string values.
        /// </summary>
        void ReceiveField(object objField)
        {
            dmp += "<li>ReceiveField";
            if (objField != null && !(objField is System.DBNull))
            {
                filterValue = (string)objField;
                dmp += ": Value=" + filterValue + "<br>";
            }
        }


        /// <summary>
        /// Connection consumer point named Field. It keeps the provider and asks for the value at
        /// once, with ReceiveField as the callback that stores it.
        /// </summary>
        [ConnectionConsumer("Field")]
        public void SetConnectionInterface(IWebPartField provider)
        {
            myProvider = provider;
            dmp += "<li>SetConsumerFieldConnection";

            provider.GetFieldValue(new FieldCallback(ReceiveField));
        }



        protected override void CreateChildControls()
        {
            // The part is switched off when the query string has AEdisabled=1 or the title ends
            // with /disabled; the early return skips the base call and the CSS class, and
            // RenderContents then writes nothing.
            isDisabled = false;
            if (this.Page.Request.QueryString["AEdisabled"] == "1" || this.Title.EndsWith("/disabled"))
                isDisabled = true;
            if (isDisabled)
                return;
            
            base.CreateChildControls();
            // Starts a fresh trace log, replacing anything logged earlier in the request.
            dmp = "<br>CreateChildControls";

            string cssclass = "";
            // Takes the text after the first wpclass= up to the next pipe; for Options
            // trace=1|wpclass=box|css=x the class is box. The match is case-sensitive, and an
            // empty class falls through to the default classes.
            if (_Options.Contains("wpclass="))
            {
                int pos = _Options.IndexOf("wpclass=");
                cssclass = _Options.Substring(pos + 8).Split('|')[0];
            }
            if (!string.IsNullOrEmpty(cssclass))
            {
                this.CssClass = cssclass;
                return;
            }
            this.CssClass = "AEWC AEWebpart";
        }

        /// <summary>
        /// Replaces only the first occurrence of oldString, matched without regard to case, and
        /// treats a null replacement as empty. For source Hi {FirstName} and oldString {firstname},
        /// the match at index 3 is removed and the new text is inserted there. String.Replace, used
        /// elsewhere in this class, replaces every occurrence but only on an exact-case match.
        /// </summary>
        private string ReplaceNoCase(string source, string oldString, string newString)
        {
            int ipos = source.IndexOf(oldString, StringComparison.OrdinalIgnoreCase);
            if (ipos >= 0)
            {
                source = source.Remove(ipos, oldString.Length);
                source = source.Insert(ipos, newString ?? "");
            }

            return source;
        }

        protected override void RenderContents(HtmlTextWriter writer)
        {
            // Nothing at all is written for a disabled part, not even the style block.
            if (isDisabled)
                return;
            
            // A non-empty ifr parameter means the page is shown inside a frame; its value is used
            // at the end to resize that frame.
            bool isIframe = !string.IsNullOrEmpty(this.Page.Request.QueryString["ifr"]);


            // The default style rounds the photo; a css option replaces it, and a css option with
            // an empty value removes the style block entirely.
            string styleSheet = ".AEWEphoto IMG {border-radius:50%}";
            string dateFormat = "D";
            string pageOptions = _Options;
            // Each pipe-separated entry is split at its first equals sign; an entry with no equals
            // sign, or with one at position 0, is taken whole as the name with an empty value. For
            // dateformat=dd.MM.yyyy|trace=1 the date format becomes dd.MM.yyyy and tracing turns
            // on. Names are matched without regard to case, and unknown names such as wpclass are
            // only logged.
            string[] opts = pageOptions.Split('|');
            foreach (string entry in opts)
            {
                string option = entry;
                string sval = "";
                int pos = option.IndexOf("=");
                if (pos > 0)
                {
                    sval = option.Substring(pos + 1);
                    option = option.Substring(0, pos);
                }
                switch (option.ToLower())
                {
                    case "dateformat":
                        dateFormat = sval;
                        break;
                    case "css":
                        styleSheet = sval;
                        break;
                    case "trace":
                        // Any value other than exactly 1 turns tracing off, so trace alone or
                        // trace=true leaves it off.
                        trace = sval == "1";
                        break;
                }
                dmp += "<li>Option " + option + "=" + sval;
            }

            string template = _Template;
            // A template query parameter overrides the stored template; it is HTML-encoded, so
            // markup in it is shown as text while brace placeholders still work.
            if (HttpContext.Current.Request.QueryString["template"] != null)
            {
                template = HttpUtility.HtmlEncode(HttpContext.Current.Request.QueryString["template"]);
            }
            if (string.IsNullOrEmpty(template))
            {
                // An empty template ends rendering with this message before any user lookup.
                writer.Write("Please define the template");
                return;
            }
     
            // Major build version of the farm; at 15 or above, a missing profile picture falls
            // back to the userphoto.aspx page.
            int SPVersion = SPFarm.Local.BuildVersion.Major;
            if (trace) dmp += "<li>SP Version=" + SPVersion;


            string photoUrl = "";
            string photoWidth = "";
            // With the default of 50 this yields width:50px;, which is spliced into the img style
            // attributes below.
            if (!string.IsNullOrEmpty(_ImageSize))
                photoWidth = "width:" + _ImageSize + "px;";

            string localization = _Localization;
            // A localization query parameter overrides the stored words.
            if (HttpContext.Current.Request.QueryString["localization"] != null)
            {
                localization = HttpContext.Current.Request.QueryString["localization"];
            }
            // Fewer than three parts restores the default, so Morgen;Abend falls back to
            // morning;afternoon;evening; any parts beyond the third are ignored.
            if (string.IsNullOrEmpty(localization) || localization.Split(';').Length < 3)
            {
                localization = "morning;afternoon;evening";
            }

            // Each word is HTML-encoded because it is inserted both into markup and into the
            // client script.
            string[] timesOfDay = localization.Split(';').Select(s => HttpUtility.HtmlEncode(s)).ToArray();

            // Any exception in the lookups and substitutions below is caught at the end and
            // appended to lit as an error line, and rendering continues with the wrapping.
            try
            {
                SPWeb myWEB = SPContext.Current.Web;
                SPUser user = null;
                string accountName = "";
                if (!string.IsNullOrEmpty(_UserId))
                {
                    // A non-empty UserId is looked up by account name among all users known to the
                    // web.
                    user = myWEB.AllUsers[_UserId];
                }
                else
                {
                    user = myWEB.CurrentUser;
                }

                if (user == null)
                {
                    // Without a user the title is cleared and RenderContents returns from inside
                    // the try, so nothing is written.
                    this.Title = "";
                    return;
                }

                if (trace) dmp += "<li>user created";

                accountName = user.LoginName;
                if (accountName.StartsWith("i:"))
                {
                    int pos = accountName.IndexOf("|");
                    if (pos > 0)
                        accountName = accountName.Substring(pos + 1);
                }

                lit = template;

                // Current time as SharePoint reports it for this web; {date}, {time} and the
                // time-of-day word all come from this one value.
                DateTime CurrentSPTime = SPUtility.GetServerNow(myWEB);
                if (trace) dmp += "<li>Site Date=" + CurrentSPTime.ToString();
                if (trace) dmp += "<li>UTC Date=" + CurrentSPTime.ToString();

                // The date format option is spliced into a composite format string; the default D
                // gives the long date pattern, and dateformat=dd.MM.yyyy yields {0:dd.MM.yyyy}.
                lit = lit.Replace("{date}", string.Format("{0:" + dateFormat + "}", CurrentSPTime));
                lit = lit.Replace("{time}", CurrentSPTime.ToShortTimeString());

                // These use String.Replace, which matches case exactly and replaces every
                // occurrence; a null value removes the placeholder.
                lit = lit.Replace("{username}", user.Name);
                lit = lit.Replace("{usermail}", user.Email);
                lit = lit.Replace("{uid}", user.LoginName);
                lit = lit.Replace("{id}", user.ID.ToString());
                lit = lit.Replace("{accountname}", accountName);

                lit = lit.Replace("{site}", myWEB.Title);
                lit = lit.Replace("{page}", SPContext.Current.ListItemDisplayName);
                lit = lit.Replace("{ip}", HttpContext.Current.Request.ServerVariables["Remote_Addr"]);
                // {ip2} and {ip3} are replaced only when their source value exists; otherwise the
                // placeholder stays in the output.
                if (lit.Contains("{ip2}"))
                {
                    if (HttpContext.Current.Request.ServerVariables["HTTP_X_FORWARDED_FOR"] != null)
                        lit = lit.Replace("{ip2}", HttpContext.Current.Request.ServerVariables["HTTP_X_FORWARDED_FOR"]);
                }
                if (lit.Contains("{ip3}"))
                {
                    if (HttpContext.Current.Request.UserHostAddress != null)
                        lit = lit.Replace("{ip3}", HttpContext.Current.Request.UserHostAddress);
                }

                // Site administrators are read with elevated rights through a new SPSite opened by
                // URL inside the delegate, since objects taken from SPContext keep the current
                // user's rights. More than one administrator gives a bulleted list, exactly one
                // gives the bare name, and none gives an empty string; for administrators A and B
                // the result is <ul class=AEWEadmins><li>A</li><li>B</li></ul>.
                if (lit.Contains("{siteadmins}"))
                {
                    string siteUrl = SPContext.Current.Web.Url;
                    SPSecurity.RunWithElevatedPrivileges(delegate ()
                    {
                        using (SPSite oSite = new SPSite(siteUrl))
                        {
                            using (SPWeb elevatedWeb = oSite.OpenWeb())
                            {
                                SPUserCollection admins = elevatedWeb.SiteAdministrators;
                                string names = "";
                                int cnt = admins.Count;
                                foreach (SPUser admin in admins)
                                {
                                    if (cnt > 1) names += "<li>";
                                    names += admin.Name;
                                    if (cnt > 1) names += "</li>";
                                }
                                if (cnt > 1) names = "<ul class=AEWEadmins>" + names + "</ul>";

                                lit = lit.Replace("{siteadmins}", names);
                            }
                            oSite.Dispose();
                        }
                    });
                }
                // Same elevated pattern and list format as {siteadmins}, applied to all users of
                // the web and reusing the AEWEadmins class.
                if (lit.Contains("{sitemembers}"))
                {
                    string siteUrl = SPContext.Current.Web.Url;
                    SPSecurity.RunWithElevatedPrivileges(delegate ()
                    {
                        using (SPSite oSite = new SPSite(siteUrl))
                        {
                            using (SPWeb elevatedWeb = oSite.OpenWeb())
                            {
                                SPUserCollection members = elevatedWeb.AllUsers;
                                string names = "";
                                int cnt = members.Count;
                                foreach (SPUser member in members)
                                {
                                    if (cnt > 1) names += "<li>";
                                    names += member.Name;
                                    if (cnt > 1) names += "</li>";
                                }
                                if (cnt > 1) names = "<ul class=AEWEadmins>" + names + "</ul>";

                                lit = lit.Replace("{sitemembers}", names);
                            }
                            oSite.Dispose();
                        }
                    });
                }

                // Replaced by the display name of the site collection owner, read with elevated
                // rights.
                if (lit.Contains("{sitecollectionadmin}"))
                {
                    string siteUrl = SPContext.Current.Web.Url;
                    SPSecurity.RunWithElevatedPrivileges(delegate ()
                    {
                        using (SPSite oSite = new SPSite(siteUrl))
                        {
                            SPUser admin = oSite.Owner;
                            lit = lit.Replace("{sitecollectionadmin}", admin.Name);
                            oSite.Dispose();
                        }
                    });
                }

                if (trace) dmp += "<li>user placeholders processed";
                string timeofday = "";
                // Hours 0–11 pick the first word, 12–17 the second and 18–23 the third; at 14:30
                // the default words give afternoon.
                if (CurrentSPTime.Hour < 12)
                    timeofday = timesOfDay[0];
                else if (CurrentSPTime.Hour < 18)
                    timeofday = timesOfDay[1];
                else
                    timeofday = timesOfDay[2];

                lit = lit.Replace("{timeofday}", timeofday);


                bool bFoundPhoto = false;
                // When {userphoto} appears in any case, the {userphoto} token is removed and the
                // photo URL is built straight from the account name. This also skips the user
                // information list lookup below, so the placeholders filled there stay as written.
                if (lit.ToLower().Contains("{userphoto}"))
                {
                    lit = lit.Replace("{userphoto}", "");
                    bFoundPhoto = true;
                    photoUrl = "/_layouts/15/userphoto.aspx?size=S&accountname=" + accountName;

                }

                // The user information list is read when the template holds a picture or photo
                // placeholder, or any token ending in name} such as {firstname}, or whenever
                // ShowPhoto is set; the profile placeholders below are filled only inside this
                // branch.
                if (lit.ToLower().Contains("{picture") || lit.ToLower().Contains("{photo}") || lit.ToLower().Contains("name}") || _ShowPhoto)
                {
                    if (!bFoundPhoto)
                    {
                        string siteUrl = SPContext.Current.Web.Url;
                        SPSecurity.RunWithElevatedPrivileges(delegate ()
                        {
                            using (SPSite oSite = new SPSite(siteUrl))
                            {
                                using (SPWeb elevatedWeb = oSite.OpenWeb())
                                {
                                    SPList oUserInfo = elevatedWeb.SiteUserInfoList;
                                    if (trace) dmp += "<li>accessing User Information List..";
                                    // The user's row is fetched by the user's ID, under elevated
                                    // rights.
                                    SPListItem oUser = oUserInfo.Items.GetItemById(user.ID);
                                    if (trace) dmp += "OK";

                                    {
                                        try
                                        {
                                            // An empty Picture value falls back, on version 15 or
                                            // later, to the userphoto.aspx page for the account; a
                                            // failure here is logged and the remaining steps still
                                            // run.
                                            photoUrl = (string)oUser["Picture"];
                                            if (string.IsNullOrEmpty(photoUrl))
                                                if (SPVersion >= 15)
                                                    photoUrl = "/_layouts/15/userphoto.aspx?size=S&accountname=" + accountName;

                                        }
                                        catch (Exception ex)
                                        {
                                            dmp += "<li>Error Picture: " + ex.Message;
                                        }


                                        if (!string.IsNullOrEmpty(photoUrl))
                                        {
                                            // URL field values hold the address and a description
                                            // separated by a comma; for /pics/a.jpg, Photo only
                                            // /pics/a.jpg is kept.
                                            int ipos = photoUrl.IndexOf(",");
                                            if (ipos > 0) photoUrl = photoUrl.Substring(0, ipos);

                                            lit = lit.Replace("{pictureurl}", photoUrl);
                                            string sExtra = "";
                                            if (!string.IsNullOrEmpty(photoWidth))
                                                sExtra = " style='" + photoWidth + "'";
                                            // {pictureurl} gets the bare URL, the first {picture}
                                            // in any case gets an img with the optional width, and
                                            // {photo} gets an img floated left with a right
                                            // margin.
                                            lit = ReplaceNoCase(lit, "{picture}", "<img src='" + photoUrl + "'" + sExtra + "/>");
                                            lit = lit.Replace("{photo}", "<img src='" + photoUrl + "' style='float:left;" + photoWidth + "margin-right:10px' />");

                                        }
                                    }

                                    if (trace) dmp += "<li>Photo OK";

                                    // Each profile column is read in its own try, so a missing
                                    // column or a non-string value only logs an error and the
                                    // other placeholders are still filled. ReplaceNoCase fills the
                                    // first match in any case, while Replace fills every exact
                                    // match and removes the token when the column value is null.
                                    try
                                    {
                                        lit = ReplaceNoCase(lit, "{firstname}", (string)oUser["FirstName"]);
                                    }
                                    catch (Exception ex)
                                    {
                                        dmp += "<li>Error Firstname: " + ex.Message;
                                    }
                                    try
                                    {
                                        lit = ReplaceNoCase(lit, "{lastname}", (string)oUser["LastName"]);
                                    }
                                    catch (Exception ex)
                                    {
                                        dmp += "<li>Error Lastname: " + ex.Message;
                                    }
                                    try
                                    {
                                        lit = ReplaceNoCase(lit, "{department}", (string)oUser["Department"]);
                                    }
                                    catch (Exception ex)
                                    {
                                        dmp += "<li>Error Department: " + ex.Message;
                                    }

                                    if (trace) dmp += "<li>FN, LN, DEPT OK";
                                    try
                                    {
                                        lit = lit.Replace("{jobtitle}", (string)oUser["SPSJobTitle"]);
                                    }
                                    catch (Exception ex)
                                    {
                                        dmp += "<li>Error Jobtitle: " + ex.Message;
                                    }
                                    try
                                    {
                                        if (trace) dmp += "<li>Notes..";
                                        lit = lit.Replace("{notes}", (string)oUser["Notes"]);
                                    }
                                    catch (Exception ex)
                                    {
                                        dmp += "<li>Error Notes: " + ex.Message;
                                    }
                                    try
                                    {
                                        if (trace) dmp += "<li>Workphone..";
                                        lit = ReplaceNoCase(lit, "{workphone}", (string)oUser["WorkPhone"]);
                                    }
                                    catch (Exception ex)
                                    {
                                        dmp += "<li>Error Workphone: " + ex.Message;
                                    }
                                    try
                                    {
                                        if (trace) dmp += "<li>Responsibility..";
                                        lit = lit.Replace("{responsibility}", (string)oUser["SPSResponsibility"]);
                                    }
                                    catch (Exception ex)
                                    {
                                        dmp += "<li>Error Responsibility: " + ex.Message;
                                    }
                                    try
                                    {
                                        if (trace) dmp += "<li>Office..";
                                        lit = ReplaceNoCase(lit, "{office}", (string)oUser["Office"]);
                                    }
                                    catch (Exception ex)
                                    {
                                        dmp += "<li>Error Office: " + ex.Message;
                                    }
                                    try
                                    {
                                        if (trace) dmp += "<li>Fullname..";

                                        // FullName values may carry an id prefix ending in ;#, as
                                        // in 12;#Display Name, which is cut to Display Name; the
                                        // column is read only when the token is present.
                                        if (lit.Contains("{fullname}"))
                                        {
                                            string fullName = (string)oUser["FullName"];
                                            if (!string.IsNullOrEmpty(fullName))
                                            {
                                                int lpos = fullName.IndexOf(";#");
                                                if (lpos > 0) fullName = fullName.Substring(lpos + 2);
                                            }

                                            lit = lit.Replace("{fullname}", fullName);
                                        }
                                    }
                                    catch (Exception ex)
                                    {
                                        dmp += "<li>Error Fullname: " + ex.Message;
                                    }
                                    try
                                    {
                                        if (trace) dmp += "<li>Website..";
                                        lit = lit.Replace("{website}", (string)oUser["WebSite"]);
                                    }
                                    catch (Exception ex)
                                    {
                                        dmp += "<li>Error Website: " + ex.Message;
                                    }
                                    try
                                    {
                                        if (trace) dmp += "<li>SIPaddress..";
                                        lit = lit.Replace("{sipaddress}", (string)oUser["SipAddress"]);
                                    }
                                    catch (Exception ex)
                                    {
                                        dmp += "<li>Error SIP Address: " + ex.Message;
                                    }
                                    try
                                    {
                                        if (trace) dmp += "<li>Mobile..";
                                        string sValue = "";
                                        // A null MobilePhone becomes an empty string before
                                        // replacement.
                                        if (oUser["MobilePhone"] != null)
                                            sValue = (string)oUser["MobilePhone"];
                                        lit = ReplaceNoCase(lit, "{mobilephone}", sValue);
                                    }
                                    catch (Exception ex)
                                    {
                                        dmp += "<li>Error MobilePhone: " + ex.Message;
                                    }

                                    // With tracing on, the row's column titles and internal names
                                    // are listed, which shows the names available to the lookups
                                    // above.
                                    if (trace)
                                    {
                                        dmp += "<li>UserInfo OK";


                                        dmp += "<hr>Available Columns:";
                                        foreach (SPField field in oUser.Fields)
                                        {
                                            dmp += "<br>" + field.Title + " | <b>" + field.InternalName + "</b>";
                                        }
                                    }
                                }
                                oSite.Dispose();
                            }
                        });
                    }
                }



                // Every query string parameter fills its own {key} token with its HTML-encoded
                // value, after all built-in placeholders are done; ?dept=Sales turns {dept} into
                // Sales.
                NameValueCollection query = HttpContext.Current.Request.QueryString;
                for (int i = 0; i < query.Count; i++)
                {
                    lit = lit.Replace("{" + query.GetKey(i) + "}", HttpUtility.HtmlEncode(HttpContext.Current.Request.QueryString[query.GetKey(i)]));
                }

                if (trace) dmp += "<li>Filter";
                // The connected filter value is inserted as received, and only when it is
                // non-empty.
                if (!string.IsNullOrEmpty(filterValue))
                    lit = lit.Replace("{filter}", filterValue);


            }
            catch (Exception ex)
            {
                // The error message is appended to the partial output, which is still wrapped and
                // written.
                lit += "<br>Error: " + ex.Message;
            }

            // The css and bgc query parameters are attribute-encoded and appended after a
            // semicolon; with the default CSS and bgc=yellow the style becomes
            // padding:5px;font-size:14px;background-color:yellow.
            string css = _CSS;
            if (HttpContext.Current.Request.QueryString["css"] != null)
            {
                css += ";" + HttpUtility.HtmlAttributeEncode(HttpContext.Current.Request.QueryString["css"]);
            }
            if (HttpContext.Current.Request.QueryString["bgc"] != null)
            {
                css = css + ";background-color:" + HttpUtility.HtmlAttributeEncode(HttpContext.Current.Request.QueryString["bgc"]);
            }

            // With a photo URL and ShowPhoto on, the text is placed in a two-cell table beside the
            // photo; the style applies to the text cell here and also to the outer div below.
            if (_ShowPhoto && !string.IsNullOrEmpty(photoUrl))
            {
                lit = "<table class=AEWEtable width=100%><tr>" +
                    "<td class=AEWEphoto width=5% valign=top style='padding-right:5px'><img src='" + photoUrl + "' style='" + photoWidth + "padding-top:5px' /></td>" +
                    "<td class=AEWEinfo valign=top width=95% style='" + css + "'>" + lit + "</td></tr></table>";
            }

            // The client script below finds the content through this fixed id.
            lit = "<div id=taldaNor class=TaldaNor style='overflow:hidden;" + css + "'>" + lit + "</div>";

            // {localtimeofday} is left in the server output and replaced in the browser from the
            // visitor's clock, using the same 12 and 18 hour limits; the script's string replace
            // changes only the first occurrence.
            if (lit.Contains("{localtimeofday}"))
            {
                if (trace) dmp += "<li>LocalTimeOfDay";
                // Client-side local time
                lit += "<script language=\"javascript\">\n";
                lit += "var aetof = new Array(3)\n";

                lit += "aetof[0] = '" + timesOfDay[0] + "';\n";
                lit += "aetof[1] = '" + timesOfDay[1] + "';\n";
                lit += "aetof[2] = '" + timesOfDay[2] + "';\n";

                lit += "var s = document.getElementById('taldaNor').innerHTML;\n";
                lit += "var now=new Date();\n";
                lit += "var hrs=now.getHours();\n";
                lit += "var index = 2;\n";
                lit += "if (hrs < 18) index = 1;\n";
                lit += "if (hrs < 12) index = 0;\n";
                lit += "s = s.replace('{localtimeofday}',aetof[index]);\n";
                lit += "document.getElementById('taldaNor').innerHTML = s;\n";

                lit += "</script>\n";
            }
            // An empty stylesheet, set by a css option with no value, writes no style block.
            if (!string.IsNullOrEmpty(styleSheet))
            {
                lit += "<style>" + styleSheet + "</style>";
            }

            writer.Write(lit);

            if (trace)
            {
                // The trace log is written after the content, and only when tracing is on.
                writer.Write("<ul style='font:8pt Consolas;color:black;background-color:#ffffcc;padding-left:1.5em'>" + dmp + "</ul>");
            }

            if (isIframe)
            {
                // The ifr value is JavaScript-encoded and names the parent element AEIF_ plus that
                // value. On load, that element's height is set to this part's scroll height, which
                // works only when the parent page can be read from the frame.
                string guid = HttpUtility.JavaScriptStringEncode(System.Web.HttpContext.Current.Request.QueryString["ifr"]);
                string spscript = "<script type=\"text/javascript\">\n";
                spscript += "window.onload=function() {window.parent.document.getElementById('AEIF_" + guid + "').height=document.getElementById('" + this.ClientID + "').scrollHeight};\n";
                spscript += "</script>\n";
                writer.Write(spscript);
            }
        }

    }
}
