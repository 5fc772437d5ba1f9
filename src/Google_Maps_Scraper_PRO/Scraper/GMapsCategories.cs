/*
 * Holds the category names that SelectOrganizationsCategoryWindow offers, as one comma-separated
 * string that is split into names where it is used.
 */
namespace Google_Maps_Scraper_PRO.Scraper
{
    /// <summary>
    /// Business categories offered by SelectOrganizationsCategoryWindow, comma-separated.
    /// </summary>
    public static class GMapsCategories
    {
        /// <summary>
        /// Each piece but the last ends with a comma, so splitting on ',' gives 80 names with no
        /// empty entry. No name contains a comma itself.
        /// </summary>
        public static string GoogleMapsCategoriesList = "Restaurant,Cafe,Bar,Bakery,Coffee shop,Fast food restaurant,Pizza restaurant,Hotel,Hostel,Motel,"
            + "Supermarket,Grocery store,Convenience store,Clothing store,Shoe store,Jewelry store,Furniture store,Hardware store,Electronics store,Book store,"
            + "Florist,Pet store,Pharmacy,Hospital,Medical clinic,Dentist,Doctor,Veterinarian,Optician,Physiotherapist,"
            + "Beauty salon,Hair salon,Barber shop,Nail salon,Spa,Gym,Yoga studio,Car dealer,Car repair,Car wash,"
            + "Gas station,Parking,Taxi service,Travel agency,Real estate agency,Insurance agency,Bank,ATM,Accountant,Lawyer,"
            + "Notary,Architect,Plumber,Electrician,Locksmith,Painter,Roofing contractor,General contractor,Moving company,Cleaning service,"
            + "Laundry,Dry cleaner,School,University,Kindergarten,Driving school,Language school,Library,Museum,Art gallery,"
            + "Cinema,Theater,Night club,Park,Church,Post office,Police station,City hall,Marketing agency,Software company";
    }
}
