/*
 * Shows a dialog about a newer release using a string dictionary from the caller, and opens that
 * release's download address when the download button is clicked. The constructor stores the
 * dictionary before InitializeComponent and hooks Loaded, which fills the version label and
 * download text box. The dictionary must contain "app-release-date", "app-version" and
 * "app-install-path", or the indexer lookups throw.
 */
using System;
using System.Diagnostics;
using System.Windows;
using System.Collections.Generic;

namespace Google_Maps_Scraper_PRO
{
    /// <summary>
    /// Interaction logic for NewAppVersionModal.xaml
    /// </summary>
    public partial class NewAppVersionModal : Window
    {
        public Dictionary<string, string> AppNewReleaseInformation = new Dictionary<string, string>();

        public NewAppVersionModal(Dictionary<string, string> AppNewReleaseInformation)
        {
            this.AppNewReleaseInformation = AppNewReleaseInformation;
            this.Loaded += NewAppVersionModal_Loaded;
            InitializeComponent();
        }

        private void NewAppVersionModal_Loaded(object sender, RoutedEventArgs e)
        {
            // DateTime.Parse uses the current culture; a date it cannot read throws here and
            // leaves both controls unfilled.
            DateTime FileModifiedDateObject = DateTime.Parse(AppNewReleaseInformation["app-release-date"]);

            string VersionText = string.Format("Release number: v. {0} from {1}", AppNewReleaseInformation["app-version"], FileModifiedDateObject.ToString("yyyy-MM-dd"));
            UIAppReleaseNumber.Content = VersionText;
            UIDownloadDirectTextBox.Text = AppNewReleaseInformation["app-install-path"];
        }

        private void UIDownloadButton_Click(object sender, RoutedEventArgs e)
        {
            string DownloadAddress = AppNewReleaseInformation["app-install-path"];
            Uri DownloadUri;
            // Only an absolute http or https address reaches Process.Start; a relative path or any
            // other scheme makes the click silently do nothing.
            if (!Uri.TryCreate(DownloadAddress, UriKind.Absolute, out DownloadUri)
                || (DownloadUri.Scheme != Uri.UriSchemeHttp && DownloadUri.Scheme != Uri.UriSchemeHttps))
            {
                return;
            }

            Process.Start(DownloadUri.AbsoluteUri);
        }
    }
}
