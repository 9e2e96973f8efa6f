// Stand-in for the SharePoint object model, a host that can't be had here: see SPSite.cs.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Xml.Linq;

namespace Microsoft.SharePoint
{
    public enum SPListTemplateType { GenericList, DocumentLibrary, PictureLibrary, DiscussionBoard }

    public enum SPRights { ViewListItems }

    public enum SPBasePermissions { ViewListItems }

    public static class SPBuiltInFieldId
    {
        internal static readonly Dictionary<Guid, string> Names = new Dictionary<Guid, string>();

        public static readonly Guid Author = Field("Author");
        public static readonly Guid Created = Field("Created");
        public static readonly Guid Modified = Field("Modified");
        public static readonly Guid DiscussionLastUpdated = Field("DiscussionLastUpdated");

        private static Guid Field(string name)
        {
            // In this stub each process gets new random ids, whereas SharePoint's built-in field
            // ids are fixed GUIDs, so these match only within one run.
            Guid id = Guid.NewGuid();
            Names.Add(id, name);
            return id;
        }
    }

    public class SPQuery
    {
        public string Query { get; set; }
        public string ViewAttributes { get; set; }
    }

    public class SPView
    {
        public string Query { get; set; }
    }

    public class SPPermissionCollection
    {
        private readonly SPList list;
        internal SPPermissionCollection(SPList list) { this.list = list; }

        /// <summary>
        /// The rights argument is ignored here, and only Readers and elevation decide, whereas
        /// SharePoint checks the rights asked for.
        /// </summary>
        public bool DoesUserHavePermissions(SPRights rights) => Content.MayView(list.ParentWeb.Site, list.Element);
    }

    public class SPFieldCollection
    {
        private readonly string[] names;
        internal SPFieldCollection(string[] names) { this.names = names; }

        public bool ContainsField(string name) => names.Contains(name);
    }

    public class SPListItemCollection : SPBaseCollection<SPListItem>
    {
        internal SPListItemCollection(IEnumerable<SPListItem> items) : base(items) { }
    }

    public class SPList
    {
        internal readonly XElement Element;

        internal SPList(SPWeb web, XElement list) { ParentWeb = web; Element = list; }

        public SPWeb ParentWeb { get; }
        public Guid ID => Content.Id(Element);
        public string Title => Content.Attribute(Element, "Title");
        public bool Hidden => (bool?)Element.Attribute("Hidden") ?? false;
        public SPListTemplateType BaseTemplate => (SPListTemplateType)Enum.Parse(typeof(SPListTemplateType), Content.Attribute(Element, "Kind") ?? "GenericList");
        public SPUser Author => ParentWeb.SiteUsers.GetByID((int)Element.Attribute("Author"));
        public DateTime Created => (DateTime)Element.Attribute("Created");
        public DateTime LastItemModifiedDate => AllItems.Select(i => Convert.ToDateTime(i.Value("Modified"), CultureInfo.InvariantCulture)).DefaultIfEmpty(Created).Max();

        /// <summary>The web-relative folder of the list: its Url, else Lists/ and its title.</summary>
        internal string RootFolder => Content.Attribute(Element, "Url") ?? "Lists/" + Title;
        public string DefaultViewUrl => new Uri(ParentWeb.Url).AbsolutePath.TrimEnd('/') + "/" + RootFolder + "/AllItems.aspx";

        public SPFieldCollection Fields => new SPFieldCollection(("Title;Author;Created;Modified;" + Content.Attribute(Element, "Fields")).Split(';'));
        public SPPermissionCollection Permissions => new SPPermissionCollection(this);

        /// <summary>A discussion board has the view Subject, of its threads, newest first.</summary>
        public Dictionary<string, SPView> Views => BaseTemplate != SPListTemplateType.DiscussionBoard ? new Dictionary<string, SPView>()
            : new Dictionary<string, SPView> { { "Subject", new SPView { Query = "<OrderBy><FieldRef Name=\"DiscussionLastUpdated\" Ascending=\"FALSE\" /></OrderBy>" } } };

        /// <summary>Threads and replies alike.</summary>
        public int ItemCount => Element.Descendants("Item").Count();

        private IEnumerable<SPListItem> AllItems => Element.Descendants("Item").Select(i => new SPListItem(this, i));

        /// <summary>Every item that isn't a folder: a discussion board's threads are folders.</summary>
        public SPListItemCollection Items => new SPListItemCollection(AllItems.Where(i => !i.IsFolder));

        /// <summary>Scope='RecursiveAll' gives every item, else the items at the list's root; a Where holds one Eq.</summary>
        public SPListItemCollection GetItems(SPQuery query)
        {
            IEnumerable<SPListItem> items = query.ViewAttributes == "Scope='RecursiveAll'" ? AllItems : AllItems.Where(i => i.Element.Parent == Element);
            // Only the first Eq of the CAML is applied here, as an exact text match, with OrderBy
            // and every other element ignored; SharePoint evaluates the whole query.
            XElement eq = string.IsNullOrEmpty(query.Query) ? null : XElement.Parse("<Query>" + query.Query + "</Query>").Descendants("Eq").FirstOrDefault();
            if (eq != null)
                items = items.Where(i => i.Value((string)eq.Element("FieldRef").Attribute("Name")) == eq.Element("Value").Value);
            return new SPListItemCollection(items);
        }
    }

    public class SPListItem
    {
        internal readonly XElement Element;

        internal SPListItem(SPList list, XElement item) { ParentList = list; Element = item; }

        public SPList ParentList { get; }
        public SPWeb Web => ParentList.ParentWeb;
        public Guid UniqueId => Content.Id(Element);
        /// <summary>
        /// The id is the item's position in document order among all of the list's items, so adding
        /// items before it changes it, unlike SharePoint's stored item ids.
        /// </summary>
        public int ID => ParentList.Element.Descendants("Item").TakeWhile(i => i != Element).Count() + 1;
        internal bool IsFolder => ParentList.BaseTemplate == SPListTemplateType.DiscussionBoard && Element.Parent == ParentList.Element;

        public string Title => Content.Attribute(Element, "Title");
        public string Name => Content.Attribute(Element, "File");
        public string DisplayName => Title ?? Name ?? ID.ToString(CultureInfo.InvariantCulture);
        public SPFile File => Name == null ? null : new SPFile(Name);

        /// <summary>Web-relative: a document's file, a thread's title or an item's id, under its folder.</summary>
        public string Url => (Element.Parent.Name == "Item" ? new SPListItem(ParentList, Element.Parent).Url : ParentList.RootFolder)
            + "/" + (Name ?? (IsFolder ? Title : ID + "_.000"));

        /// <summary>Author reads as its text, the dates as DateTime values, null where the item has none.</summary>
        public object this[Guid fieldId] => fieldId == SPBuiltInFieldId.Author ? Value("Author") : (object)(DateTime?)Element.Attribute(SPBuiltInFieldId.Names[fieldId]);

        /// <summary>Author reads "id;#Name", a thread's ItemChildCount its number of replies, other fields their text.</summary>
        internal string Value(string field)
        {
            if (field == "Author")
                return Content.Attribute(Element, "Author") + ";#" + Web.SiteUsers.GetByID((int)Element.Attribute("Author")).Name;
            if (field == "ItemChildCount")
                return Element.Elements("Item").Count().ToString(CultureInfo.InvariantCulture);
            return Content.Attribute(Element, field);
        }

        public string GetFormattedValue(string field) => Value(field) ?? string.Empty;

        public bool DoesUserHavePermissions(SPBasePermissions permissions) => Content.MayView(Web.Site, Element);
    }
}
