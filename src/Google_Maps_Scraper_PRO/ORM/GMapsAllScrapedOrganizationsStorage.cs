/*
 * Keeps a process-wide record of every listing scraped so far, both in a text file in the app's
 * common directory and in an in-memory bag. AddScrapedOrganization writes one pipe-separated line
 * to both places under a shared static mutex. LoadStorage refills the bag from the file at
 * startup. IsOrganizationScrapedBefore scans the bag to decide whether an organization can be
 * skipped.
 */
using Google_Maps_Scraper_PRO.Common;
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Threading;

namespace Google_Maps_Scraper_PRO.ORM
{
    class GMapsAllScrapedOrganizationsStorage
    {
        public static Mutex IOMutex = new Mutex();
        public static ConcurrentBag<string> ScrapedOrganizationsDataCache = new ConcurrentBag<string>(); // Used to avoid duplicates

        public static string GetAllScrapedOrganizationsFileLink()
        {
            string CommonAppDir = CommonController.GetAppCommonDirectory();
            return String.Format("{0}/all-scraped-organizations.txt", CommonAppDir);
        }

        public static void AddScrapedOrganization(GMapsScrapedOrganization ScrapedOrganization)
        {
            // Serializes concurrent callers of this method so their lines don't interleave in the
            // file or race on the append.
            IOMutex.WaitOne();

            try
            {
                // Line layout is name|gmaps-id|local time|link. The duplicate check below matches
                // an id as a substring anywhere in the line, so a hit inside the name or link also
                // counts.
                string DataInsert = String.Format("{0}|{1}|{2}|{3}\r\n", // order important for ORGANIZATION_ID - is doubled in caching algos
                    ScrapedOrganization.OrganizationName,
                    ScrapedOrganization.OrganizationGMapsId,
                    DateTime.Now.ToString(),
                    ScrapedOrganization.GMapsLink);

                ScrapedOrganizationsDataCache.Add(DataInsert); // for caching

                File.AppendAllText(GetAllScrapedOrganizationsFileLink(), DataInsert);
            }
            catch (Exception) { }

            // Reached even when formatting or the append throws, because the catch above swallows
            // the exception, so the mutex is released on every path.
            IOMutex.ReleaseMutex();
        }

        public static bool IsOrganizationScrapedBefore(GMapsOrganizationToScrape ScrapedOrganization)
        {
            // Null input or a null id reports true, so callers treat such an entry as already
            // scraped and skip it.
            if (ScrapedOrganization == null) { return true; }
            if (ScrapedOrganization.OrganizationId == null) { return true;  }
            
            foreach (var item in ScrapedOrganizationsDataCache)
            {
                // Linear scan over every cached line, so cost grows with the number of stored
                // listings.
                if(item.IndexOf(ScrapedOrganization.OrganizationId) != -1)
                {
                    return true;
                }
            }

            return false;
        }

        public static void LoadStorage()
        {
            string FilePath = GetAllScrapedOrganizationsFileLink();
            if (File.Exists(FilePath))
            {
                // Replaces the whole bag with the file's lines; if the file doesn't exist, the
                // current bag is left as it is.
                ScrapedOrganizationsDataCache = new ConcurrentBag<string>(File.ReadAllLines(FilePath));
            }
        }
    }
}
