/*
 * Builds an XML report that rolls up content from a set of SharePoint webs: latest discussion
 * threads, unanswered threads, recent documents, most active authors or site totals. BuildDocument
 * first fills _availableWebs from the Sites list or from the current web and its subwebs down to
 * MaxSiteDepth, then runs the getter chosen by ReportView. The list-based getters walk the visible
 * lists of those webs, turn readable items into RollupItem values through PopulateItem, append
 * them through AddItem to the shared _dtItems table, and return its rows sorted. GenerateOutput
 * writes at most MaxDisplayItems of those rows as <row> elements under <rows>; errors become an
 * <Error> document, and the webs opened for the report are disposed at the end. Tag is a separate
 * name, count and URL holder ordered by name.
 */
using System;
using System.Collections.Generic;
using System.Data;
using AlveRex.Common;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Utilities;
using System.Globalization;
using System.Xml;
using System.Data.SqlClient;
using System.Text;

namespace AlveRex.Blogs.WebControls
{
    /// <summary>
    /// RollUpList derives from List and supplies its XML through the BuildDocument override; the
    /// public properties below are the settings it reads, so they must be set before BuildDocument
    /// runs.
    /// </summary>
    public class RollUpList : List
    {
        #region Local Variables
        /// <summary>
        /// Webs to report on, in the order found; filled only by the CreateAvailableWebsList
        /// overloads and disposed in BuildDocument's finally block, except the context's own web.
        /// </summary>
        private List<SPWeb> _availableWebs;
        /// <summary>
        /// Totals for the SiteStatistics view, starting at zero: BuildSiteStats adds to the site,
        /// post, thread and artifact totals, keeping whatever earlier calls left, and
        /// GetSiteStatistics overwrites the user total.
        /// </summary>
        private int _iTotalThreads = 0;
        private int _iTotalPosts = 0;
        private int _iTotalUsers = 0;
        private int _iTotalArtifacts = 0;
        private int _iTotalSites = 0;
        /// <summary>
        /// Parsed form of Sites, set only by its setter; it stays null until Sites is given a
        /// non-null value, and CreateAvailableWebsList treats null like an empty list.
        /// </summary>
        private string[] _sitesList;
        /// <summary>
        /// Shared accumulator for every report: each getter appends rows through AddItem and
        /// nothing in the class clears it, so a second BuildDocument on the same instance sees the
        /// rows of the first; GetMostActiveAuthors swaps it for its grouped table.
        /// </summary>
        private DataTable _dtItems;

        /// <summary>
        /// When true and Sites is empty, the current web's subwebs are added; see
        /// CreateAvailableWebsList for how it also changes the handling of listed URLs.
        /// </summary>
        private bool _IncludeSubsites = false;
        public bool IncludeSubsites
        {
            get { return this._IncludeSubsites; }
            set { this._IncludeSubsites = value; }
        }

        /// <summary>
        /// Depth 1 means direct subwebs only, 2 adds their subwebs, and so on; zero or less adds no
        /// subwebs at all.
        /// </summary>
        private int _maxSiteDepth = 1;
        public int MaxSiteDepth
        {
            get { return _maxSiteDepth; }
            set { _maxSiteDepth = value; }
        }

        /// <summary>
        /// Cap on rows written by both GenerateOutput overloads; 0 or less gives an empty
        /// &lt;rows/&gt;.
        /// </summary>
        private int _maxDisplayItems = 5;
        public int MaxDisplayItems
        {
            get { return _maxDisplayItems; }
            set { _maxDisplayItems = value; }
        }

        private string _sites = string.Empty;
        public string Sites
        {
            get { return this._sites; }
            // A null assignment is ignored and keeps the previous list. The value is split on
            // commas with empty parts dropped and nothing trimmed, so "a,,b" gives two entries and
            // "a, b" keeps the leading space on " b".
            set
            {
                if (value != null)
                {
                    this._sites = value;
                    this._sitesList = this._sites.Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
                }
            }
        }

        /// <summary>
        /// Selects which getter BuildDocument runs; LatestPosts is the default.
        /// </summary>
        private ReportViewType _reportView = ReportViewType.LatestPosts;
        public ReportViewType ReportView
        {
            get { return this._reportView; }
            set { this._reportView = value; }
        }

        #endregion

        #region Constructors

        /// <summary>
        /// The table schema is made once per instance, so rows from every report run on this
        /// instance share it.
        /// </summary>
        public RollUpList()
        {

            _availableWebs = new List<SPWeb>();
            _dtItems = CreateDataTable();
        }

        #endregion

        #region Provider overides

        /// <summary>
        /// The webs must be gathered before any getter runs, since every getter reads only
        /// _availableWebs. Each list view returns an empty &lt;rows/&gt; when no webs were found or
        /// the getter returns no rows; SiteStatistics always builds its own document.
        /// </summary>
        protected override XmlDocument BuildDocument()
        {
            try
            {
                // Exceptions from opening a listed URL are rethrown by CreateAvailableWebsList and
                // end in the catch below.
                this.CreateAvailableWebsList(SPContext.Current.Site);
                if (_availableWebs.Count > 0)
                {
                    DataRow[] dataRows = null;

                    switch (this.ReportView)
                    {
                        case ReportViewType.LatestPosts:
                            dataRows = GetLatestPosts();
                            if ((dataRows != null) && (dataRows.Length > 0))
                                return GenerateOutput(dataRows, false);
                            else
                                return GenerateDefaultOutput();
                        case ReportViewType.LatestUnansweredDiscussionPosts:
                            dataRows = this.GetUnansweredPosts();
                            if ((dataRows != null) && (dataRows.Length > 0))
                                return GenerateOutput(dataRows, false);
                            else
                                return GenerateDefaultOutput();
                        case ReportViewType.MostActiveAuthors:
                            // The authors view is the only one formatted by the single-argument
                            // GenerateOutput, which shows each name with its grouped EntityCount.
                            dataRows = this.GetMostActiveAuthors();
                            if ((dataRows != null) && (dataRows.Length > 0))
                                return GenerateOutput(dataRows);
                            else
                                return GenerateDefaultOutput();
                        case ReportViewType.MostRecentArtifacts:
                            dataRows = this.GetMostRecentArtifacts();
                            if ((dataRows != null) && (dataRows.Length > 0))
                                return GenerateOutput(dataRows, false);
                            else
                                return GenerateDefaultOutput();
                        case ReportViewType.SiteStatistics:
                            // Statistics bypass the row table and the empty check: the document
                            // from GetSiteStatistics is returned as is, including its own <Error>
                            // document on failure.
                            return this.GetSiteStatistics();
                        default:
                            return GenerateDefaultOutput();
                    }
                }
                else
                {
                    return GenerateDefaultOutput();
                }
            }
            catch (Exception ex)
            {
                Logger.LogError(ex);
                // The message is HTML-encoded before LoadXml so characters such as < or & in it
                // don't break the markup.
                XmlDocument errorDoc = new XmlDocument();
                errorDoc.LoadXml(string.Format("<Error>{0}</Error>", SPEncode.HtmlEncode(ex.Message)));
                return errorDoc;
            }
            finally
            {
                // The webs and site collections opened for the roll-up are closed; the context's own are left open
                foreach (SPWeb web in _availableWebs)
                {
                    // These are reference comparisons: the context web was added to the list as
                    // that same object, so it is skipped, while webs opened from listed URLs or
                    // found as subwebs are disposed, along with their site collection when it is
                    // not the context's.
                    if (web != SPContext.Current.Web) web.Dispose();
                    if (web.Site != SPContext.Current.Site) web.Site.Dispose();
                }
            }
        }

        #endregion

        #region Private Methods

        /// <summary>
        /// Adds the counts of every gathered web into the total fields, adds the membership user
        /// count, and returns one &lt;row&gt; with five attributes; any failure, including the
        /// database query, is logged and returned as an &lt;Error&gt; document instead of being
        /// thrown.
        /// </summary>
        private XmlDocument GetSiteStatistics()
        {
            XmlDocument returnDoc = new XmlDocument();
            returnDoc.LoadXml("<rows/>");
            try
            {
                // Iterate all SPWebs in the web collection
                foreach (SPWeb avWeb in _availableWebs)
                {
                    BuildSiteStats(avWeb);
                }

                // The user total comes from the aspnet_users table behind the default membership
                // provider's connection, not from SharePoint, so it does not depend on which webs
                // were chosen.
                string connectionString = Utilities.GetDefaultMembershipProviderConnectionString();
                using (SqlConnection dbConnection = new SqlConnection(connectionString))
                using (SqlCommand dbCommand = new SqlCommand("select count(*) from dbo.aspnet_users", dbConnection))
                {
                    dbConnection.Open();
                    // count(*) comes back from ExecuteScalar as a boxed Int32, which the cast
                    // unboxes.
                    _iTotalUsers = (Int32)dbCommand.ExecuteScalar();
                }

                XmlElement node = returnDoc.CreateElement("row");
                node.SetAttribute("totalUsers", _iTotalUsers.ToString());
                node.SetAttribute("totalSites", _iTotalSites.ToString());
                node.SetAttribute("totalDiscPosts", _iTotalPosts.ToString());
                node.SetAttribute("totalThreads", _iTotalThreads.ToString());
                node.SetAttribute("totalArtifacts", _iTotalArtifacts.ToString());
                returnDoc.DocumentElement.AppendChild(node);

                return returnDoc;
            }
            catch (Exception ex)
            {
                Logger.LogError(ex);
                XmlDocument errorDoc = new XmlDocument();
                errorDoc.LoadXml("<Error>" + SPEncode.HtmlEncode(ex.Message) + "</Error>");
                return errorDoc;
            }
        }

        /// <summary>
        /// Reads document libraries through the webs as opened, so only items the current user can
        /// see are added; the list-level check uses the older SPRights flag and each item is
        /// checked again.
        /// </summary>
        private DataRow[] GetMostRecentArtifacts()
        {
            DataRow[] dataRows;
            foreach (SPWeb web in _availableWebs)
            {
                foreach (SPList list in web.Lists)
                {
                    if (!list.Hidden)
                    {
                        if (list.BaseTemplate == SPListTemplateType.DocumentLibrary)
                        {
                            if (list.ItemCount > 0)
                            {
                                if (list.Permissions.DoesUserHavePermissions(SPRights.ViewListItems))
                                {
                                    foreach (SPListItem listItem in list.Items)
                                    {
                                        RollupItem item = null;
                                        if (listItem.DoesUserHavePermissions(SPBasePermissions.ViewListItems))
                                        {
                                            // Items backed by a file are kept unless the file name
                                            // ends in ".aspx" (a case-sensitive test, so ".ASPX"
                                            // stays); items with no file are always kept.
                                            if (listItem.File != null)
                                            {
                                                if (!listItem.File.Name.EndsWith(".aspx"))
                                                {
                                                    item = PopulateItem(listItem);
                                                }
                                            }
                                            else
                                            {
                                                item = PopulateItem(listItem);
                                            }
                                            if (item != null)
                                            {
                                                AddItem(item);
                                            }
                                        }                                        
                                    }
                                }
                            }
                        }
                    }
                }
            }

            // An empty filter selects every row in _dtItems, newest Created first.
            dataRows = _dtItems.Select(string.Empty, "Created DESC");

            return dataRows;
        }

        /// <summary>
        /// Collects every readable document library item and every discussion board item, then
        /// counts rows per author and returns one row per author, highest count first.
        /// </summary>
        private DataRow[] GetMostActiveAuthors()
        {
            DataRow[] dataRows = null;

            // Clone copies the schema only, giving an empty table with the same columns for the
            // grouped rows.
            DataTable tempDataTable = _dtItems.Clone();

            foreach (SPWeb web in _availableWebs)
            {
                foreach (SPList list in web.Lists)
                {
                    if (!list.Hidden)
                    {
                        if (list.BaseTemplate == SPListTemplateType.DocumentLibrary)
                        {
                            if (list.Permissions.DoesUserHavePermissions(SPRights.ViewListItems))
                            {
                                foreach (SPListItem listItem in list.Items)
                                {
                                    if (listItem.DoesUserHavePermissions(SPBasePermissions.ViewListItems))
                                    {
                                        RollupItem item = PopulateItem(listItem);
                                        this.AddItem(item);
                                    }
                                }
                            }
                        }
                    }
                }

                      // The web is reopened by site and web ID inside using blocks, so these
                      // objects are disposed here and not by BuildDocument.
                      using (SPSite _site = new SPSite(web.Site.ID))
                      {
                          using (SPWeb _web = _site.OpenWeb(web.ID))
                          {
                              foreach (SPList list in _web.Lists)
                              {
                                  if (!list.Hidden)
                                  {
                                      if (list.BaseTemplate == SPListTemplateType.DiscussionBoard)
                                      {
                                          SPQuery spQuery = new SPQuery();
                                          spQuery.Query = string.Empty;
                                          // RecursiveAll makes the query reach into thread
                                          // folders, so replies are counted as well as thread
                                          // starts; the empty Query applies no filter.
                                          spQuery.ViewAttributes = "Scope='RecursiveAll'";
                                          this.AddPostItems(list.GetItems(spQuery));
                                      }
                                  }
                              }
                          }
                      }
            }
            
            string _authorName = string.Empty;
            // Grouping relies on this sort placing rows of the same author next to each other.
            // Each row's UserInfo text is compared with the previous one: a new value imports the
            // row with EntityCount 1, a repeat adds 1 to the last imported row. For sorted authors
            // A, A, B the result is A with 2 and B with 1. Rows with a null or empty UserInfo are
            // skipped.
            foreach (DataRow dataRow in _dtItems.Select(string.Empty, "UserInfo DESC"))
            {
                if (!dataRow.IsNull("UserInfo"))
                {
                    if (dataRow["UserInfo"].ToString().Length > 0)
                    {
                        if (string.Compare(dataRow["UserInfo"].ToString(), _authorName) != 0)
                        {
                            _authorName = dataRow["UserInfo"].ToString();

                            tempDataTable.ImportRow(dataRow);
                            DataRow newRow = tempDataTable.Rows[tempDataTable.Rows.Count - 1];
                            newRow["EntityCount"] = 1;
                        }
                        else
                        {
                            // EntityCount is read back as text and parsed with the invariant
                            // culture before adding 1.
                            tempDataTable.Rows[tempDataTable.Rows.Count - 1]["EntityCount"] =
                                int.Parse(tempDataTable.Rows[tempDataTable.Rows.Count - 1]["EntityCount"].ToString(), CultureInfo.InvariantCulture) + 1;
                        }
                    }
                }
            }

            // From here _dtItems holds only the grouped rows, one per author.
            _dtItems = tempDataTable;
            dataRows = _dtItems.Select(string.Empty, "EntityCount DESC");
 
            return dataRows;
        }

        /// <summary>
        /// Returns unreplied discussion items from every readable, non-empty visible board, newest
        /// Created first.
        /// </summary>
        private DataRow[] GetUnansweredPosts()
        {
            DataRow[] dataRows;

            foreach (SPWeb web in _availableWebs)
            {
                      using (SPSite _site = new SPSite(web.Site.ID))
                      {
                          using (SPWeb _web = _site.OpenWeb(web.ID))
                          {
                              foreach (SPList list in _web.Lists)
                              {
                                  if (!list.Hidden)
                                  {
                                      if (list.BaseTemplate == SPListTemplateType.DiscussionBoard)
                                      {
                                          if (list.ItemCount > 0)
                                          {
                                              if (list.Permissions.DoesUserHavePermissions(SPRights.ViewListItems))
                                              {
                                                  SPQuery spQuery = new SPQuery();
                                                  // The format puts ItemChildCount as the field name
                                                  // and 0 as the value, giving a CAML filter for
                                                  // ItemChildCount equal to 0; with no recursive scope
                                                  // set, only items at the board's top level are
                                                  // queried.
                                                  spQuery.Query = string.Format(CultureInfo.InvariantCulture, @"<Where><Eq><FieldRef Name=""{1}"" /><Value Type=""Integer"">{0}</Value></Eq></Where>", "0", "ItemChildCount");

                                                  SPListItemCollection listItems = list.GetItems(spQuery);
                                                  foreach (SPListItem listItem in listItems)
                                                  {
                                                      if (listItem.DoesUserHavePermissions(SPBasePermissions.ViewListItems))
                                                      {
                                                          RollupItem item = PopulateItem(listItem);
                                                          this.AddItem(item);
                                                      }
                                                  }
                                              }
                                          }
                                      }

                                  }
                              }
                          }
                      }
            }

            dataRows = _dtItems.Select(string.Empty, "Created DESC");

            return dataRows;
        }

        /// <summary>
        /// Returns discussion items from every readable, non-empty visible board, sorted by
        /// Modified, which PopulateItem fills from DiscussionLastUpdated when the item has a title
        /// and that field is set.
        /// </summary>
        private DataRow[] GetLatestPosts()
        {

            DataRow[] dataRows;

            foreach (SPWeb web in _availableWebs)
            {
                      using (SPSite _site = new SPSite(web.Site.ID))
                      {
                          using (SPWeb _web = _site.OpenWeb(web.ID))
                          {
                              foreach (SPList list in _web.Lists)
                              {
                                  if (!list.Hidden)
                                  {
                                      if (list.BaseTemplate == SPListTemplateType.DiscussionBoard)
                                      {
                                          if (list.ItemCount > 0)
                                          {
                                              if (list.Permissions.DoesUserHavePermissions(SPRights.ViewListItems))
                                              {
                                                  SPQuery spQuery = new SPQuery();

                                                  // The items returned are those matched by the
                                                  // board's view named "Subject", so each board
                                                  // reached here must have such a view.
                                                  spQuery.Query = list.Views["Subject"].Query;

                                                  SPListItemCollection listItems = list.GetItems(spQuery);
                                                  foreach (SPListItem listItem in listItems)
                                                  {
                                                      if (listItem.DoesUserHavePermissions(SPBasePermissions.ViewListItems))
                                                      {
                                                          RollupItem item = PopulateItem(listItem);
                                                          this.AddItem(item);
                                                      }
                                                  }
                                              }
                                          }
                                      }
                                  }
                              }
                          }
                      }

            }

            dataRows = _dtItems.Select(string.Empty, "Modified DESC");
            return dataRows;
        }

        /// <summary>
        /// Counts one site per call and, under elevated privileges, adds the item counts of the
        /// web's visible lists into the total fields, so the totals include items the current user
        /// may not be able to see.
        /// </summary>
        private void BuildSiteStats(SPWeb Web)
        {
            _iTotalSites++;
            // Site and web are reopened by ID inside the delegate so that they run under the
            // elevated account; the passed web is used only for its IDs.
            SPSecurity.RunWithElevatedPrivileges(delegate()
            {
                using (SPSite site = new SPSite(Web.Site.ID))
                {
                    using (SPWeb web = site.OpenWeb(Web.ID))
                    {
                        foreach (SPList _list in web.Lists)
                        {
                            if (!_list.Hidden)
                            {
                                switch (_list.BaseTemplate)
                                {
                                    case SPListTemplateType.DocumentLibrary:
                                        // Document and picture libraries both add their full
                                        // ItemCount to the artifact total.
                                        _iTotalArtifacts += _list.ItemCount;
                                        break;
                                    case SPListTemplateType.PictureLibrary:
                                        _iTotalArtifacts += _list.ItemCount;
                                        break;
                                    case SPListTemplateType.DiscussionBoard:
                                        int _childrenCount = 0;
                                        int _totalDiscIt = 0;
                                        if (_list.BaseTemplate == SPListTemplateType.DiscussionBoard)
                                        {
                                            if (_list.Items.Count > 0)
                                            {
                                                _childrenCount = _list.Items.Count;
                                            }
                                            _totalDiscIt = _list.ItemCount;
                                            // Threads are counted as ItemCount minus Items.Count:
                                            // a board with ItemCount 12 and Items.Count 3 adds 9
                                            // to the thread total and 12 to the post total. If
                                            // Items is empty the subtraction uses 0, adding the
                                            // whole ItemCount to threads.
                                            _childrenCount = _totalDiscIt - _childrenCount;
                                            _iTotalThreads += _childrenCount;
                                            _iTotalPosts += _totalDiscIt;
                                        }
                                        break;
                                }
                            }
                        }
                    }
                }
            });
        }

        /// <summary>
        /// Formats the author report: for each row up to MaxDisplayItems it writes a &lt;row&gt;
        /// whose userName is the author's name followed by the count in brackets, such as "Name
        /// (4)"; the name is not encoded here.
        /// </summary>
        private XmlDocument GenerateOutput(DataRow[] dataRow)
        {
            string _authorName = string.Empty;
            string _sDisplayName = string.Empty;
            int _iCounter = 0;
            XmlDocument returnDoc = new XmlDocument();
            returnDoc.LoadXml("<rows/>");

            foreach (DataRow _dataRow in dataRow)
            {
                _iCounter++;
                // With MaxDisplayItems 5 and 8 rows, rows 1 to 5 are written and the sixth ends
                // the loop through the break.
                if (_iCounter <= _maxDisplayItems)
                {
                    // UserInfo holds an SPUser object, so the column must not be DBNull for rows
                    // that reach this cast.
                    SPUser _user = (SPUser)_dataRow["UserInfo"];
                    _authorName = _user.Name;
                    StringBuilder sbName = new StringBuilder();
                    sbName.Append(_authorName);
                    sbName.Append(" (");
                    sbName.Append(_dataRow["EntityCount"].ToString());
                    sbName.Append(")");
                    _sDisplayName = sbName.ToString();

                    XmlElement node = returnDoc.CreateElement("row");
                    if (_sDisplayName != null)
                        node.SetAttribute("userName", _sDisplayName);

                    returnDoc.DocumentElement.AppendChild(node);
                }
                else
                {
                    break;
                }
            }

            return returnDoc;
        }

        /// <summary>
        /// Formats item reports: for each row up to MaxDisplayItems it writes displayName, url,
        /// createdDate, userName and parentDisplayName attributes. When ShowItemCount is true the
        /// display name gets " (count)" appended from EntityCount; BuildDocument always passes
        /// false.
        /// </summary>
        private XmlDocument GenerateOutput(DataRow[] dataRow, bool ShowItemCount)
        {
            string _displayName = string.Empty;
            string _url = string.Empty;
            string _createDate = string.Empty;
            string _authorName = string.Empty;
            string _parentDisplayName = string.Empty;

            int _iCounter = 0;
            XmlDocument returnDoc = new XmlDocument();
            returnDoc.LoadXml("<rows/>");

            foreach (DataRow _dataRow in dataRow)
            {
                _iCounter++;
                if (_iCounter <= _maxDisplayItems)
                {
                    _displayName = _dataRow["EntityDisplayName"].ToString();
                    _url = _dataRow["EntityURL"].ToString();
                    // Created is turned into text in the current culture's date format, since the
                    // DataRow value uses its own ToString.
                    _createDate = _dataRow["Created"].ToString();

                    _parentDisplayName = _dataRow["ParentEntityDisplayName"].ToString();

                    SPUser _user = (SPUser)_dataRow["UserInfo"];
                    _authorName = _user.Name;

                    // The URL is encoded for use as a URL and the other text values are
                    // HTML-encoded; the display name is written as read.
                    _url = SPEncode.UrlEncodeAsUrl(_url);
                    _createDate = SPEncode.HtmlEncode(_createDate);
                    _parentDisplayName = SPEncode.HtmlEncode(_parentDisplayName);
                    _authorName = SPEncode.HtmlEncode(_authorName);

                    if (ShowItemCount)
                    {
                        StringBuilder sbName = new StringBuilder();
                        sbName.Append(_displayName);
                        sbName.Append(" (");
                        sbName.Append(_dataRow["EntityCount"].ToString());
                        sbName.Append(")");
                        _displayName = sbName.ToString();
                    }

                    XmlElement node = returnDoc.CreateElement("row");
                    if (_displayName != null)
                        node.SetAttribute("displayName", _displayName);
                    if (_url != null)
                        node.SetAttribute("url", _url);
                    if (_createDate != null)
                        node.SetAttribute("createdDate", _createDate);
                    if (_authorName != null)
                        node.SetAttribute("userName", _authorName);
                    if (_parentDisplayName != null)
                        node.SetAttribute("parentDisplayName", _parentDisplayName);

                    returnDoc.DocumentElement.AppendChild(node);
                }
                else
                {
                    break;
                }
            }

            return returnDoc;
        }

        /// <summary>
        /// Empty result used whenever there are no webs or no rows: a bare &lt;rows/&gt; element.
        /// </summary>
        private XmlDocument GenerateDefaultOutput()
        {
            XmlDocument returnDoc = new XmlDocument();
            returnDoc.LoadXml("<rows/>");

            return returnDoc;
        }

        /// <summary>
        /// Copies every RollupItem field into a new row of _dtItems; the column names must match
        /// CreateDataTable, and a value of the wrong type for its column makes the assignment
        /// throw.
        /// </summary>
        private void AddItem(RollupItem item)
        {
            DataRow dataRow = _dtItems.NewRow();
            dataRow["EntityID"] = item.EntityID;
            dataRow["EntityDisplayName"] = item.EntityDisplayName;
            dataRow["UserInfo"] = item.User;
            dataRow["EntityURL"] = item.EntityURL;
            dataRow["ParentEntityDisplayName"] = item.ParentEntityDisplayName;
            dataRow["ParentEntityURL"] = item.ParentEntityURL;
            dataRow["Created"] = item.Created;
            dataRow["Modified"] = item.Modified;
            dataRow["EntityCount"] = item.EntityCount;
            _dtItems.Rows.Add(dataRow);
        }

        /// <summary>
        /// Builds a RollupItem describing a whole list rather than an item: its title, author,
        /// created date, last item change and item count.
        /// </summary>
        private static RollupItem PopulateItem(SPList list)
        {
            RollupItem item = new RollupItem();

            string _sDefaultView = list.DefaultViewUrl;
            // The entity URL keeps the default view URL from the first "Lists" onward, so
            // "/sites/a/Lists/Tasks/AllItems.aspx" becomes "Lists/Tasks/AllItems.aspx" appended to
            // the web URL; a view URL without "Lists" makes IndexOf return -1 and Substring throw.
            int _iLocation = _sDefaultView.IndexOf("Lists");
            _sDefaultView = _sDefaultView.Substring(_iLocation);

            item.EntityID = list.ID;
            item.EntityDisplayName = list.Title;
            item.User = list.Author;
            item.EntityURL = list.ParentWeb.Url + "/" + _sDefaultView;
            item.ParentEntityDisplayName = list.ParentWeb.Title;
            item.ParentEntityURL = SPUtility.GetFullUrl(list.ParentWeb.Site, list.ParentWeb.Url);
            item.Created = list.Created;
            item.Modified = list.LastItemModifiedDate;
            item.EntityCount = list.ItemCount;

            return item;
        }

        /// <summary>
        /// Populate a RollupItem object building properties from the ListItem being passed in
        /// </summary>
        /// <param name="listItem">SPListItem from which to extract the data</param>
        /// <returns>Populated RollupItem object</returns>
        private static RollupItem PopulateItem(SPListItem listItem)
        {
            RollupItem item;

            // The author field's text is turned into a numeric user ID by
            // MasterListItem.FormatUserID before the lookup below.
            int _iUserID = MasterListItem.FormatUserID(listItem[SPBuiltInFieldId.Author].ToString());

            SPUser _user = null;

            // The user is looked up among the site collection's users under elevated privileges,
            // with site and web reopened by ID inside the delegate and disposed on exit; the
            // SPUser found is kept in _user.
            Microsoft.SharePoint.SPSecurity.RunWithElevatedPrivileges(
              delegate()
              {
                  using (SPSite _site = new SPSite(listItem.Web.Site.ID))
                  {
                      using (SPWeb _web = _site.OpenWeb(listItem.Web.ID))
                      {
                          _user = _web.SiteUsers.GetByID(_iUserID);
                      }
                  }
              }
            );

            item = new RollupItem();
            item.User = _user;
            item.ParentEntityDisplayName = listItem.ParentList.Title;   
            // The parent URL is the full URL of the list's default view in the item's site
            // collection.
            item.ParentEntityURL = SPUtility.GetFullUrl(listItem.ParentList.ParentWeb.Site, listItem.ParentList.DefaultViewUrl);
            item.Created = Convert.ToDateTime(listItem[SPBuiltInFieldId.Created], CultureInfo.InvariantCulture);

            item.EntityID = listItem.UniqueId;

            // Display name and URL are picked in order: a non-empty Title with the item's own URL,
            // then a non-empty Name with the item's own URL, and otherwise DisplayName with the
            // URL of the folder holding the item.
            if (((listItem.Title == null) || (listItem.Title.Length == 0)))
            {
                if (((listItem.Name == null) || (listItem.Name.Length == 0)))
                {
                    item.EntityDisplayName = listItem.DisplayName;
                    // The last path segment is cut off to get the containing folder, so
                    // "Lists/Docs/Sub/file" gives "Lists/Docs/Sub"; a URL with no "/" gives -1 and
                    // makes Substring throw.
                    string _sFileLocation = listItem.Url;
                    int _iLocation = _sFileLocation.LastIndexOf("/");
                    _sFileLocation = _sFileLocation.Substring(0, _iLocation);
                    item.EntityURL = listItem.Web.Url + "/" + _sFileLocation;
                    item.Modified = Convert.ToDateTime(listItem[SPBuiltInFieldId.Modified], CultureInfo.InvariantCulture);
                }
                else
                {
                    item.EntityDisplayName = listItem.Name;
                    item.EntityURL = listItem.Web.Url + "/" + listItem.Url;
                    item.Modified = Convert.ToDateTime(listItem[SPBuiltInFieldId.Modified], CultureInfo.InvariantCulture);
                }
            }
            else
            {
                item.EntityDisplayName = listItem.Title;
                item.EntityURL = listItem.Web.Url + "/" + listItem.Url;
                // For titled items the last discussion update date is preferred, so a thread with
                // newer replies sorts by its last reply; the plain Modified date is used when that
                // field is null.
                if (listItem[SPBuiltInFieldId.DiscussionLastUpdated] != null)
                {
                    item.Modified = Convert.ToDateTime(listItem[SPBuiltInFieldId.DiscussionLastUpdated], CultureInfo.InvariantCulture);
                }
                else
                {
                    item.Modified = Convert.ToDateTime(listItem[SPBuiltInFieldId.Modified], CultureInfo.InvariantCulture);
                }
            }

            return item;
        }

        /// <summary>
        /// Adds each readable item of a query result; a null or empty collection adds nothing.
        /// </summary>
        private void AddPostItems(SPListItemCollection listItems)
        {
            if (listItems != null)
            {
                if (listItems.Count > 0)
                {
                    foreach (SPListItem listItem in listItems)
                    {
                        if (listItem.DoesUserHavePermissions(SPBasePermissions.ViewListItems))
                        {
                            RollupItem item = PopulateItem(listItem);
                            this.AddItem(item);
                        }
                    }

                }
            }
        }

        #region Build the Web Collection to "roll up"
        /// <summary>
        /// Adds only the current web, and only when subsites are off and no Sites were given; in
        /// every other case it adds nothing and does not look at subwebs.
        /// </summary>
        public void CreateAvailableWebsList2()
        {
            if (!_IncludeSubsites)
            {
                if ((this._sitesList == null) || (this._sitesList.Length < 1))
                {
                    _availableWebs.Add(SPContext.Current.Web);
                }
            }
        }

        /// <summary>
        /// With no Sites, the current web is added, plus its subwebs to MaxSiteDepth when
        /// IncludeSubsites is true. With Sites, the current web is not added; each URL is opened
        /// and its site collection's root web is added with its subwebs, whatever web the URL
        /// names.
        /// </summary>
        public void CreateAvailableWebsList(SPSite Site)
        {
            // If no URLs are included in the list, get the current web, and its subsites if the author has chosen to include them
            if ((this._sitesList == null) || (this._sitesList.Length < 1))
            {
                _availableWebs.Add(SPContext.Current.Web);
                if (_IncludeSubsites)
                {
                    this.CreateAvailableWebsList(SPContext.Current.Site, SPContext.Current.Web, 1);
                }
            }

            // Get the requested webs if they have been provided
            if (this._sitesList != null)
            {
                if (this._sitesList.Length > 0)
                {
                    foreach (string url in this._sitesList)
                    {
                        try
                        {
                            // Opened as the current user, and left open for the report: BuildDocument closes them
                            SPSite site = new SPSite(url);
                            // A URL in the same site collection as Site is used only when
                            // IncludeSubsites is false, and its subwebs are then still walked;
                            // when IncludeSubsites is true that site is disposed and the URL adds
                            // nothing. URLs in other site collections are always added with their
                            // subwebs.
                            if (site.ID == Site.ID)
                            {
                                if (!_IncludeSubsites)
                                {
                                    SPWeb web = site.OpenWeb(site.RootWeb.ID);
                                    _availableWebs.Add(web);
                                    this.CreateAvailableWebsList(site, web, 1);
                                }
                                else
                                {
                                    site.Dispose();
                                }
                            }
                            else
                            {
                                SPWeb web = site.OpenWeb(site.RootWeb.ID);
                                _availableWebs.Add(web);
                                this.CreateAvailableWebsList(site, web, 1);
                            }
                        }
                        catch (Exception ex)
                        {
                            // The error is logged and rethrown, so one bad URL stops the whole
                            // list and BuildDocument returns its <Error> document.
                            Logger.LogError(ex);
                            throw ex;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Walks the tree depth first, adding each subweb right before its own subwebs, and stops
        /// once depth passes MaxSiteDepth. With MaxSiteDepth 2, the call at depth 1 adds children,
        /// the calls at depth 2 add grandchildren, and the calls at depth 3 add nothing. The Site
        /// argument is passed along but not read.
        /// </summary>
        public void CreateAvailableWebsList(SPSite Site, SPWeb Web, int depth)
        {
            if (depth <= _maxSiteDepth)
            {
                // The subwebs of the web itself, as the current user may see them, stay open for the report
                SPWebCollection depthWebs = Web.GetSubwebsForCurrentUser();

                foreach (SPWeb _subWeb in depthWebs)
                {
                    _availableWebs.Add(_subWeb);

                    this.CreateAvailableWebsList(Site, _subWeb, (depth + 1));
                }
            }
        }
        #endregion

        #region Misc

        /// <summary>
        /// Schema of the shared row table; the invariant locale governs how the table compares
        /// strings in Select filters and sorts.
        /// </summary>
        private static DataTable CreateDataTable()
        {
            DataTable dataTable = new DataTable("Rollup Items")
            {
                Locale = CultureInfo.InvariantCulture,
                Columns =
			    {
				    { "EntityID", typeof(Guid) },
				    { "EntityDisplayName", typeof(string) },
                    { "UserInfo", typeof(SPUser) },
                    { "EntityURL", typeof(string) },
				    { "ParentEntityDisplayName", typeof(string) },
				    { "ParentEntityURL", typeof(string) },
				    { "Created", typeof(DateTime) },
				    { "Modified", typeof(DateTime) },
				    { "EntityCount", typeof(int) }
			    }
            };
            return dataTable;
        }
        #endregion

        #endregion

    }

    /// <summary>
    /// Plain holder of a name, a count and an optional URL, ordered by name through IComparable.
    /// </summary>
    public class Tag : IComparable
    {
        private string _name;
        private int _count;
        private string _url;

        /// <summary>
        /// The default constructor sets an empty name and zero count and leaves Url null, as does
        /// the two-argument constructor.
        /// </summary>
        public Tag()
        {
            _name = string.Empty;
            _count = 0;
        }

        public Tag(string Name, int Count)
        {
            _name = Name;
            _count = Count;
        }

        public Tag(string Name, int Count, string Url)
        {
            _name = Name;
            _count = Count;
            _url = Url;
        }
        public string Name
        {
            get { return _name; }
            set { _name = value; }
        }
        public int Count
        {
            get { return _count; }
            set { _count = value; }
        }

        public string Url
        {
            get { return _url; }
            set { _url = value; }
        }

        /// <summary>
        /// obj must be a Tag; the order follows the culture-sensitive string.CompareTo on Name, so
        /// a null Name on this instance throws.
        /// </summary>
        public int CompareTo(object obj)
        {
            Tag that = (Tag)obj;
            return Name.CompareTo(that.Name);
        }
    }
}
