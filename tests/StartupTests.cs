using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using EpicQuestLauncher.ViewModels;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace EpicQuestLauncher.Tests
{
    public class StartupTests
    {
        [Fact]
        public async Task StartupCheckWithServerDownIsOffline()
        {
            using var releases = new Releases();
            releases.Server.Close();
            var vm = new MainViewModel();

            // Polls until the check replaces the placeholder; with the listener closed, the
            // request fails.
            await Releases.Until(() => vm.ServerStatus != "Checking...");
            Assert.Equal("Offline", vm.ServerStatus);
            Assert.False(vm.ServerOnline);
            Assert.Contains("Check failed", vm.ActivityLog);
            Assert.Equal("Not Installed", vm.CurrentVersion);
        }

        [Fact]
        public async Task StartupCheckFindsReleaseAndUpdatesAnOlderInstall()
        {
            using var releases = new Releases();
            releases.Game("1.0.0", null, ("data.pak", "v1"));

            var fresh = await Releases.Started();
            Assert.Equal("Online", fresh.ServerStatus);
            Assert.Equal("Game not installed - use Check Updates to install", fresh.Status);

            // A version.txt of 0.9.0 in the default folder makes a new view model find an older
            // install, and its startup check updates it to 1.0.0 without any command.
            Directory.CreateDirectory(Releases.DefaultInstall);
            File.WriteAllText(Path.Combine(Releases.DefaultInstall, "version.txt"), "0.9.0");
            var older = new MainViewModel();
            await Releases.Until(() => older.CurrentVersion == "1.0.0");
            Assert.Equal("v1", File.ReadAllText(Path.Combine(Releases.DefaultInstall, "data.pak")));
        }

        [Fact]
        public void WindowBindsOnlyViewModelMembers()
        {
            // The relative path assumes the test output sits four folders below the folder that
            // holds src.
            var xaml = File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "../../../../src/MainWindow.xaml"));
            // This takes the first word after "{Binding"; for example, {Binding InstallPath,
            // Mode=TwoWay} gives InstallPath.
            var paths = Regex.Matches(xaml, @"\{Binding (\w+)").Select(m => m.Groups[1].Value).ToList();

            // These two names guard against the pattern matching nothing, which would let the loop
            // pass with nothing checked.
            Assert.Contains("CheckUpdatesCommand", paths);
            Assert.Contains("InstallPath", paths);
            foreach (var path in paths)
                Assert.NotNull(typeof(MainViewModel).GetProperty(path, BindingFlags.Public | BindingFlags.Instance));
        }
    }
}
