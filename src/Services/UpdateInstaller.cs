using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;

namespace EpicQuestLauncher.Services
{
    public static class UpdateInstaller
    {
        /// <summary>
        /// Extracts the Game ZIP to the game folder, DELETING the files of the previous install first.
        /// </summary>
        public static void InstallGameZip(string zipPath, string targetFolder, string versionFilePath, string version)
        {
            // The files the previous install extracted; the folder may hold the player's other files too
            var installedList = Path.Combine(targetFolder, "installed_files.txt");
            // On a first install there is no list, so nothing is deleted and extraction only
            // overwrites.
            if (File.Exists(installedList))
            {
                try
                {
                    // Any failure here is swallowed, and extraction then overwrites whatever is
                    // left.
                    DeleteDirectoryIgnoringFiles(targetFolder, File.ReadAllLines(installedList));
                }
                catch { /* fallback to overwrite */ }
            }

            Directory.CreateDirectory(targetFolder);
            using (var zip = ZipFile.OpenRead(zipPath))
            {
                zip.ExtractToDirectory(targetFolder, overwriteFiles: true);
                // Written only after extraction succeeds. Folder entries end in '/' and are listed
                // too.
                File.WriteAllLines(installedList, zip.Entries.Select(e => e.FullName));
            }

            // Written last, so a failed extraction throws first and leaves the old version number
            // in place.
            File.WriteAllText(versionFilePath, version);
        }

        // List of files that should NOT be deleted during cleanup
        private static readonly HashSet<string> IgnoreFiles = new(StringComparer.OrdinalIgnoreCase)
        {
            "config.ini",
            "settings.cfg",
            "savegame.dat",
            "player.sav"
        };

        private static void DeleteDirectoryIgnoringFiles(string path, string[] installedFiles)
        {
            if (!Directory.Exists(path)) return;

            // First delete the installed files except the ignored ones
            foreach (var file in installedFiles.Select(f => Path.Combine(path, f)))
            {
                // Matched by bare file name and case-insensitively, so "saves/Player.sav" is kept
                // in any subfolder.
                var fileName = Path.GetFileName(file);
                if (!IgnoreFiles.Contains(fileName))
                {
                    try
                    {
                        // Clears read-only so Delete can succeed. Missing or locked files are
                        // skipped silently.
                        File.SetAttributes(file, FileAttributes.Normal);
                        File.Delete(file);
                    }
                    catch { /* ignore */ }
                }
            }

            // Attempt to remove the installed files' empty directories (starting from the deepest folders)
            var subDirs = Directory.GetDirectories(path, "*", SearchOption.AllDirectories)
                                   .Where(d =>
                                   {
                                       // The slashes match zip entry names: "data/maps/" matches
                                       // "data/maps/a.pak" but not "data/mapsold/x".
                                       var dir = Path.GetRelativePath(path, d).Replace('\\', '/') + "/";
                                       return installedFiles.Any(f => f.StartsWith(dir, StringComparison.OrdinalIgnoreCase));
                                   })
                                   .Reverse();
            foreach (var subDir in subDirs)
            {
                try
                {
                    // Only empty folders are removed; one still holding a kept or player file
                    // stays.
                    if (!Directory.EnumerateFileSystemEntries(subDir).Any())
                        Directory.Delete(subDir, false);
                }
                catch { }
            }
        }

        /// <summary>
        /// Deletes a temporary folder after installation to free disk space.
        /// Safe to call – ignores if folder doesn't exist or is locked.
        /// </summary>
        public static void CleanupFolder(string folder)
        {
            // The delete is recursive, so a locked file can leave the folder partly removed.
            try
            {
                if (Directory.Exists(folder))
                    Directory.Delete(folder, true);
            }
            catch { /* ignore cleanup failures */ }
        }

        public static void SelfUpdateFromZip(string launcherZipExtractFolder)
        {
            // Create a batch file that will:
            //   1. Wait 2 seconds (so the current launcher can close)
            //   2. Copy all new files from the ZIP folder (overwriting old launcher)
            //   3. Restart the launcher
            //   4. Delete itself

            var sb = new StringBuilder();
            sb.AppendLine("@echo off");
            // Read the rest as UTF-8, so that a folder name outside ASCII stays whole
            sb.AppendLine("chcp 65001 > nul");
            // An elevated batch file starts in the system folder; work in the launcher's folder
            sb.AppendLine("cd /d \"%~dp0\"");
            sb.AppendLine("echo Updating EpicQuest Launcher...");
            sb.AppendLine("timeout /t 2 /nobreak > nul");

            // Set the launcher EXE name
            sb.AppendLine($"set TARGET_EXE=\"{Constants.LauncherExe}\"");

            // Backup current launcher (optional, ignore errors)
            sb.AppendLine("echo Backing up current launcher...");
            // Clears an older backup, because ren fails when the new name already exists.
            sb.AppendLine("if exist %TARGET_EXE%.backup del %TARGET_EXE%.backup");
            sb.AppendLine("if exist %TARGET_EXE% ren %TARGET_EXE% %TARGET_EXE%.backup");

            // Copy all files from the extracted folder (overwriting)
            sb.AppendLine("echo Copying new files...");
            // Doubling % stops cmd from expanding parts of the path as variables. Null is treated
            // as empty.
            var safeExtractFolder = (launcherZipExtractFolder ?? string.Empty).Replace("%", "%%");
            // "." is the launcher's folder because of the earlier cd.
            sb.AppendLine($"xcopy /E /Y \"{safeExtractFolder}\\*\" \".\" > nul");

            // Delete the temp update folder
            sb.AppendLine($"rmdir /s /q \"{Constants.TempFolder}\" > nul");

            // Restart the launcher
            sb.AppendLine("echo Starting new launcher...");
            // The empty quoted title is needed, since start treats its first quoted argument as
            // the window title.
            sb.AppendLine("start \"\" %TARGET_EXE%");
            sb.AppendLine("timeout /t 2 /nobreak > nul");

            // Self-delete the batch file
            sb.AppendLine("del \"%~f0\"");

            // Write the batch file
            var batPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "update_launcher.bat");
            // Written without a BOM, because cmd would read a BOM as part of the first command.
            File.WriteAllText(batPath, sb.ToString(), new UTF8Encoding(false));

            // Start the batch file and exit the launcher
            Process.Start(new ProcessStartInfo
            {
                FileName = batPath,
                UseShellExecute = true,
                Verb = "runas" // optional, needed if the launcher is in Program Files
            });

            // Note: The calling code must close the launcher immediately after this returns
        }
    }
}
