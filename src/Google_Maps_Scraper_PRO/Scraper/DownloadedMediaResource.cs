using System;
using System.IO;
using System.Net;
using Google_Maps_Scraper_PRO.Common;
using Newtonsoft.Json;

namespace Google_Maps_Scraper_PRO.Scraper
{
    /// <summary>
    /// One downloaded image. The bytes are held from the download until FlushToHDD writes them
    /// into the listing's folder; the JSON keeps the source URL and the file name.
    /// </summary>
    public class DownloadedMediaResource
    {
        public string SourceURL { get; set; }
        public string FileName { get; set; }

        [JsonIgnore]
        public byte[] ResourceData { get; set; }

        public DownloadedMediaResource() { }

        /// <summary>
        /// Downloads the URL at once, with the crawler's user agent and proxy; after the last
        /// failed attempt the resource holds no bytes.
        /// </summary>
        public DownloadedMediaResource(string SourceURL)
        {
            this.SourceURL = SourceURL;
            for (int attempt = 0; attempt < CommonController.BinaryResourceDownloadAttempts && ResourceData == null; attempt++)
            {
                try
                {
                    using (WebClient client = new WebClient())
                    {
                        client.Headers.Add(HttpRequestHeader.UserAgent, CommonController.CrawlerUserAgent);
                        if (CommonController.ProxyServer != null) { client.Proxy = CommonController.ProxyServer; }
                        ResourceData = client.DownloadData(SourceURL);
                    }
                }
                catch (Exception) { }
            }
        }

        /// <summary>
        /// Writes the bytes into the folder under a unique name and lets them go. A failed
        /// download writes nothing.
        /// </summary>
        public void FlushToHDD(string FolderPath)
        {
            if (ResourceData == null) { return; }

            string Extension = ".jpg";
            try
            {
                string UrlExtension = Path.GetExtension(new Uri(SourceURL).AbsolutePath);
                if (UrlExtension.Length > 1 && UrlExtension.Length <= 5) { Extension = UrlExtension; }
            }
            catch (Exception) { }

            FileName = Guid.NewGuid().ToString() + Extension;
            File.WriteAllBytes(Path.Combine(FolderPath, FileName), ResourceData);
            ResourceData = null;
        }
    }
}
