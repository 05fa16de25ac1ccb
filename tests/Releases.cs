using System;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;
using EpicQuestLauncher.ViewModels;
using Xunit;

namespace EpicQuestLauncher.Tests
{
    // A folder of game releases served by the stand-in launcher-host server, which EPICQUEST_API points at.
    internal sealed class Releases : IDisposable
    {
        public readonly string Root = Directory.CreateTempSubdirectory("epicquest").FullName;
        public readonly HttpListener Server;

        public Releases()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var prefix = $"http://127.0.0.1:{((IPEndPoint)listener.LocalEndpoint).Port}/api/";
            listener.Stop();
            Environment.SetEnvironmentVariable("EPICQUEST_API", prefix);
            Directory.CreateDirectory(Path.Combine(Root, "releases", "game"));
            Server = LauncherServer.Server.Start(Path.Combine(Root, "releases"), prefix);
        }

        // The default install folder, beside the running assembly, as MainViewModel picks it.
        public static string DefaultInstall => Path.Combine(AppContext.BaseDirectory, "Game");

        public void Game(string version, string? notes, params (string Name, string Text)[] files)
        {
            var folder = Path.Combine(Root, "releases", "game");
            using (var zip = ZipFile.Open(Path.Combine(folder, version + ".zip"), ZipArchiveMode.Create))
                foreach (var (name, text) in files)
                {
                    var entry = zip.CreateEntry(name);
                    entry.ExternalAttributes = Convert.ToInt32("100755", 8) << 16; // a runnable file on Unix
                    using var writer = new StreamWriter(entry.Open());
                    writer.Write(text);
                }
            if (notes != null) File.WriteAllText(Path.Combine(folder, version + ".txt"), notes);
        }

        // A view model made as the window makes it, once its startup check has ended.
        public static async Task<MainViewModel> Started()
        {
            var vm = new MainViewModel();
            await Until(() => !vm.IsBusy);
            return vm;
        }

        // Waits for what the view model does in the background, such as its startup check.
        public static async Task Until(Func<bool> condition)
        {
            for (var i = 0; i < 200 && !condition(); i++)
                await Task.Delay(50);
            Assert.True(condition());
        }

        public void Dispose()
        {
            Server.Close();
            Directory.Delete(Root, true);
            if (Directory.Exists(DefaultInstall)) Directory.Delete(DefaultInstall, true);
        }
    }
}
