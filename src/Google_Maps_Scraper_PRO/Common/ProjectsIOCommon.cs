/*
 * Creates a new scraping project from the given properties and sets its creation and last-scrape
 * times to the current local time. It then gives the project its own folder under the projects
 * directory and returns it.
 */
using System;
using Google_Maps_Scraper_PRO.ORM;
using System.IO;

namespace Google_Maps_Scraper_PRO.Common
{
    public class ProjectsIOCommon
    {
        public GMapsScrapingProject PopNewProject(GMapsScraperProperties ScraperProperties)
        {
            GMapsScrapingProject newProjectObject = new GMapsScrapingProject();
            newProjectObject.ProjectScraperProperties = ScraperProperties;
            newProjectObject.ProjectDate = DateTime.Now;
            newProjectObject.LastOrganizationScrapedDateTime = DateTime.Now;

            // The folder name is the creation date followed by a new GUID, so projects started on
            // the same day still get distinct folders.
            string currentProjectPath = string.Format("{0}/{1}-{2}", CommonController.GetAppProjectsDirectory(), newProjectObject.ProjectDate.ToString("yyyy-MM-dd").Replace(":", "-").Replace(".", "-").Replace(" ", "--"), Guid.NewGuid());
            newProjectObject.ProjectPath = currentProjectPath;
            if (!Directory.Exists(newProjectObject.ProjectPath))
            {
                Directory.CreateDirectory(newProjectObject.ProjectPath);
            }

            return newProjectObject;
        }
    }
}
