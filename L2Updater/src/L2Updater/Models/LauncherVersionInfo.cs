/*
 * Version string and file path, bound to the JSON keys "Version" and "FilePath" through
 * attributes.
 */
using Newtonsoft.Json;

namespace L2Updater.Models
{
    public class LauncherVersionInfo
    {
        [JsonProperty("Version")]
        public string Version { get; set; }

        [JsonProperty("FilePath")]
        public string FilePath { get; set; }
    }
}
