/*
 * Fills the main window's completed-projects panel with result cards, one per saved project.
 * AddResultsFromApp puts one just-finished project at the top. RefreshProjectsList empties the
 * panel, reads each project.json found one folder below the projects directory, and rebuilds the
 * cards newest first. Unreadable files and cards that fail to build are skipped without notice,
 * and the count label shows only the cards added. MainWindowLink must be set before either method
 * is called.
 */
using Google_Maps_Scraper_PRO.ORM;
using Google_Maps_Scraper_PRO.UIElements;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Google_Maps_Scraper_PRO.Common
{
    public class GMapsScraperResultsStorage
    {
        public MainWindow MainWindowLink { get; set; }

        public void AddResultsFromApp(GMapsScrapingProject CompletedProject)
        {
            UIProjectResultsElement UIProjectResultsElement = new UIProjectResultsElement();
            UIProjectResultsElement.MainWindowLink = this.MainWindowLink;
            UIProjectResultsElement.SetupResultsCard(CompletedProject);
            // Index 0 keeps the newest card first, matching the order RefreshProjectsList
            // produces.
            MainWindowLink.CompletedProjectsList.Children.Insert(0, UIProjectResultsElement);
        }

        public void RefreshProjectsList()
        {
            // Listed before the panel is cleared, so an error reading the projects folder leaves
            // the old cards in place.
            string[] projectDirectories = Directory.GetDirectories(CommonController.GetAppProjectsDirectory());
            while (MainWindowLink.CompletedProjectsList.Children.Count > 0)
            {
                MainWindowLink.CompletedProjectsList.Children.RemoveAt(0);
            }
            List<GMapsScrapingProject> projectsList = new List<GMapsScrapingProject>();
            foreach (var directory in projectDirectories)
            {
                string projectFilePath = string.Format("{0}/project.json", directory);
                // Folders without project.json are ignored, and a file that fails to read or parse
                // is dropped silently.
                if (File.Exists(projectFilePath))
                {
                    try
                    {
                        string projectJSON = File.ReadAllText(projectFilePath);
                        GMapsScrapingProject ProjectObject = JsonConvert.DeserializeObject<GMapsScrapingProject>(projectJSON);
                        projectsList.Add(ProjectObject);
                    }
                    catch(Exception)
                    {

                    }
                }
            }

            // Sorted oldest first because each card is inserted at index 0: projects A, B, C in
            // ascending date end up shown as C, B, A.
            projectsList = projectsList.OrderBy(item => item.ProjectDate).ToList();
            // Counts only cards that were built without an exception, so it can be lower than the
            // number of project files.
            int TotalProjectsCount = 0;
            for (int projectIndex = 0; projectIndex < projectsList.Count; projectIndex++)
            {
                try
                {
                    UIProjectResultsElement UIProjectResultsElement = new UIProjectResultsElement();
                    UIProjectResultsElement.SetupResultsCard(projectsList[projectIndex]);
                    UIProjectResultsElement.MainWindowLink = this.MainWindowLink;
                    MainWindowLink.CompletedProjectsList.Children.Insert(0, UIProjectResultsElement);
                    TotalProjectsCount += 1;
                }
                catch(Exception)
                {

                }
            }

            MainWindowLink.UIElementCompletedProjectsCount.Text = string.Format("({0})", TotalProjectsCount);
        }
    }
}
