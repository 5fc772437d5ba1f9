using System.Reflection;
using System.Windows;

namespace Google_Maps_Scraper_PRO
{
    /// <summary>
    /// The program's start: StartupUri opens the MainWindow.
    /// </summary>
    public partial class App : Application
    {
        /// <summary>
        /// The assembly's version as dotted text, for example "1.0.0.0".
        /// </summary>
        public static string GetAppVersion()
        {
            return Assembly.GetExecutingAssembly().GetName().Version.ToString();
        }
    }
}
