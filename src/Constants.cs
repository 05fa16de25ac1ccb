/*
 * Holds fixed names and values shared across the launcher: the server address, game folder, file
 * names and the launcher's version.
 */
namespace EpicQuestLauncher
{
    public static class Constants
    {
        public const string ServerBase = "https://games.launcher-host.example/api";
        public const string GameFolder = "Game";
        public const string VersionFile = "version.txt";
        public const string GameExe = "EpicQuestClient.exe";

        // Launcher update constants
        public const string TempFolder = "temp_update";
        /// <summary>
        /// The self-update batch script backs up, replaces and restarts this file in the launcher's
        /// folder.
        /// </summary>
        public const string LauncherExe = "EpicQuestLauncher.exe"; // launcher's own executable name

        public const string LauncherVersion = "2.1.0";
    }
}
