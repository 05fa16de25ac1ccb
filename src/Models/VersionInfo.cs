/*
 * Holds a release record with version, download link, file size and notes; each property may be
 * null.
 */
namespace EpicQuestLauncher.Models
{
    public class VersionInfo
    {
        public string? Version { get; set; }
        public string? DownloadUrl { get; set; }
        public long? FileSize { get; set; }
        public string? ReleaseNotes { get; set; }
    }
}
