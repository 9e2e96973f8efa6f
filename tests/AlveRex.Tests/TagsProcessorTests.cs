/*
 * Runs the built tags processor under mono against a content file written for each test, then
 * reads back the tag files it saves, or checks that it saves none when a setting is missing. Run
 * points the program at this test's content and output folder through environment variables, which
 * the SharePoint library's Setting reads before appSettings.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using Xunit;

namespace AlveRex.Tests
{
    /// <summary>
    /// Runs the tags processor as it is built, with its config, on content made here, and reads the files it saved.
    /// </summary>
    public class TagsProcessorTests : IDisposable
    {
        /// <summary>
        /// xUnit makes a new instance for each test, so each test gets its own empty folder here,
        /// and Dispose deletes it along with everything the program wrote.
        /// </summary>
        private readonly string folder = Path.Combine(Path.GetTempPath(), "alverex-tags-" + Guid.NewGuid());
        private readonly string program = Repo.Path("AlveRex.TagsProcessor/bin/Debug/net48/AlveRex.TagsProcessor.exe");

        public TagsProcessorTests()
        {
            Directory.CreateDirectory(folder);
            // Topic i is on items 1 to i, so it is used i times; odd items are posts of the root web
            // with Tags, even ones announcements of its subweb with Keywords, spelled in other ways.
            Func<int, XElement> item = n => new XElement("Item", new XAttribute("Title", "Item " + n), new XAttribute("Author", "1"),
                new XAttribute(n % 2 == 1 ? "Tags" : "Keywords", string.Join(";", Enumerable.Range(n, 31 - n).Select(i => (i % 2 == 0 ? " topic" : "Topic") + i + " "))));
            new XElement("Content",
                new XElement("Site", new XAttribute("Url", "http://localhost"), new XElement("User", new XAttribute("Id", "1"), new XAttribute("Name", "Ann Lee")),
                    new XElement("Web", new XAttribute("Title", "Intranet"),
                        new XElement("List", new XAttribute("Title", "Posts"), new XAttribute("Fields", "Tags"), Enumerable.Range(1, 30).Where(n => n % 2 == 1).Select(item)),
                        new XElement("Web", new XAttribute("Name", "news"), new XAttribute("Title", "News"),
                            new XElement("List", new XAttribute("Title", "Announcements"), new XAttribute("Fields", "Keywords"), Enumerable.Range(1, 30).Where(n => n % 2 == 0).Select(item))))),
                new XElement("Site", new XAttribute("Url", "http://localhost/blogs"),
                    new XElement("Web", new XAttribute("Title", "Blogs"),
                        new XElement("List", new XAttribute("Title", "Posts"), new XAttribute("Fields", "Tags"),
                            new XElement("Item", new XAttribute("Tags", "Blogging; travel")), new XElement("Item", new XAttribute("Tags", "Travel")))))
            ).Save(Path.Combine(folder, "content.xml"));
        }

        private string Run(string exe)
        {
            ProcessStartInfo start = new ProcessStartInfo("mono", exe) { UseShellExecute = false, RedirectStandardOutput = true };
            start.EnvironmentVariables["SharePointContent"] = Path.Combine(folder, "content.xml");
            start.EnvironmentVariables["SharePointFiles"] = Path.Combine(folder, "files");
            using (Process process = Process.Start(start))
            {
                // Reading the output to its end before WaitForExit means a full output pipe can't
                // leave the child and the test each waiting on the other.
                string output = process.StandardOutput.ReadToEnd();
                process.WaitForExit();
                return output;
            }
        }

        /// <summary>Each row of a saved file as its name, title and weight.</summary>
        private string[] Rows(string file) =>
            XDocument.Load(Path.Combine(folder, "files", file)).Root.Elements("row")
                .Select(r => (string)r.Attribute("displayTitle") + " " + (string)r.Attribute("title") + " " + (string)r.Attribute("weight")).ToArray();

        [Fact]
        public void WritesTheTopTagsOfEachSiteAlphabeticallyWithTheirWeights()
        {
            Run(program);

            Assert.Equal(new[] { "Topic21 21 tags 3", "Topic22 22 tags 2", "Topic23 23 tags 2", "Topic24 24 tags 2", "Topic25 25 tags 2",
                "Topic26 26 tags 2", "Topic27 27 tags 2", "Topic28 28 tags 1", "Topic29 29 tags 1", "Topic30 30 tags 1" }, Rows("HomePageTags.xml"));
            // Twenty tags are kept, and alphabetic order matches numeric order here because every
            // number has two digits.
            Assert.Equal(Enumerable.Range(11, 20).Select(i => "Topic" + i), Rows("EntireSiteTags.xml").Select(r => r.Split(' ')[0]));
            Assert.Equal("/search/results.aspx?v1=date&k=tags:%22Topic11%22",
                XDocument.Load(Path.Combine(folder, "files", "EntireSiteTags.xml")).Root.Element("row").Attribute("tagUrl").Value);
            // The blogs site collection is counted on its own. Its file lands under blogs/, taken
            // from its web's URL path, and "travel" and "Travel" merge into one tag used twice.
            Assert.Equal(new[] { "Blogging 1 tags 4", "Travel 2 tags 1" }, Rows("blogs/BlogSectionTags.xml"));
        }

        [Fact]
        public void AMissingSettingStopsBeforeAnyFile()
        {
            // The edited config goes with a copy in its own folder, so the built program's config
            // stays whole for the other test.
            string copy = Path.Combine(folder, "program");
            Directory.CreateDirectory(copy);
            foreach (string file in new[] { "AlveRex.TagsProcessor.exe", "Microsoft.SharePoint.dll" })
                File.Copy(Path.Combine(Path.GetDirectoryName(program), file), Path.Combine(copy, file));
            XDocument config = XDocument.Load(program + ".config");
            config.Descendants("add").Single(a => (string)a.Attribute("key") == "blogSectionUrl").Remove();
            config.Save(Path.Combine(copy, "AlveRex.TagsProcessor.exe.config"));

            Assert.Contains("Missing siteUrl, or blogSectionUrl or tagColumnsUrl from app.config, program terminating", Run(Path.Combine(copy, "AlveRex.TagsProcessor.exe")));
            Assert.False(Directory.Exists(Path.Combine(folder, "files")));
        }

        public void Dispose()
        {
            Directory.Delete(folder, true);
        }
    }
}
