/*
 * Sends HTTP requests to the example site in examples/basicauth and checks how it authenticates
 * them. BasicAuthSite builds a fresh SQLite membership database from the example's SQL, then
 * passes the site folder and port 8082 to ServedSite. xUnit creates that fixture once for the
 * class and hands it to each test. The tests expect a 401 with the Basic challenge where
 * credentials are missing, use another scheme or are wrong. They expect a 200 page naming the
 * user, identity type and roles when the credentials are right, and a 302 to the login page with
 * no challenge elsewhere.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Text;
using Xunit;

namespace AlveRex.Tests
{
    public class BasicAuthSite : ServedSite
    {
        public BasicAuthSite() : base(MembershipDatabase(), 8082) { }

        /// <summary>Makes the example's membership database from its SQL, as the README does.</summary>
        private static string MembershipDatabase()
        {
            string database = Repo.Path("examples/basicauth/App_Data/membership.db");
            Directory.CreateDirectory(Path.GetDirectoryName(database));
            // Deleting first makes every run start from the SQL alone, so sqlite3 never reads the
            // script into rows left by an earlier run.
            File.Delete(database);
            // Waiting for sqlite3 to exit matters because this runs as the base constructor's
            // argument, so the database is written before ServedSite starts the site.
            Process.Start("sqlite3", database + " \".read " + Repo.Path("examples/basicauth/membership.sql") + "\"").WaitForExit();
            return "examples/basicauth";
        }
    }

    /// <summary>
    /// Requests to the module's example site (examples/basicauth), served with forms authentication.
    /// </summary>
    public class BasicAuthTests : IClassFixture<BasicAuthSite>
    {
        private const string Challenge = "Basic Realm=\"Basic Auth\"";
        private readonly BasicAuthSite site;

        public BasicAuthTests(BasicAuthSite site)
        {
            this.site = site;
        }

        private static string Basic(string credentials) => "Basic " + Convert.ToBase64String(Encoding.ASCII.GetBytes(credentials));

        private void AssertChallenged(string path, string userAgent, string authorization)
        {
            var response = site.Get(path, userAgent, authorization);
            Assert.Equal(HttpStatusCode.Unauthorized, response.Status);
            Assert.Equal(Challenge, response.Headers["WWW-Authenticate"]);
        }

        private void AssertSentToLogin(string path, string userAgent, string authorization)
        {
            var response = site.Get(path, userAgent, authorization);
            Assert.Equal(HttpStatusCode.Found, response.Status);
            Assert.StartsWith("/login.aspx?ReturnUrl=", response.Headers["Location"]);
            Assert.Null(response.Headers["WWW-Authenticate"]);
        }

        [Fact]
        public void BasicAuthAreasChallengeWhereCredentialsAreMissingOrWrong()
        {
            foreach (string authorization in new[] { null, "Bearer abc", Basic("ann"), Basic("ann:wrong") })
                AssertChallenged("/metaweblog.aspx", "blog client", authorization);
            AssertChallenged("/_vti_bin/lists.asmx", "Mozilla/4.0 (compatible; MS Web Services Client Protocol 4.0.30319)", null);
            AssertChallenged("/_vti_bin/lists.asmx", "Microsoft Office Outlook 12.0", Basic("bob:wrong"));
        }

        [Fact]
        public void TheRightCredentialsServeThePageAsTheUserWithTheirRoles()
        {
            var ann = site.Get("/metaweblog.aspx", "blog client", Basic("ann:ann-pass"));
            Assert.Equal(HttpStatusCode.OK, ann.Status);
            Assert.Contains("User: ann", ann.Body);
            Assert.Contains("Identity type: Basic", ann.Body);
            Assert.Contains("Roles: Bloggers, Editors", ann.Body);

            // the password holds a colon
            Assert.Contains("User: bob", site.Get("/metaweblog.aspx", "blog client", Basic("bob:bob:pass")).Body);
        }

        [Fact]
        public void ElsewhereTheSiteSendsToItsLoginPage()
        {
            AssertSentToLogin("/default.aspx", "blog client", null);
            // Right Basic credentials don't help outside the Basic areas, so /default.aspx still
            // goes to the login page.
            AssertSentToLogin("/default.aspx", "blog client", Basic("ann:ann-pass"));
            // The lists service turns on the user agent: a browser gets the login redirect, while
            // the web-services client and Outlook agents in the first test get the challenge.
            AssertSentToLogin("/_vti_bin/lists.asmx", "Mozilla/5.0", null);
        }
    }
}
