using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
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
        // Waits for a condition that the view model's own background check brings about.
        internal static async Task Until(Func<bool> condition)
        {
            for (var i = 0; i < 200 && !condition(); i++)
                await Task.Delay(50);
            Assert.True(condition());
        }

        internal static int FreePort()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        [Fact]
        public async Task StartupCheckWithServerDownIsOffline()
        {
            Environment.SetEnvironmentVariable("EPICQUEST_API", $"http://127.0.0.1:{FreePort()}/api/");
            var vm = new MainViewModel();

            await Until(() => vm.ServerStatus != "Checking...");
            Assert.Equal("Offline", vm.ServerStatus);
            Assert.False(vm.ServerOnline);
            Assert.Contains("Check failed", vm.ActivityLog);
            Assert.Equal("Not Installed", vm.CurrentVersion);
        }

        [Fact]
        public void WindowBindsOnlyViewModelMembers()
        {
            var xaml = File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "../../../../src/MainWindow.xaml"));
            var paths = Regex.Matches(xaml, @"\{Binding (\w+)").Select(m => m.Groups[1].Value).ToList();

            Assert.Contains("CheckUpdatesCommand", paths);
            Assert.Contains("InstallPath", paths);
            foreach (var path in paths)
                Assert.NotNull(typeof(MainViewModel).GetProperty(path, BindingFlags.Public | BindingFlags.Instance));
        }
    }
}
