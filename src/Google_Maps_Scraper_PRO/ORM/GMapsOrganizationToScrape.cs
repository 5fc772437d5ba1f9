using System;

namespace Google_Maps_Scraper_PRO.ORM
{
    /// <summary>
    /// A listing found by the lookup and waiting in the queue to be scraped.
    /// </summary>
    public class GMapsOrganizationToScrape
    {
        public DateTime DetectionDate { get; set; }

        public string Name { get; set; }
        public string GMapsLink { get; set; }
        /// <summary>
        /// This is the value the duplicate check searches for in the stored lines.
        /// </summary>
        public string OrganizationId { get; set; } // id of the organization, not visible in URL, but as a link to the unique image
        public string SearchRequest { get; set; }

        public int SearchRequestNumber { get; set; }
        public int SearchPositionNumberOverall { get; set;  }
    }
}
