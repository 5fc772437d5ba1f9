using System;
using System.Windows;
using Google_Maps_Scraper_PRO.Common;



namespace Google_Maps_Scraper_PRO.ORM
{
    /// <summary>
    /// JSON - Google Maps scraper properties
    /// </summary>
    public class GMapsScraperProperties
    {
        /// <summary>
        /// Search GEO request(for example = New York, US)
        /// </summary>
        public string SearchGEO { get; set; }

        /// <summary>
        /// Search keyword(for example = restaurants)
        /// </summary>
        public string SearchKeyword { get; set; }

        /// <summary>
        /// All search results should be localized on this language code(for example = ru, en, ja, etc.)
        /// </summary>
        public string SearchLanguage { get; set; }

        /// <summary>
        /// Count of the parallel working Chromium instances
        /// </summary>
        public int ChromiumInstancesCount { get; set; }

        /// <summary>
        /// Scrape organization photos(Yes/No)
        /// </summary>
        public string ScrapeOrganizationPhotos { get; set; }

        /// <summary>
        /// Limit of the organization photos to download(0 = unlimited)
        /// </summary>
        public int OrganizationPhotosToScrapeLimit { get; set; }

        /// <summary>
        /// Scrape organization reviews(Yes/No)
        /// </summary>
        public string ScrapeOrganizationReviews { get; set; }

        /// <summary>
        /// Review min length(if review contains less symbols - skip it				
        /// </summary>
        public int ReviewMinLengthToScrape { get; set; }

        /// <summary>
        /// Organization reviews limit to scrape per one organization
        /// </summary>
        public int ReviewsLimitPerOneOrganization { get; set; }

        /// <summary>
        /// Scrape review photos, user's photos(Yes/No)
        /// </summary>
		public string ScrapeReviewPhotos { get; set; }

        /// <summary>
        /// Limit of the review photos to scrape
        /// </summary>
		public int ReviewPhotosToScrapeLimit { get; set; }

        /// <summary>
        /// Skip all companies without reviews(Yes/No)
        /// </summary>
		public string SkipCompaniesWithoutReviews { get; set; }
        /// <summary>
        /// Proxy address parameter
        /// </summary>
        public string ProxyAddress { get; set; }

        /// <summary>
        /// Proxy port parameter
        /// </summary>
        public int ProxyPort { get; set; }

        /// <summary>
        /// Proxy login
        /// </summary>
        public string ProxyLogin { get; set; }

        /// <summary>
        /// Proxy password
        /// </summary>
        public string ProxyPassword { get; set; }

        /// <summary>
        /// Organization count limit(for all proxies)
        /// </summary>
		public int OrganizationsToScrapeLimit { get; set; }

        /// <summary>
        /// Organization count limit(per GEO/keyword request)
        /// </summary>
		public int OrganizationsToScrapeLimitPerGEOKEY { get; set; }

        /// <summary>
        /// Use initial map geo coordinates(Yes/No)
        /// </summary>
		public string SearchInitialCoordinatesAndZoom { get; set; }

        /// <summary>
        /// Serialized with the other settings, so renaming it changes the settings.json key and
        /// older files would stop filling it.
        /// </summary>
        public string SearchThisAreaAfterLookupButtonClick { get; set; }

        /// <summary>
        /// Auto zoom if results were not found
        /// </summary>
		public string AutoZoomAfterSearch { get; set; }

        /// <summary>
        /// Use filters, for range = "from" to "to"
        /// </summary>
        public string FilterOrganizationsByRateBehavior { get; set; }

        /// <summary>
        /// Filter range from parameter
        /// </summary>
        public double FilterOrganizationsByRateFrom { get; set; }

        /// <summary>
        /// Filter range to parameter
        /// </summary>
        public double FilterOrganizationsByRateTo { get; set; }

        /// <summary>
        /// Scrape email and social media addresses(YES/NO)
        /// </summary>
        public string ScrapeEmailAndSocialMediaLinks { get; set; }

        /// <summary>
        /// Contacts page of this site should have links like this: => { /contacts => /contacts.aspx => etc. }
        /// </summary>
        public string ContactsPageURLSubstrings { get; set; }

        /// <summary>
        /// Filter scraped data by this substring in an address value(should contain)
        /// </summary>
        public string FilterByAddressSubstring { get; set; }

        /// <summary>
        /// Filter scraped data by this substring in a name value(should contain)
        /// </summary>
        public string FilterByNameSubstring { get; set; }

        /// <summary>
        /// Skip duplicated companies(YES/NO)
        /// </summary>
        public string SkipDuplicatedCompanies { get; set; }

        /// <summary>
        /// Debug mode(YES/NO)
        /// </summary>
		public string DebugModeSaveAdditionalData { get; set; }

        /// <summary>
        /// Enable MySQL instantial export(Yes/No)
        /// </summary>
		public string ExportDataOnTheFly { get; set; }

        /// <summary>
        /// InstantialExport - Skip already exported to the database organizations
        /// </summary>
        public string ExportOnTheFly_SkipDuplicatedOrganizations { get; set; }

        /// <summary>
        /// Instantial export - MySQL Server Address
        /// </summary>
		public string ExportOnTheFly_MySQLServerAddress { get; set; }

        /// <summary>
        ///  Instantial export - MySQL Server Port
        /// </summary>
		public int ExportOnTheFly_MySQLServerPort { get; set; }

        /// <summary>
        ///  Instantial export - MySQL Server Username
        /// </summary>
		public string ExportOnTheFly_MySQLUserName { get; set; }

        /// <summary>
        /// Instantial export - MySQL Server password
        /// </summary>
		public string ExportOnTheFly_MySQLPassword { get; set; }

        /// <summary>
        ///  Instantial export - MySQL Schema(Target Database Name)
        /// </summary>
		public string ExportOnTheFly_MySQLSchema { get; set; }

        /// <summary>
        ///  Instantial export - MySQL Database prefix
        /// </summary>
		public string ExportOnTheFly_MySQLTablesPrefix { get; set; }

        /// <summary>
        /// Check, if MySQL instant data export feature is enabled
        /// </summary>
        public bool IsExportOnTheFlyEnabled()
        {
            // Only the exact spellings "Yes" and "yes" enable export; "YES" or "Y" leave it off,
            // even though other flags here are documented as YES/NO.
            if(ExportDataOnTheFly == "Yes" || ExportDataOnTheFly == "yes")
            {
                // Each connection field must be present for export to count as enabled; a null or
                // empty value anywhere falls through to false rather than failing later at connect
                // time.
                if(ExportOnTheFly_MySQLServerAddress != null && ExportOnTheFly_MySQLServerAddress != String.Empty)
                {
                    // A zero or negative port, which is also what an absent JSON value
                    // deserializes to, disables export.
                    if(ExportOnTheFly_MySQLServerPort > 0)
                    {
                        if(ExportOnTheFly_MySQLUserName != null && ExportOnTheFly_MySQLUserName != String.Empty)
                        {
                            // An empty password also disables export, so a MySQL account with no
                            // password can never be used for on-the-fly export.
                            if(ExportOnTheFly_MySQLPassword != null && ExportOnTheFly_MySQLPassword != String.Empty)
                            {
                                // The table prefix is not checked; an empty prefix still allows
                                // export.
                                if(ExportOnTheFly_MySQLSchema != null && ExportOnTheFly_MySQLSchema != String.Empty)
                                {
                                    return true;
                                }
                            }
                        }
                    }
                }
            }

            // Reached whenever any single condition above fails; callers cannot tell which field
            // was missing.
            return false;
        }

        /// <summary>
        /// Save scraper settings on HDD
        /// </summary>
        public void SaveSettingsOnHDD()
        {
            // The settings file lives in the shared app directory, not in a project folder, so all
            // projects read and overwrite one settings.json.
            var AppRootDirectory = CommonController.GetAppCommonDirectory();
            var SettingsFilePath = $@"{AppRootDirectory}/settings.json";
            // Serialization runs outside the try, so a serializer exception escapes to the caller
            // instead of showing the error box.
            var PropertiesJSON = Newtonsoft.Json.JsonConvert.SerializeObject(this, Newtonsoft.Json.Formatting.Indented);
            try
            {
                // Overwrites the whole file in one call; a failure leaves whatever the write
                // managed to produce.
                System.IO.File.WriteAllText(SettingsFilePath, PropertiesJSON);
            }
            catch (Exception ex)
            {
                // The message blames directory access for any write failure, including a locked
                // file or a full disk.
                MessageBox.Show($"Cannot save scraper settings, directory accessing error = {SettingsFilePath}", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                // Unlike project saving and logging, a settings failure is reported both to the
                // user and as a crash report.
                APICrashReporter.SendCrashReport("Cannot save scraper settings on HDD", App.GetAppVersion(), ex, "Error during settings saving on HDD");
            }
        }
    }
}
