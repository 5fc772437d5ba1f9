/*
 * Lets the user pick a Google Maps category from a combo box and copies the choice into the main
 * window's keyword box. On load, the comma-separated category string is split with empty entries
 * dropped, and each category becomes an item whose Content and Tag hold the same text. The caller
 * must set MainWindowLink before OK is clicked.
 */
using Google_Maps_Scraper_PRO.Scraper;
using System;
using System.Windows;
using System.Windows.Controls;

namespace Google_Maps_Scraper_PRO
{
    public partial class SelectOrganizationsCategoryWindow : Window
    {
        public MainWindow MainWindowLink { get; set; }

        public SelectOrganizationsCategoryWindow()
        {
            InitializeComponent();
            this.Loaded += SelectOrganizationsCategoryWindow_Loaded;
        }

        private void SelectOrganizationsCategoryWindow_Loaded(object sender, RoutedEventArgs e)
        {
            string[] CategoryList = GMapsCategories.GoogleMapsCategoriesList.Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
            foreach (string Category in CategoryList)
            {
                ComboBoxItem newComboBoxItem = new ComboBoxItem();
                newComboBoxItem.Content = Category;
                newComboBoxItem.Tag = Category;
                newComboBoxItem.VerticalAlignment = VerticalAlignment.Center;
                newComboBoxItem.VerticalContentAlignment = VerticalAlignment.Center;

                INPUTCategory.Items.Add(newComboBoxItem);
            }

            // Preselecting the first item means OK always has a SelectedItem to cast, provided at
            // least one category was loaded.
            INPUTCategory.SelectedIndex = 0;
        }

        private void ButtonCategorySelectedOK_Click(object sender, RoutedEventArgs e)
        {
            // The Tag is read rather than the Content; both were set to the same category text
            // above.
            string category = ((ComboBoxItem)INPUTCategory.SelectedItem).Tag.ToString();
            MainWindowLink.INPUTKeyword.Text = category;
            Close();
        }
    }
}
