/*
 * Drives the launcher window through observable properties bound by the UI and relay commands that
 * check the server, install or update the game, and launch it. Construction places the install
 * folder beside the launcher, reads the installed version from a version file, and starts an
 * automatic check. That check first compares the launcher version, which can self-update and shut
 * the app down, and then compares the game version with the server's. A game update downloads a
 * zip into a temp folder beside the launcher, hands it to UpdateInstaller, and re-reads the
 * version file into CurrentVersion. Both download paths share IsBusy, Progress and ProgressText
 * and reset them in finally blocks.
 */
using System;
using System.Threading.Tasks;
using System.IO;
using System.Windows.Forms;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using EpicQuestLauncher.Models;
using EpicQuestLauncher.Services;

namespace EpicQuestLauncher.ViewModels
{
    public partial class MainViewModel : ObservableObject
    {
        /// <summary>
        /// When the EPICQUEST_API environment variable is set, it overrides the compiled-in server
        /// base.
        /// </summary>
        private readonly ApiClient _api = new ApiClient(Environment.GetEnvironmentVariable("EPICQUEST_API") ?? Constants.ServerBase);

        /// <summary>
        /// Each [ObservableProperty] field gets a generated public property, such as Title or
        /// Status, that raises change notifications. Assigning the underscore field directly raises
        /// none.
        /// </summary>
        [ObservableProperty] private string _title = $"🎮 EpicQuest Launcher v{Constants.LauncherVersion}";
        [ObservableProperty] private string _serverStatus = "Checking...";
        [ObservableProperty] private string _status = "Ready";
        [ObservableProperty] private string _currentVersion = "Unknown";
        [ObservableProperty] private double _progress;
        [ObservableProperty] private string _activityLog = "";
        [ObservableProperty] private string _progressText = "";
        [ObservableProperty] private bool _isBusy;
        [ObservableProperty] private string _releaseNotes = "";
        [ObservableProperty] private string _installPath = "";
        [ObservableProperty] private bool _serverOnline;

        /// <summary>
        /// Order matters here, because GetInstalledVersion reads _installPath, which must be set
        /// first. AutoCheckAsync is discarded rather than awaited, so the constructor returns while
        /// the check is still running, and the check catches its own exceptions.
        /// </summary>
        public MainViewModel()
        {
            // Set default install path
            _installPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, Constants.GameFolder);

            // Initialize current version
            _currentVersion = GetInstalledVersion();

            // Auto-check on startup
            _ = AutoCheckAsync();
        }

        /// <summary>
        /// The results "Not Installed" and "Unknown" are plain strings that end up in
        /// CurrentVersion. MaybeAutoUpdateGameAsync tests for "Not Installed" by value, so changing
        /// these literals changes that logic.
        /// </summary>
        private string GetInstalledVersion()
        {
            try
            {
                var versionFile = Path.Combine(_installPath, Constants.VersionFile);
                return File.Exists(versionFile) ? File.ReadAllText(versionFile).Trim() : "Not Installed";
            }
            catch
            {
                return "Unknown";
            }
        }

        private void Log(string message)
        {
            var time = DateTime.Now.ToString("HH:mm:ss");
            // Each call appends one line, for example "[14:05:09] Server online\n", using the
            // local 24-hour time.
            ActivityLog += $"[{time}] {message}\n";
        }

        /// <summary>
        /// Keeps the ServerOnline flag and the ServerStatus text in step. The message is logged
        /// only when it is not blank.
        /// </summary>
        private void SetServerStatus(bool online, string? message = null)
        {
            ServerOnline = online;
            ServerStatus = online ? "Online" : "Offline";
            if (!string.IsNullOrWhiteSpace(message))
            {
                Log(message);
            }
        }

        [RelayCommand]
        private void BrowseInstallLocation()
        {
            // The dialog opens at the current install folder and is disposed when the method ends.
            using var dialog = new FolderBrowserDialog
            {
                Description = "Select game installation folder",
                SelectedPath = _installPath,
                ShowNewFolderButton = true
            };

            if (dialog.ShowDialog() == DialogResult.OK)
            {
                // Setting InstallPath through the generated property updates _installPath, so the
                // log line and GetInstalledVersion below both use the new folder.
                InstallPath = dialog.SelectedPath;
                Log($"Install location changed to: {_installPath}");
                CurrentVersion = GetInstalledVersion();
            }
        }

        [RelayCommand]
        private async Task AutoCheckAsync()
        {
            IsBusy = true;
            try
            {
                Log("Checking server connection...");
                await CheckLauncherUpdateAsync(silent: true);
                var info = await _api.GetGameVersionAsync();
                if (info != null)
                {
                    SetServerStatus(true, "Server online");
                    await MaybeAutoUpdateGameAsync(info);
                }
                else
                {
                    SetServerStatus(false, "Server check failed");
                }
            }
            catch (Exception ex)
            {
                SetServerStatus(false, $"Check failed: {ex.Message}");
            }
            finally
            {
                IsBusy = false;
            }
        }

        [RelayCommand]
        private async Task CheckUpdatesAsync()
        {
            // Without an install path there is nowhere to write the game, so the command stops
            // before touching the server or IsBusy.
            if (string.IsNullOrEmpty(_installPath))
            {
                Status = "Please select install location first";
                Log("No install path selected. Use the Browse button (...) to choose where to install the game.");
                return;
            }

            IsBusy = true;

            try
            {
                Status = "Checking for updates...";
                Log("Checking for updates...");

                var info = await _api.GetGameVersionAsync();
                if (info == null)
                {
                    Log("Failed to check updates.");
                    return;
                }

                Log($"Server version: {info.Version}");
                Log($"Current version: {CurrentVersion}");

                // This is a case-insensitive equality test, not an ordering, so any difference
                // triggers an install, including a server version older than the local one. "Not
                // Installed" or "Unknown" also differs from any real version, so this same branch
                // performs a first install.
                if (!string.Equals(CurrentVersion, info.Version, StringComparison.OrdinalIgnoreCase))
                {
                    Status = $"Updating to v{info.Version}";
                    Log($"Downloading and installing: {CurrentVersion} → {info.Version}");
                    await DownloadAndInstallGameAsync(info);
                }
                else
                {
                    Status = "Game is up to date!";
                    Log("Game is already up to date!");
                }
            }
            catch (Exception ex)
            {
                Log($"Error checking for updates: {ex.Message}");
            }
            finally
            {
                IsBusy = false;
            }
        }

        [RelayCommand]
        private async Task ShowReleaseNotesAsync()
        {
            try
            {
                var info = await _api.GetGameVersionAsync();
                // Both a null record and a record with no notes fall back to the placeholder text.
                ReleaseNotes = info?.ReleaseNotes ?? "No release notes available.";
            }
            catch (Exception ex)
            {
                ReleaseNotes = $"Failed to fetch: {ex.Message}";
            }
        }

        [RelayCommand]
        private async Task PlayAsync()
        {
            // The launch sits in finally, so the game is started even when the check or update
            // fails. It is also attempted when nothing is installed, and LaunchGame then logs that
            // the executable is missing.
            try
            {
                // Auto-update before launch
                Status = "Checking for updates before launch...";
                var info = await _api.GetGameVersionAsync();
                // A null record skips the update silently. When there is no install, "Not
                // Installed" differs from the server version, so the game is installed before the
                // launch attempt.
                if (info != null && !string.Equals(CurrentVersion, info.Version, StringComparison.OrdinalIgnoreCase))
                {
                    Log($"Auto-updating before launch: {CurrentVersion} → {info.Version}");
                    await DownloadAndInstallGameAsync(info);
                }
            }
            catch (Exception ex)
            {
                Log($"Update check failed: {ex.Message}");
            }
            finally
            {
                LaunchGame();
            }
        }

        /// <summary>
        /// The silent flag suppresses the status change, the "up to date" line and failure logging,
        /// but the "update available" line is always logged. A successful self-update ends by
        /// shutting the application down.
        /// </summary>
        private async Task CheckLauncherUpdateAsync(bool silent = false)
        {
            try
            {
                var info = await _api.GetLauncherVersionAsync();
                if (info == null || string.IsNullOrWhiteSpace(info.Version))
                {
                    return;
                }

                // Any difference from the compiled-in launcher version, compared
                // case-insensitively, triggers a self-update, whichever side is newer.
                if (!string.Equals(Constants.LauncherVersion, info.Version, StringComparison.OrdinalIgnoreCase))
                {
                    Log($"Launcher update available: {Constants.LauncherVersion} → {info.Version}");
                    if (!silent)
                    {
                        Status = "Updating launcher...";
                    }

                    await DownloadAndSelfUpdateAsync(info);
                }
                else if (!silent)
                {
                    Log("Launcher is up to date");
                }
            }
            catch (Exception ex)
            {
                if (!silent)
                {
                    Log($"Launcher update check failed: {ex.Message}");
                }
            }
        }

        private async Task MaybeAutoUpdateGameAsync(VersionInfo info)
        {
            var currentVersion = CurrentVersion;
            // There are three cases. An installed version that differs is updated, and "Unknown"
            // counts as installed here, so it is updated too. A missing install only prompts the
            // user. Anything else is up to date.
            if (currentVersion != "Not Installed" && !string.Equals(currentVersion, info.Version, StringComparison.OrdinalIgnoreCase))
            {
                Status = $"Auto-updating to v{info.Version}";
                Log($"Auto-updating game: {currentVersion} → {info.Version}");
                await DownloadAndInstallGameAsync(info);
            }
            else if (currentVersion == "Not Installed")
            {
                Status = "Game not installed - use Check Updates to install";
                Log($"Game not installed. Server version: {info.Version}");
            }
            else
            {
                Log("Game is up to date");
            }
        }

        private async Task DownloadAndInstallGameAsync(VersionInfo info)
        {
            // Both fields are needed, because the URL drives the download and the version names
            // the zip and is handed to the installer.
            if (info.DownloadUrl == null || info.Version == null)
            {
                Log("Invalid version info from server.");
                return;
            }

            IsBusy = true;
            // The temp folder lives beside the launcher, not inside the install path, so it is
            // shared with launcher self-updates.
            var tempDir = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, Constants.TempFolder);

            try
            {
                // Create temp directory
                Directory.CreateDirectory(tempDir);
                // The zip is named after the version, so version 1.4.2 downloads to
                // update_1.4.2.zip.
                var tempZip = Path.Combine(tempDir, $"update_{info.Version}.zip");

                // Download with progress
                var progress = new Progress<(long bytesRead, long? total)>(v =>
                {
                    var (read, total) = v;
                    Progress = total.HasValue && total.Value > 0
                        ? (double)read / total.Value * 100
                        : 0;

                    var mb = read / 1048576.0;
                    var totalMb = total.HasValue && total.Value > 0 ? total.Value / 1048576.0 : 0;
                    ProgressText = total.HasValue && total.Value > 0
                        ? $"Downloaded: {mb:F1} MB / {totalMb:F1} MB ({Progress:F1}%)"
                        : $"Downloaded: {mb:F1} MB";
                });

                Status = "Downloading update...";
                await _api.DownloadAsync(info.DownloadUrl, tempZip, progress);

                Log("Download completed, installing update...");
                Status = "Installing update...";

                // Install the update
                var versionFile = Path.Combine(_installPath, Constants.VersionFile);
                // The version file path and the new version are passed along, and the same file is
                // read back below to refresh CurrentVersion.
                UpdateInstaller.InstallGameZip(tempZip, _installPath, versionFile, info.Version);

                // Cleanup
                UpdateInstaller.CleanupFolder(tempDir);

                Status = "Update completed successfully!";
                Log($"Successfully updated to version {info.Version}");

                // Refresh current version
                CurrentVersion = GetInstalledVersion();
            }
            catch (Exception ex)
            {
                Log($"Update failed: {ex.Message}");
                // The temp folder is removed on failure as well as on success, so a partial zip is
                // not left behind.
                UpdateInstaller.CleanupFolder(tempDir);
            }
            finally
            {
                IsBusy = false;
                // Clears the progress display whatever the outcome, so the next download starts
                // from zero.
                Progress = 0;
                ProgressText = "";
            }
        }

        private async Task DownloadAndSelfUpdateAsync(LauncherInfo info)
        {
            if (info.DownloadUrl == null)
            {
                Log("Launcher info missing DownloadUrl");
                return;
            }

            IsBusy = true;
            try
            {
                var tempDir = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, Constants.TempFolder);
                Directory.CreateDirectory(tempDir);
                // The zip and the extraction folder use fixed names, so each launcher update
                // replaces the previous one's files.
                var tempZip = Path.Combine(tempDir, "launcher_update.zip");
                var extractFolder = Path.Combine(tempDir, "launcher");

                var progress = new Progress<(long bytesRead, long? total)>(v =>
                {
                    var (read, total) = v;
                    Progress = total.HasValue && total.Value > 0
                        ? (double)read / total.Value * 100
                        : 0;

                    var mb = read / 1048576.0;
                    var totalMb = total.HasValue && total.Value > 0 ? total.Value / 1048576.0 : 0;
                    ProgressText = total.HasValue && total.Value > 0
                        ? $"Launcher: {mb:F1} / {totalMb:F1} MB ({Progress:F1}%)"
                        : $"Launcher: {mb:F1} MB";
                });

                Status = "Downloading launcher update...";
                await _api.DownloadAsync(info.DownloadUrl, tempZip, progress);

                // The old extraction folder is cleared first, so files from an earlier update
                // cannot mix with the new ones.
                if (Directory.Exists(extractFolder))
                {
                    Directory.Delete(extractFolder, true);
                }
                Directory.CreateDirectory(extractFolder);

                System.IO.Compression.ZipFile.ExtractToDirectory(tempZip, extractFolder, overwriteFiles: true);
                Log("Launcher update ready, restarting...");
                // The extracted folder, not the zip, is handed to UpdateInstaller. The WPF
                // application is then shut down after a 300 ms pause.
                UpdateInstaller.SelfUpdateFromZip(extractFolder);

                await Task.Delay(300);
                System.Windows.Application.Current.Shutdown();
            }
            catch (Exception ex)
            {
                Log($"Launcher update failed: {ex.Message}");
            }
            finally
            {
                IsBusy = false;
                Progress = 0;
                ProgressText = "";
            }
        }

        private void LaunchGame()
        {
            try
            {
                // The executable path is relative to the install folder. If it is missing, the
                // method logs a hint and returns without starting anything.
                var exePath = Path.Combine(_installPath, Constants.GameExe);
                if (!File.Exists(exePath))
                {
                    Log("Game executable not found - try checking for updates.");
                    return;
                }

                Log($"Launching game: {exePath}");
                Status = "Game launched!";

                // Full paths are used, and the working directory is set to the install folder so
                // that the game resolves relative paths against its own folder. UseShellExecute
                // has the operating system shell start the file.
                var psi = new System.Diagnostics.ProcessStartInfo
                {
                    FileName = Path.GetFullPath(exePath),
                    WorkingDirectory = Path.GetFullPath(_installPath),
                    UseShellExecute = true
                };
                System.Diagnostics.Process.Start(psi);
            }
            catch (Exception ex)
            {
                // Errors from Process.Start are logged rather than rethrown, so PlayAsync's
                // finally block never propagates a failed launch.
                Log($"Failed to launch game: {ex.Message}");
            }
        }
    }
}
