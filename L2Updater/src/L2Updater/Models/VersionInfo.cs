/*
 * Version string, release notes, and a flag marking the update as forced.
 */
namespace L2Updater.Models
{
    public class VersionInfo
    {
        public string Version { get; set; }
        public string ReleaseNotes { get; set; }
        public bool ForceUpdate { get; set; }
    }
}
