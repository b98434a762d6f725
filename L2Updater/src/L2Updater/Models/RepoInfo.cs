/*
 * Repository owner, name and branch, bound through attributes to JSON keys that match the property
 * names exactly.
 */
using Newtonsoft.Json;

namespace L2Updater.Models
{
    public class RepoInfo
    {
        [JsonProperty("RepoOwner")]
        public string RepoOwner { get; set; }

        [JsonProperty("RepoName")]
        public string RepoName { get; set; }

        [JsonProperty("Branch")]
        public string Branch { get; set; }
    }
}
