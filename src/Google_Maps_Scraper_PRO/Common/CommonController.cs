/*
 * Holds process-wide static settings and helpers: a browser user-agent string, a shutdown flag,
 * the main window reference, the active proxy and a count of 3 download attempts. SetupWebProxy
 * turns the main window's proxy inputs into ProxyServer, so MainWindowLink must be assigned first.
 * GetAppCommonDirectory and GetAppProjectsDirectory build the app folder under ProgramData and its
 * projects subfolder, creating them as needed. GetLocalIPAddress picks the host's first IPv4
 * address.
 */
using System;
using System.IO;
using System.Net;
using System.Windows;

namespace Google_Maps_Scraper_PRO.Common
{
    public class CommonController
    {
        public static string CrawlerUserAgent = "Mozilla/5.0 (X11; Linux armv7l) AppleWebKit/537.36 (KHTML, like Gecko) Raspbian Chromium/74.0.3729.157 Chrome/74.0.3729.157 Safari/537.36";
        public static bool ShutDownApplication = false;
        /// <summary>
        /// Read by SetupWebProxy; while it is null that method's field access throws and its catch
        /// leaves ProxyServer as it was.
        /// </summary>
        public static MainWindow MainWindowLink = null;
        /// <summary>
        /// Stays null until SetupWebProxy accepts a non-blank address and a numeric port.
        /// </summary>
        public static WebProxy ProxyServer = null;
        public static int BinaryResourceDownloadAttempts = 3;

        public static void SetupWebProxy()
        {
            try
            {
                // A blank address or port returns without touching ProxyServer, so an earlier
                // proxy stays in effect rather than being cleared.
                if (MainWindowLink.INPUTProxyAddress.Text.Trim() != string.Empty && MainWindowLink.INPUTProxyPort.Text.Trim() != string.Empty)
                {
                    string proxyUrl = MainWindowLink.INPUTProxyAddress.Text.Trim();
                    string proxyPort = MainWindowLink.INPUTProxyPort.Text.Trim();
                    string proxyLogin = MainWindowLink.INPUTProxyLogin.Text.Trim();
                    string proxyPassword = MainWindowLink.INPUTProxyPassword.Text.Trim();
                    int parsedProxyPort = 0;
                    // A non-numeric port, such as "80a", likewise leaves ProxyServer unchanged.
                    if (int.TryParse(proxyPort, out parsedProxyPort))
                    {
                        WebProxy myProxy = new WebProxy(proxyUrl, parsedProxyPort);
                        // Credentials are attached only when both login and password are
                        // non-empty; either one alone gives a proxy without credentials.
                        if (proxyLogin != String.Empty && proxyPassword != String.Empty)
                        {
                            myProxy.Credentials = new NetworkCredential(proxyLogin, proxyPassword);
                        }

                        ProxyServer = myProxy;
                    }
                }
            }
            catch (Exception)
            {

            }
        }

        public static string GetAppCommonDirectory()
        {
            string appCommonDirectory = @"C://ProgramData/DORRELIX";
            if (Directory.Exists(appCommonDirectory))
            {
                try
                {
                    Directory.CreateDirectory(appCommonDirectory);
                }
                catch (Exception)
                {
                    MessageBox.Show(string.Format("Fatal error: cannot create path = {0}", appCommonDirectory), "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                    App.Current.Shutdown();
                    return "";
                }
            }

            string projectedAppCommonDirectory = string.Format("{0}/GMapsScraperPRO", appCommonDirectory);
            if (!Directory.Exists(projectedAppCommonDirectory))
            {
                // On failure the user is told, shutdown is requested and an empty string is
                // returned, so callers can get "" instead of a path.
                try
                {
                    Directory.CreateDirectory(projectedAppCommonDirectory);
                }
                catch (Exception)
                {
                    MessageBox.Show(string.Format("Fatal error: cannot create path = {0}", projectedAppCommonDirectory), "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                    App.Current.Shutdown();
                    return "";
                }
            }

            return projectedAppCommonDirectory;
        }

        public static string GetAppProjectsDirectory()
        {
            // After a failed GetAppCommonDirectory, the empty result makes this path "/projects".
            string appProjectsDirectory = string.Format("{0}/projects", GetAppCommonDirectory());
            if (!Directory.Exists(appProjectsDirectory))
            {
                // This creation is not wrapped in a try, so an IO or permission error here reaches
                // the caller.
                Directory.CreateDirectory(appProjectsDirectory);
            }

            return appProjectsDirectory;
        }

        public static string GetLocalIPAddress()
        {
            // DNS errors reach the caller. Addresses are scanned in the order the resolver returns
            // them, and "" means none was IPv4.
            var host = Dns.GetHostEntry(Dns.GetHostName());
            foreach (var ip in host.AddressList)
            {
                if (ip.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork)
                {
                    return ip.ToString();
                }
            }

            return "";
        }
    }
}
