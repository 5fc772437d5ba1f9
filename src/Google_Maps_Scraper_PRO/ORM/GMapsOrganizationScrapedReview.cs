using Google_Maps_Scraper_PRO.Scraper;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace Google_Maps_Scraper_PRO.ORM
{
    /// <summary>
    /// One scraped review. Every text field defaults to empty rather than null.
    /// </summary>
    public class GMapsOrganizationScrapedReview
    {
        public string ReviewId = string.Empty;
        public string ReviewerName = string.Empty;
        public string ReviewerProfileLink = string.Empty;
        public string ReviewerReviewsCount = string.Empty;
        public string ReviewerShortStats = string.Empty;
        /// <summary>
        /// The date is kept exactly as displayed, in the page's language format, and is not parsed.
        /// </summary>
        public string ReviewDate = string.Empty; // EN: 2020/07/01 15:20 # RU: 30 июня 2020 г., 09:16
        public string ReviewRateStars = string.Empty;
        public string ReviewText = string.Empty;
        public string ReviewerAvatarURL = string.Empty;
        public string ReviewThumbsUpValue = string.Empty; // how many people marked this review with a thumb up

        public List<DownloadedMediaResource> ReviewPhotos = new List<DownloadedMediaResource>();

        /// <summary>
        /// The review's text fields; the exports write these.
        /// </summary>
        public static FieldInfo[] GetTextFields()
        {
            return typeof(GMapsOrganizationScrapedReview).GetFields().Where(Field => Field.FieldType == typeof(string)).ToArray();
        }
    }
}
