/*
 * Holds one scraped listing with its photos, reviews and text fields, and writes it to disk.
 * SaveONHDD creates a fresh GUID-named folder under the owning project's path and cleans selected
 * strings of characters that UTF-8 can't round-trip. It then flushes each photo, each review photo
 * and the heading image into that folder, and finally serializes the whole object as indented JSON
 * beside them. For export code, GetTextFields gives the string properties in declaration order,
 * and CheckNullFields turns nulls in a fixed subset into empty strings. Only the second
 * constructor sets the project link, and that link is kept out of the JSON.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text;
using Google_Maps_Scraper_PRO.Common;
using Google_Maps_Scraper_PRO.Scraper;
using Newtonsoft.Json;

// note: this object definition is used in projects' files JSONization too

namespace Google_Maps_Scraper_PRO.ORM
{
    public class GMapsScrapedOrganization
    {
        public DownloadedMediaResource HeadingImage;
        public List<DownloadedMediaResource> OrganizationScrapedPhotos = new List<DownloadedMediaResource>();
        public List<GMapsOrganizationScrapedReview> OrganizationScrapedReviews = new List<GMapsOrganizationScrapedReview>();


        /// <summary>
        /// Kept out of the saved JSON so the back-reference doesn't pull the project into it.
        /// Objects made by the parameterless constructor, such as deserialized ones, have it null,
        /// but SaveONHDD dereferences it.
        /// </summary>
        [JsonIgnore]
        private GMapsScrapingProject ProjectLink { get; set; }

        public GMapsScrapedOrganization() { }
        /// <summary>
        /// The constructor that SaveONHDD needs, because the folder path and the crash report both
        /// read from this project.
        /// </summary>
        public GMapsScrapedOrganization(GMapsScrapingProject ProjectLink) { this.ProjectLink = ProjectLink; }

        public DateTime EntryScrapedDateTime { get; set; }

        public string SearchRequest { get; set; }
        public string GMapsLink { get; set; }

        public string OrganizationName { get; set; }
        public string OrganizationGMapsId { get; set; }
        public string OrganizationGUID { get; set; }

        public string RateStars { get; set;  }
        public string ReviewsTotalCount { get; set; }

        public string PricePolicy { get; set; }
        public string OrganizationCategory { get; set; }

        public string OrganizationAddress { get; set; }
        public string OrganizationLocatedInInformation { get; set;  }
        public string OrganizationWebsite { get; set; }
        public string OrganizationPhoneNr { get; set;  }
        public string OrganizationPlusCode { get; set;  }

        public string RestaurantMenuURL { get; set; }

        public string OrganizationWorkTime { get; set;  }
        public string IsTemporarilyClosed { get; set;  }
        public string PopularLoadTimes { get; set; }


        public string CoordinatesLatitude { get; set; }
        public string CoordinatesLongitude { get; set; }

        public string OrganizationShortDescription { get; set; }


        // websites parsing results...
        public string OrganizationEmail { get; set; }
        public string OrganizationFacebook { get; set; }
        public string OrganizationInstagram { get; set; }
        public string OrganizationTwitter { get; set; }
        public string OrganizationLinkedIn { get; set; }
        public string OrganizationYoutube { get; set; }
        public string OrganizationYelpAddress { get; set; }
        public string OrganizationTripAdvisorAddress { get; set; }
        public string WebsiteSkypeAddress { get; set; }
        public string WebsiteTelegram { get; set; }
        public string OrganizationTikTok { get; set; }
        public string OrganizationPhoneNr_FromTheWebsite { get; set; }
        public string OrganizationContactPageAddress { get; set; }

        // share organization
        public string OrganizationShareURL { get; set; }
        public string OrganizationShareID { get; set; }

        // embed map
        public string OrganizationEmbedMapContent { get; set; }

        // parsing state feedback
        public int SearchRequestNumber { get; set; }
        public int SearchPositionNumberOverall { get; set; }

        private string RemoveAllNonUnicodeCharacters(string InputString, Encoding Utf8Encoder)
        {
            if (InputString == null) { return null; }
            if (InputString.Length == 0) { return InputString; }

            string CorrectNormalized = string.Empty;
            try
            {
                CorrectNormalized = Utf8Encoder.GetString(Utf8Encoder.GetBytes(InputString));
            } catch (Exception)
            {

            }

            return CorrectNormalized;
        }

        private void RemoveAllUnspecifiedCharactersFromStrings()
        {
            // Empty replacement strings make both directions delete invalid input instead of
            // inserting '?' or U+FFFD.
            Encoding Utf8Encoder = Encoding.GetEncoding("UTF-8", new EncoderReplacementFallback(string.Empty), new DecoderReplacementFallback(string.Empty));

            // Clean data in oraganization properties
            OrganizationName = RemoveAllNonUnicodeCharacters(OrganizationName, Utf8Encoder);
            // Not every string property is cleaned: OrganizationWorkTime, RateStars,
            // OrganizationEmail, the menu, coordinate, share and embed fields, among others, are
            // saved as scraped.
            PricePolicy = RemoveAllNonUnicodeCharacters(PricePolicy, Utf8Encoder);
            OrganizationCategory = RemoveAllNonUnicodeCharacters(OrganizationCategory, Utf8Encoder);
            OrganizationAddress = RemoveAllNonUnicodeCharacters(OrganizationAddress, Utf8Encoder);
            OrganizationLocatedInInformation = RemoveAllNonUnicodeCharacters(OrganizationLocatedInInformation, Utf8Encoder);
            OrganizationWebsite = RemoveAllNonUnicodeCharacters(OrganizationWebsite, Utf8Encoder);
            OrganizationPhoneNr = RemoveAllNonUnicodeCharacters(OrganizationPhoneNr, Utf8Encoder);
            OrganizationPlusCode = RemoveAllNonUnicodeCharacters(OrganizationPlusCode, Utf8Encoder);
            OrganizationShortDescription = RemoveAllNonUnicodeCharacters(OrganizationShortDescription, Utf8Encoder);
            OrganizationFacebook = RemoveAllNonUnicodeCharacters(OrganizationFacebook, Utf8Encoder);
            OrganizationInstagram = RemoveAllNonUnicodeCharacters(OrganizationInstagram, Utf8Encoder);
            OrganizationTwitter = RemoveAllNonUnicodeCharacters(OrganizationTwitter, Utf8Encoder);
            OrganizationLinkedIn = RemoveAllNonUnicodeCharacters(OrganizationLinkedIn, Utf8Encoder);
            OrganizationYoutube = RemoveAllNonUnicodeCharacters(OrganizationYoutube, Utf8Encoder);
            OrganizationYelpAddress = RemoveAllNonUnicodeCharacters(OrganizationYelpAddress, Utf8Encoder);
            OrganizationTripAdvisorAddress = RemoveAllNonUnicodeCharacters(OrganizationTripAdvisorAddress, Utf8Encoder);
            WebsiteSkypeAddress = RemoveAllNonUnicodeCharacters(WebsiteSkypeAddress, Utf8Encoder);
            WebsiteTelegram = RemoveAllNonUnicodeCharacters(WebsiteTelegram, Utf8Encoder);
            OrganizationTikTok = RemoveAllNonUnicodeCharacters(OrganizationTikTok, Utf8Encoder);
            OrganizationPhoneNr_FromTheWebsite = RemoveAllNonUnicodeCharacters(OrganizationPhoneNr_FromTheWebsite, Utf8Encoder);
            OrganizationContactPageAddress = RemoveAllNonUnicodeCharacters(OrganizationContactPageAddress, Utf8Encoder);

            // Clean data in scraped reviews
            if (OrganizationScrapedReviews != null && OrganizationScrapedReviews.Count > 0)
            {
                // Only the reviewer name and the review text are cleaned; the other review fields
                // are kept unchanged.
                for (int i = 0; i < OrganizationScrapedReviews.Count; i++)
                {
                    OrganizationScrapedReviews[i].ReviewerName = RemoveAllNonUnicodeCharacters(OrganizationScrapedReviews[i].ReviewerName, Utf8Encoder);
                    OrganizationScrapedReviews[i].ReviewText = RemoveAllNonUnicodeCharacters(OrganizationScrapedReviews[i].ReviewText, Utf8Encoder);
                }
            }
        }

        /// <summary>
        /// Each call builds a new GUID folder, so saving the same object twice leaves two folders.
        /// Failures while flushing media are not caught here and propagate to the caller.
        /// </summary>
        public void SaveONHDD()
        {
            // Make organization folder...
            string OrganizationPath = string.Format("{0}/{1}", this.ProjectLink.ProjectPath, Guid.NewGuid().ToString());
            // A new GUID makes an existing folder practically impossible; the check only guards
            // the create call.
            if(!System.IO.Directory.Exists(OrganizationPath))
            {
                System.IO.Directory.CreateDirectory(OrganizationPath);
            }

            // Runs before serialization so the JSON holds the cleaned strings. It mutates this
            // object, so the in-memory values change too.
            RemoveAllUnspecifiedCharactersFromStrings();

            // Flush organization photos...
            for(int i = 0; i < OrganizationScrapedPhotos.Count; i++)
            {
                OrganizationScrapedPhotos[i].FlushToHDD(OrganizationPath);
            }

            // Flush review images...
            for(int i = 0; i < OrganizationScrapedReviews.Count; i++)
            {
                // Review photos go into the same folder as the organization photos, not into a
                // subfolder per review.
                for(int j = 0; j < OrganizationScrapedReviews[i].ReviewPhotos.Count; j++)
                {
                    OrganizationScrapedReviews[i].ReviewPhotos[j].FlushToHDD(OrganizationPath);
                }
            }

            // Flush heading image...
            if (HeadingImage != null)
            {
                HeadingImage.FlushToHDD(OrganizationPath);
            }

            // JSON head structure...
            try
            {
                // Serialization or write errors are not rethrown. They go to the crash reporter
                // with the listing's link, name, search request and the project's search language.
                string JSONInfo = JsonConvert.SerializeObject(this, Formatting.Indented);
                System.IO.File.WriteAllText(string.Format("{0}/organization-data.json", OrganizationPath), JSONInfo);
            }
            catch (Exception ex)
            {
               string CrashData = String.Format("Organization URL = {0}; Organization name = {1}; Search request = {2}; Search LANG={3};",
                    GMapsLink, OrganizationName, SearchRequest, ProjectLink.ProjectScraperProperties.SearchLanguage);
               APICrashReporter.SendCrashReport("SCRAPED_ORGANIZATION_SAVING", App.GetAppVersion(), ex, "Organization HDD flush error; Additional data = " + CrashData);
            }
        }

        /// <summary>
        /// The listing's text fields in the order the class declares them; the exports write these.
        /// </summary>
        public static PropertyInfo[] GetTextFields()
        {
            // GetProperties returns public properties in no guaranteed order, so sorting by
            // metadata token is what fixes the column order. The private ProjectLink and public
            // fields such as HeadingImage are not included.
            return typeof(GMapsScrapedOrganization).GetProperties().Where(Field => Field.PropertyType == typeof(string)).OrderBy(Field => Field.MetadataToken).ToArray();
        }

        /// <summary>
        /// Only this fixed subset is normalized. The email, social, share, embed, menu,
        /// SearchRequest and OrganizationGUID properties can still be null afterward.
        /// </summary>
        public void CheckNullFields()
        {
            if (GMapsLink == null) { this.GMapsLink = ""; }

            if (CoordinatesLatitude == null) { this.CoordinatesLatitude = ""; }
            if (CoordinatesLongitude == null) { this.CoordinatesLongitude = ""; }

            if (OrganizationAddress == null) { this.OrganizationAddress = ""; }
            if (OrganizationCategory == null) { this.OrganizationCategory = ""; }
            if (OrganizationGMapsId == null) { this.OrganizationGMapsId = ""; }
            if (OrganizationLocatedInInformation == null) { this.OrganizationLocatedInInformation = ""; }
            if (OrganizationName == null) { this.OrganizationName = ""; }
            if (OrganizationPhoneNr == null) { this.OrganizationPhoneNr = ""; }
            if (OrganizationPlusCode == null) { this.OrganizationPlusCode = ""; }
            
            if (OrganizationShortDescription == null) { this.OrganizationShortDescription = ""; }
            if (OrganizationWebsite == null) { this.OrganizationWebsite = ""; }
            
            if (OrganizationWorkTime == null) { this.OrganizationWorkTime = ""; }
            if (PopularLoadTimes == null) { this.PopularLoadTimes = ""; }
            
            if (PricePolicy == null) { this.PricePolicy = ""; }
            if (RateStars == null) { this.RateStars = ""; }
            if (ReviewsTotalCount == null) { this.ReviewsTotalCount = ""; }
            if (IsTemporarilyClosed == null) { this.IsTemporarilyClosed = ""; }
        }
    }
}
