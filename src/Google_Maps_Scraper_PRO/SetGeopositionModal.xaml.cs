/*
 * Hosts an embedded browser showing Google Maps and lets the user save the map position and a GEO
 * text into the main window. On load it copies the main window's location text and, if coordinates
 * were saved earlier, navigates to them. It then starts a worker thread that polls the page URL
 * and shows the coordinates it parses. Saving reparses the URL and rejects a missing GEO text,
 * unusable coordinates or a zoom above 16. Closing aborts the polling thread.
 */
using Google_Maps_Scraper_PRO.Common;
using System;
using System.Globalization;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media;

namespace Google_Maps_Scraper_PRO
{
    public partial class SetGeopositionModal : Window
    {
        MainWindow MainWindowLink { get; set; }
        /// <summary>
        /// Set in the Loaded handler, so it is still null if the window closes before loading.
        /// </summary>
        Thread UpdateCurrentCoordinatesThreadOnMapMoving { get; set; }

        public SetGeopositionModal(MainWindow MainWindowLink)
        {
            this.MainWindowLink = MainWindowLink;
            InitializeComponent();
            this.Loaded += SetGeopositionModal_Loaded;
            Closing += SetGeopositionModal_Closing;
        }

        private void SetGeopositionModal_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            try
            {
                // All exceptions are swallowed, including a NullReferenceException when the thread
                // was never created. Without the abort, the loop keeps running until
                // CommonController.ShutDownApplication becomes true.
                UpdateCurrentCoordinatesThreadOnMapMoving.Abort();
            }
            catch (Exception) { }
        }

        private void SetGeopositionModal_Loaded(object sender, RoutedEventArgs e)
        {
            INPUTGeoAreasText.Text = MainWindowLink.INPUTLocation.Text;

            if (MainWindowLink.INPUTSSearchStartCoords.Text.Length > 0)
            {
                // Load prev coordinates from MainWindowLink Coords input (parse coords)
                string URLToNavigate = String.Format("https://www.google.com/maps/{0}", MainWindowLink.INPUTSSearchStartCoords.Text);
                AsyncHelpers.RunSync(() => LoadPageWithGETAsync(URLToNavigate));

                TEXTBLOCKCurrentCoordinatesText.Content = String.Format("Current coordinates: {0}", MainWindowLink.INPUTSSearchStartCoords.Text);
            }

            /*
             * Create new thread that parses map coordinates when the user moves the map and change the TEXTBLOCKCurrentCoordinatesText value
             */
            UpdateCurrentCoordinatesThreadOnMapMoving = new Thread(UpdateMapCurrentCoordinatesThreadBody);
            UpdateCurrentCoordinatesThreadOnMapMoving.Start();
        }

        private void UpdateMapCurrentCoordinatesThreadBody()
        {
            // Wait until CEF loaded map point by GPS coords
            Thread.Sleep(5000);

            while (!CommonController.ShutDownApplication)
            {
                string MapCurrentCoordinates = GetCurrentMapCoordinates();

                // WPF controls may only be touched on their owning thread, so the label update is
                // marshalled through the Dispatcher. Parsing itself runs on this worker thread.
                this.Dispatcher.Invoke(() =>
                {
                    TEXTBLOCKCurrentCoordinatesText.Content = String.Format("Current coordinates: {0}", MapCurrentCoordinates);
                });

                Thread.Sleep(1000);
            }
        }
        public string EvaluateScriptAndGetResult(string JSScript)
        {
            // A failed script or a null result both give an empty string, so callers get text
            // rather than null.
            var ScriptResponse = AsyncHelpers.RunSync<CefSharp.JavascriptResponse>(() => CONTROLS_BrowserObject.EvaluateScriptAsync(JSScript));
            if (ScriptResponse.Success)
            {
                if (ScriptResponse.Result != null) return ScriptResponse.Result.ToString();
                else return String.Empty;
            }
            else return string.Empty;
        }

        /// <summary>
        /// Async funcion to get page
        /// </summary>
        /// <param name="address"></param>
        /// <returns></returns>
        private Task LoadPageWithGETAsync(string address)
        {
            var tcs = new TaskCompletionSource<bool>(TaskCreationOptions.None);

            // The handler is declared before it is assigned so the lambda can refer to itself and
            // unsubscribe.
            EventHandler<CefSharp.LoadingStateChangedEventArgs> handler = null;
            handler = (sender, args) =>
            {
                //Wait for while page to finish loading not just the first frame
                if (!args.IsLoading)
                {
                    CONTROLS_BrowserObject.LoadingStateChanged -= handler;
                    //This is required when using a standard TaskCompletionSource
                    tcs.TrySetResult(true);
                }
            };

            // Subscribing before Load ensures a load that finishes quickly is not missed.
            CONTROLS_BrowserObject.LoadingStateChanged += handler;

            CONTROLS_BrowserObject.Load(address);

            return tcs.Task;
        }

        private string GetCurrentMapCoordinates() // This function get current map coordinates from url
        {
            if (CONTROLS_BrowserObject.CanExecuteJavascriptInMainFrame == true)
            {
                string MapCurrentCoordinatesFull = EvaluateScriptAndGetResult("(function() { return window.location.href; }());");
                int FirstCoordinateIndex = MapCurrentCoordinatesFull.IndexOf("/@");  // Get index of first coordinate symbol
                int SecondCoordinateIndex = MapCurrentCoordinatesFull.IndexOf("/", FirstCoordinateIndex + 1);   // Get index of second index
                string MapGeoCoordinates = "";

                // If is cordinates found in str - cut it
                if (FirstCoordinateIndex != -1 && SecondCoordinateIndex != -1)
                {
                    // Example: ".../maps/@48.8584,2.2945,15z/data=x" cuts "/@48.8584,2.2945,15z",
                    // and trimming '/' leaves "@48.8584,2.2945,15z".
                    MapGeoCoordinates = MapCurrentCoordinatesFull.Substring(FirstCoordinateIndex, SecondCoordinateIndex - FirstCoordinateIndex);
                    MapGeoCoordinates = MapGeoCoordinates.Trim(new char[] { '/' });
                }
                else if (FirstCoordinateIndex != -1 && SecondCoordinateIndex == -1)
                {
                    // With no trailing slash, the cut ends at the first "z" after "/@" and the "z"
                    // is appended back.
                    if (MapCurrentCoordinatesFull.IndexOf("z", FirstCoordinateIndex) != -1)
                    {
                        // Example: ".../@48.8584,2.2945,15z" has no slash after "/@", so the text
                        // is cut before the first "z" and the "z" is put back, giving
                        // "@48.8584,2.2945,15z".
                        int ZFromMapCoordinatesIndex = MapCurrentCoordinatesFull.IndexOf("z", FirstCoordinateIndex);
                        MapGeoCoordinates = MapCurrentCoordinatesFull.Substring(FirstCoordinateIndex, ZFromMapCoordinatesIndex - FirstCoordinateIndex);
                        MapGeoCoordinates = String.Format("{0}z", MapGeoCoordinates);
                        MapGeoCoordinates = MapGeoCoordinates.Trim(new char[] { '/' });
                    }
                    else
                    {
                        // With neither a later slash nor a "z", the whole rest of the URL after
                        // "/" is kept.
                        MapGeoCoordinates = MapCurrentCoordinatesFull.Substring(FirstCoordinateIndex);
                        MapGeoCoordinates = MapGeoCoordinates.Trim(new char[] { '/' });
                    }
                }

                // An empty string means no "/@" was found or JavaScript could not run in the main
                // frame.
                return MapGeoCoordinates;
            }
            else
            {
                return String.Empty;
            }
        }

        /// <summary>
        /// Click event on save GEO button.
        /// Function load GEO from url and validate it (max size);
        /// Then save GEO to main window.
        /// </summary>
        private void BUTTONSaveGEO_Click(object sender, RoutedEventArgs e)
        {
            INPUTGeoAreasText.Background = Brushes.White;
            SavingGEOOverlay.Visibility = Visibility.Visible;
            string MapGeoCoordinates = GetCurrentMapCoordinates();  // Parsin current new coordinates

            // Anything without "@" is treated as no coordinates, which leads to the error branch
            // below.
            if (MapGeoCoordinates.IndexOf("@") == -1)   // If not found G coords skip it
                MapGeoCoordinates = "";

            if (INPUTGeoAreasText.Text.Trim().Length == 0)
            {
                MessageBox.Show("Please, complete GEO text input", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                INPUTGeoAreasText.Background = (SolidColorBrush)new BrushConverter().ConvertFromString("#FFFFD5D5");
                SavingGEOOverlay.Visibility = Visibility.Collapsed;
                return;
            }

            // "@48.8584,2.2945,15z" splits into "@48.8584", "2.2945" and "15z"; the third part
            // carries the zoom.
            string[] CoordinateParts = MapGeoCoordinates.Split(new string[] { "," }, StringSplitOptions.RemoveEmptyEntries);
            if (MapGeoCoordinates != string.Empty && CoordinateParts.Length >= 3)
            {
                string ZoomIndex_FromCoordinates = CoordinateParts[2].ToLower().Replace("z", "");
                double ZoomIndex_InDoubleFormat = 0;
                // AllowDecimalPoint with the invariant culture reads "15.5" but no sign. On
                // failure TryParse leaves 0, which passes the check below.
                double.TryParse(ZoomIndex_FromCoordinates, NumberStyles.AllowDecimalPoint, CultureInfo.InvariantCulture, out ZoomIndex_InDoubleFormat);

                // "15z" gives 15 and is accepted; "17.5z" gives 17.5 and is rejected, since a
                // higher zoom means a smaller map area.
                if (ZoomIndex_InDoubleFormat > 16)
                {
                    SavingGEOOverlay.Visibility = Visibility.Collapsed;
                    MessageBox.Show("Map zoom is too small! Please zoom out the map to increase search area.", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                    return;
                }
            }
            else
            {
                SavingGEOOverlay.Visibility = Visibility.Collapsed;
                MessageBox.Show("Cannot set geoposition correctle. Please, contact support. Try to use only text GEO.");

                // The report includes the live URL and the extracted text so that failed parses
                // can be reproduced.
                var CurrentPageURL = EvaluateScriptAndGetResult("(function() { return window.location.href; }());");
                var CrashMessage = $"Cannot set search coordinates properly; Details: URL={CurrentPageURL}, ExtractedCoords={MapGeoCoordinates}";
                APICrashReporter.SendCrashReport("GEO_MODAL", App.GetAppVersion(), new Exception("Cannot set GEO coords"), CrashMessage);
                return;
            }

            // Coordinates are stored with the leading "@", which is the form the Loaded handler
            // appends after "/maps/".
            MainWindowLink.INPUTSSearchStartCoords.Text = MapGeoCoordinates;
            MainWindowLink.INPUTLocation.Text = INPUTGeoAreasText.Text;
            MainWindowLink.HandleColoringOfGEOButton();

            Close();
        }

        private void BUTTONCleanBounds_Click(object sender, RoutedEventArgs e)
        {
            // Only the coordinates are cleared; the main window's location text stays as it was.
            MainWindowLink.INPUTSSearchStartCoords.Text = "";
            MainWindowLink.HandleColoringOfGEOButton();
            Close();
        }
    }
}
