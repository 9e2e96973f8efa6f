// Stand-in for the SharePoint object model, a host that can't be had here: see SPSite.cs.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Linq;

namespace Microsoft.SharePoint
{
    public class SPBaseCollection<T> : IEnumerable<T>
    {
        private readonly List<T> items;
        internal SPBaseCollection(IEnumerable<T> items) { this.items = items.ToList(); }

        public int Count => items.Count;
        public T this[int index] => items[index];

        public IEnumerator<T> GetEnumerator() => items.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => items.GetEnumerator();
    }

    public class SPWebCollection : SPBaseCollection<SPWeb>
    {
        internal SPWebCollection(IEnumerable<SPWeb> webs) : base(webs) { }
    }

    public class SPListCollection : SPBaseCollection<SPList>
    {
        internal SPListCollection(IEnumerable<SPList> lists) : base(lists) { }

        public SPList this[string title] => this.FirstOrDefault(l => l.Title == title) ?? throw new ArgumentException("List '" + title + "' does not exist at this site.");
    }

    public class SPWeb : IDisposable
    {
        internal readonly XElement Element;
        private bool closed;

        internal SPWeb(SPSite site, XElement web) { Site = site; Element = web; }

        /// <summary>The web's content, while neither the web nor the site collection it was opened through is closed.</summary>
        private XElement Open => closed || Site.Closed ? throw new InvalidOperationException("The web " + Title + " is closed and can't be used.") : Element;

        public Guid ID => Content.Id(Element);
        public string Title => Content.Attribute(Element, "Title");
        public SPSite Site { get; }

        /// <summary>Absolute: the site's URL for its root web, else the parent web's URL and the web's Name.</summary>
        public string Url => Element.Parent.Name == "Web" ? new SPWeb(Site, Element.Parent).Url + "/" + Content.Attribute(Element, "Name") : Site.Url;

        public SPWebCollection Webs => new SPWebCollection(Open.Elements("Web").Select(w => new SPWeb(Site, w)));
        public SPWebCollection GetSubwebsForCurrentUser() => new SPWebCollection(Webs.Where(w => Content.MayView(Site, w.Element)));
        public SPListCollection Lists => new SPListCollection(Open.Elements("List").Select(l => new SPList(this, l)));
        public SPUserCollection SiteUsers => Site.Users;
        public SPFileCollection Files => new SPFileCollection(this);

        public void Dispose() { closed = true; }
    }

    public class SPFile
    {
        internal SPFile(string name) { Name = name; }

        public string Name { get; }
    }

    public class SPFileCollection
    {
        private readonly SPWeb web;
        internal SPFileCollection(SPWeb web) { this.web = web; }

        /// <summary>Writes the stream, from where it stands, under the folder that the setting SharePointFiles names, at the web's path and url.</summary>
        public SPFile Add(string url, Stream file, bool overwrite)
        {
            string path = Path.Combine(Content.SettingPath("SharePointFiles"), new Uri(web.Url).AbsolutePath.Trim('/'), url);
            if (!overwrite && File.Exists(path))
                throw new IOException("A file already exists at " + url);
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            using (FileStream output = File.Create(path))
                file.CopyTo(output);
            return new SPFile(Path.GetFileName(url));
        }
    }
}
