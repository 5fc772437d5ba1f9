/*
 * Fills a results card for one scraping project from its stored metrics and settings, and lets the
 * user open the project folder or log file, delete the project data, or open an export window.
 * SetupResultsCard must run before any button handler, because every handler reads the ProjectLink
 * it stores. Deleting also needs MainWindowLink to be set by the caller, so the projects list can
 * be refreshed afterwards.
 */
using Google_Maps_Scraper_PRO.ORM;
using System;
using System.Diagnostics;
using System.IO;
using System.Windows;
using System.Windows.Controls;

namespace Google_Maps_Scraper_PRO.UIElements
{
    /// <summary>
    /// Логика взаимодействия для UIProjectResultsElement.xaml
    /// </summary>
    public partial class UIProjectResultsElement : UserControl
    {
        /// <summary>
        /// Project shown by this card; it stays null until SetupResultsCard assigns it.
        /// </summary>
        private GMapsScrapingProject ProjectLink { get; set; }
        /// <summary>
        /// Set by whoever creates the card, and read only after a successful delete.
        /// </summary>
        public MainWindow MainWindowLink { get; set; }
        public UIProjectResultsElement()
        {
            InitializeComponent();
        }

        public void SetupResultsCard(GMapsScrapingProject ProjectLink)
        {
            this.ProjectLink = ProjectLink;
            this.TEXTFIELDSProjectGeoAndKeyword.Text = string.Format("GEO: {0}; Keyword: {1};", this.ProjectLink.ProjectScraperProperties.SearchGEO, this.ProjectLink.ProjectScraperProperties.SearchKeyword);
            // Duration is floored to whole minutes. For example, a start of 10:00:00 and a last
            // scrape at 10:42:50 give 42.83 minutes, which is shown as 42. A last scrape time
            // earlier than the start gives a negative value.
            this.TEXTFIELDSProjectDatesInformation.Text = string.Format("Started: {0}; Stopped: {1}; Minutes: {2}",
                this.ProjectLink.ProjectDate.ToString(),
                this.ProjectLink.LastOrganizationScrapedDateTime.ToString(),
                Math.Floor((this.ProjectLink.LastOrganizationScrapedDateTime - this.ProjectLink.ProjectDate).TotalMinutes));

            this.TEXTFIELDResultsBlock.Text = string.Format("Scraped: {0} organizations, {1} photos, {2} reviews; Skipped: {3} organizations", 
                this.ProjectLink.Metrics_ScrapedOrganizationsCount, 
                this.ProjectLink.Metrics_ScrapedPhotosCount, 
                this.ProjectLink.Metrics_ScrapedReviewsCount, 
                this.ProjectLink.Metrics_SkippedOrganizationsCount);

            // Proxy details are shown only when the address is not exactly the empty string.
            // Otherwise the text stays "Not specified".
            string ProxyStatus = "Not specified";
            if (this.ProjectLink.ProjectScraperProperties.ProxyAddress != "")
            {
                ProxyStatus = String.Format("yes (IP: {0}, Port: {1}, Login: {2}, Password: {3})", 
                    this.ProjectLink.ProjectScraperProperties.ProxyAddress,
                    this.ProjectLink.ProjectScraperProperties.ProxyPort,
                    this.ProjectLink.ProjectScraperProperties.ProxyLogin,
                    this.ProjectLink.ProjectScraperProperties.ProxyPassword);
            }

            string RateFilterString = "Not specified";
            // The rate range is shown only when the setting is exactly "Yes". Any other value,
            // including a different casing, leaves "Not specified".
            if (this.ProjectLink.ProjectScraperProperties.FilterOrganizationsByRateBehavior == "Yes")
            {
                RateFilterString = string.Format("Yes, filter by rate from {0} to {1}", this.ProjectLink.ProjectScraperProperties.FilterOrganizationsByRateFrom, this.ProjectLink.ProjectScraperProperties.FilterOrganizationsByRateTo);
            }

            string InitialCoordinates = "Not specified";
            // Coordinates are shown as stored, without parsing. Only an exactly empty value falls
            // back to "Not specified".
            if (this.ProjectLink.ProjectScraperProperties.SearchInitialCoordinatesAndZoom != "")
            {
                InitialCoordinates = this.ProjectLink.ProjectScraperProperties.SearchInitialCoordinatesAndZoom;
            }

            // Placeholders 0 to 15 match the sixteen arguments below by position. A new setting
            // needs a placeholder and an argument in the same slot. If an index exceeds the
            // argument count, string.Format throws a FormatException.
            string ResultString = string.Format("Proxy: {0}; Organization photos: {1}; Organization photos limit: {2}; " +
                "Review photos: {3}; Reviews photos limit: {4}; Scrape reviews: {5}; Review min length: {6}; " +
                "Reviews limit per organization: {7}; Skip companies without reviews: {8}; " +
                "Initial coordinates: {9}; AutoZoom after search: {10}; Language: {11}; Filter by rate: {12}; " +
                "Scrape Email and social networks from website: {13}; " +
                "Last scraper organization search request: {14}; Last scraped organization DateTime: {15};",
                ProxyStatus,
                this.ProjectLink.ProjectScraperProperties.ScrapeOrganizationPhotos,
                this.ProjectLink.ProjectScraperProperties.OrganizationPhotosToScrapeLimit,
                this.ProjectLink.ProjectScraperProperties.ScrapeReviewPhotos,
                this.ProjectLink.ProjectScraperProperties.ReviewPhotosToScrapeLimit,
                this.ProjectLink.ProjectScraperProperties.ScrapeOrganizationReviews,
                this.ProjectLink.ProjectScraperProperties.ReviewMinLengthToScrape,
                this.ProjectLink.ProjectScraperProperties.ReviewsLimitPerOneOrganization,
                this.ProjectLink.ProjectScraperProperties.SkipCompaniesWithoutReviews,
                InitialCoordinates,
                this.ProjectLink.ProjectScraperProperties.AutoZoomAfterSearch,
                this.ProjectLink.ProjectScraperProperties.SearchLanguage,
                RateFilterString,
                this.ProjectLink.ProjectScraperProperties.ScrapeEmailAndSocialMediaLinks,
                this.ProjectLink.LastSavedOrganizationSearchRequest,
                this.ProjectLink.LastOrganizationScrapedDateTime.ToString());

            this.TEXTFIELDSProjectSettingsBlock.Text = ResultString;
        }

        private void BUTTONOpenInExplorer_Click(object sender, RoutedEventArgs e)
        {
            // Passing a folder path to Process.Start opens it with the shell's default handler,
            // which on Windows is the file explorer.
            Process.Start(ProjectLink.ProjectPath);
        }

        private void BUTTONDeleteProject_Click(object sender, RoutedEventArgs e)
        {
            // Only a Yes answer deletes anything. No leaves the project untouched.
            if (MessageBox.Show("Are you sure?", "Delete project data", MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes)
            {
                try
                {
                    // The recursive delete removes the folder and everything inside it. On any
                    // failure, such as a file held open, the error is shown and the method returns
                    // before the refresh, so the list still shows the project.
                    Directory.Delete(ProjectLink.ProjectPath, true);
                }
                catch (Exception)
                {
                    MessageBox.Show("Cannot delete project. Close all project files and try again.", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                    return;
                }

                // The main window's results storage reloads its project list once the folder is
                // gone.
                this.MainWindowLink.ScraperResultsStorage.RefreshProjectsList();
            }
        }

        private void BUTTONMakeProjectExport_Click(object sender, RoutedEventArgs e)
        {
            // The project is handed to the export window before Show. Show opens it without
            // blocking, so this card stays usable while the window is open.
            ExportResultModal ModalWindow = new ExportResultModal();
            ModalWindow.ExportingProject = this.ProjectLink;
            ModalWindow.Show();
        }

        private void BUTTONSeeLogFile_Click(object sender, RoutedEventArgs e)
        {
            // The log file opens in whatever application the shell associates with its extension.
            Process.Start(ProjectLink.LogFilePath);
        }
    }
}
