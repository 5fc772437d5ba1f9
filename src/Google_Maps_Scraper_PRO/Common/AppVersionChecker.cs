/*
 * Checks in the background for a newer release. It downloads a JSON object of string values and
 * compares its "app-version" with the running version. When the remote version is higher, it opens
 * a NewAppVersionModal with the whole dictionary. The HTTP wait happens on a thread-pool thread,
 * and only the window creation is marshalled to the UI thread. Failures such as a network error,
 * malformed JSON or a missing key are sent through APICrashReporter at level "UI".
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using RestSharp;

namespace Google_Maps_Scraper_PRO.Common
{
    class AppVersionChecker
    {
        public const string AppVersionCheckURL = "https://vendor.example/en-distributives/google-maps-scraper-pro-plus-y67xv2/app.json";

        /// <summary>
        /// mainWindowLink is used only for its Dispatcher, to reach the UI thread.
        /// </summary>
        public static void CheckAppNewRelease(MainWindow mainWindowLink)
        {
            Task.Run(() =>
            {
                try
                {
                    RestClient restClient = new RestClient();
                    RestRequest request = new RestRequest(AppVersionCheckURL, Method.Get);
                    var response = restClient.ExecuteGetAsync(request);
                    // Blocking here ties up only the background thread, not the UI.
                    response.Wait();
                    string responseBody = response.Result.Content;
                    Dictionary<string, string> AppNewReleaseInformation = JsonConvert.DeserializeObject<Dictionary<string, string>>(responseBody);

                    // Versions are compared part by part, e.g. "2.0" is higher than "1.10.0.0". A
                    // string that does not parse counts as 0.0.
                    string currentAppVersion = App.GetAppVersion();
                    Version currentAppVersionNumber;
                    if (!Version.TryParse(currentAppVersion, out currentAppVersionNumber)) { currentAppVersionNumber = new Version(); }

                    // A response without this key throws KeyNotFoundException, which the catch
                    // below reports.
                    string latestAppVersion = AppNewReleaseInformation["app-version"];
                    Version latestAppVersionNumber;
                    if (!Version.TryParse(latestAppVersion, out latestAppVersionNumber)) { latestAppVersionNumber = new Version(); }

                    // When both strings fail to parse they compare equal as 0.0 and no dialog
                    // opens.
                    if(latestAppVersionNumber > currentAppVersionNumber)
                    {
                        mainWindowLink.Dispatcher.Invoke(() =>
                        {
                            NewAppVersionModal newAppVersionModal = new NewAppVersionModal(AppNewReleaseInformation);
                            newAppVersionModal.Show();
                        });
                    }
                }
                catch(Exception ex)
                {
                    APICrashReporter.SendCrashReport("UI", App.GetAppVersion(), ex, "Exception during app new version check");
                }
            });
        }
    }
}
