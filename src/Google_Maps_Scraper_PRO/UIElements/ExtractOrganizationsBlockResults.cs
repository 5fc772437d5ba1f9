/*
 * Two-valued result code: 0 continues extraction, 1 stops it.
 */
namespace Google_Maps_Scraper_PRO.UIElements
{
    public enum ExtractOrganizationsBlockResults : int
    {
        ProcessExtraction = 0,
        StopExtraction = 1
    }
}
