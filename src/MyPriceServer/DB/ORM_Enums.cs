namespace MyPriceServer.DB
{
    /// <summary>
    /// No member is 0, so a default ObjectType matches no name.
    /// </summary>
    public enum ObjectType : int
    {
        Stock = 1
    }
}

namespace Google_Maps_Scraper_PRO.ORM
{
    /// <summary>
    /// Started is 0, so an unset state reads as Started.
    /// </summary>
    public enum ProjectActualState : int
    {
        Started = 0,
        Stopped = 1
    }
}
