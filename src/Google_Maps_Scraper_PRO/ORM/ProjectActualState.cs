/*
 * Whether a project's run is going on or has stopped; MainWindow stops a run on closing only while
 * it is Started.
 */
namespace Google_Maps_Scraper_PRO.ORM
{
    public enum ProjectActualState : int
    {
        Started = 0,
        Stopped = 1
    }
}
