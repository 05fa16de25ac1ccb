using System;
using System.IO;
using System.Threading.Tasks;
using EpicQuestLauncher.Services;
using Xunit;

namespace EpicQuestLauncher.Tests
{
    public class JobTests
    {
        [Fact]
        public async Task CheckUpdatesInstallsThenUpdatesKeepingPlayerFiles()
        {
            // Disposing closes the server and deletes the temporary root and the default install
            // folder, so the next test starts with no release and no install.
            using var releases = new Releases();
            releases.Game("1.0.0", null, ("data/old.pak", "old"), ("readme.txt", "1.0"));
            var vm = await Releases.Started();
            // The chained assignment keeps the install inside the temporary root, so Dispose
            // removes it.
            var game = vm.InstallPath = Path.Combine(releases.Root, "Game");
            var letter = Path.Combine(game, "Letters", "letter.txt"); // a general folder picked as install location
            Directory.CreateDirectory(Path.GetDirectoryName(letter)!);
            File.WriteAllText(letter, "mine");

            // With nothing installed, the first check installs 1.0.0, writing version.txt and
            // unpacking the zip's entries.
            await vm.CheckUpdatesCommand.ExecuteAsync(null);
            Assert.Equal("1.0.0", vm.CurrentVersion);
            Assert.Equal("1.0.0", File.ReadAllText(Path.Combine(game, "version.txt")));
            Assert.Equal("old", File.ReadAllText(Path.Combine(game, "data", "old.pak")));

            // A second check against the same newest release must change nothing.
            await vm.CheckUpdatesCommand.ExecuteAsync(null);
            Assert.Equal("Game is up to date!", vm.Status);

            // The player's own files, even one inside the shipped data folder, must survive the
            // update, while old.pak, shipped only by 1.0.0, must be removed.
            File.WriteAllText(Path.Combine(game, "config.ini"), "volume=3");
            File.WriteAllText(Path.Combine(game, "data", "savegame.dat"), "level 9");
            // The server orders releases by Version, so 1.1.0 sorts after 1.0.0 and becomes the
            // newest.
            releases.Game("1.1.0", null, ("readme.txt", "1.1"));
            await vm.CheckUpdatesCommand.ExecuteAsync(null);
            Assert.Equal("1.1.0", vm.CurrentVersion);
            Assert.Equal("1.1", File.ReadAllText(Path.Combine(game, "readme.txt")));
            Assert.False(File.Exists(Path.Combine(game, "data", "old.pak")));
            Assert.Equal("volume=3", File.ReadAllText(Path.Combine(game, "config.ini")));
            Assert.Equal("level 9", File.ReadAllText(Path.Combine(game, "data", "savegame.dat")));
            Assert.Equal("mine", File.ReadAllText(letter));

            // An empty install path must stop the check with a prompt instead of installing
            // anywhere.
            vm.InstallPath = "";
            await vm.CheckUpdatesCommand.ExecuteAsync(null);
            Assert.Equal("Please select install location first", vm.Status);
        }

        [Fact]
        public async Task ReleaseNotesShowServedNotesOrTheFailure()
        {
            using var releases = new Releases();
            // The notes go into 1.0.0.txt beside the zip, and the server sends them as
            // releaseNotes with the version.
            releases.Game("1.0.0", "Fixed the dragon.", ("readme.txt", "1.0"));
            var vm = await Releases.Started();

            await vm.ShowReleaseNotesCommand.ExecuteAsync(null);
            Assert.Equal("Fixed the dragon.", vm.ReleaseNotes);

            // Once the listener is closed the request fails, and the failure text replaces the
            // notes shown before.
            releases.Server.Close();
            await vm.ShowReleaseNotesCommand.ExecuteAsync(null);
            Assert.StartsWith("Failed to fetch: ", vm.ReleaseNotes);
        }

        [Fact]
        public async Task PlayUpdatesAnOutdatedInstallThenStartsTheGame()
        {
            using var releases = new Releases();
            releases.Game("0.9.0", null, ("readme.txt", "0.9"));
            var vm = await Releases.Started();
            var game = vm.InstallPath = Path.Combine(releases.Root, "Game");
            await vm.CheckUpdatesCommand.ExecuteAsync(null);
            Assert.Equal("0.9.0", vm.CurrentVersion);

            // The new release's only file is a shell script marked runnable, so Play must first
            // update to 1.0.0 and then start it. The wait below polls up to 200 times at 50 ms,
            // about ten seconds, for the file the script writes.
            releases.Game("1.0.0", null, ("EpicQuestClient.exe", "#!/bin/sh\necho played > played.txt\n"));
            await vm.PlayCommand.ExecuteAsync(null);
            Assert.Equal("1.0.0", vm.CurrentVersion);
            await Releases.Until(() => File.Exists(Path.Combine(game, "played.txt")));

            // With the server down and no executable in the new folder, both problems must appear
            // in the activity log.
            releases.Server.Close();
            vm.InstallPath = Path.Combine(releases.Root, "Empty");
            await vm.PlayCommand.ExecuteAsync(null);
            Assert.Contains("Update check failed", vm.ActivityLog);
            Assert.Contains("Game executable not found", vm.ActivityLog);
        }

        [Fact]
        public void SelfUpdateWritesBatchThatCopiesTheNewLauncherAndRestartsIt()
        {
            // The working folder is shared by the whole process, so it is restored in finally.
            // Test parallelization is turned off for the assembly.
            var current = Environment.CurrentDirectory;
            var folder = Directory.CreateTempSubdirectory("epicquest").FullName;
            // The batch is expected beside the test assembly, not in the working folder; the
            // assertion after the call checks that.
            var bat = Path.Combine(AppContext.BaseDirectory, "update_launcher.bat");
            try
            {
                // Started from a shortcut whose working folder is not the launcher's own
                Environment.CurrentDirectory = folder;
                // The percent sign and the non-ASCII name test the batch escaping. cmd needs the
                // percent doubled, and chcp 65001 switches the console to UTF-8 so the accented
                // name is read correctly.
                var extracted = Path.Combine(folder, "50%", "Sébastien", "launcher");

                // Nothing runs a .bat here: Process.Start throws once the file is written.
                Assert.ThrowsAny<Exception>(() => UpdateInstaller.SelfUpdateFromZip(extracted));
                Assert.False(File.Exists(Path.Combine(folder, "update_launcher.bat")));
                var text = File.ReadAllText(bat);
                Assert.Contains("chcp 65001", text);
                Assert.Contains($"xcopy /E /Y \"{extracted.Replace("%", "%%")}\\*\" \".\"", text);
                Assert.Contains("set TARGET_EXE=\"EpicQuestLauncher.exe\"", text);
                Assert.Contains("start \"\" %TARGET_EXE%", text);
            }
            finally
            {
                Environment.CurrentDirectory = current;
                Directory.Delete(folder, true);
                File.Delete(bat);
            }
        }
    }
}
