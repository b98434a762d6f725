/*
 * Settings for UpdaterService: owner, name and branch build the raw-content base URL, and
 * FileCheckerJsonPath names the manifest fetched under it; Branch defaults to "main".
 */
using System.Collections.Generic;

namespace L2Updater.Models
{
    public class UpdaterConfig
    {
        public string GitHubRepoOwner { get; set; }
        public string GitHubRepoName { get; set; }
        public string VersionJsonPath { get; set; } = "version.json";
        public string FileCheckerJsonPath { get; set; } = "filechecker.json";
        public string LauncherVersionPath { get; set; } = "lversion.json";
        public List<string> UpdateFolders { get; set; } = new List<string>();
        public string Branch { get; set; } = "main";
    }
}
