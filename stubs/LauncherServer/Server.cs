// Stand-in for the launcher-host server (a game's server that cannot be had here). It is not that server:
// it answers the launcher's API (version, launcher/version and the downloads) from a folder of releases,
// game/<version>.zip and launcher/<version>.zip, each with an optional <version>.txt of release notes.
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace LauncherServer
{
    public static class Server
    {
        public static void Main(string[] args)
        {
            if (args.Length < 1)
            {
                Console.Error.WriteLine("usage: LauncherServer <releases folder> [prefix]");
                Environment.Exit(2);
            }

            var prefix = args.Length > 1 ? args[1] : "http://127.0.0.1:5080/api/";
            Start(args[0], prefix);
            Console.WriteLine($"Serving {Path.GetFullPath(args[0])} at {prefix}");
            Thread.Sleep(Timeout.Infinite);
        }

        public static HttpListener Start(string folder, string prefix)
        {
            var listener = new HttpListener();
            listener.Prefixes.Add(prefix);
            listener.Start();
            _ = Task.Run(async () =>
            {
                while (listener.IsListening)
                {
                    HttpListenerContext context;
                    try { context = await listener.GetContextAsync(); }
                    catch (Exception) { return; }
                    _ = Task.Run(() => Answer(context, folder, prefix));
                }
            });
            return listener;
        }

        private static void Answer(HttpListenerContext context, string folder, string prefix)
        {
            using var response = context.Response;
            var path = context.Request.Url!.AbsolutePath.Substring(new Uri(prefix).AbsolutePath.Length);
            var parts = path.Split('/');
            byte[]? body = null;

            if (path == "version" || path == "launcher/version")
            {
                var kind = path == "version" ? "game" : "launcher";
                var newest = Newest(Path.Combine(folder, kind));
                if (newest != null)
                {
                    var notes = Path.ChangeExtension(newest.FullName, ".txt");
                    body = JsonSerializer.SerializeToUtf8Bytes(new
                    {
                        version = Path.GetFileNameWithoutExtension(newest.Name),
                        downloadUrl = $"{prefix}{kind}/{newest.Name}",
                        fileSize = newest.Length,
                        releaseNotes = File.Exists(notes) ? File.ReadAllText(notes) : null
                    });
                    response.ContentType = "application/json";
                }
            }
            else if (parts.Length == 2 && (parts[0] == "game" || parts[0] == "launcher") && parts[1].EndsWith(".zip"))
            {
                var zip = Path.Combine(folder, parts[0], parts[1]);
                if (File.Exists(zip))
                {
                    body = File.ReadAllBytes(zip);
                    response.ContentType = "application/zip";
                }
            }

            if (body == null)
            {
                response.StatusCode = 404;
                return;
            }

            response.ContentLength64 = body.Length;
            response.OutputStream.Write(body);
        }

        // The release with the highest version number among <version>.zip files, or null where there is none.
        private static FileInfo? Newest(string folder)
        {
            if (!Directory.Exists(folder)) return null;
            return new DirectoryInfo(folder).GetFiles("*.zip")
                .Where(f => Version.TryParse(Path.GetFileNameWithoutExtension(f.Name), out _))
                .OrderBy(f => Version.Parse(Path.GetFileNameWithoutExtension(f.Name)))
                .LastOrDefault();
        }
    }
}
