/*
 * Drives one embedded CefSharp browser from its own background thread. The thread loads pages
 * through the Dispatcher, waits for loading to end, and parses the page source with
 * HtmlAgilityPack. It acts on the page with small scripts that click or scroll elements named by
 * CSS selectors from ConfigtMe. The lookup thread walks the results of each keyword and GEO
 * request and queues places it has not met before, within the per-request and run limits. Scraping
 * threads dequeue places, read and filter each card, gather hours, links, photos, reviews and
 * website contacts, then save to disk, to the shared buffers and to the stats. The lookup's
 * IsOrganizationsLookupFinished flag and each scraper's IsOrganizationScrapingProcessing flag tell
 * when all work is done.
 */
using CefSharp;
using DORRELIX.ConfigtMe;
using Google_Maps_Scraper_PRO.Common;
using Google_Maps_Scraper_PRO.ORM;
using Google_Maps_Scraper_PRO.Scraper;
using HtmlAgilityPack;
using HtmlAgilityPack.CssSelectors;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows.Controls;

namespace Google_Maps_Scraper_PRO.UIElements
{
    /// <summary>
    /// One browser of a run. The lookup control turns the search requests into listings in the
    /// project's OrganizationsToScrapeBuffer; every other control takes listings from that queue,
    /// scrapes each listing's card and saves it into the project folder.
    /// </summary>
    public partial class UIChromiumElement : UserControl
    {
        /// <summary>
        /// A load that has not finished after 60 seconds is not an error; the thread just goes on
        /// after the wait.
        /// </summary>
        private const int PageLoadTimeoutSeconds = 60;
        /// <summary>
        /// Slept after every load, finished or timed out, so scripts on the page can draw the
        /// content before it is read.
        /// </summary>
        private const int PageSettleMilliseconds = 2500;
        private const int ActionSettleMilliseconds = 1500;
        /// <summary>
        /// A request is given up after three passes in a row that meet no new place id.
        /// </summary>
        private const int LookupPassesWithNothingNew = 3;
        private const int AutoZoomOutAttempts = 3;
        /// <summary>
        /// At most 15 scroll-and-read cycles for a listing's photos and for its reviews.
        /// </summary>
        private const int ScrollAttempts = 15;

        public MainWindow mainWindowLink { get; set; }
        public GMapsScraper ScraperLink { get; set; }
        /// <summary>
        /// Used only to label debug page copies as lookup or card pages.
        /// </summary>
        public bool IsOrganizationLookupControl { get; set; }
        /// <summary>
        /// Set by the lookup thread when it ends, even after an error; scraping threads read it
        /// from the run's lookup browser to know an empty queue is final.
        /// </summary>
        public bool IsOrganizationsLookupFinished { get; set; }
        /// <summary>
        /// True while this control holds or is taking a listing, false while it is idle or stopped.
        /// </summary>
        public bool IsOrganizationScrapingProcessing { get; set; }

        /// <summary>
        /// Written by StopScraping on the UI thread and read by the work thread, hence volatile.
        /// </summary>
        private volatile bool IsStopped = false;
        private Thread WorkThread;

        // Lookup state of the run
        private readonly HashSet<string> MetOrganizationIds = new HashSet<string>();
        /// <summary>
        /// Counts every new place met, skipped ones included, and gives SearchPositionNumberOverall
        /// 1, 2, 3 across all requests.
        /// </summary>
        private int RunPositionCounter = 0;
        /// <summary>
        /// Counts only queued places; it is compared with the run limit.
        /// </summary>
        private int RunQueuedCount = 0;

        private GMapsScrapingProject Project { get { return ScraperLink.ActualScrapingProject; } }
        private GMapsScraperProperties Properties { get { return Project.ProjectScraperProperties; } }

        public UIChromiumElement()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Runs the lookup on a new background thread; only the control chosen for lookup should
        /// get this call.
        /// </summary>
        public void SetupLookupForOrganizations()
        {
            StartWorkThread(LookupThreadBody);
        }

        /// <summary>
        /// Runs the scraping loop on a new background thread.
        /// </summary>
        public void SetupScrapeOrganizationsProcess()
        {
            StartWorkThread(ScrapeOrganizationsThreadBody);
        }

        /// <summary>
        /// Ends this control's loop at its next step.
        /// </summary>
        public void StopScraping()
        {
            // A page wait or a card scrape already under way is not interrupted; the loops check
            // the flag between steps.
            IsStopped = true;
            IsOrganizationScrapingProcessing = false;
        }

        /// <summary>
        /// Called right after the control is made, on the UI thread, before its browser is created:
        /// the browser gets its own request context with the "proxy" preference, and the login and
        /// password are given when the proxy asks for them.
        /// </summary>
        public void CEFSetProxy(string address, int port, string login, string password)
        {
            // A request context of its own makes the proxy apply to this browser only.
            RequestContext ProxyContext = new RequestContext();
            CONTROLS_BrowserObject.RequestContext = ProxyContext;
            Dictionary<string, object> ProxySettings = new Dictionary<string, object>();
            ProxySettings["mode"] = "fixed_servers";
            ProxySettings["server"] = string.Format("{0}:{1}", address, port);
            // RequestContext.SetPreference must run on the CEF UI thread, hence the task factory.
            // A failure is only logged, and the browser then runs without the proxy.
            Cef.UIThreadTaskFactory.StartNew(() =>
            {
                string Error;
                if (!ProxyContext.SetPreference("proxy", ProxySettings, out Error))
                {
                    mainWindowLink.AddLogEntry(string.Format("Cannot set the browser proxy: {0}", Error));
                }
            });
            CONTROLS_BrowserObject.RequestHandler = new ProxyAuthenticationHandler(login, password);
        }

        private class ProxyAuthenticationHandler : CefSharp.Handler.RequestHandler
        {
            private readonly string Login;
            private readonly string Password;

            public ProxyAuthenticationHandler(string Login, string Password)
            {
                this.Login = Login;
                this.Password = Password;
            }

            protected override bool GetAuthCredentials(IWebBrowser chromiumWebBrowser, IBrowser browser, string originUrl, bool isProxy, string host, int port, string realm, string scheme, IAuthCallback callback)
            {
                // Server logins and an empty login give no credentials; only a proxy challenge
                // gets the configured pair.
                if (!isProxy || string.IsNullOrEmpty(Login)) { return false; }
                callback.Continue(Login, Password);
                return true;
            }
        }

        /// <summary>
        /// IsStopped is cleared so a control can be started again after a stop.
        /// </summary>
        private void StartWorkThread(ThreadStart Body)
        {
            IsStopped = false;
            WorkThread = new Thread(Body);
            WorkThread.IsBackground = true;
            WorkThread.Start();
        }

        private bool IsWorkStopped()
        {
            return IsStopped || CommonController.ShutDownApplication;
        }

        #region Lookup

        private void LookupThreadBody()
        {
            try
            {
                // Keywords and GEOs are taken one per line, trimmed, with blank lines dropped.
                List<string> Keywords = NonEmptyLines(Properties.SearchKeyword);
                List<string> GEOs = NonEmptyLines(Properties.SearchGEO);
                List<string> SearchRequests = new List<string>();
                // For keywords cafe and bar with GEOs Berlin and Paris this gives cafe Berlin,
                // cafe Paris, bar Berlin, bar Paris, numbered 1 to 4 below. With no GEO lines each
                // keyword is a request alone.
                foreach (string Keyword in Keywords)
                {
                    if (GEOs.Count == 0) { SearchRequests.Add(Keyword); }
                    foreach (string GEO in GEOs) { SearchRequests.Add(string.Format("{0} {1}", Keyword, GEO)); }
                }

                // The run limit is checked between requests, so once it is reached no further
                // request is opened.
                for (int i = 0; i < SearchRequests.Count && !IsWorkStopped() && !IsRunLimitReached(); i++)
                {
                    mainWindowLink.AddLogEntry(string.Format("Organizations lookup: {0}", SearchRequests[i]));
                    LookupSearchRequest(SearchRequests[i], i + 1);
                }
            }
            catch (Exception ex)
            {
                // An exception ends the whole lookup; the remaining requests are not searched.
                ReportError("Organizations lookup error", ex);
            }

            // Set on every path, so scraping threads waiting on an empty queue can end.
            IsOrganizationsLookupFinished = true;
            Project.WriteToLogFile("Organizations lookup finished", GMapsScrapingProject.LogMessageType.Info);
            mainWindowLink.AddLogEntry("Organizations lookup finished");
        }

        private void LookupSearchRequest(string SearchRequest, int SearchRequestNumber)
        {
            string EscapedRequest = Uri.EscapeDataString(SearchRequest);
            // SearchInitialCoordinatesAndZoom is never null after LoadSettings, so "" picks the
            // template without coordinates. The request is URL-escaped before it fills the
            // template.
            string Address = Properties.SearchInitialCoordinatesAndZoom == ""
                ? string.Format(ConfigtMe.GetParam("URL_CONFIG", "organizations_page_lookup_url_no_initial_coordinates"), EscapedRequest, Properties.SearchLanguage)
                : string.Format(ConfigtMe.GetParam("URL_CONFIG", "organizations_page_lookup_url_with_initial_coordinates"), EscapedRequest, Properties.SearchInitialCoordinatesAndZoom, Properties.SearchLanguage);
            LoadPage(Address);

            if (Properties.SearchThisAreaAfterLookupButtonClick == "Yes")
            {
                Click("google_maps_canvas_search_this_area_button");
            }

            string RowSelector = ConfigtMe.GetParam("CSS_SELECTORS", "organizations_page_lookup_organization_row_selector");
            HtmlNode Page = ReadPage(SearchRequest, Address);
            // Zooms out at most three times, and only while auto-zoom is "Yes" and the list still
            // has no rows.
            for (int i = 0; i < AutoZoomOutAttempts && Properties.AutoZoomAfterSearch == "Yes" && Page.QuerySelectorAll(RowSelector).Count == 0; i++)
            {
                Click("google_maps_canvas_zoom_out_button");
                Page = ReadPage(SearchRequest, Address);
            }

            // Queued places of this request only, checked against the per-request limit.
            int RequestQueuedCount = 0;
            int PassesWithNothingNew = 0;
            while (!IsWorkStopped())
            {
                int MetBefore = MetOrganizationIds.Count;
                GMapsOrganizationsLookupAdditionResults Pass = AddOrganizationsFromPage(Page, SearchRequest, SearchRequestNumber, ref RequestQueuedCount);
                // Stops once the per-request or run limit is reached inside the pass.
                if (Pass.IsLookupFinished) { break; }
                // New ids include places filtered out, so a pass that met only skipped places
                // still counts as progress. Three passes in a row with no new id end the request.
                PassesWithNothingNew = MetOrganizationIds.Count == MetBefore ? PassesWithNothingNew + 1 : 0;
                if (PassesWithNothingNew >= LookupPassesWithNothingNew) { break; }

                // Uses the next-page button where the page has one, otherwise scrolls the last row
                // to make the list load more.
                if (Page.QuerySelector(ConfigtMe.GetParam("CSS_SELECTORS", "organizations_page_lookup_paginate_next_page_button")) != null)
                {
                    Click("organizations_page_lookup_paginate_next_page_button");
                }
                else
                {
                    Scroll("organizations_page_lookup_organization_row_selector");
                }
                Page = ReadPage(SearchRequest, Address);
            }
        }

        /// <summary>
        /// One pass over the rows of the result list.
        /// </summary>
        private GMapsOrganizationsLookupAdditionResults AddOrganizationsFromPage(HtmlNode Page, string SearchRequest, int SearchRequestNumber, ref int RequestQueuedCount)
        {
            // Checked before any row, so a request that starts at a limit queues nothing.
            GMapsOrganizationsLookupAdditionResults Results = new GMapsOrganizationsLookupAdditionResults();
            Results.IsLookupFinished = IsRequestLimitReached(RequestQueuedCount);
            foreach (HtmlNode Row in Page.QuerySelectorAll(ConfigtMe.GetParam("CSS_SELECTORS", "organizations_page_lookup_organization_row_selector")))
            {
                if (Results.IsLookupFinished || IsWorkStopped()) { break; }
                // Counts every row looked at, including places met before.
                Results.ObservedOrganizationsCount++;
                int QueuedBefore = RequestQueuedCount;
                Results.IsLookupFinished = ExtractOrganizationRow(Row, SearchRequest, SearchRequestNumber, ref RequestQueuedCount) == ExtractOrganizationsBlockResults.StopExtraction;
                // The counter's growth across the row is 1 when the place was queued and 0
                // otherwise.
                Results.AddedOrganizationsCount += RequestQueuedCount - QueuedBefore;
            }
            return Results;
        }

        private ExtractOrganizationsBlockResults ExtractOrganizationRow(HtmlNode Row, string SearchRequest, int SearchRequestNumber, ref int RequestQueuedCount)
        {
            // Relative hrefs are resolved against the Google home page, and entities such as &amp;
            // are decoded first.
            string Link = AbsoluteURL("https://www.google.com/", HtmlEntity.DeEntitize(Row.GetAttributeValue("href", "")));
            string OrganizationId = GetOrganizationIdFromLink(Link);
            // Add returns false for an id met before; such a row queues nothing, but the limit is
            // still checked below.
            if (MetOrganizationIds.Add(OrganizationId))
            {
                // The name block sits beside the link in the row, so it is looked for in the link's parent.
                string Name = Text(Row.ParentNode ?? Row, "organizations_page_lookup_organization_row_organizationname");
                // Falls back to the link's aria-label when the name block is missing or empty.
                if (Name == "") { Name = HtmlEntity.DeEntitize(Row.GetAttributeValue("aria-label", "")).Trim(); }

                GMapsOrganizationToScrape Organization = new GMapsOrganizationToScrape();
                Organization.DetectionDate = DateTime.Now;
                Organization.Name = Name;
                Organization.GMapsLink = Link;
                Organization.OrganizationId = OrganizationId;
                Organization.SearchRequest = SearchRequest;
                Organization.SearchRequestNumber = SearchRequestNumber;
                // Pre-increment, so the first place of the run gets position 1.
                Organization.SearchPositionNumberOverall = ++RunPositionCounter;

                string SkipReason = null;
                // A case-insensitive substring test; an empty filter lets every name through.
                if (!string.IsNullOrEmpty(Properties.FilterByNameSubstring) && Name.IndexOf(Properties.FilterByNameSubstring, StringComparison.OrdinalIgnoreCase) == -1)
                {
                    SkipReason = "the name does not contain the filter text";
                }
                else if (Properties.SkipDuplicatedCompanies == "Yes" && GMapsAllScrapedOrganizationsStorage.IsOrganizationScrapedBefore(Organization))
                {
                    SkipReason = "scraped before";
                }

                if (SkipReason != null)
                {
                    SkipOrganization(Organization, SkipReason, Name);
                }
                else
                {
                    // From here the scraping controls take the place; the counts and stats are
                    // raised only for queued places.
                    Project.OrganizationsToScrapeBuffer.Enqueue(Organization);
                    RequestQueuedCount++;
                    Interlocked.Increment(ref RunQueuedCount);
                    ScraperLink.UpdateScrapingStats();
                }
            }

            // Returned for a place met before too, so reaching a limit stops the pass at once.
            return IsRequestLimitReached(RequestQueuedCount) ? ExtractOrganizationsBlockResults.StopExtraction : ExtractOrganizationsBlockResults.ProcessExtraction;
        }

        private bool IsRequestLimitReached(int RequestQueuedCount)
        {
            // A per-request limit of 0 means no limit. For example, with 20 per request, the
            // request ends once 20 places are queued, unless the run limit comes first.
            return (Properties.OrganizationsToScrapeLimitPerGEOKEY > 0 && RequestQueuedCount >= Properties.OrganizationsToScrapeLimitPerGEOKEY) || IsRunLimitReached();
        }

        private bool IsRunLimitReached()
        {
            // The run limit has no "no limit" value: a limit of 0 counts as reached before the
            // first place.
            return RunQueuedCount >= Properties.OrganizationsToScrapeLimit;
        }

        /// <summary>
        /// The "0x…:0x…" feature id of a place link, the same in every search; the link without its
        /// query where the link has none.
        /// </summary>
        private static string GetOrganizationIdFromLink(string Link)
        {
            // A link holding !1s0x47a8:0x1b2c!8m2 gives 0x47a8:0x1b2c, the same for that place in
            // every search.
            Match FeatureId = Regex.Match(Link, @"0x[0-9a-fA-F]+:0x[0-9a-fA-F]+");
            if (FeatureId.Success) { return FeatureId.Value; }
            int QueryIndex = Link.IndexOf('?');
            return QueryIndex == -1 ? Link : Link.Substring(0, QueryIndex);
        }

        #endregion

        #region Scraping

        private void ScrapeOrganizationsThreadBody()
        {
            while (!IsWorkStopped())
            {
                // Set before the queue is read, so the finish check never sees an empty queue and
                // an idle browser while a listing is on its way here.
                IsOrganizationScrapingProcessing = true;
                GMapsOrganizationToScrape Organization;
                if (!Project.OrganizationsToScrapeBuffer.TryDequeue(out Organization))
                {
                    IsOrganizationScrapingProcessing = false;
                    if (ScraperLink.organizationsLookupBrowser.IsOrganizationsLookupFinished) { break; }
                    Thread.Sleep(1000);
                    continue;
                }

                try
                {
                    ScrapeOrganization(Organization);
                }
                catch (Exception ex)
                {
                    ReportError(string.Format("Cannot scrape organization {0} {1}", Organization.Name, Organization.GMapsLink), ex);
                    // A listing whose scrape threw is counted as skipped, and the loop moves on to
                    // the next one.
                    Project.SkippedOrganizationsBuffer.Enqueue(Organization);
                    ScraperLink.UpdateScrapingStats(SkippedOrganizationsCount: 1);
                }
                IsOrganizationScrapingProcessing = false;
            }
            // Cleared again on exit, so a stop in mid-loop does not leave the control marked busy.
            IsOrganizationScrapingProcessing = false;
        }

        private void ScrapeOrganization(GMapsOrganizationToScrape Organization)
        {
            string Request = Organization.SearchRequest;
            LoadPage(Organization.GMapsLink);
            string MainSelector = ConfigtMe.GetParam("CSS_SELECTORS", "organization_card_page_main_element");
            HtmlNode Page = ReadPage(Request, Organization.GMapsLink);
            // Waits up to ten more reads, one second apart, for the card's main element after the
            // load.
            for (int i = 0; i < 10 && Page.QuerySelector(MainSelector) == null; i++)
            {
                Thread.Sleep(1000);
                Page = ReadPage(Request, Organization.GMapsLink);
            }
            if (Page.QuerySelector(MainSelector) == null)
            {
                throw new Exception("The organization card did not load");
            }

            GMapsScrapedOrganization Scraped = new GMapsScrapedOrganization(Project);
            Scraped.EntryScrapedDateTime = DateTime.Now;
            Scraped.SearchRequest = Request;
            Scraped.GMapsLink = Organization.GMapsLink;
            Scraped.SearchRequestNumber = Organization.SearchRequestNumber;
            Scraped.SearchPositionNumberOverall = Organization.SearchPositionNumberOverall;
            Scraped.OrganizationGMapsId = Organization.OrganizationId;
            // A new GUID at every scrape, so a place scraped in two runs gets two GUIDs while
            // OrganizationGMapsId stays the same.
            Scraped.OrganizationGUID = Guid.NewGuid().ToString();

            // The card's name wins; the name from the result list is the fallback.
            Scraped.OrganizationName = FirstNonEmpty(Text(Page, "organization_card_page_name_element"), Organization.Name);
            // The element text and its aria-label are searched together. From 4,5 (1.234) the rate
            // becomes 4.5 and the reviews count becomes 1234 after OnlyDigits.
            string RateText = Text(Page, "organization_card_page_rate_element") + " " + Attribute(Page, "organization_card_page_rate_element", "aria-label");
            Match Rate = Regex.Match(RateText, @"\d+([.,]\d+)?");
            Scraped.RateStars = Rate.Success ? Rate.Value.Replace(',', '.') : "";
            Match ReviewsCount = Regex.Match(RateText, @"\(([\d\s.,\u00a0\u202f]+)\)");
            Scraped.ReviewsTotalCount = OnlyDigits(ReviewsCount.Success ? ReviewsCount.Groups[1].Value : Text(Page, "organization_card_page_show_all_reviews_total_count_nodes"));
            // The first of three price selectors that yields text.
            Scraped.PricePolicy = FirstNonEmpty(Text(Page, "organization_card_page_price_element_selectors"), Text(Page, "organization_card_page_price_element_direct_reserve_selector_1"), Text(Page, "organization_card_page_price_element_direct_reserve_selector_2"));
            Scraped.OrganizationCategory = Text(Page, "organization_card_page_category_row_element");
            Scraped.OrganizationAddress = Text(Page, "organization_card_page_address_element");
            Scraped.OrganizationLocatedInInformation = Text(Page, "organization_card_page_locatedin_element");
            Scraped.OrganizationWebsite = Attribute(Page, "organization_card_page_website_element", "href");
            Scraped.OrganizationPhoneNr = Text(Page, "organization_card_page_phone_element");
            Scraped.OrganizationPlusCode = Text(Page, "organization_card_page_pluscode_element");
            Scraped.OrganizationShortDescription = Text(Page, "organization_card_page_short_description");
            Scraped.RestaurantMenuURL = Attribute(Page, "organization_card_page_menu_url_restaurants", "href");

            string PageText = HtmlEntity.DeEntitize(Page.InnerText);
            // The closed phrases come from config as a comma-separated list; any of them found
            // anywhere in the page text marks the place closed.
            Scraped.IsTemporarilyClosed = ConfigtMe.GetParam("CSS_SELECTORS", "organization_card_page_workinghours_temporarily_closed_strings")
                .Split(',').Any(Closed => Closed.Trim() != "" && PageText.Contains(Closed.Trim())) ? "Yes" : "No";

            List<string> LoadTimesByDay = new List<string>();
            foreach (HtmlNode Day in Page.QuerySelectorAll(ConfigtMe.GetParam("CSS_SELECTORS", "organization_card_page_popular_load_times_byday")))
            {
                IEnumerable<string> Hours = Day.QuerySelectorAll(ConfigtMe.GetParam("CSS_SELECTORS", "organization_card_page_popular_load_times_hourblock"))
                    .Select(Hour => HtmlEntity.DeEntitize(Hour.GetAttributeValue("aria-label", "")).Trim()).Where(Hour => Hour != "");
                // Days are numbered by position, giving for example Day 1: label, label; Day 2:
                // ..., not by the weekday's name.
                LoadTimesByDay.Add(string.Format("Day {0}: {1}", LoadTimesByDay.Count + 1, string.Join(", ", Hours)));
            }
            Scraped.PopularLoadTimes = string.Join("; ", LoadTimesByDay);

            string LoadedAddress = CurrentAddress();
            // Tries the !3d…!4d… pair first, then @lat,lng; …!3d52.52!4d13.40 gives latitude 52.52
            // and longitude 13.40.
            Match Coordinates = Regex.Match(LoadedAddress, @"!3d(-?\d+(?:\.\d+)?)!4d(-?\d+(?:\.\d+)?)");
            if (!Coordinates.Success) { Coordinates = Regex.Match(LoadedAddress, @"@(-?\d+(?:\.\d+)?),(-?\d+(?:\.\d+)?)"); }
            Scraped.CoordinatesLatitude = Coordinates.Success ? Coordinates.Groups[1].Value : "";
            Scraped.CoordinatesLongitude = Coordinates.Success ? Coordinates.Groups[2].Value : "";

            string HeadingImage = Attribute(Page, "organization_card_page_heading_image", "src");
            // The heading image is downloaded now and written into the listing's folder when the
            // listing is saved.
            if (HeadingImage != "") { Scraped.HeadingImage = new DownloadedMediaResource(AbsoluteURL(Organization.GMapsLink, HeadingImage)); }

            // The filters that the card alone decides are checked before the slower steps.
            string SkipReason = GetSkipReason(Scraped);
            if (SkipReason != null)
            {
                SkipOrganization(Organization, SkipReason, Scraped.OrganizationName);
                return;
            }

            Scraped.OrganizationWorkTime = Text(Page, "organization_card_page_workinghours_element_version_1");
            // When the card shows no hours text but has the hours button, the button is clicked
            // and the opened view is read.
            if (Scraped.OrganizationWorkTime == "" && Page.QuerySelector(ConfigtMe.GetParam("CSS_SELECTORS", "organization_card_page_workinghours_element_version_2")) != null)
            {
                Click("organization_card_page_workinghours_element_version_2");
                HtmlNode HoursPage = ReadPage(Request, Organization.GMapsLink);
                // HoursPage is the view after the click, and Page is the card read before it; the
                // button's own label and text are the fallbacks.
                Scraped.OrganizationWorkTime = FirstNonEmpty(Text(HoursPage, "organization_card_page_workinghours_element_version_1"), Attribute(Page, "organization_card_page_workinghours_element_version_2", "aria-label"), Text(Page, "organization_card_page_workinghours_element_version_2"));
                // The hours opened a page of their own when the card's name is gone.
                if (HoursPage.QuerySelector(ConfigtMe.GetParam("CSS_SELECTORS", "organization_card_page_name_element")) == null)
                {
                    Click("organization_card_page_navigation_back_to_page_version_1");
                }
            }

            // The share dialog gives the share URL, and its last path segment becomes the share
            // ID; …/abc/ gives abc.
            Click("organization_card_page_share_button");
            Scraped.OrganizationShareURL = Attribute(ReadPage(Request, Organization.GMapsLink), "organization_card_page_share_organization_url_input", "value");
            Scraped.OrganizationShareID = Scraped.OrganizationShareURL.TrimEnd('/').Split('/').Last();
            // Index 1 clicks the second tab header, the embed tab, whose input holds the embed
            // code.
            Click("organization_card_page_embed_map_tabitem_headers", 1);
            Scraped.OrganizationEmbedMapContent = Attribute(ReadPage(Request, Organization.GMapsLink), "organization_card_page_embed_map_url_input", "value");
            Click("organization_card_page_back_from_embedding_modal");

            // Sums the listing photos and the review photos for the stats.
            int ScrapedPhotosCount = 0;
            if (Properties.ScrapeOrganizationPhotos == "Yes")
            {
                ScrapedPhotosCount += ScrapeOrganizationPhotos(Scraped);
            }
            if (Properties.ScrapeOrganizationReviews == "Yes")
            {
                ScrapedPhotosCount += ScrapeOrganizationReviews(Scraped);
            }
            if (Properties.ScrapeEmailAndSocialMediaLinks == "Yes" && Scraped.OrganizationWebsite != "")
            {
                ScrapeWebsite(Scraped);
            }

            Scraped.CheckNullFields();
            Scraped.SaveONHDD();
            // Invoke waits, so the listing is in the buffer before the store, the project file and
            // the stats are updated.
            mainWindowLink.Dispatcher.Invoke(new Action(() =>
            {
                // The on-the-fly exporter copies the buffer under the same lock.
                lock (Project.ScrapedOrganizationsBuffer) { Project.ScrapedOrganizationsBuffer.Add(Scraped); }
            }));
            GMapsAllScrapedOrganizationsStorage.AddScrapedOrganization(Scraped);
            Project.LastOrganizationScrapedDateTime = DateTime.Now;
            Project.LastSavedOrganizationSearchRequest = Request;
            Project.SaveOnHDD();
            // Scraped listings, downloaded photos and kept reviews are added to the run's stats.
            ScraperLink.UpdateScrapingStats(1, ScrapedPhotosCount, Scraped.OrganizationScrapedReviews.Count);

            string Saved = string.Format("Organization scraped: {0} ({1})", Scraped.OrganizationName, Scraped.GMapsLink);
            Project.WriteToLogFile(Saved, GMapsScrapingProject.LogMessageType.Info);
            mainWindowLink.AddLogEntry(Saved);
        }

        /// <summary>
        /// Puts the listing among the skipped ones, with the reason in the project log.
        /// </summary>
        private void SkipOrganization(GMapsOrganizationToScrape Organization, string SkipReason, string Name)
        {
            Project.SkippedOrganizationsBuffer.Enqueue(Organization);
            Project.WriteToLogFile(string.Format("Organization skipped ({0}): {1} {2}", SkipReason, Name, Organization.GMapsLink), GMapsScrapingProject.LogMessageType.Info);
            ScraperLink.UpdateScrapingStats(SkippedOrganizationsCount: 1);
        }

        /// <summary>
        /// Why the listing is left out by the rate, address and reviews filters; null to keep it.
        /// </summary>
        private string GetSkipReason(GMapsScrapedOrganization Scraped)
        {
            if (Properties.FilterOrganizationsByRateBehavior == "Yes")
            {
                // An unparsable or empty rate counts as 0. With From 4 and To 5, a place without a
                // rate is skipped, and so is one rated 3.9.
                double Rate = 0;
                double.TryParse(Scraped.RateStars, NumberStyles.Float, CultureInfo.InvariantCulture, out Rate);
                if (Rate < Properties.FilterOrganizationsByRateFrom || Rate > Properties.FilterOrganizationsByRateTo)
                {
                    return string.Format("rate {0} is outside {1}..{2}", Scraped.RateStars, Properties.FilterOrganizationsByRateFrom, Properties.FilterOrganizationsByRateTo);
                }
            }
            // A case-insensitive substring test on the card's address; an empty filter keeps every
            // place.
            if (!string.IsNullOrEmpty(Properties.FilterByAddressSubstring) && Scraped.OrganizationAddress.IndexOf(Properties.FilterByAddressSubstring, StringComparison.OrdinalIgnoreCase) == -1)
            {
                return "the address does not contain the filter text";
            }
            // Both an unread count ("") and a count of "0" mean no reviews.
            if (Properties.SkipCompaniesWithoutReviews == "Yes" && (Scraped.ReviewsTotalCount == "" || Scraped.ReviewsTotalCount == "0"))
            {
                return "no reviews";
            }
            return null;
        }

        /// <returns>The count of photos downloaded.</returns>
        private int ScrapeOrganizationPhotos(GMapsScrapedOrganization Scraped)
        {
            Click("organization_card_page_show_all_images_button");
            List<string> PhotoURLs = new List<string>();
            for (int i = 0; i < ScrollAttempts && !IsWorkStopped(); i++)
            {
                int FoundBefore = PhotoURLs.Count;
                HtmlNode Page = ReadPage(Scraped.SearchRequest, Scraped.GMapsLink);
                // Each pass reads every distinct photo URL now on the page and replaces the list;
                // only style url(...) values count.
                PhotoURLs = Page.QuerySelectorAll(ConfigtMe.GetParam("CSS_SELECTORS", "organization_card_page_image_block_with_background_data"))
                    .Select(Node => StyleURL(Node, Scraped.GMapsLink)).Where(URL => URL != "").Distinct().ToList();
                // Stops at the limit, or when a pass after the first finds no more URLs than the
                // one before.
                if (IsLimitReached(PhotoURLs.Count, Properties.OrganizationPhotosToScrapeLimit) || (i > 0 && PhotoURLs.Count == FoundBefore)) { break; }
                Scroll("organization_card_page_scroll_images_down_image_element");
            }

            // Limit turns 0 into no limit; the photos are downloaded one after another right here.
            foreach (string PhotoURL in PhotoURLs.Take(Limit(Properties.OrganizationPhotosToScrapeLimit)))
            {
                Scraped.OrganizationScrapedPhotos.Add(new DownloadedMediaResource(PhotoURL));
            }
            Click("organization_card_page_back_from_photos_to_card_button");
            // Counts the resources created, including any whose download failed.
            return Scraped.OrganizationScrapedPhotos.Count;
        }

        /// <returns>The count of review photos downloaded.</returns>
        private int ScrapeOrganizationReviews(GMapsScrapedOrganization Scraped)
        {
            Click("organization_card_page_show_all_reviews_button");
            string ReviewsSelector = ConfigtMe.GetParam("CSS_SELECTORS", "organization_card_page_review_nodes_all");
            HtmlNode Page = ReadPage(Scraped.SearchRequest, Scraped.GMapsLink);
            // Scrolls until the review limit, 15 scrolls, or a scroll that loads no more reviews.
            for (int i = 0; i < ScrollAttempts && !IsWorkStopped() && !IsLimitReached(Page.QuerySelectorAll(ReviewsSelector).Count, Properties.ReviewsLimitPerOneOrganization); i++)
            {
                int FoundBefore = Page.QuerySelectorAll(ReviewsSelector).Count;
                Scroll("organization_card_page_scroll_reviews_down_review_element");
                Page = ReadPage(Scraped.SearchRequest, Scraped.GMapsLink);
                if (Page.QuerySelectorAll(ReviewsSelector).Count == FoundBefore) { break; }
            }
            // Every expand button is clicked before the final read, so long reviews give their
            // full text.
            ClickAll("organization_card_page_review_expand_reviews_button");
            Page = ReadPage(Scraped.SearchRequest, Scraped.GMapsLink);

            int ReviewPhotosCount = 0;
            foreach (HtmlNode ReviewNode in Page.QuerySelectorAll(ReviewsSelector))
            {
                // The limit counts kept reviews only; reviews dropped as too short do not use it
                // up.
                if (IsLimitReached(Scraped.OrganizationScrapedReviews.Count, Properties.ReviewsLimitPerOneOrganization)) { break; }

                GMapsOrganizationScrapedReview Review = new GMapsOrganizationScrapedReview();
                Review.ReviewText = Text(ReviewNode, "organization_card_page_reviews_review_text");
                // A review shorter than the minimum is dropped; a minimum of 0 keeps every review,
                // empty ones too.
                if (Review.ReviewText.Length < Properties.ReviewMinLengthToScrape) { continue; }
                Review.ReviewId = ReviewNode.GetAttributeValue(ConfigtMe.GetParam("ATTR_CONFIG", "organization_card_page_review_id_attribute"), "");
                Review.ReviewerName = Text(ReviewNode, "organization_card_page_review_reviewer_name");
                Review.ReviewerProfileLink = Attribute(ReviewNode, "organization_card_page_review_reviewer_profile_link", "href");
                Review.ReviewDate = Text(ReviewNode, "organization_card_page_reviews_review_date");
                Review.ReviewerAvatarURL = Attribute(ReviewNode, "organization_card_page_reviews_reviewer_photo", "src");
                Review.ReviewerShortStats = Text(ReviewNode, "organization_card_page_reviews_reviewer_total_reviews_count");
                // From Local Guide · 1,234 reviews the match is 1,234, which OnlyDigits turns into
                // 1234.
                Match ReviewerReviews = Regex.Match(Review.ReviewerShortStats, @"\d[\d.,\s]*");
                Review.ReviewerReviewsCount = ReviewerReviews.Success ? OnlyDigits(ReviewerReviews.Value) : "";
                Review.ReviewRateStars = Attribute(ReviewNode, "organization_card_page_reviews_review_stars", "aria-label");
                Review.ReviewThumbsUpValue = Text(ReviewNode, "organization_card_page_reviews_thumbsup_cell");

                if (Properties.ScrapeReviewPhotos == "Yes")
                {
                    // Up to ReviewPhotosToScrapeLimit distinct photos per review, 0 meaning all,
                    // each downloaded at once.
                    foreach (string PhotoURL in ReviewNode.QuerySelectorAll(ConfigtMe.GetParam("CSS_SELECTORS", "organization_card_page_reviews_review_photos"))
                        .Select(Node => StyleURL(Node, Scraped.GMapsLink)).Where(URL => URL != "").Distinct().Take(Limit(Properties.ReviewPhotosToScrapeLimit)))
                    {
                        Review.ReviewPhotos.Add(new DownloadedMediaResource(PhotoURL));
                        ReviewPhotosCount++;
                    }
                }
                Scraped.OrganizationScrapedReviews.Add(Review);
            }
            // Only review photos are counted here; the review count is read from the listing by
            // the caller.
            return ReviewPhotosCount;
        }

        /// <summary>
        /// The email, the website's phone and the social links, from the website's main page and
        /// its contacts page.
        /// </summary>
        private void ScrapeWebsite(GMapsScrapedOrganization Scraped)
        {
            string Website = Scraped.OrganizationWebsite.StartsWith("http", StringComparison.OrdinalIgnoreCase) ? Scraped.OrganizationWebsite : "http://" + Scraped.OrganizationWebsite;
            List<HtmlNode> Pages = new List<HtmlNode>();
            // If the main page fails, no pages are kept and every field below becomes "". If only
            // the contacts page fails, the main page is still used.
            try
            {
                HtmlNode MainPage = DownloadWebsitePage(Website);
                Pages.Add(MainPage);

                HtmlNode ContactsLink = MainPage.QuerySelector(ConfigtMe.GetParam("CSS_SELECTORS", "organization_website_contacts_page_link"));
                // The dedicated contacts selector wins. Otherwise each listed word, for example
                // "contact" from the default "contact,about", fills the anyword selector until one
                // matches.
                foreach (string Substring in (Properties.ContactsPageURLSubstrings ?? "").Split(','))
                {
                    if (ContactsLink != null) { break; }
                    if (Substring.Trim() == "") { continue; }
                    ContactsLink = MainPage.QuerySelector(string.Format(ConfigtMe.GetParam("CSS_SELECTORS", "organization_website_contacts_page_link_anyword"), Substring.Trim()));
                }
                if (ContactsLink != null)
                {
                    // A relative contacts href is resolved against the website address.
                    Scraped.OrganizationContactPageAddress = AbsoluteURL(Website, HtmlEntity.DeEntitize(ContactsLink.GetAttributeValue("href", "")));
                    Pages.Add(DownloadWebsitePage(Scraped.OrganizationContactPageAddress));
                }
            }
            catch (Exception ex)
            {
                Project.WriteToLogFile(string.Format("Cannot read website {0}: {1}", Website, ex.Message), GMapsScrapingProject.LogMessageType.Error);
            }

            // Links of the main page come before those of the contacts page, so the main page wins
            // when both have a match.
            List<string> Links = Pages.SelectMany(Page => Page.QuerySelectorAll(ConfigtMe.GetParam("CSS_SELECTORS", "any_a_href_element")))
                .Select(Link => HtmlEntity.DeEntitize(Link.GetAttributeValue("href", "")).Trim()).ToList();
            string MailLink = FirstLink(Links, "mailto:");
            if (MailLink != "")
            {
                Scraped.OrganizationEmail = MailLink.Substring("mailto:".Length).Split('?')[0];
            }
            else
            {
                // Without a mailto link, the first address-like text in the pages' visible text is
                // used.
                Match Email = Regex.Match(string.Join(" ", Pages.Select(Page => HtmlEntity.DeEntitize(Page.InnerText))), @"[A-Za-z0-9._%+-]+@[A-Za-z0-9.-]+\.[A-Za-z]{2,}");
                Scraped.OrganizationEmail = Email.Success ? Email.Value : "";
            }
            string PhoneLink = FirstLink(Links, "tel:");
            Scraped.OrganizationPhoneNr_FromTheWebsite = PhoneLink == "" ? "" : PhoneLink.Substring("tel:".Length);
            Scraped.OrganizationFacebook = FirstLink(Links, "facebook.com");
            Scraped.OrganizationInstagram = FirstLink(Links, "instagram.com");
            Scraped.OrganizationTwitter = FirstNonEmpty(FirstLink(Links, "twitter.com"), FirstLink(Links, "//x.com"), FirstLink(Links, ".x.com"));
            Scraped.OrganizationLinkedIn = FirstLink(Links, "linkedin.com");
            Scraped.OrganizationYoutube = FirstLink(Links, "youtube.com");
            // "yelp." and "tripadvisor." match those sites under any country domain.
            Scraped.OrganizationYelpAddress = FirstLink(Links, "yelp.");
            Scraped.OrganizationTripAdvisorAddress = FirstLink(Links, "tripadvisor.");
            Scraped.WebsiteSkypeAddress = FirstLink(Links, "skype:");
            Scraped.WebsiteTelegram = FirstLink(Links, "t.me/");
            Scraped.OrganizationTikTok = FirstLink(Links, "tiktok.com");
        }

        private static string FirstLink(List<string> Links, string Part)
        {
            // Case-insensitive; gives the first matching link in page order, or "" when none
            // matches.
            return Links.FirstOrDefault(Link => Link.IndexOf(Part, StringComparison.OrdinalIgnoreCase) != -1) ?? "";
        }

        private static HtmlNode DownloadWebsitePage(string Address)
        {
            using (WebClient Client = new WebClient())
            {
                // Pages are decoded as UTF-8 whatever charset they declare.
                Client.Encoding = System.Text.Encoding.UTF8;
                Client.Headers.Add(HttpRequestHeader.UserAgent, CommonController.CrawlerUserAgent);
                if (CommonController.ProxyServer != null) { Client.Proxy = CommonController.ProxyServer; }
                HtmlDocument Document = new HtmlDocument();
                Document.LoadHtml(Client.DownloadString(Address));
                return Document.DocumentNode;
            }
        }

        #endregion

        #region Browser steps

        /// <summary>
        /// Loads the address and waits until it has loaded; a cookies confirmation page in between
        /// is accepted first.
        /// </summary>
        private void LoadPage(string Address)
        {
            // The browser control belongs to the UI thread, so Load is dispatched there while this
            // thread waits for the load to end.
            WaitForLoading(() => Dispatcher.Invoke(new Action(() => CONTROLS_BrowserObject.Load(Address))), PageLoadTimeoutSeconds);
            // A cookies confirmation page is recognised by a configured substring in the loaded
            // address.
            if (CurrentAddress().Contains(ConfigtMe.GetParam("SUBSTRINGS", "google_maps_accept_cookies_page_detection_substring")))
            {
                // The confirmation gets a quarter of the timeout, 15 seconds.
                WaitForLoading(() => Click("google_maps_accept_cookies_confirm_button"), PageLoadTimeoutSeconds / 4);
            }
        }

        private void WaitForLoading(Action StartLoading, int TimeoutSeconds)
        {
            using (ManualResetEventSlim Loaded = new ManualResetEventSlim(false))
            {
                // The handler is attached before loading starts, so a quick load cannot finish
                // unseen. A timeout ends the wait without an error.
                EventHandler<LoadingStateChangedEventArgs> Handler = (sender, args) => { if (!args.IsLoading) { Loaded.Set(); } };
                CONTROLS_BrowserObject.LoadingStateChanged += Handler;
                StartLoading();
                Loaded.Wait(TimeSpan.FromSeconds(TimeoutSeconds));
                CONTROLS_BrowserObject.LoadingStateChanged -= Handler;
            }
            Thread.Sleep(PageSettleMilliseconds);
        }

        private string CurrentAddress()
        {
            // The address is read on the UI thread; a null address becomes "", so callers can use
            // Contains and regex on it.
            return Dispatcher.Invoke(() => CONTROLS_BrowserObject.Address) ?? "";
        }

        /// <summary>
        /// The page source, parsed; in debug mode a copy goes to the project's debug folder.
        /// </summary>
        private HtmlNode ReadPage(string SearchRequest, string Address)
        {
            // RunSync blocks this work thread, not the UI thread, until the source arrives; a null
            // source becomes an empty page.
            string Source = AsyncHelpers.RunSync(() => CONTROLS_BrowserObject.GetSourceAsync()) ?? "";
            if (Properties.DebugModeSaveAdditionalData == "Yes")
            {
                Project.ExtendedDebugSavePageSource(Source, SearchRequest, Address, IsOrganizationLookupControl ? "Organizations lookup page" : "Organization page");
            }
            HtmlDocument Document = new HtmlDocument();
            Document.LoadHtml(Source);
            return Document.DocumentNode;
        }

        private string RunScript(string Script)
        {
            JavascriptResponse Response = AsyncHelpers.RunSync(() => CONTROLS_BrowserObject.EvaluateScriptAsync(Script));
            // A failed script or a null result gives "".
            return Response.Success && Response.Result != null ? Response.Result.ToString() : "";
        }

        private void Click(string SelectorName, int Index = 0)
        {
            // Index picks the nth match; a missing element is simply not clicked, and the pause is
            // taken either way.
            RunScript(string.Format("(function() {{ var e = document.querySelectorAll({0})[{1}]; if (e) {{ e.click(); return true; }} return false; }})();", SelectorLiteral(SelectorName), Index));
            Thread.Sleep(ActionSettleMilliseconds);
        }

        private void ClickAll(string SelectorName)
        {
            RunScript(string.Format("(function() {{ var e = document.querySelectorAll({0}); e.forEach(function(n) {{ n.click(); }}); return e.length; }})();", SelectorLiteral(SelectorName)));
            Thread.Sleep(ActionSettleMilliseconds);
        }

        /// <summary>
        /// Scrolls the last element the selector finds into view, which makes its list load more.
        /// </summary>
        private void Scroll(string SelectorName)
        {
            RunScript(string.Format("(function() {{ var e = document.querySelectorAll({0}); if (e.length) {{ e[e.length - 1].scrollIntoView(); }} return e.length; }})();", SelectorLiteral(SelectorName)));
            Thread.Sleep(ActionSettleMilliseconds);
        }

        private static string SelectorLiteral(string SelectorName)
        {
            // Serialising the selector gives a quoted JavaScript string literal, with quotes and
            // backslashes in it escaped.
            return JsonConvert.SerializeObject(ConfigtMe.GetParam("CSS_SELECTORS", SelectorName));
        }

        #endregion

        #region Page reading helpers

        /// <summary>
        /// The text of the first node the configured selector finds, or "".
        /// </summary>
        private static string Text(HtmlNode Root, string SelectorName)
        {
            HtmlNode Node = Root.QuerySelector(ConfigtMe.GetParam("CSS_SELECTORS", SelectorName));
            // The text is decoded from entities and trimmed; a missing node gives "".
            return Node == null ? "" : HtmlEntity.DeEntitize(Node.InnerText).Trim();
        }

        /// <summary>
        /// An attribute of the first node the configured selector finds, or "".
        /// </summary>
        private static string Attribute(HtmlNode Root, string SelectorName, string AttributeName)
        {
            HtmlNode Node = Root.QuerySelector(ConfigtMe.GetParam("CSS_SELECTORS", SelectorName));
            // A missing node and a missing attribute both give "".
            return Node == null ? "" : HtmlEntity.DeEntitize(Node.GetAttributeValue(AttributeName, "")).Trim();
        }

        /// <summary>
        /// The url(...) of a node's style, made absolute.
        /// </summary>
        private static string StyleURL(HtmlNode Node, string BaseAddress)
        {
            Match URL = Regex.Match(HtmlEntity.DeEntitize(Node.GetAttributeValue("style", "")), @"url\(\s*[""']?([^""')]+)");
            return URL.Success ? AbsoluteURL(BaseAddress, URL.Groups[1].Value.Trim()) : "";
        }

        private static string AbsoluteURL(string BaseAddress, string Link)
        {
            Uri Absolute;
            return Uri.TryCreate(new Uri(BaseAddress), Link, out Absolute) ? Absolute.ToString() : Link;
        }

        private static string FirstNonEmpty(params string[] Values)
        {
            // Both null and "" are passed over; with nothing left the result is "".
            return Values.FirstOrDefault(Value => !string.IsNullOrEmpty(Value)) ?? "";
        }

        private static string OnlyDigits(string Value)
        {
            return new string(Value.Where(char.IsDigit).ToArray());
        }

        private static List<string> NonEmptyLines(string Value)
        {
            // Splits on both \r and \n, so Windows and Unix line ends give the same lines.
            return (Value ?? "").Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries).Select(Line => Line.Trim()).Where(Line => Line != "").ToList();
        }

        /// <summary>
        /// A limit of 0 means no limit.
        /// </summary>
        private static int Limit(int Value)
        {
            return Value > 0 ? Value : int.MaxValue;
        }

        private static bool IsLimitReached(int Count, int LimitValue)
        {
            // A count of 5 with limit 5 is reached; with limit 0 the bound is int.MaxValue, so it
            // is never reached.
            return Count >= Limit(LimitValue);
        }

        #endregion

        /// <summary>
        /// The error is written to the project log and the window's log and sent as a crash report
        /// under "SCRAPER"; the caller decides whether work goes on.
        /// </summary>
        private void ReportError(string Message, Exception ex)
        {
            Project.WriteToLogFile(string.Format("{0}: {1}", Message, ex.Message), GMapsScrapingProject.LogMessageType.Error);
            mainWindowLink.AddLogEntry(string.Format("{0}: {1}", Message, ex.Message));
            APICrashReporter.SendCrashReport("SCRAPER", App.GetAppVersion(), ex, Message);
        }
    }
}
