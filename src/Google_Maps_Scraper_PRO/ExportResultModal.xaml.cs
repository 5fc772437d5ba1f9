/*
 * Builds the whole export in memory and writes it in one go. A click asks for the target file
 * first, then reads every listing back from the project folder, then builds CSV or XML text and
 * writes it with a byte order mark. CSV carries only the listing text fields, while XML nests each
 * listing's reviews under it. A failure anywhere after the dialog shows in the status text, goes
 * to the project log and is sent as a crash report; no partial file is written.
 */
using Google_Maps_Scraper_PRO.Common;
using Google_Maps_Scraper_PRO.Export;
using Google_Maps_Scraper_PRO.ORM;
using Microsoft.Win32;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Text;
using System.Windows;

namespace Google_Maps_Scraper_PRO
{
    /// <summary>
    /// Exports a finished project's listings, read from its organization-data.json files, to CSV
    /// or XML.
    /// </summary>
    public partial class ExportResultModal : Window
    {
        /// <summary>
        /// Must be set by whoever opens the window before Export is clicked, since both the reading
        /// and the error logging go through it.
        /// </summary>
        public GMapsScrapingProject ExportingProject { get; set; }

        public ExportResultModal()
        {
            InitializeComponent();
        }

        private void BUTTONExport_Click(object sender, RoutedEventArgs e)
        {
            // IsChecked is a nullable bool; comparing with true makes an unset button choose XML.
            bool IsCSV = RADIOBUTTONExportCSV.IsChecked == true;
            SaveFileDialog SaveDialog = new SaveFileDialog();
            SaveDialog.Filter = IsCSV ? "CSV file (*.csv)|*.csv" : "XML file (*.xml)|*.xml";
            SaveDialog.FileName = IsCSV ? "organizations.csv" : "organizations.xml";
            // A cancelled dialog returns before any reading, so nothing is written and the status
            // is not touched.
            if (SaveDialog.ShowDialog(this) != true) { return; }

            try
            {
                List<GMapsScrapedOrganization> Organizations = ReadProjectOrganizations();
                // With no listings no file is created, even though a name was chosen.
                if (Organizations.Count == 0)
                {
                    TEXTBLOCKExportStatus.Text = "The project has no scraped organizations to export.";
                    return;
                }

                string Content = IsCSV ? BuildCSV(Organizations) : BuildXML(Organizations);
                // UTF8Encoding(true) writes a byte order mark, so readers of the CSV can detect
                // UTF-8 for non-Latin names.
                File.WriteAllText(SaveDialog.FileName, Content, new UTF8Encoding(true));
                TEXTBLOCKExportStatus.Text = string.Format("Exported {0} organizations to {1}", Organizations.Count, SaveDialog.FileName);
            }
            catch (Exception ex)
            {
                TEXTBLOCKExportStatus.Text = string.Format("Export failed: {0}", ex.Message);
                ExportingProject.WriteToLogFile(string.Format("Export to {0} failed: {1}", SaveDialog.FileName, ex.Message), GMapsScrapingProject.LogMessageType.Error);
                APICrashReporter.SendCrashReport("EXPORT", App.GetAppVersion(), ex, "Error during project export");
            }
        }

        /// <summary>
        /// One listing for each organization-data.json in the project's listing folders.
        /// </summary>
        private List<GMapsScrapedOrganization> ReadProjectOrganizations()
        {
            List<GMapsScrapedOrganization> Organizations = new List<GMapsScrapedOrganization>();
            // Only direct subfolders of the project folder are searched. A folder without the file
            // is passed over, but a file that fails to parse throws and ends the whole export.
            foreach (string OrganizationFolder in Directory.GetDirectories(ExportingProject.ProjectPath))
            {
                string OrganizationFile = Path.Combine(OrganizationFolder, "organization-data.json");
                if (File.Exists(OrganizationFile))
                {
                    Organizations.Add(JsonConvert.DeserializeObject<GMapsScrapedOrganization>(File.ReadAllText(OrganizationFile)));
                }
            }
            return Organizations;
        }

        private string BuildCSV(List<GMapsScrapedOrganization> Organizations)
        {
            // One field array serves the header and every row, so the columns stay in the same
            // order.
            PropertyInfo[] Fields = GMapsScrapedOrganization.GetTextFields();
            StringBuilder CSV = new StringBuilder();
            List<string> Cells = new List<string>();
            // Header cells are quoted like data cells, so a field name and its values line up as
            // column titles.
            foreach (PropertyInfo Field in Fields) { Cells.Add(string.Format("\"{0}\"", Field.Name)); }
            CSV.AppendLine(string.Join(",", Cells));

            foreach (GMapsScrapedOrganization Organization in Organizations)
            {
                Cells.Clear();
                foreach (PropertyInfo Field in Fields)
                {
                    // Every cell is wrapped in double quotes here; escaping the content is left to
                    // ProcessCSVValue.
                    Cells.Add(string.Format("\"{0}\"", ValuesProcessor.ProcessCSVValue((string)Field.GetValue(Organization))));
                }
                CSV.AppendLine(string.Join(",", Cells));
            }
            return CSV.ToString();
        }

        private string BuildXML(List<GMapsScrapedOrganization> Organizations)
        {
            StringBuilder XML = new StringBuilder();
            // The declared encoding matches the UTF-8 encoding the file is written with.
            XML.AppendLine("<?xml version=\"1.0\" encoding=\"UTF-8\"?>");
            XML.AppendLine("<organizations>");
            foreach (GMapsScrapedOrganization Organization in Organizations)
            {
                XML.AppendLine("  <organization>");
                foreach (PropertyInfo Field in GMapsScrapedOrganization.GetTextFields())
                {
                    // Each text property becomes an element named after the property, with its
                    // value passed through ProcessXMLValue.
                    XML.AppendLine(string.Format("    <{0}>{1}</{0}>", Field.Name, ValuesProcessor.ProcessXMLValue((string)Field.GetValue(Organization))));
                }
                // The reviews element is written even for a listing with no reviews, so every
                // organization has the same shape.
                XML.AppendLine("    <reviews>");
                foreach (GMapsOrganizationScrapedReview Review in Organization.OrganizationScrapedReviews)
                {
                    XML.AppendLine("      <review>");
                    foreach (FieldInfo Field in GMapsOrganizationScrapedReview.GetTextFields())
                    {
                        XML.AppendLine(string.Format("        <{0}>{1}</{0}>", Field.Name, ValuesProcessor.ProcessXMLValue((string)Field.GetValue(Review))));
                    }
                    XML.AppendLine("      </review>");
                }
                XML.AppendLine("    </reviews>");
                XML.AppendLine("  </organization>");
            }
            XML.AppendLine("</organizations>");
            return XML.ToString();
        }
    }
}
