/*
 * Drives the example site end to end. Run starts mono on a bin/Example.exe with Default.aspx and
 * one query string, reads everything the host prints and fails unless it exits with 0, so every
 * assertion is a substring or regex match on the rendered page. Copy builds a fresh temporary tree
 * under a new GUID folder and applies edits in file, text, replacement triples. It asserts that
 * each text is present first, so an edit that no longer matches fails rather than leaving the
 * default markup in place. Example is looked up again on each use by walking up from the test's
 * base directory.
 */
using System;
using System.Diagnostics;
using System.IO;
using Xunit;

namespace AlnoNor.Tests
{
    // Each test runs the example host (example/bin/Example.exe) on a page and query, as a visitor would;
    // where it needs other markup or data, on a copy of the example site.
    public class WelcomeTests
    {
        private const string Page = "Default.aspx";
        private const string Data = "App_Data/site.xml";
        /// <summary>
        /// Thirteen profile placeholders joined by bars, so the cell shows which field filled each
        /// position; an empty field leaves an empty slot between bars, as in the bob row below.
        /// </summary>
        private const string Profile = "template={username}|{firstname}|{lastname}|{department}|{jobtitle}|{notes}|{workphone}|{responsibility}|{office}|{fullname}|{website}|{sipaddress}|{mobilephone}";

        [Fact]
        public void GreetsTheSignedInUser()
        {
            // %26 is an encoded ampersand, so it stays inside the template instead of starting a
            // new query parameter, and the page prints it HTML-encoded as &amp;.
            string html = Run(Example, "template=Good {timeofday} {username} of {department} %26 Marketing");
            Assert.Contains("<div id=\"welcome\" class=\"AEWC AEWebpart\">", html);
            Assert.Matches("Good (morning|afternoon|evening) Alice Smith of Sales &amp; Marketing", html);
        }

        [Theory]
        [InlineData(11, "localization=", "morning")]
        [InlineData(12, "", "Nachmittag")]
        [InlineData(17, "localization=early;l'apres-midi;night", "l&#39;apres-midi")]
        [InlineData(18, "", "Abend")]
        public void ChoosesTheTimeOfDayByTheWebsLocalHour(int hour, string query, string timeOfDay)
        {
            DateTime now = DateTime.UtcNow;
            // Picks an offset that puts the web's local clock at half past the wanted hour: at
            // 09:10 UTC and hour 11, 660 + 30 - 540 - 10 = 140 minutes, giving 11:30. The offset
            // turns negative when the wanted hour is earlier than the UTC one, e.g. -510 at 20:00
            // UTC for hour 11.
            string offset = (hour * 60 + 30 - now.Hour * 60 - now.Minute).ToString();
            // Rows with no localization in the query get the German words from the page's
            // Localization property. An empty localization parameter yields the English default,
            // and a three-part one replaces the words, its apostrophe coming out HTML-encoded.
            string site = Copy(Page, "Localization=\"morning;afternoon;evening\"", "Localization=\"Morgen;Nachmittag;Abend\"",
                Data, "utcOffsetMinutes=\"60\"", "utcOffsetMinutes=\"" + offset + "\"");
            Assert.Contains("'padding:5px;font-size:14px'>Good " + timeOfDay + " Alice Smith</td>", Run(site, query));
        }

        [Fact]
        public void AsksForATemplateWhenTheQueryEmptiesIt()
        {
            // Carriage returns are stripped so the expected tab and newline match whatever line
            // endings the host writes.
            Assert.Contains("\tPlease define the template\n", Run(Example, "template=").Replace("\r", ""));
        }

        [Fact]
        public void FillsTheUserPlaceholders()
        {
            string site = Copy(Page, "dateformat=D", "dateformat=yyyy-MM-dd");
            // Uses the 60-minute offset that the unmodified site.xml carries. The regex allows an
            // optional leading zero on the hour and leaves the minutes open.
            DateTime local = DateTime.UtcNow.AddMinutes(60);
            Assert.Matches(@">alice@contoso\.local\|i:0#\.w\|contoso\\alice\|7\|contoso\\alice\|" + local.ToString("yyyy-MM-dd") + @"\|0?" + local.Hour + @":\d\d</td>",
                Run(site, "template={usermail}|{uid}|{id}|{accountname}|{date}|{time}"));
        }

        [Theory]
        [InlineData("alice", "Alice Smith|Alice|Smith|Sales|Account Manager|Ten years in the northern region|+41 44 123 45 67|Key accounts|Zurich 3.14|Alice Smith|http://intranet.contoso.local/my/alice|alice@contoso.local|+41 79 123 45 67")]
        [InlineData("bob", "Bob Jones||||||||||||")]
        public void FillsTheProfilePlaceholdersOfTheUserOrTheChosenUser(string user, string profile)
        {
            // Sets the part's UserId so the profile comes from the chosen account rather than the
            // current user; bob has only a name, so every other slot is empty.
            string site = Copy(Page, "UserId=\"\"", "UserId=\"i:0#.w|contoso\\" + user + "\"");
            Assert.Contains(">" + profile + "</td>", Run(site, Profile));
        }

        [Fact]
        public void LeavesThePlaceholderOfAFieldThatTheListLacks()
        {
            // Removes the Notes field from the site's field list so the list lacks that column;
            // the expected text shows the {notes} placeholder kept as written between its
            // neighbours.
            string site = Copy(Data, "<field name=\"Notes\" title=\"About me\" />", "");
            Assert.Contains("|Account Manager|{notes}|+41 44 123 45 67|", Run(site, Profile));
        }

        [Theory]
        [InlineData("alice", "16", "{picture}{pictureurl}{photo}", "<img src='/images/alice.png' style='width:40px;'/>/images/alice.png<img src='/images/alice.png' style='float:left;width:40px;margin-right:10px' />", "/images/alice.png")]
        [InlineData("alice", "16", "{userphoto}Hi", "Hi", "/_layouts/15/userphoto.aspx?size=S&accountname=contoso\\alice")]
        [InlineData("bob", "15", "Hi", "Hi", "/_layouts/15/userphoto.aspx?size=S&accountname=contoso\\bob")]
        [InlineData("bob", "14", "Hi", "Hi", null)]
        public void ShowsTheUsersPhoto(string user, string version, string template, string text, string photo)
        {
            // Besides choosing the user, shrinks ImageSize from 50 to 40 and rewrites only the
            // major part of buildVersion. Per the rows, a user with a picture gets it as the img
            // source, others get the userphoto.aspx page on builds 15 and 16, and on 14 there is
            // no image and the text sits in the plain div.
            string site = Copy(Page, "UserId=\"\"", "UserId=\"i:0#.w|contoso\\" + user + "\"", Page, "ImageSize=\"50\"", "ImageSize=\"40\"",
                Data, "buildVersion=\"16", "buildVersion=\"" + version);
            string html = Run(site, "template=" + template);
            if (photo == null)
                Assert.Contains("style='overflow:hidden;padding:5px;font-size:14px'>" + text + "</div>", html);
            else
                Assert.Contains("<img src='" + photo + "' style='width:40px;padding-top:5px' /></td><td class=AEWEinfo valign=top width=95% style='padding:5px;font-size:14px'>" + text + "</td>", html);
        }

        [Theory]
        [InlineData("true", "<ul class=AEWEadmins><li>Alice Smith</li><li>Carol White</li></ul>")]
        [InlineData("false", "Alice Smith")]
        public void FillsTheSitePlaceholders(string carolIsAdmin, string admins)
        {
            // Toggling carol's admin flag changes {siteadmins} from a single name to a list of
            // both administrators, while {sitemembers} and {sitecollectionadmin} stay the same in
            // both rows.
            string site = Copy(Data, "email=\"carol@contoso.local\" admin=\"true\"", "email=\"carol@contoso.local\" admin=\"" + carolIsAdmin + "\"");
            Assert.Contains(">Contoso Team Site|Default|" + admins + "|<ul class=AEWEadmins><li>Alice Smith</li><li>Bob Jones</li><li>Carol White</li></ul>|Carol White</td>",
                Run(site, "template={site}|{page}|{siteadmins}|{sitemembers}|{sitecollectionadmin}"));
        }

        [Fact]
        public void FillsTheRequestPlaceholders()
        {
            Assert.Contains(">127.0.0.1|127.0.0.1|{ip2}|St. John&#39;s</td>", Run(Example, "template={ip}|{ip3}|{ip2}|{city}&city=St. John's"));
        }

        [Fact]
        public void StylesThePartFromItsPropertyOptionsAndQuery()
        {
            string site = Copy(Page, "Options=\"dateformat=D\"", "Options=\"wpclass=AEWide|css=.AEWEinfo{color:navy}|dateformat=D\"");
            // The query's css and bgc are appended to the same inline style on both the frame div
            // and the info cell. wpclass replaces the welcome div's default classes, and css= in
            // Options becomes a style block.
            string html = Run(site, "css=font-family:'Segoe UI'&bgc=yellow");
            string css = "padding:5px;font-size:14px;font-family:&#39;Segoe UI&#39;;background-color:yellow";
            Assert.Contains("<div id=\"welcome\" class=\"AEWide\">", html);
            Assert.Contains("<div id=taldaNor class=TaldaNor style='overflow:hidden;" + css + "'>", html);
            Assert.Contains("<td class=AEWEinfo valign=top width=95% style='" + css + "'>Good", html);
            Assert.Contains("<style>.AEWEinfo{color:navy}</style>", html);
        }

        [Fact]
        public void TracesTheOptionsAndTheListsColumns()
        {
            // trace=1 lists each option, and each column as its title followed by its internal
            // name in bold.
            string html = Run(Copy(Page, "Options=\"dateformat=D\"", "Options=\"dateformat=D|trace=1\""), "");
            Assert.Contains("<li>Option dateformat=D<li>Option trace=1", html);
            Assert.Contains("Available Columns:<br>Picture | <b>Picture</b><br>First name | <b>FirstName</b>", html);
        }

        [Theory]
        [InlineData(Page, "UserId=\"\"", "UserId=\"i:0#.w|contoso\\nobody\"", "")]
        [InlineData(Data, " currentUser=\"i:0#.w|contoso\\alice\"", "", "")]
        [InlineData(Page, "Title=\"Welcome\"", "Title=\"Welcome/disabled\"", "")]
        [InlineData(Page, "", "", "AEdisabled=1")]
        public void RendersNothingOfThePartForNoUserOrWhenDisabled(string file, string text, string replacement, string query)
        {
            // An empty text means no edit: the unmodified example runs with only the query, as in
            // the AEdisabled row. In every row the zone's welcome div still renders but the part's
            // taldaNor content does not.
            string html = Run(text == "" ? Example : Copy(file, text, replacement), query);
            Assert.Contains("<div id=\"welcome\"", html);
            Assert.DoesNotContain("taldaNor", html);
        }

        [Fact]
        public void FillsTheFilterFromTheConnectedProvider()
        {
            // The page connects FilterProvider to the part, so {filter} is filled from the
            // provider's Value through GetFieldValue.
            Assert.Contains(">Europe only</td>", Run(Example, "template={filter} only"));
        }

        [Fact]
        public void AddsTheClientScripts()
        {
            // a localization of fewer than three parts falls back to the default
            string html = Run(Example, "template={localtimeofday}&localization=Morgen;Tag&ifr=F00D'");
            Assert.Contains("aetof[1] = 'afternoon';", html);
            Assert.Contains("s = s.replace('{localtimeofday}',aetof[index]);", html);
            Assert.Contains("getElementById('AEIF_F00D\\u0027').height=document.getElementById('welcome').scrollHeight", html);
        }

        [Fact]
        public void ShowsTheAboutBoxInEditMode()
        {
            // ToolPaneView=2 makes the stub zone render each part's editor parts after the part.
            string html = Run(Example, "ToolPaneView=2");
            Assert.Contains("<div id=\"welcome_editorPart\">", html);
            Assert.Contains("AE Welcome Web Part<br>", html);
        }

        private static string Example
        {
            get
            {
                string dir = AppDomain.CurrentDomain.BaseDirectory;
                // Climbs parent folders until one holds example/bin/Example.exe; if none does,
                // GetDirectoryName returns null at the root and Path.Combine throws.
                while (!File.Exists(Path.Combine(dir, "example", "bin", "Example.exe")))
                    dir = Path.GetDirectoryName(dir);
                return Path.Combine(dir, "example");
            }
        }

        // copies the example site, with its bin/, to a temporary folder and makes the edits: file, text, replacement, ...
        private static string Copy(params string[] edits)
        {
            string site = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
            foreach (string file in Directory.GetFiles(Example, "*", SearchOption.AllDirectories))
            {
                // Keeps each file's path relative to the example folder, so bin/ and App_Data/
                // land at the same places in the copy.
                string target = site + file.Substring(Example.Length);
                Directory.CreateDirectory(Path.GetDirectoryName(target));
                File.Copy(file, target);
            }
            // Edits come in triples of file, text and replacement; Replace changes every
            // occurrence of the text, not only the first.
            for (int i = 0; i < edits.Length; i += 3)
            {
                string path = Path.Combine(site, edits[i]);
                string text = File.ReadAllText(path);
                Assert.Contains(edits[i + 1], text);
                File.WriteAllText(path, text.Replace(edits[i + 1], edits[i + 2]));
            }
            return site;
        }

        private static string Run(string site, string query)
        {
            // The exe path and the query are each quoted, so spaces, bars, ampersands and
            // semicolons reach the host as one argument; the page comes first and the query
            // second.
            ProcessStartInfo start = new ProcessStartInfo("mono", "\"" + Path.Combine(site, "bin", "Example.exe") + "\" " + Page + " \"" + query + "\"");
            start.UseShellExecute = false;
            start.RedirectStandardOutput = true;
            using (Process host = Process.Start(start))
            {
                // Reading all output before WaitForExit keeps the host from blocking on a full
                // output pipe.
                string html = host.StandardOutput.ReadToEnd();
                host.WaitForExit();
                Assert.Equal(0, host.ExitCode);
                return html;
            }
        }
    }
}
