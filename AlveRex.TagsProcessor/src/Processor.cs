using System;
using System.Collections;
using System.Collections.Generic;
using System.Configuration;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using Microsoft.SharePoint;
using System.Globalization;
using System.Xml;
using Microsoft.SharePoint.Utilities;

namespace AlveRex.TagsProcessor
{
    /// <summary>
    /// Orders tags by Name using the default culture-sensitive string comparison; used only to
    /// alphabetise the final cloud.
    /// </summary>
    class TagNameSort : IComparer  
    {
        public int Compare( Object x, Object y )
        {
          return ((Tag)x).Name.CompareTo(((Tag)y).Name);
        }
    }

	/// <summary>
	/// Use this class to get information about a tag
	/// </summary>
    public class Tag : IComparable
    {
        string _name;
        int _count;
        string _url;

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

		/// <summary>
		/// Gets or sets a display string for the tag
		/// </summary>
        public string Name
        {
            get { return _name; }
            set { _name = value; }
        }

		/// <summary>
		/// Gets or sets the number of items tagged with this tag
		/// </summary>
        public int Count
        {
            get { return _count; }
            set { _count = value; }
        }

		/// <summary>
		/// Gets or sets the url that clicks through to a site wide search for this tag.
		/// </summary>
        public string Url
        {
            get { return _url; }
            set { _url = value; }
        }

        /// <summary>
        /// Compares the tag with another tag, implemented for the IComparable interface
        /// </summary>
        /// <param name="obj">an instance of the Tag object</param>
        public int CompareTo(object obj)
        {
            Tag other = (Tag)obj;
            // Reversed comparison (other against this) gives descending order by Count, so
            // ArrayList.Sort puts the most used tag first; BuildXMLFile relies on that to read the
            // maximum from index 0.
            return other.Count.CompareTo(this.Count);
        }
    }

    class Program
    {

        static void Main(string[] args)
        {
			try
            {
                // first load our config file
                string siteUrl = ConfigurationManager.AppSettings["siteUrl"];
                string blogSectionUrl = ConfigurationManager.AppSettings["blogSectionUrl"];
                string tagColumns = ConfigurationManager.AppSettings["tagColumns"];

                if (
                    (siteUrl != null && siteUrl.Length > 0) &&
                    (blogSectionUrl != null && blogSectionUrl.Length > 0) &&
                    (tagColumns != null && tagColumns.Length > 0)
                    )
                {
                    //intentionally left blank, skip this block if conditions are met, bail out if they're missing
                }
                else
                {
                    LogMessage("Missing siteUrl, or blogSectionUrl or tagColumnsUrl from app.config, program terminating");
                    // Exit code 0 is returned even for a configuration failure, so a scheduler
                    // sees the run as successful.
                    System.Environment.Exit(0);
                                       
                }


                string entireSiteTagFileUrl = ConfigurationManager.AppSettings["entireSiteTagFile"];
                string entireSiteTagFileMaxItems = ConfigurationManager.AppSettings["entireSiteTagFileMaxItems"];
                
                if (
                    (entireSiteTagFileUrl != null && entireSiteTagFileUrl.Length > 0) &&
                    (entireSiteTagFileMaxItems != null && entireSiteTagFileMaxItems.Length > 0)
                    )
                {
                   //intentionally left blank, skip this block if conditions are met, bail out if they're missing
                }
                else
                {
                    LogMessage("Missing entireSiteTageFile, or entireSiteTagFileMaxItems from app.config, program terminating");
                    System.Environment.Exit(0);
                    
                }

                // Convert.ToInt16 throws on non-numeric or out-of-range settings; that exception
                // ends the run in the catch below, so later files are not built.
                BuildXMLFile(siteUrl, entireSiteTagFileUrl, Convert.ToInt16(entireSiteTagFileMaxItems), tagColumns);
                
                
                string homePageTagFileUrl = ConfigurationManager.AppSettings["homePageTagFile"];
                string homePageTagFileMaxItems = ConfigurationManager.AppSettings["homePageTagFileMaxItems"];
                
                if (
                    (homePageTagFileUrl != null && homePageTagFileUrl.Length > 0) &&
                    (homePageTagFileMaxItems != null && homePageTagFileMaxItems.Length > 0)
                    )
                {
                   //intentionally left blank, skip this block if conditions are met, bail out if they're missing
                }
                else
                {
                    LogMessage("Missing homePageTagFile, or homePageTagFileMaxItems from app.config, program terminating");
                    System.Environment.Exit(0);
                }

                BuildXMLFile(siteUrl, homePageTagFileUrl, Convert.ToInt16(homePageTagFileMaxItems), tagColumns);


                string blogSectionTagFileUrl = ConfigurationManager.AppSettings["blogSectionTagFile"];
                string blogSectionTagFileMaxItems = ConfigurationManager.AppSettings["blogSectionTagFileMaxItems"];

                if (
                    (blogSectionTagFileUrl != null && blogSectionTagFileUrl.Length > 0) &&
                    (blogSectionTagFileMaxItems != null && blogSectionTagFileMaxItems.Length > 0)
                    )
                {
                   //intentionally left blank, skip this block if conditions are met, bail out if they're missing
                }
                else
                {
                    LogMessage("Missing blogSectionTagFile, or blogSectionTagFileMaxItems from app.config, program terminating");
                    System.Environment.Exit(0);
                }

                BuildXMLFile(blogSectionUrl, blogSectionTagFileUrl, Convert.ToInt16(blogSectionTagFileMaxItems), tagColumns);


			}
			catch (Exception ex)
			{
				LogError(ex);
			}
        }

        /// <summary>
        /// Processes an exception by logging the exception
        /// </summary>
        /// <param name="ex">Any exception</param>
        public static void LogError(Exception ex)
        {
            string msgEx = ex.Message + " " + ex.StackTrace;
            Exception innerEx = ex.InnerException;
            // Walks the whole chain of inner exceptions so the nested cause is logged as well as
            // the top-level message.
            while (innerEx != null)
            {
                msgEx = msgEx + "Inner Error: " + innerEx.Message + " " + innerEx.StackTrace;
                innerEx = innerEx.InnerException;
            }

            LogMessage(msgEx);
			// Writes under the source name "AlveRex" with event id 10029; writing to the event
			// log can itself fail if that source cannot be used, and that exception is not caught
			// here.
			EventLog log = new EventLog("Application", ".", "AlveRex");
			log.WriteEntry(Assembly.GetExecutingAssembly().FullName + " : " + msgEx, EventLogEntryType.Error, 10029);
        }

        /// <summary>
        /// Creates a static XML file with the most used tags
        /// </summary>
        private static void BuildXMLFile(string startingSiteUrl, string destinationFileUrl, int maxItems, string tagColumns)
        {
            // Keyed by tag name, so each distinct tag appears once and its Count accumulates
            // across every web and list. It is filled fresh for each output file, meaning each
            // file rescans the whole site collection it is built from.
            SortedList siteTags = new SortedList();

            using(SPSite site = new SPSite(startingSiteUrl))
            {
                
                // AllWebs includes every web in the site collection, so tags from its subsites
                // count toward the file being built.
                for (int j = 0; j < site.AllWebs.Count; j++)
                {
                    using (SPWeb web = site.AllWebs[j])
                    {
                        AddTagsToList(web, ref siteTags, tagColumns);
                    }
                }

                if (siteTags.Count == 0)
                {
                    // With no tags, no file is written and any existing file at this address stays
                    // as it was.
                    LogMessage("No tags found for building the file " + destinationFileUrl);
                    return;
                }


                ArrayList tagList = new ArrayList();
                tagList.InsertRange(0, siteTags.Values);
                tagList.Sort();
                // After the descending sort, index 0 holds the highest count, which becomes
                // MaxCount for every weight. The list is never empty here because the zero-tag
                // case returned above.
                int maxCount = ((Tag)tagList[0]).Count;
                LogMessage(maxCount + " tags found for the file " + destinationFileUrl);

                int arrayCount = tagList.Count;
                if (arrayCount < maxItems)
                {
                    maxItems = arrayCount;
                }

                // Keeps only the top maxItems tags by usage. With 40 tags and maxItems 25,
                // RemoveRange(25, 15) drops the 15 least used; if maxItems exceeds the tag count
                // it was clamped first so the range is never negative.
                tagList.RemoveRange(maxItems, arrayCount - maxItems);

                // The cloud is cut by popularity but written out alphabetically, so the name sort
                // must come after the trim, not before.
                tagList.Sort(new TagNameSort());
                
                XmlDocument xmlDoc = new XmlDocument();
                xmlDoc.LoadXml("<rows/>");

                for (int i = 0; i < tagList.Count; i++)
                {
                    Tag tag = (Tag)tagList[i];

                    XmlElement xmlElRow = xmlDoc.CreateElement("row");
                    xmlElRow.SetAttribute("tagUrl", tag.Url);
                    xmlElRow.SetAttribute("title", tag.Count.ToString() + " tags");
                    xmlElRow.SetAttribute("displayTitle", SPEncode.HtmlEncode(tag.Name));
                    xmlElRow.SetAttribute("weight", GetTagWeight(tag.Count, maxCount));
                    xmlDoc.DocumentElement.AppendChild(xmlElRow);

                }

                MemoryStream memStream = new MemoryStream();
                XmlTextWriter xmlWriter = new XmlTextWriter(memStream, System.Text.Encoding.UTF8);
                xmlDoc.WriteTo(xmlWriter);
                xmlWriter.Flush();
                LogMessage("Attempting to save file " + destinationFileUrl);
                // The writer has been flushed so the stream holds the full document, and it is
                // rewound so Files.Add reads all of it; with overwrite true that replaces any earlier
                // file at the same address in the root web.
                memStream.Position = 0;
                site.RootWeb.Files.Add(destinationFileUrl, memStream, true);
                LogMessage("File " + destinationFileUrl + " saved succesfully");
                xmlWriter.Close();

            }

        }

        /// <summary>
        /// Gets a tag weight based on fixed distribution
        /// </summary>
        private static string GetTagWeight(int Count, int MaxCount)
        {
            // Integer division happens before the double conversion, so the percentage is
            // truncated: Count 9 of MaxCount 10 gives 90, which falls to weight "2" rather than
            // "1". Count * 100 is int arithmetic and would overflow only above about 21 million
            // uses.
            double percentage = ((Count * 100) / MaxCount);

            // Weight "1" is the heaviest tag and "6" the lightest; only the top tag and those
            // above 90% of it reach "1", and anything at 10% or below gets "6".
            if (percentage > 90)
            {
                return "1";
            }
            if (percentage > 70)
            {
                return "2";
            }
            if (percentage > 50)
            {
                return "3";
            }
            if (percentage > 30)
            {
                return "4";
            }
            if (percentage > 10)
            {
                return "5";
            }

            return "6";
        }

        /// <summary>
        /// Adds tags from a SPList to a sorted list
        /// </summary>
        private static void  AddTagsToList(SPWeb web, ref SortedList tagsCollection, string tagColumns)
        {
            TextInfo textInfo = CultureInfo.CurrentCulture.TextInfo;
            
            LogMessage("Looking in web called " + web.Title + " for lists with tags");
            for (int i = 0; i < web.Lists.Count; i++)
            {
                SPList list = web.Lists[i];
                LogMessage("Looking in list called " + list.Title + " for fields with tags");

                string[] splitTagColumns = tagColumns.Split(";".ToCharArray());

                foreach (string tagColumnName in splitTagColumns)
                {
                    if (list.Fields.ContainsField(tagColumnName) == true)
                    {
                        
                        LogMessage("The list " + list.Title + " contains a field called " + tagColumnName + " which will be used for tags");
                        SPListItemCollection items = list.Items;

                        foreach (SPListItem item in items)
                        {
                            // A multi-value tag field is read as its formatted text and split on
                            // semicolons; each piece is trimmed again below so spaces around
                            // separators don't create separate keys.
                            string[] tags = item.GetFormattedValue(tagColumnName).Trim().Split(";".ToCharArray());

                            int tagCount = tags.Length;
                            for (int j = 0; j < tagCount; j++)
                            {

                                string tag = tags[j].Trim();
                                // Title-casing before the lookup merges spellings that differ only
                                // in letter case, so "sharepoint" and "SharePoint" are counted as
                                // one key "Sharepoint". It depends on the culture the job runs
                                // under.
                                tag = textInfo.ToTitleCase(tag);

                                // Empty pieces from trailing or doubled semicolons, or from an
                                // item with no tags, are skipped here after trimming.
                                if (!string.IsNullOrEmpty(tag))
                                {

                                    if (tagsCollection.ContainsKey(tag))
                                    {
                                        ((Tag)tagsCollection[tag]).Count++;
                                    }
                                    else
                                    {
                                        // The search link carries the tag between encoded quotes
                                        // so the search matches the whole phrase. The key is the
                                        // title-cased tag, so the link uses that form.
                                        tagsCollection.Add(tag, new Tag(tag, 1, string.Format("/search/results.aspx?v1=date&k=tags:%22{0}%22", SPEncode.UrlEncode(tag))));
                                    }
                                }
                            }
                        }
                    }
                    
                }
            }

        }

        private static void LogMessage(string message)
        {
            Console.WriteLine(message);
        }


    }
}
