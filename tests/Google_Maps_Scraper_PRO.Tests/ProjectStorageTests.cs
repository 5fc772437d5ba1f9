/*
 * Tests GMapsScrapingProject's files on disk, the on-the-fly export switch, the check against
 * listings scraped before, the blank-filling of scraped fields and the writing of downloaded
 * media. Each test gets its own temporary folder, made by the constructor and deleted with its
 * contents by Dispose; xUnit builds a new instance per test, so no files carry over. NewProject
 * points a project at that folder with the keyword pizza, and the project writes its JSON, log and
 * debug snapshots under it.
 */
using Google_Maps_Scraper_PRO.ORM;
using Google_Maps_Scraper_PRO.Scraper;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Xunit;

namespace Google_Maps_Scraper_PRO.Tests
{
    public class ProjectStorageTests : IDisposable
    {
        /// <summary>
        /// A new GUID per instance keeps repeated or parallel runs from sharing a folder.
        /// </summary>
        private readonly string Folder = Path.Combine(Path.GetTempPath(), "gmaps-tests-" + Guid.NewGuid());

        public ProjectStorageTests()
        {
            Directory.CreateDirectory(Folder);
        }

        public void Dispose()
        {
            Directory.Delete(Folder, true);
        }

        private GMapsScrapingProject NewProject()
        {
            GMapsScrapingProject Project = new GMapsScrapingProject();
            Project.ProjectPath = Folder;
            Project.ProjectScraperProperties = new GMapsScraperProperties() { SearchKeyword = "pizza" };
            return Project;
        }

        [Fact]
        public void ProjectJSONHoldsSettingsAndCountersButNoBuffers()
        {
            GMapsScrapingProject Project = NewProject();
            Project.Metrics_ScrapedOrganizationsCount = 3;
            Project.OrganizationsToScrapeBuffer.Enqueue(new GMapsOrganizationToScrape() { Name = "queued" });
            Project.ScrapedOrganizationsBuffer.Add(new GMapsScrapedOrganization() { OrganizationName = "scraped" });
            Project.SaveOnHDD();

            string Saved = File.ReadAllText(Path.Combine(Folder, "project.json"));
            JObject JSON = JObject.Parse(Saved);
            Assert.Equal(3, (int)JSON["Metrics_ScrapedOrganizationsCount"]);
            Assert.Equal("pizza", (string)JSON["ProjectScraperProperties"]["SearchKeyword"]);
            // The queued and scraped buffers are left out of the JSON; the string check below
            // makes sure the scraped name appears nowhere in the file, not only under those keys.
            Assert.Null(JSON["OrganizationsToScrapeBuffer"]);
            Assert.Null(JSON["ScrapedOrganizationsBuffer"]);
            Assert.DoesNotContain("scraped\"", Saved);
        }

        [Fact]
        public void LogLinesCarryTimeAndType()
        {
            GMapsScrapingProject Project = NewProject();
            Project.WriteToLogFile("first", GMapsScrapingProject.LogMessageType.Info);
            Project.WriteToLogFile("second", GMapsScrapingProject.LogMessageType.Error);

            string[] Lines = File.ReadAllLines(Project.LogFilePath);
            Assert.Equal(2, Lines.Length);
            // The bracket holds a time with no pipe in it, a pipe, then the message type; each
            // line ends with a semicolon, and two calls give two lines.
            Assert.Matches(new Regex(@"^\[[^|]+\|Info\]: first;$"), Lines[0]);
            Assert.Matches(new Regex(@"^\[[^|]+\|Error\]: second;$"), Lines[1]);
        }

        [Fact]
        public void EachDebugSnapshotGetsItsOwnFolder()
        {
            GMapsScrapingProject Project = NewProject();
            Project.ExtendedDebugSavePageSource("<html>1</html>", "pizza Rome", "https://maps/1", "lookup");
            Project.ExtendedDebugSavePageSource("<html>2</html>", "pizza Rome", "https://maps/2", "card");

            string[] Snapshots = Directory.GetDirectories(Project.AdditionalDebugFolder);
            Assert.Equal(2, Snapshots.Length);
            // Directory order is not fixed, so the second snapshot is found by its page source
            // rather than by position.
            string Snapshot = Snapshots.Single(Path => File.ReadAllText(System.IO.Path.Combine(Path, "pagesource.html")) == "<html>2</html>");
            // pagemeta.txt lists the address, the search request and the additional information,
            // one per line in that order.
            Assert.Equal(new[] { "Page address: https://maps/2", "Search request: pizza Rome", "Additional information: card" }, File.ReadAllLines(Path.Combine(Snapshot, "pagemeta.txt")));
        }

        [Fact]
        public void ExportOnTheFlyNeedsTheFlagAndEveryConnectionSetting()
        {
            GMapsScraperProperties Properties = new GMapsScraperProperties()
            {
                ExportDataOnTheFly = "Yes",
                ExportOnTheFly_MySQLServerAddress = "localhost",
                ExportOnTheFly_MySQLServerPort = 3306,
                ExportOnTheFly_MySQLUserName = "user",
                ExportOnTheFly_MySQLPassword = "secret",
                ExportOnTheFly_MySQLSchema = "maps",
            };
            Assert.True(Properties.IsExportOnTheFlyEnabled());

            // "Yes" enables the export but "YES" does not, so the flag is not matched
            // case-insensitively.
            Properties.ExportDataOnTheFly = "YES";
            Assert.False(Properties.IsExportOnTheFlyEnabled());
            Properties.ExportDataOnTheFly = "yes";
            // A zero port or an empty password each turns the export off even with the flag set.
            Properties.ExportOnTheFly_MySQLServerPort = 0;
            Assert.False(Properties.IsExportOnTheFlyEnabled());
            Properties.ExportOnTheFly_MySQLServerPort = 3306;
            Properties.ExportOnTheFly_MySQLPassword = "";
            Assert.False(Properties.IsExportOnTheFlyEnabled());
        }

        [Fact]
        public void ListingsScrapedBeforeAreFoundByTheirId()
        {
            // The cache is static, so this assignment replaces it for the whole process; with this
            // one line stored, the listing with id 0x1:0x2 is found and 0x1:0x3 is not.
            GMapsAllScrapedOrganizationsStorage.ScrapedOrganizationsDataCache = new ConcurrentBag<string>(new[] { "Pizza Roma|0x1:0x2|1/1/2026|https://maps/place/roma\r\n" });

            Assert.True(GMapsAllScrapedOrganizationsStorage.IsOrganizationScrapedBefore(new GMapsOrganizationToScrape() { OrganizationId = "0x1:0x2" }));
            Assert.False(GMapsAllScrapedOrganizationsStorage.IsOrganizationScrapedBefore(new GMapsOrganizationToScrape() { OrganizationId = "0x1:0x3" }));
            // A listing with no id, or no listing at all, counts as scraped before.
            Assert.True(GMapsAllScrapedOrganizationsStorage.IsOrganizationScrapedBefore(new GMapsOrganizationToScrape() { OrganizationId = null }));
            Assert.True(GMapsAllScrapedOrganizationsStorage.IsOrganizationScrapedBefore(null));
        }

        [Fact]
        public void CheckNullFieldsEmptiesOnlyTheCoreFields()
        {
            GMapsScrapedOrganization Organization = new GMapsScrapedOrganization() { OrganizationName = "Roma" };
            Organization.CheckNullFields();

            Assert.Equal("Roma", Organization.OrganizationName);
            // Unset core fields such as GMapsLink, RateStars and IsTemporarilyClosed become empty
            // strings, while a set name is kept and OrganizationEmail stays null.
            Assert.Equal("", Organization.GMapsLink);
            Assert.Equal("", Organization.RateStars);
            Assert.Equal("", Organization.IsTemporarilyClosed);
            Assert.Null(Organization.OrganizationEmail);
        }

        [Fact]
        public void FlushWritesTheBytesOnceUnderAUniqueName()
        {
            DownloadedMediaResource Photo = new DownloadedMediaResource() { SourceURL = "https://images/photo.png?size=2", ResourceData = new byte[] { 1, 2, 3 } };
            Photo.FlushToHDD(Folder);

            // The extension comes from the URL path, so the query ?size=2 does not end up in the
            // file name.
            Assert.EndsWith(".png", Photo.FileName);
            Assert.Equal(new byte[] { 1, 2, 3 }, File.ReadAllBytes(Path.Combine(Folder, Photo.FileName)));
            // After writing, the bytes are released, while FileName is kept and serialized.
            Assert.Null(Photo.ResourceData);
            Assert.Contains("\"FileName\"", Newtonsoft.Json.JsonConvert.SerializeObject(Photo));

            DownloadedMediaResource Failed = new DownloadedMediaResource() { SourceURL = "https://images/missing.jpg" };
            // A resource with no data writes nothing and keeps a null FileName, leaving only the
            // photo in the folder.
            Failed.FlushToHDD(Folder);
            Assert.Null(Failed.FileName);
            Assert.Single(Directory.GetFiles(Folder));
        }
    }
}
