#region Imports 

using AlveRex.Common;
using AlveRex.Blogs.WebControls;

using System;
using System.Collections;
using System.ComponentModel;
using System.Globalization;
using System.Web;
using System.Xml;

using Microsoft.SharePoint;
using Microsoft.SharePoint.Utilities;

#endregion NameSpaces

namespace AlveRex.Blogs.WebControls
{
    /// <summary>
    /// Renders a tag cloud from one list's tag column; the base class turns the XML built here into
    /// markup.
    /// </summary>
    public class TagCloud : List
    {
        #region Class Level Variables

        private int totalCount = 0;
        /// <summary>
        /// Both bounds start at 1 because every new tag enters with a count of 1.
        /// </summary>
        private int minCount = 1;
        private int maxCount = 1;

        private string tagCssPrefix = string.Empty;

        private string tagColumnName = "Tags";
        private string fullTagPageUrl = string.Empty;

        /// <summary>
        /// Relative to the current web; the tag name is appended directly, so it must end with the
        /// query parameter.
        /// </summary>
        private string tagPageURL = "Lists/Categories/Category.aspx?Name=";
        

        private char delimiter = ';';

        #endregion

        #region Properties

        [Localizable(true)]
        [Bindable(true)]
        [Category("Tagging Setting")]
        [DefaultValue(";")]
        public char Delimiter
        {
            get { return delimiter; }
            set { delimiter = value; }
        }

        [Description("The URL that's redirected to by clicking on a tag")]
        [Bindable(true)]
        [Category("Tagging Setting")]
        [DefaultValue("")]
        [Localizable(true)]
        public string TagPageURL
        {
            // Returns empty instead of null so URL building never sees null.
            get { return tagPageURL == null ? string.Empty : this.tagPageURL; }
            set { this.tagPageURL = value; }
        }

        [Bindable(true)]
        [Category("Tagging Setting")]
        [DefaultValue("")]
        [Localizable(true)]
        public string TagColumnName
        {
            get { return tagColumnName == null ? string.Empty : this.tagColumnName; }
            set { this.tagColumnName = value; }
        }

        #endregion

        #region Methods

        /// <summary>
        /// Produces one row per tag, sorted, with its link, post count and weight class from 1
        /// (most frequent) to 6.
        /// </summary>
        protected override XmlDocument BuildDocument()
        {
            try
            {
                ArrayList tags = GetTags();

                XmlDocument xmlDoc = new XmlDocument();
                xmlDoc.LoadXml("<rows/>");

                foreach (Tag tag in tags)
                {
                    XmlElement rowNode = xmlDoc.CreateElement("row");
                    rowNode.SetAttribute("tagUrl", tag.Url);
                    rowNode.SetAttribute("title", tag.Count.ToString() + " posts");
                    rowNode.SetAttribute("displayTitle", SPEncode.HtmlEncode(tag.Name));
                    // Weight is relative to the largest count found by GetTags, so GetTags must
                    // run first.
                    rowNode.SetAttribute("weight", GetTagWeight(tag.Count, maxCount));
                    xmlDoc.DocumentElement.AppendChild(rowNode);
                }

                return xmlDoc;
            }
            catch (System.Exception ex)
            {
                Logger.LogError(ex);
                XmlDocument errorDoc = new XmlDocument();
                // The message goes into the XML as text via LoadXml, so its markup characters are
                // encoded first.
                errorDoc.LoadXml(string.Format("<Error>{0}</Error>", SPEncode.HtmlEncode(ex.Message)));
                return errorDoc;
            }
        }

        protected override void  OnLoad(EventArgs e)
        {
            //Do not show for crawlers
            string userAgent = HttpContext.Current.Request.UserAgent;
            // Any user agent containing "robot", in any case, hides the cloud; null agents still
            // see it.
            if (userAgent != null && userAgent.ToLower().Contains("robot"))
                this.Visible = false;

 	        base.OnLoad(e);
        }

        private ArrayList GetTags()
        {
            Hashtable tagIndexes = new Hashtable();
            ArrayList tagList = new ArrayList();

            TextInfo textInfo = CultureInfo.CurrentCulture.TextInfo;

            // Get list items
            SPWeb web = SPContext.Current.Web;
            // Throws if the list named by ListName does not exist in the current web.
            SPList list = web.Lists[ListName];

            // Containing the right field
            if (list.Fields.ContainsField(tagColumnName))
            {

                SPListItemCollection items = list.Items;

                foreach (SPListItem item in items)
                {
                    // Is there a list of tags here?
                    string[] tags = item.GetFormattedValue(tagColumnName).Trim().Split(delimiter);

                    int length = tags.Length;

                    for (int i = 0; i < length; i++)
                    {
                        string tagName = tags[i].Trim();
                        // Title-casing before the lookup merges "sharepoint" and "SharePoint" into
                        // one tag.
                        tagName = textInfo.ToTitleCase(tagName);
                        if (!string.IsNullOrEmpty(tagName))
                        {
                            if (tagIndexes.ContainsKey(tagName))
                            {

                                // The hashtable maps a tag name to its position in tagList, so
                                // counts are updated in place and the list order is kept until the
                                // final sort.
                                int index = (int)tagIndexes[tagName];

                                ((Tag)tagList[index]).Count = ((Tag)tagList[index]).Count + 1;

                                int tagCount = ((Tag)tagList[index]).Count;
                                // minCount can only fall on a repeat, and repeats never go below
                                // 2, so minCount stays 1 in practice.
                                if (maxCount < tagCount)
                                {
                                    maxCount = tagCount;
                                }
                                else if (minCount > tagCount)
                                {
                                    minCount = tagCount;
                                }
                            }
                            else
                            {
                                tagList.Add(new Tag(tagName, 1, GetFullTagPageURL(this.tagPageURL) + SPEncode.UrlEncode(tagName)));
                                // The index stored is the position the tag was just added at.
                                tagIndexes.Add(tagName, tagList.Count - 1);
                            }

                            totalCount++;
                        }
                    }
                }
            }

            // Ordering relies on how Tag compares instances.
            tagList.Sort();
            return tagList;
        }

        private string GetFullTagPageURL(string relativeTagPage)
        {
            // The combined URL is computed once per control and reused; later calls ignore the
            // argument.
            if (fullTagPageUrl.Length > 0) return fullTagPageUrl;
            string pageurl = SPContext.Current.Web.Url;
            fullTagPageUrl = SPUrlUtility.CombineUrl(pageurl, relativeTagPage);
            return fullTagPageUrl;
        }

        private string GetTagWeight(int Count, int MaxCount)
        {

            // Integer division runs first, so the percentage is truncated: 7 of 9 gives 77,
            // weight "2"; 1 of 20 gives 5, weight "6".
            double percentage = (Count * 100) / MaxCount;

            if (percentage > 90)
            {
                return "1";
            }
            else if (percentage > 70)
            {
                return "2";
            }
            else if (percentage > 50)
            {
                return "3";
            }
            else if (percentage > 30)
            {
                return "4";
            }
            else if (percentage > 10)
            {
                return "5";
            }
            else
            {
                return "6";
            }
        }

        #endregion
    }

}
