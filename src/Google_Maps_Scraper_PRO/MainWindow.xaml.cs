/*
 * Wires the whole program together at start-up and starts and stops runs. The constructor
 * registers the window in CommonController, loads the configuration parameters and the store of
 * listings scraped before, builds the projects storage, and binds the settings object as
 * DataContext. That settings object is what the inputs edit and what Start reads. Start copies it,
 * saves it to disk, sets up the proxy, locks the inputs and hands the copy to a new GMapsScraper.
 * Logging and the action string go through the Dispatcher, so scraper threads can call them.
 */
using DORRELIX.ConfigtMe;
using Google_Maps_Scraper_PRO.Common;
using Google_Maps_Scraper_PRO.ORM;
using Google_Maps_Scraper_PRO.Scraper;
using Newtonsoft.Json;
using System;
using System.IO;
using System.Windows;
using System.Windows.Media;

namespace Google_Maps_Scraper_PRO
{
    /// <summary>
    /// The program's main window: the scraper settings, Start and Stop, the browsers, the results,
    /// the log and the list of past projects.
    /// </summary>
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Created in the constructor and given this window, then asked to fill the projects list
        /// before the settings are bound.
        /// </summary>
        public GMapsScraperResultsStorage ScraperResultsStorage { get; set; }

        /// <summary>
        /// The scraper of the last run started from this window.
        /// </summary>
        private GMapsScraper ActiveScraper { get; set; }

        public MainWindow()
        {
            InitializeComponent();

            CommonController.MainWindowLink = this;
            ConfigtMe.LoadParams();
            GMapsAllScrapedOrganizationsStorage.LoadStorage();

            ScraperResultsStorage = new GMapsScraperResultsStorage();
            ScraperResultsStorage.MainWindowLink = this;
            ScraperResultsStorage.RefreshProjectsList();

            // The settings object is the binding source of the inputs; Start reads the edited
            // values back from DataContext.
            DataContext = LoadSettings();
            // Once loaded, the inputs hold the settings' values.
            Loaded += (sender, args) => HandleColoringOfGEOButton();
            // Closing sets the shutdown flag and stops a running scraper.
            Closing += MainWindow_Closing;

            AppVersionChecker.CheckAppNewRelease(this);
        }

        /// <summary>
        /// Reads settings.json, written by GMapsScraperProperties.SaveSettingsOnHDD, or gives the
        /// defaults for a first start. Text settings are never null.
        /// </summary>
        private GMapsScraperProperties LoadSettings()
        {
            GMapsScraperProperties Settings = null;
            // Lives in the application's common folder, the same file that SaveSettingsOnHDD
            // writes before each run.
            string SettingsFile = string.Format("{0}/settings.json", CommonController.GetAppCommonDirectory());
            try
            {
                if (File.Exists(SettingsFile))
                {
                    Settings = JsonConvert.DeserializeObject<GMapsScraperProperties>(File.ReadAllText(SettingsFile));
                }
            }
            catch (Exception ex)
            {
                // A file that cannot be read or parsed leaves Settings null, so the defaults below
                // are used and start-up goes on.
                AddLogEntry("Cannot read settings.json, defaults are used");
                APICrashReporter.SendCrashReport("UI", App.GetAppVersion(), ex, "Error during settings loading from HDD");
            }

            // Also reached when the file is missing or holds only null. Every Yes/No setting
            // starts as "No".
            if (Settings == null)
            {
                Settings = new GMapsScraperProperties()
                {
                    SearchLanguage = "en",
                    ChromiumInstancesCount = 2,
                    OrganizationsToScrapeLimit = 1000,
                    FilterOrganizationsByRateFrom = 0,
                    FilterOrganizationsByRateTo = 5,
                    ContactsPageURLSubstrings = "contact,about",
                    ExportOnTheFly_MySQLServerPort = 3306,
                    ScrapeOrganizationPhotos = "No",
                    ScrapeOrganizationReviews = "No",
                    ScrapeReviewPhotos = "No",
                    SkipCompaniesWithoutReviews = "No",
                    SearchThisAreaAfterLookupButtonClick = "No",
                    AutoZoomAfterSearch = "No",
                    FilterOrganizationsByRateBehavior = "No",
                    ScrapeEmailAndSocialMediaLinks = "No",
                    SkipDuplicatedCompanies = "No",
                    DebugModeSaveAdditionalData = "No",
                    ExportDataOnTheFly = "No",
                    ExportOnTheFly_SkipDuplicatedOrganizations = "No",
                };
            }

            // Every string property still null, from defaults not listed above or fields missing
            // in an older file, becomes "". Code such as the lookup's
            // SearchInitialCoordinatesAndZoom == "" test relies on this.
            foreach (var Property in typeof(GMapsScraperProperties).GetProperties())
            {
                if (Property.PropertyType == typeof(string) && Property.GetValue(Settings) == null)
                {
                    Property.SetValue(Settings, "");
                }
            }
            // A value below 1 from the file is raised to 1, so a run always has at least one
            // browser.
            if (Settings.ChromiumInstancesCount < 1) { Settings.ChromiumInstancesCount = 1; }

            return Settings;
        }

        public void AddLogEntry(string LogEntry)
        {
            // The text and time are formed on the calling thread, so the time is the call's time.
            // Inserting at index 0 puts the newest entry at the top.
            string Line = string.Format("[{0}] {1}", DateTime.Now.ToString(), LogEntry);
            // BeginInvoke does not wait, so a worker thread is not held up by a busy UI thread.
            Dispatcher.BeginInvoke(new Action(() => LISTBOXLogEntries.Items.Insert(0, Line)));
        }

        /// <summary>
        /// Safe to call from any thread.
        /// </summary>
        public void SetMainWindowActionString(string ActionString)
        {
            Dispatcher.BeginInvoke(new Action(() => TEXTBLOCKMainWindowActionString.Text = ActionString));
        }

        /// <summary>
        /// Touches controls directly, so it must be called on the UI thread.
        /// </summary>
        public void UnlockInputsAfterScrapingCompleted()
        {
            SettingsPanel.IsEnabled = true;
            BUTTONStartScraping.IsEnabled = true;
            BUTTONStopScraping.IsEnabled = false;
        }

        /// <summary>
        /// Green marks that start coordinates are set; an empty or blank text removes the color.
        /// </summary>
        public void HandleColoringOfGEOButton()
        {
            if (INPUTSSearchStartCoords.Text.Trim().Length > 0)
            {
                BUTTONSetGEO.Background = Brushes.LightGreen;
            }
            else
            {
                // ClearValue returns the button to its style's background instead of setting a
                // fixed color.
                BUTTONSetGEO.ClearValue(BackgroundProperty);
            }
        }

        private void BUTTONSelectCategory_Click(object sender, RoutedEventArgs e)
        {
            SelectOrganizationsCategoryWindow CategoryWindow = new SelectOrganizationsCategoryWindow();
            CategoryWindow.MainWindowLink = this;
            CategoryWindow.Owner = this;
            CategoryWindow.ShowDialog();
        }

        private void BUTTONSetGEO_Click(object sender, RoutedEventArgs e)
        {
            SetGeopositionModal GeopositionModal = new SetGeopositionModal(this);
            GeopositionModal.Owner = this;
            GeopositionModal.ShowDialog();
        }

        private void BUTTONStartScraping_Click(object sender, RoutedEventArgs e)
        {
            // The error color from an earlier failed Start is cleared at each click.
            INPUTKeyword.ClearValue(BackgroundProperty);
            if (INPUTKeyword.Text.Trim().Length == 0)
            {
                MessageBox.Show("Please, complete the keyword input", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                // The pink background stays until the next Start click clears it at the top of
                // this method.
                INPUTKeyword.Background = (SolidColorBrush)new BrushConverter().ConvertFromString("#FFFFD5D5");
                return;
            }

            // A copy, so that editing the inputs during the run does not change the run's settings.
            GMapsScraperProperties ScraperProperties = JsonConvert.DeserializeObject<GMapsScraperProperties>(JsonConvert.SerializeObject(DataContext));
            // Saved before the run, so the next start-up's LoadSettings restores these values.
            ScraperProperties.SaveSettingsOnHDD();
            // The proxy is set up from the saved settings before any browser or download of the
            // run starts.
            CommonController.SetupWebProxy();

            SettingsPanel.IsEnabled = false;
            BUTTONStartScraping.IsEnabled = false;
            BUTTONStopScraping.IsEnabled = true;

            // Every Start makes a new scraper; the previous one is no longer referenced here, so
            // Stop and Closing reach only the newest run.
            ActiveScraper = new GMapsScraper();
            ActiveScraper.mainWindowLink = this;
            ActiveScraper.StartScraping(ScraperProperties);
        }

        private void BUTTONStopScraping_Click(object sender, RoutedEventArgs e)
        {
            // A Stop click before any Start does nothing.
            if (ActiveScraper != null)
            {
                ActiveScraper.StopScraping(true);
            }
        }

        private void MainWindow_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            // Set first, so the work loops of the browsers and of the on-the-fly exporter begin to
            // end while the run is stopped.
            CommonController.ShutDownApplication = true;
            // Only a run still in the Started state is stopped; a finished or never-started run
            // needs nothing.
            if (ActiveScraper != null && ActiveScraper.ActualScrapingProject != null && ActiveScraper.ActualScrapingProject.ProjectLaunchState == ProjectActualState.Started)
            {
                ActiveScraper.StopScraping(true);
            }
        }
    }
}
