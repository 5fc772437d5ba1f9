using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Threading;
using System.Collections.ObjectModel;
using Newtonsoft.Json;
using System.IO;

namespace Google_Maps_Scraper_PRO.ORM
{
    /// <summary>
    /// Google Maps scraping project
    /// </summary>
    public class GMapsScrapingProject
    {
        /// <summary>
        /// Project dir path in the user's filesystem
        /// </summary>
        public string ProjectPath { get; set; }

        /// <summary>
        /// Project date
        /// </summary>
        public DateTime ProjectDate { get; set; }

        /// <summary>
        /// Time, when last organization was scraped from this project
        /// </summary>
		public DateTime LastOrganizationScrapedDateTime { get; set; }

        /// <summary>
        /// Last saved organization search request
        /// </summary>
        public string LastSavedOrganizationSearchRequest = "";

        /// <summary>
        /// Project launched state
        /// </summary>
        public ProjectActualState ProjectLaunchState = ProjectActualState.Stopped;

        /// <summary>
        /// Metrics - scraped organization count for this project
        /// </summary>
		public Int32 Metrics_ScrapedOrganizationsCount = 0;

        /// <summary>
        /// Metrics - scraped reviews count for this project
        /// </summary>
		public Int32 Metrics_ScrapedReviewsCount = 0;

        /// <summary>
        /// Metrics - scraped photos count for this project
        /// </summary>
        public Int32 Metrics_ScrapedPhotosCount = 0;

        /// <summary>
        /// Metrics - skipped organizations count for this project
        /// </summary>
        public Int32 Metrics_SkippedOrganizationsCount = 0;

        /// <summary>
        /// Task execution time left period
        /// </summary>
		[JsonIgnore]
        public TimeSpan ScrapingTimeLeftPeriod;

        /// <summary>
        /// Session - all organization to scrape for this project
        /// </summary>
        [JsonIgnore]
        public int SessionOrganizationsTotal { get => OrganizationsToScrapeBuffer.Count + Metrics_ScrapedOrganizationsCount + Metrics_SkippedOrganizationsCount; }

        /// <summary>
        /// Organizations to scrape buffer
        /// </summary>
        [JsonIgnore]
        public ConcurrentQueue<GMapsOrganizationToScrape> OrganizationsToScrapeBuffer = new ConcurrentQueue<GMapsOrganizationToScrape>();

        /// <summary>
        /// Skipped organizations buffer
        /// </summary>
        [JsonIgnore]
        public ConcurrentQueue<GMapsOrganizationToScrape> SkippedOrganizationsBuffer = new ConcurrentQueue<GMapsOrganizationToScrape>();

        /// <summary>
        /// Scraped organizations buffer
        /// </summary>
        [JsonIgnore]
        public ObservableCollection<GMapsScrapedOrganization> ScrapedOrganizationsBuffer = new ObservableCollection<GMapsScrapedOrganization>();

        /// <summary>
        /// Google Maps scraping project - scraper properties(used for task executor)
        /// </summary>
        public GMapsScraperProperties ProjectScraperProperties { get; set; }

        /// <summary>
        /// Path to the project's log file
        /// </summary>
        [JsonIgnore]
        public string LogFilePath { get { return $"{ProjectPath}/log.txt"; } }

        /// <summary>
		/// Path to the project's debug folder
		/// </summary>
        [JsonIgnore]
        public string AdditionalDebugFolder { get { return $"{ProjectPath}/debug"; } }

        /// <summary>
        /// Mutex for the log writing
        /// </summary>
        [JsonIgnore]
        private Mutex WriteToLogFileMutex = new Mutex();

        /// <summary>
        /// Mutex for the debugging mode
        /// </summary>
        [JsonIgnore]
        private Mutex WriteToDebugFolderMutex = new Mutex();

        /// <summary>
        /// Mutex for the project file
        /// </summary>
        [JsonIgnore]
        private Mutex SaveProjectFileMutex = new Mutex();

        /// <summary>
        /// The numeric values are explicit, so reordering the members does not change their values.
        /// </summary>
        public enum LogMessageType { Error = 0, Info = 1 }

        /// <summary>
        /// Save project properties JSON on HDD
        /// </summary>
        public void SaveOnHDD()
        {
            /* Guard checkpoint - block mutex */
            SaveProjectFileMutex.WaitOne();
            /* Save only project meta information file, not all projects scraped data(csv, emails, etc.) */
            try
            {
                // Fields marked JsonIgnore (the queues, the scraped-data collection and the
                // mutexes) are left out, so project.json holds only settings, counters, dates and
                // state, not scraped rows.
                var ProjectJSON = JsonConvert.SerializeObject(this, Formatting.Indented);
                // The project folder must already exist; this method never creates it.
                File.WriteAllText($"{ProjectPath}/project.json", ProjectJSON);
            }
            catch (System.Exception ex)
            {
                /* Do not sent crash report here, cause this issue can be a base for the another one eror */
                WriteToLogFile($"Cannot save project.json: {ex.Message}", LogMessageType.Error);
            }
            /* Guard checkpoint - release mutex */
            SaveProjectFileMutex.ReleaseMutex();
        }

        /// <summary>
        /// Write to this project log file
        /// </summary>
        /// <param name="LogMessageText"></param>
        /// <param name="MessageType"></param>
		public void WriteToLogFile(string LogMessageText, LogMessageType MessageType)
        {
            // Serializes appends from parallel scraping threads within this project object only;
            // the Mutex is unnamed, so another process or another instance of the project is not
            // excluded.
            WriteToLogFileMutex.WaitOne();
            try
            {
                // Stays empty only for a value outside the enum, giving a "[time|]" prefix.
                var LogMessageTypeText = "";
                if(MessageType == LogMessageType.Info)
                {
                    LogMessageTypeText = "Info";
                }
                if (MessageType == LogMessageType.Error)
                {
                    LogMessageTypeText = "Error";
                }

                //Common log format is: [{time}|{MessageType}]: {MessageText};
                //for example: [1/1/2022 12:12|info]: i'm goin for a walking in the forest.. ;
                var LogMessage = $"[{DateTime.Now}|{LogMessageTypeText}]: {LogMessageText};\r\n";
                // Creates log.txt on first use, but only if ProjectPath already exists; otherwise
                // the line is silently dropped.
                File.AppendAllText(LogFilePath, LogMessage);
            }
            catch (Exception)
            {
                /* No crash report here, to avoid chain errors */
            }
            // Released after the catch block so the mutex is freed even when the write throws; an
            // exception thrown before the try would skip this.
            WriteToLogFileMutex.ReleaseMutex();
        }

        /// <summary>
        /// Save additional page from the both preview search or page info parts, for any debug activities
        /// </summary>
        public void ExtendedDebugSavePageSource(string PageHTMLSource, string BuiltSearchRequest, string PageAddress, string AdditionalInformation)
        {
            // Release must happen on the thread that called WaitOne, because Mutex has thread
            // affinity; this method is synchronous, so that holds.
            WriteToDebugFolderMutex.WaitOne();
            try
            {
                if (!Directory.Exists(AdditionalDebugFolder))
                {
                    Directory.CreateDirectory(AdditionalDebugFolder);
                }
                // A fresh GUID per snapshot means repeated captures of the same page never
                // overwrite each other, and the folder count grows with every call.
                var PageDebugFolder = $"{AdditionalDebugFolder}/{Guid.NewGuid()}";
                // A newly generated GUID folder should not already exist; the check only avoids an
                // error if one does.
                if (!Directory.Exists(PageDebugFolder))
                {
                    Directory.CreateDirectory(PageDebugFolder);
                }
                // A null page source writes an empty file rather than throwing.
                File.WriteAllText($"{PageDebugFolder}/pagesource.html", PageHTMLSource);
                var PageInfoFilePath = $"{PageDebugFolder}/pagemeta.txt";
                var DebugPageInfo = new List<string>();
                DebugPageInfo.Add($"Page address: {PageAddress}");
                DebugPageInfo.Add($"Search request: {BuiltSearchRequest}");
                DebugPageInfo.Add($"Additional information: {AdditionalInformation}");
                // AppendAllLines creates pagemeta.txt with three lines; a GUID is unique, so there
                // is never earlier content to append to.
                File.AppendAllLines(PageInfoFilePath, DebugPageInfo);
            }
            catch(Exception)
            {
                /* No crash report here, to avoid chain errors */
            }
            // As with the log, any failure while writing a snapshot leaves a partial or empty GUID
            // folder behind and is never reported.
            WriteToDebugFolderMutex.ReleaseMutex();
        }
    }
}
