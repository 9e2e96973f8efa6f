/*
 * Checks the web controls in two ways: through the example page, served once for the whole class
 * by the ControlsSite fixture, and by rendering single controls in this process. Section cuts one
 * control's div out of the fetched page, and Items reduces that markup to the text of each list
 * item or link. Render produces the same texts, plus any error messages, for one control after
 * pointing the content setting and HttpContext.Current at the example content and a request URL.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Web;
using System.Web.UI;
using AlveRex.Blogs.WebControls;
using Xunit;

namespace AlveRex.Tests
{
    public class ControlsSite : ServedSite
    {
        public ControlsSite() : base("examples/controls", 8081) { }
    }

    /// <summary>
    /// The controls on the example page (examples/controls), served, and rendered in-process on its content.
    /// </summary>
    public class WebControlsTests : IClassFixture<ControlsSite>
    {
        /// <summary>
        /// Through IClassFixture, xUnit creates one ControlsSite for the class and hands the same
        /// one to every test instance.
        /// </summary>
        private readonly ControlsSite site;

        public WebControlsTests(ControlsSite site)
        {
            this.site = site;
        }

        /// <summary>The text of each item in the page's control with that id, or of each link where it has no items.</summary>
        private string[] Section(string id, string userAgent = "Mozilla/5.0") =>
            Items(Regex.Match(site.Get("/default.aspx", userAgent).Body, "<div id=\"" + id + "\">(.*?)</div>", RegexOptions.Singleline).Groups[1].Value);

        /// <summary>
        /// The backreference closes each match on the tag that opened it. Matches don't overlap, so
        /// a link inside a list item isn't counted again: &lt;li&gt;&lt;a href="x"&gt;Ann
        /// Lee&lt;/a&gt; (5)&lt;/li&gt; gives the single item "Ann Lee (5)" once tags are stripped
        /// and whitespace is collapsed.
        /// </summary>
        private static string[] Items(string markup) =>
            Regex.Matches(markup, "<(a|li)[^>]*>(.*?)</\\1>", RegexOptions.Singleline)
                .Cast<Match>().Select(m => Regex.Replace(Regex.Replace(m.Value, "<[^>]+>", ""), "\\s+", " ").Trim()).ToArray();

        [Fact]
        public void TagCloudLinksEachTagOnceByNameWithItsCountAndWeight()
        {
            string page = site.Get("/default.aspx").Body;
            // Class tag1 goes to the most used tag (three posts), tag3 to two posts and tag4 to
            // one. The tags appear alphabetically, each once.
            Assert.Contains("<a href=\"http://127.0.0.1:8081/Tags.aspx?Name=Blogs\" title=\"2 posts\" class=\"tag3\">Blogs</a> "
                + "<a href=\"http://127.0.0.1:8081/Tags.aspx?Name=Sharepoint\" title=\"3 posts\" class=\"tag1\">Sharepoint</a> "
                + "<a href=\"http://127.0.0.1:8081/Tags.aspx?Name=Tags\" title=\"1 posts\" class=\"tag4\">Tags</a> "
                + "<a href=\"http://127.0.0.1:8081/Tags.aspx?Name=Web%20Parts\" title=\"1 posts\" class=\"tag4\">Web Parts</a>", page);
        }

        [Fact]
        public void TagCloudIsHiddenFromRobots()
        {
            // Under a user agent taken for a robot, the tag cloud's div is left out while the
            // other controls still render.
            string page = site.Get("/default.aspx", "Some-Robot/1.0").Body;
            Assert.DoesNotContain("<div id=\"Tags\">", page);
            Assert.Contains("<div id=\"LatestPosts\">", page);
        }

        [Fact]
        public void LatestPostsListsThreadsByLastUpdate()
        {
            // the site shows the dates in the culture that this process shares with it
            Func<int, string> created = day => new DateTime(2026, 4, day, 8, 0, 0).ToString();
            // Order is by last update, not creation: the thread created on the 4th comes before
            // the one from the 5th, and the one from the 1st before the one from the 2nd.
            Assert.Equal(new[] { "Release date? (" + created(4) + ") by Cara Diaz in Team Discussions",
                "How do tags work? (" + created(5) + ") by Bob Stone in Discussions",
                "Welcome to the forum (" + created(1) + ") by Ann Lee in Discussions",
                "Who has the keys? (" + created(2) + ") by Ann Lee in Team Discussions" },
                Section("LatestPosts"));
        }

        [Fact]
        public void UnansweredListsThreadsWithoutRepliesNewestFirst()
        {
            Assert.Equal(new[] { "How do tags work?", "Who has the keys?" }, Section("Unanswered").Select(Title));
        }

        [Fact]
        public void MostActiveAuthorsCountsDocumentsAndPosts()
        {
            Assert.Equal(new[] { "Ann Lee (5)", "Bob Stone (4)", "Cara Diaz (2)" }, Section("Authors"));
        }

        [Fact]
        public void MostRecentArtifactsListsNewestDocumentsButPages()
        {
            Assert.Equal(new[] { "notes.txt", "budget.xlsx", "plan.docx" }, Section("Documents").Select(Title));
        }

        [Fact]
        public void SiteStatisticsTotalsUsersSitesPostsThreadsAndDocuments()
        {
            string database = Path.Combine(Path.GetTempPath(), "alverex-users-" + Guid.NewGuid() + ".db");
            Process.Start("sqlite3", database + " \".read " + Repo.Path("examples/controls/users.sql") + "\"").WaitForExit();
            using (Process sqlServer = Process.Start(new ProcessStartInfo("mono", Repo.Path("stubs/SqlServer/bin/Debug/net48/SqlServerStandIn.exe") + " 14330 " + database) { UseShellExecute = false, RedirectStandardOutput = true }))
            {
                try
                {
                    // This blocks until the server process writes its first line, before the page
                    // asks for statistics.
                    sqlServer.StandardOutput.ReadLine();
                    Assert.Equal(new[] { "Users: 3, Sites: 2, Discussion posts: 8, Threads: 5, Documents: 6" }, Section("Statistics"));
                    Process.Start("sqlite3", database + " \"drop table aspnet_users\"").WaitForExit();
                    Assert.Contains("no such table: dbo.aspnet_users", site.Get("/default.aspx").Body);
                }
                finally
                {
                    // The server is killed and the database deleted even when an assertion fails,
                    // so nothing is left holding port 14330.
                    sqlServer.Kill();
                    File.Delete(database);
                }
            }
        }

        /// <summary>Renders the control in-process for a request to url, on the example content.</summary>
        private static string[] Render(List control, string url = "http://127.0.0.1:8081/default.aspx")
        {
            // Content.Root caches each content file by path, so renders in this process share one
            // load. The new HttpContext has no user, so only content whose elements name no
            // Readers is visible, except through a site collection opened elevated.
            Environment.SetEnvironmentVariable("SharePointContent", Repo.Path("examples/controls/content.xml"));
            // SPContext.Current takes its site and web from this request's URL up to its path.
            HttpContext.Current = new HttpContext(new HttpRequest("default.aspx", url, ""), new HttpResponse(TextWriter.Null));
            StringWriter markup = new StringWriter();
            control.RenderControl(new HtmlTextWriter(markup));
            return Items(markup.ToString()).Concat(Regex.Matches(markup.ToString(), "class=\"error\">(.*?)<").Cast<Match>().Select(m => m.Groups[1].Value)).ToArray();
        }

        /// <summary>
        /// This keeps the text before the first " (", turning "plan.docx (date)" into "plan.docx".
        /// An item without " (" makes Substring throw.
        /// </summary>
        private static string Title(string item) => item.Substring(0, item.IndexOf(" ("));

        private static string[] Titles(RollUpList control, string url = "http://127.0.0.1:8081/default.aspx") =>
            Render(control, url).Select(Title).ToArray();

        [Fact]
        public void RollUpListTakesTheWebsThatItsSettingsSelect()
        {
            // The default settings give the same two documents as IncludeSubsites with
            // MaxSiteDepth 0, while depth 2 adds logo.svg and notes.txt.
            Assert.Equal(new[] { "budget.xlsx", "plan.docx" }, Titles(new RollUpList { ReportView = ReportViewType.MostRecentArtifacts }));
            Assert.Equal(new[] { "budget.xlsx", "plan.docx" }, Titles(new RollUpList { ReportView = ReportViewType.MostRecentArtifacts, IncludeSubsites = true, MaxSiteDepth = 0 }));
            Assert.Equal(new[] { "logo.svg", "notes.txt", "budget.xlsx", "plan.docx" }, Titles(new RollUpList { ReportView = ReportViewType.MostRecentArtifacts, IncludeSubsites = true, MaxSiteDepth = 2 }));
            // Here SPContext.Web is the team web, the longest web URL that prefixes the request.
            Assert.Equal(new[] { "logo.svg", "notes.txt" }, Titles(new RollUpList { ReportView = ReportViewType.MostRecentArtifacts, IncludeSubsites = true }, "http://127.0.0.1:8081/team/default.aspx"));
            // Sites points the control at the archive site collection instead of the current one.
            Assert.Equal(new[] { "Old question" }, Titles(new RollUpList { Sites = "http://127.0.0.1:8081/sites/archive" }));
            // the archive's minutes are for its own reader alone
            Assert.Equal(new[] { "Dan Roe (1)" }, Render(new RollUpList { ReportView = ReportViewType.MostActiveAuthors, Sites = "http://127.0.0.1:8081/sites/archive" }));
        }

        [Fact]
        public void RollUpListReadsItemDatesInTheServersCulture()
        {
            CultureInfo culture = CultureInfo.CurrentCulture;
            // en-GB reads the day before the month, yet the order must equal the one the default
            // culture gives above. The old culture is put back because CurrentCulture stays with
            // the thread.
            CultureInfo.CurrentCulture = new CultureInfo("en-GB");
            try
            {
                Assert.Equal(new[] { "logo.svg", "notes.txt", "budget.xlsx", "plan.docx" }, Titles(new RollUpList { ReportView = ReportViewType.MostRecentArtifacts, IncludeSubsites = true, MaxSiteDepth = 2 }));
            }
            finally
            {
                CultureInfo.CurrentCulture = culture;
            }
        }

        [Fact]
        public void RollUpListShowsAtMostMaxDisplayItems()
        {
            Assert.Equal(new[] { "Release date?", "How do tags work?" }, Titles(new RollUpList { IncludeSubsites = true, MaxDisplayItems = 2 }));
            Assert.Equal(new[] { "Ann Lee (5)" }, Render(new RollUpList { ReportView = ReportViewType.MostActiveAuthors, IncludeSubsites = true, MaxDisplayItems = 1 }));
        }

        [Fact]
        public void AnErrorRendersItsMessage()
        {
            // A missing list and a URL under no site collection both come out as the control's
            // error text instead of escaping from RenderControl.
            Assert.Equal(new[] { "List 'Drafts' does not exist at this site." }, Render(new TagCloud { ListName = "Drafts" }));
            Assert.Equal(new[] { "There is no site collection at http://127.0.0.1:9/" }, Render(new RollUpList { Sites = "http://127.0.0.1:9/" }));
        }
    }
}
