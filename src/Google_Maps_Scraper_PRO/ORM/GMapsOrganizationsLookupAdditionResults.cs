/*
 * Plain container for two organization counters and a lookup-finished flag, with no logic.
 */
namespace Google_Maps_Scraper_PRO.ORM
{
    public class GMapsOrganizationsLookupAdditionResults
    {
        public int ObservedOrganizationsCount = 0;
        public int AddedOrganizationsCount = 0;
        public bool IsLookupFinished = false;
    }
}
