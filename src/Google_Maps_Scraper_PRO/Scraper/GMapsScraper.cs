/*
 * Drives one scraping run across Chromium elements hosted in the main window. StartScraping hands
 * off to a background thread that creates and saves a project and rebuilds the browser list: one
 * lookup browser plus the requested number of scraper browsers, with an optional proxy. That
 * thread then binds the results grid, starts each scraper browser and launches two loops, one that
 * watches for completion or the organization limit and one that refreshes the time-left text every
 * five seconds. UpdateScrapingStats takes increments and refreshes metrics, progress and the
 * remaining-time estimate that the second loop displays. StopScraping logs totals, saves and
 * registers the project, stops every browser and ends the loops.
 */
using System;
using Google_Maps_Scraper_PRO.Common;
using Google_Maps_Scraper_PRO.ORM;
using System.Threading;
using Google_Maps_Scraper_PRO.UIElements;
using System.Windows;
using Google_Maps_Scraper_PRO.Export;

namespace Google_Maps_Scraper_PRO.Scraper
{
    public class GMapsScraper
    {
        // Main scraper variables
        private GMapsScraperProperties ScraperPropertiesContainer;
        public GMapsScrapingProject ActualScrapingProject { get; set; }
        public ExporterOnTheFly OnTheFlyExporter { get; set; }
        public MainWindow mainWindowLink { get; set; }
        public UIChromiumElement organizationsLookupBrowser { get; set; }

        // Threads: 
        private Thread ScrapingStarterThread;
        private Thread CheckIsScrapingFinishedThread { get; set; }
        private Thread CalculateProjectFinishTimeThread { get; set; }
        private DateTime ScrapingStartedDateTime { get; set; }

        public void StartScraping(GMapsScraperProperties ScrapingStartContainerObject)
        {
            // Stored before the thread starts, because the thread body reads the settings from
            // this field.
            ScraperPropertiesContainer = ScrapingStartContainerObject;

            ScrapingStarterThread = new Thread(StartScrapingThreadBody);
            ScrapingStarterThread.Start();
        }
        private void StartScrapingThreadBody()
        {
            // BeginInvoke doesn't wait, so the wait overlay appears while setup continues on this
            // thread.
            mainWindowLink.ELEMENTSGridWaitInitializing.Dispatcher.BeginInvoke(new Action(() =>
            {
                mainWindowLink.ELEMENTSGridWaitInitializing.Visibility = Visibility.Visible;
            }));

            ProjectsIOCommon IOProjectsModule = new ProjectsIOCommon();
            // The project is created before InstallBrowsers so that its proxy settings are applied
            // to the new browsers.
            ActualScrapingProject = IOProjectsModule.PopNewProject(ScraperPropertiesContainer);

            ActualScrapingProject.WriteToLogFile("Scraping started", GMapsScrapingProject.LogMessageType.Info);
            ActualScrapingProject.SaveOnHDD();

            // Baseline for the total and average times logged by StopScraping; the time-left
            // estimate uses the project's ProjectDate instead.
            ScrapingStartedDateTime = DateTime.Now;

            InstallBrowsers(ScraperPropertiesContainer.ChromiumInstancesCount);
            // The field is assigned inside InstallBrowsers. Its Invoke blocks until the UI thread
            // finishes, so the field is set by the time this line runs.
            organizationsLookupBrowser.SetupLookupForOrganizations();

            // Attach results datagrid control
            mainWindowLink.Dispatcher.Invoke(new Action(() =>
            {
                // The grid binds straight to the project's buffer rather than to a copy.
                mainWindowLink.ResultsDataGrid.ItemsSource = ActualScrapingProject.ScrapedOrganizationsBuffer;
            }));

            // Start scraping processes
            mainWindowLink.Dispatcher.Invoke(new Action(() =>
            {
                for (int i = 0; i < mainWindowLink.BrowsersListStackPanel.Children.Count; i++)
                {
                    UIChromiumElement ActualChromiumElement = ((UIChromiumElement)mainWindowLink.BrowsersListStackPanel.Children[i]);
                    // The lookup control is skipped; only the scraper browsers start their
                    // organization scraping process.
                    if (!ActualChromiumElement.IsOrganizationLookupControl)
                    {
                        ActualChromiumElement.SetupScrapeOrganizationsProcess();
                    }
                }

            }));

            // Set after the browsers start; the finish-time loop reads this state to choose its
            // text.
            ActualScrapingProject.ProjectLaunchState = ProjectActualState.Started;

            // The monitor starts only after the lookup and the scraper processes have been set up,
            // so it doesn't see an empty, idle state.
            CheckIsScrapingFinishedThread = new Thread(CheckAllProcessesStoppedThreadBody);
            CheckIsScrapingFinishedThread.Start();

            mainWindowLink.ELEMENTSGridWaitInitializing.Dispatcher.BeginInvoke(new Action(() =>
            {
                mainWindowLink.ELEMENTSGridWaitInitializing.Visibility = Visibility.Collapsed;
            }));

            mainWindowLink.SetMainWindowActionString("Time left: calculating...");
            CalculateProjectFinishTimeThread = new Thread(UpdateProjectFinishTimeThreadBody);
            CalculateProjectFinishTimeThread.Start();

            // The exporter starts last, and only when the project's settings enable it;
            // StopScraping stops it if it was created.
            if (ActualScrapingProject != null && ActualScrapingProject.ProjectScraperProperties != null && ActualScrapingProject.ProjectScraperProperties.IsExportOnTheFlyEnabled())
            {
                OnTheFlyExporter = new ExporterOnTheFly(this);
                OnTheFlyExporter.Start();
            }
        }

        /// <summary>
        /// Everything runs inside one blocking Invoke because WPF controls must be created on the
        /// UI thread. Old elements are disposed and removed from index 0 until the panel is empty.
        /// The lookup browser is then added first, so BrowsersCount 3 yields 4 children: the lookup
        /// control, "Browser 1/3", "Browser 2/3" and "Browser 3/3".
        /// </summary>
        public void InstallBrowsers(int BrowsersCount)
        {
            mainWindowLink.Dispatcher.Invoke(new Action(() =>
            {
                // Clean previous instances...
                mainWindowLink.AddLogEntry("Cleaning old Chromium instances...");
                while (mainWindowLink.BrowsersListStackPanel.Children.Count > 0)
                {
                    UIChromiumElement ActualElem = ((UIChromiumElement)mainWindowLink.BrowsersListStackPanel.Children[0]);
                    // The browser object is disposed before its control leaves the panel, and the
                    // reference is cleared.
                    ActualElem.CONTROLS_BrowserObject.Dispose();
                    ActualElem.CONTROLS_BrowserObject = null;

                    mainWindowLink.BrowsersListStackPanel.Children.RemoveAt(0);
                }

                // Add organization lookup control
                mainWindowLink.AddLogEntry("Initializing Chromium lookup instance...");
                UIChromiumElement elem = new UIChromiumElement();
                elem.mainWindowLink = mainWindowLink;
                elem.TEXTBLOCK_BrowserNumber.Text = "Control Google Maps Browser (organization search)";
                elem.IsOrganizationLookupControl = true;
                elem.ScraperLink = this;
                mainWindowLink.BrowsersListStackPanel.Children.Add(elem);

                organizationsLookupBrowser = elem;

                // Add scrapers control
                mainWindowLink.AddLogEntry("Initializing Chromium scrapers instances...");
                for (int i = 0; i < BrowsersCount; i++)
                {
                    UIChromiumElement singleElem = new UIChromiumElement();
                    singleElem.mainWindowLink = mainWindowLink;
                    singleElem.TEXTBLOCK_BrowserNumber.Text = String.Format("Browser {0}/{1}", (i + 1), BrowsersCount);
                    singleElem.ScraperLink = this;

                    mainWindowLink.BrowsersListStackPanel.Children.Add(singleElem);
                }

                // Setup proxies (if needed)
                if (ActualScrapingProject != null)
                {
                    // An empty address means no proxy. Otherwise every child, including the lookup
                    // browser, gets the same proxy and credentials.
                    if (ActualScrapingProject.ProjectScraperProperties.ProxyAddress != "")
                    {


                        for (int i = 0; i < mainWindowLink.BrowsersListStackPanel.Children.Count; i++)
                        {
                            ((UIChromiumElement)mainWindowLink.BrowsersListStackPanel.Children[i]).CEFSetProxy(ActualScrapingProject.ProjectScraperProperties.ProxyAddress,
                                ActualScrapingProject.ProjectScraperProperties.ProxyPort,
                                ActualScrapingProject.ProjectScraperProperties.ProxyLogin,
                                ActualScrapingProject.ProjectScraperProperties.ProxyPassword
                                );
                        }

                    }
                }
            }));
        }
        /// <summary>
        /// Can be called from the monitor thread through the Dispatcher or from elsewhere.
        /// AbortMonitoringThread defaults to false because the monitor aborts itself after calling
        /// this. Stats, saving and the exporter stop only run when a project exists; the browsers
        /// and the time loop are stopped in every case.
        /// </summary>
        public void StopScraping(bool AbortMonitoringThread = false)
        {
            // Write ending stats to a log file...
            if (ActualScrapingProject != null)
            {
                ActualScrapingProject.WriteToLogFile("Scraping stopped", GMapsScrapingProject.LogMessageType.Info);
                ActualScrapingProject.WriteToLogFile("-----------------------------------------------------------", GMapsScrapingProject.LogMessageType.Info);
                string statsString =
                    String.Format("Stats: Scraped organizations: {0}, Skipped organizations: {1}, Scraped photos: {2}, Scraped reviews: {3}",
                    ActualScrapingProject.Metrics_ScrapedOrganizationsCount,
                    ActualScrapingProject.Metrics_SkippedOrganizationsCount,
                    ActualScrapingProject.Metrics_ScrapedPhotosCount,
                    ActualScrapingProject.Metrics_ScrapedReviewsCount);
                ActualScrapingProject.WriteToLogFile(statsString, GMapsScrapingProject.LogMessageType.Info);

                // For example, a run from 10:00 to 10:45 logs 45 minutes, and with 30 scraped
                // organizations the average is 1.5 minutes.
                TimeSpan TotalPeriod = DateTime.Now - ScrapingStartedDateTime;
                double TotalMinutesScraping = Math.Round(TotalPeriod.TotalMinutes, 2);
                string StatsScrapingString = String.Format("Total scraping time: {0} minutes", TotalMinutesScraping);
                ActualScrapingProject.WriteToLogFile(StatsScrapingString, GMapsScrapingProject.LogMessageType.Info);

                // Skips the average when nothing was scraped, so the division never uses zero.
                if (ActualScrapingProject.Metrics_ScrapedOrganizationsCount > 0)
                {
                    double averageTimePerCompany = TotalMinutesScraping / ActualScrapingProject.Metrics_ScrapedOrganizationsCount;
                    averageTimePerCompany = Math.Round(averageTimePerCompany, 2);
                    string averageStatsString = String.Format("Average scraping time per 1 organization: {0} minutes", averageTimePerCompany);
                    ActualScrapingProject.WriteToLogFile(averageStatsString, GMapsScrapingProject.LogMessageType.Info);
                }

                ActualScrapingProject.WriteToLogFile("-----------------------------------------------------------", GMapsScrapingProject.LogMessageType.Info);

                // Save project output on the HDD...
                ActualScrapingProject.SaveOnHDD();

                // Add results to global application results...
                mainWindowLink.ScraperResultsStorage.AddResultsFromApp(ActualScrapingProject);

                // Marked Stopped only after the save and the registration with the results
                // storage; the finish-time loop reacts to this state.
                ActualScrapingProject.ProjectLaunchState = ProjectActualState.Stopped;

                if (OnTheFlyExporter != null)
                {
                    OnTheFlyExporter.Stop();
                }
            }

            // Stop Chromium instances...
            for (int i = 0; i < mainWindowLink.BrowsersListStackPanel.Children.Count; i++)
            {
                ((UIChromiumElement)mainWindowLink.BrowsersListStackPanel.Children[i]).StopScraping();
            }

            // Stop finish time calculation...
            if (CalculateProjectFinishTimeThread != null)
            {
                // Abort can throw; any exception is ignored so the rest of the shutdown still
                // runs.
                try { CalculateProjectFinishTimeThread.Abort(); CalculateProjectFinishTimeThread = null; }
                catch (Exception) { }
            }

            mainWindowLink.UnlockInputsAfterScrapingCompleted();
            mainWindowLink.SetMainWindowActionString("Waiting for action");

            // Aborted only on request, because when the monitor itself calls this method, it ends
            // its own thread afterward.
            if (AbortMonitoringThread && CheckIsScrapingFinishedThread != null)
            {
                try { CheckIsScrapingFinishedThread.Abort(); CheckIsScrapingFinishedThread = null; }
                catch (Exception) { }
            }
        }

        /// <summary>
        /// The arguments are increments added to the project counters, not totals. Progress is the
        /// scraped count divided by SessionOrganizationsTotal. It is forced to 100 when the queue
        /// is empty and the total is positive, and to 0 when both are zero.
        /// </summary>
        public void UpdateScrapingStats(int ScrapedOrganizationsCount = 0, int ScrapedPhotosCount = 0, int ScrapedReviewsCount = 0, int SkippedOrganizationsCount = 0)
        {
            if (ActualScrapingProject == null) { return; }

            ActualScrapingProject.Metrics_ScrapedOrganizationsCount += ScrapedOrganizationsCount;
            ActualScrapingProject.Metrics_ScrapedPhotosCount += ScrapedPhotosCount;
            ActualScrapingProject.Metrics_ScrapedReviewsCount += ScrapedReviewsCount;
            ActualScrapingProject.Metrics_SkippedOrganizationsCount += SkippedOrganizationsCount;

            int organizationsLeft = ActualScrapingProject.OrganizationsToScrapeBuffer.Count;
            int totalOrganizations = ActualScrapingProject.SessionOrganizationsTotal;
            double CurrentProgress = 0.0;

            if (organizationsLeft == 0 && totalOrganizations > 0)
            {
                CurrentProgress = 100.0;
            }
            else
            {
                int divider = totalOrganizations;
                // Avoids dividing by zero when the total is still 0 but the queue isn't empty.
                if(divider == 0) { divider = 1; }

                // The ratio is rounded to two decimals before scaling. For example, 7 of 30 gives
                // 0.2333, which rounds to 0.23 and shows about 23%.
                CurrentProgress = Math.Round((double)ActualScrapingProject.Metrics_ScrapedOrganizationsCount / divider, 2) * 100.0;
                if (organizationsLeft == 0 && totalOrganizations == 0)
                {
                    CurrentProgress = 0.0;
                }
            }

            if (totalOrganizations > 0)
            {

                TimeSpan InWorkSpan = DateTime.Now - ActualScrapingProject.ProjectDate;
                // Seconds since ProjectDate divided by the scraped count, or by 1 when nothing has
                // been scraped yet.
                double AverageTimePerOneOrganization = InWorkSpan.TotalSeconds / (ActualScrapingProject.Metrics_ScrapedOrganizationsCount > 0 ? ActualScrapingProject.Metrics_ScrapedOrganizationsCount : 1);

                double MinimalTime = 30.0;
                double CalculatedSecondsPerOrganization = 0.0;

                // A 30-second floor applies. For example, 600 s over 40 organizations is 15 s, so
                // 30 s is used instead; with 12 left in the queue, the estimate is 360 s, or 6
                // minutes.
                if (AverageTimePerOneOrganization > MinimalTime)
                {
                    CalculatedSecondsPerOrganization = AverageTimePerOneOrganization;
                }
                else
                {
                    CalculatedSecondsPerOrganization = MinimalTime;
                }

                // Remaining time is the seconds per organization times the items still queued. It
                // is only stored here, and the finish-time loop displays it.
                TimeSpan FinishTime = TimeSpan.FromSeconds(CalculatedSecondsPerOrganization * ActualScrapingProject.OrganizationsToScrapeBuffer.Count);
                ActualScrapingProject.ScrapingTimeLeftPeriod = FinishTime;
            }

            string ProgressBarText = String.Format("Progress: {0}% (Scraped: {1} organizations, {2} reviews, {3} photos | {4} org-s to scrape, {5} skipped);",
                CurrentProgress,
                ActualScrapingProject.Metrics_ScrapedOrganizationsCount,
                ActualScrapingProject.Metrics_ScrapedReviewsCount,
                ActualScrapingProject.Metrics_ScrapedPhotosCount,
                ActualScrapingProject.OrganizationsToScrapeBuffer.Count,
                ActualScrapingProject.Metrics_SkippedOrganizationsCount);

            // A blocking Invoke, because WPF controls can only be touched on the UI thread.
            mainWindowLink.Dispatcher.Invoke(new Action(() =>
            {
                mainWindowLink.OrganizationsScrapingProgressBarText.Text = ProgressBarText;
                mainWindowLink.OrganizationsScrapingProgressBar.Value = CurrentProgress;
            }));
        }

        /// <summary>
        /// Polls every five seconds until application shutdown or until StopScraping aborts the
        /// thread. Nothing is shown until the session total is positive.
        /// </summary>
        private void UpdateProjectFinishTimeThreadBody()
        {
            while(!CommonController.ShutDownApplication)
            {
                if(ActualScrapingProject.SessionOrganizationsTotal > 0)
                {
                    TimeSpan FinishTimeSpan = ActualScrapingProject.ScrapingTimeLeftPeriod;

                    // Five seconds are subtracted before display. For example, 2 h 3 min 40 s
                    // shows as "0 days 2 hours 3 min".
                    FinishTimeSpan = FinishTimeSpan.Add(new TimeSpan(0, 0, -5)); // Deduct additional time for loading web pages

                    // Over a minute shows days, hours and minutes. Otherwise the text depends on
                    // whether items are still queued and on whether the run has stopped.
                    if (FinishTimeSpan.TotalMinutes > 1)
                    {
                        string TimeLeftString = String.Format("Time left: {0} days {1} hours {2} min", FinishTimeSpan.Days, FinishTimeSpan.Hours, FinishTimeSpan.Minutes);
                        mainWindowLink.SetMainWindowActionString(TimeLeftString);
                    }
                    else if (ActualScrapingProject.OrganizationsToScrapeBuffer.Count > 0)
                    {
                        mainWindowLink.SetMainWindowActionString("Time left: calculating...");
                    }
                    else if (ActualScrapingProject.ProjectLaunchState == ProjectActualState.Stopped)
                    {
                        mainWindowLink.SetMainWindowActionString("Waiting for action");
                    }
                    else
                    {
                        mainWindowLink.SetMainWindowActionString("Almost done...");
                    }
                }

                System.Threading.Thread.Sleep(5000);
            }
        }

        /// <summary>
        /// Polls every five seconds. The completion path needs three things: the lookup has
        /// finished, the queue is empty, and no browser is still processing, which is checked on
        /// the UI thread. The limit path is checked on every pass, whatever the lookup state. Both
        /// paths call StopScraping on the UI thread, show a message and then abort this thread.
        /// </summary>
        public void CheckAllProcessesStoppedThreadBody()
        {
            while (!CommonController.ShutDownApplication)
            {
                if (organizationsLookupBrowser.IsOrganizationsLookupFinished)
                {
                    if (ActualScrapingProject.OrganizationsToScrapeBuffer.Count == 0)
                    {
                        try
                        {
                            // Checks if scraper threads processing are finished...
                            bool isAllSubprocessesFinished = true;
                            mainWindowLink.Dispatcher.Invoke(new Action(() =>
                            {
                                for (int i = 0; i < mainWindowLink.BrowsersListStackPanel.Children.Count; i++)
                                {
                                    if (((UIChromiumElement)mainWindowLink.BrowsersListStackPanel.Children[i]).IsOrganizationScrapingProcessing)
                                    {
                                        isAllSubprocessesFinished = false;
                                        // This return leaves only the lambda, which ends the scan
                                        // at the first busy browser.
                                        return;
                                    }
                                }
                            }));

                            if (isAllSubprocessesFinished)
                            {
                                mainWindowLink.Dispatcher.Invoke(new Action(() =>
                                {
                                    StopScraping();

                                    MessageBox.Show("Scraping completed", "Success", MessageBoxButton.OK, MessageBoxImage.Asterisk);
                                }));
                                // Aborting the current thread raises ThreadAbortException here.
                                // The catch below receives it and clears the field, and the
                                // runtime rethrows it at the end of the catch, which ends the
                                // thread.
                                CheckIsScrapingFinishedThread.Abort();
                                CheckIsScrapingFinishedThread = null;
                                break;
                            }
                        }
                        catch (Exception)
                        {
                            CheckIsScrapingFinishedThread = null;
                            break;
                        }
                    }
                }
                // Checked whether or not the lookup is finished, so the run stops at the limit.
                if (ActualScrapingProject.ScrapedOrganizationsBuffer.Count >= ActualScrapingProject.ProjectScraperProperties.OrganizationsToScrapeLimit)
                {
                    // Reached once the results buffer holds at least OrganizationsToScrapeLimit
                    // entries. For example, a limit of 50 stops the run on the first pass after
                    // the 50th result; a limit of 0 stops it on the very first pass.
                    mainWindowLink.Dispatcher.Invoke(new Action(() =>
                    {
                        StopScraping();

                        MessageBox.Show("Scraping completed", "Success", MessageBoxButton.OK, MessageBoxImage.Asterisk);
                    }));
                    // Not inside a try block, so the ThreadAbortException ends the thread and the
                    // return below doesn't run in the normal case.
                    CheckIsScrapingFinishedThread.Abort();
                    CheckIsScrapingFinishedThread = null;
                    return;
                }
                // Five-second poll interval, so completion or the limit is detected up to five
                // seconds late.
                System.Threading.Thread.Sleep(5000);
            }

        }
    }
}
