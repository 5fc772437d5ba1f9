/*
 * Plain data holder for a listing's name, map link, id and scrape time, with no behavior.
 */
using System;

namespace Google_Maps_Scraper_PRO.ORM
{
    class GMapsScraperOrganizationMinifiedInfo
    {
        public string OrganizationName { get; set; }
        public string OrganizationMapLink { get; set; }

        public string OrganizationId { get; set; }

        public DateTime ScrapeDateTime { get; set; }
    }
}
