// Stand-in for the SharePoint object model (Microsoft.SharePoint), a host that can't be had here.
// It is not SharePoint: it holds only the members that this project calls, working on the site
// collections described by one content file (see README.md). A user may view what the content's
// Readers allow; code run elevated, as the system account, may view everything.
using System;
using System.Collections.Concurrent;
using System.Configuration;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Web;
using System.Xml.Linq;

namespace Microsoft.SharePoint
{
    internal static class Content
    {
        private static readonly ConcurrentDictionary<string, XDocument> documents = new ConcurrentDictionary<string, XDocument>();

        /// <summary>An environment variable of that name, else the appSetting.</summary>
        internal static string Setting(string name) =>
            Environment.GetEnvironmentVariable(name) ?? ConfigurationManager.AppSettings[name];

        internal static string SettingPath(string name) =>
            Path.Combine(AppDomain.CurrentDomain.BaseDirectory, Setting(name) ?? "");

        internal static XElement Root => documents.GetOrAdd(SettingPath("SharePointContent"), XDocument.Load).Root;

        /// <summary>A stable id made from the element's place in the content.</summary>
        internal static Guid Id(XElement element)
        {
            string place = string.Join("/", element.AncestorsAndSelf().Select(e => e.Name + ":" + e.ElementsBeforeSelf().Count()));
            using (MD5 md5 = MD5.Create())
                return new Guid(md5.ComputeHash(Encoding.UTF8.GetBytes(place)));
        }

        internal static string Attribute(XElement element, string name) => (string)element.Attribute(name);

        /// <summary>Through a site collection opened elevated, always; else where the element and those above it
        /// name the current user in their Readers (logins separated by ';'), or name no Readers.</summary>
        internal static bool MayView(SPSite site, XElement element) =>
            site.Elevated || element.AncestorsAndSelf().Where(e => e.Attribute("Readers") != null)
                .All(e => Attribute(e, "Readers").Split(';').Contains(HttpContext.Current?.User?.Identity.Name));
    }

    public class SPSite : IDisposable
    {
        internal readonly XElement Element;
        internal readonly bool Elevated = SPSecurity.Elevated;
        internal bool Closed;

        /// <summary>Opens the site collection whose URL is the longest prefix of url.</summary>
        public SPSite(string url)
        {
            string wanted = url.TrimEnd('/') + "/";
            Element = Content.Root.Elements("Site")
                .Where(s => wanted.StartsWith(Content.Attribute(s, "Url").TrimEnd('/') + "/", StringComparison.OrdinalIgnoreCase))
                .OrderByDescending(s => Content.Attribute(s, "Url").Length).FirstOrDefault()
                ?? throw new FileNotFoundException("There is no site collection at " + url);
        }

        public SPSite(Guid id)
        {
            Element = Content.Root.Elements("Site").FirstOrDefault(s => Content.Id(s) == id)
                ?? throw new FileNotFoundException("There is no site collection with id " + id);
        }

        public Guid ID => Content.Id(Element);
        public string Url => Content.Attribute(Element, "Url").TrimEnd('/');
        public SPWeb RootWeb => new SPWeb(this, Element.Element("Web"));
        public SPWebCollection AllWebs => new SPWebCollection(Element.Descendants("Web").Select(w => new SPWeb(this, w)));
        internal SPUserCollection Users => new SPUserCollection(Element.Elements("User"));

        public SPWeb OpenWeb(Guid id) => AllWebs.First(w => w.ID == id);

        public void Dispose() { Closed = true; }
    }

    public class SPContext
    {
        private readonly string url;
        private SPContext(string url) { this.url = url; }

        /// <summary>The site and web that the current request's URL names.</summary>
        public static SPContext Current => HttpContext.Current == null ? null : new SPContext(HttpContext.Current.Request.Url.GetLeftPart(UriPartial.Path));

        public SPSite Site => new SPSite(url);
        public SPWeb Web => Site.AllWebs.Where(w => (url + "/").StartsWith(w.Url + "/", StringComparison.OrdinalIgnoreCase))
            .OrderByDescending(w => w.Url.Length).First();
    }

    public static class SPSecurity
    {
        public delegate void CodeToRunElevated();

        [ThreadStatic] internal static bool Elevated;

        /// <summary>Runs the code as the system account: the site collections that it opens are elevated.</summary>
        public static void RunWithElevatedPrivileges(CodeToRunElevated code)
        {
            bool elevated = Elevated;
            Elevated = true;
            try { code(); }
            finally { Elevated = elevated; }
        }
    }

    public class SPUser
    {
        internal SPUser(XElement user) { ID = (int)user.Attribute("Id"); Name = Content.Attribute(user, "Name"); LoginName = Content.Attribute(user, "Login"); }

        public int ID { get; }
        public string Name { get; }
        public string LoginName { get; }

        public override string ToString() => LoginName;
    }

    public class SPUserCollection : SPBaseCollection<SPUser>
    {
        internal SPUserCollection(System.Collections.Generic.IEnumerable<XElement> users) : base(users.Select(u => new SPUser(u))) { }

        public SPUser GetByID(int id) => this.FirstOrDefault(u => u.ID == id) ?? throw new ArgumentException("There is no user with id " + id);
    }
}
