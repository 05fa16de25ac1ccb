/*
 * Wraps one HttpClient, with a 30-second timeout, around a server base URL. It fetches JSON
 * version records for the game and for the launcher, and it streams a file download to disk while
 * reporting progress. Each version path is appended to the trimmed base, so every request goes
 * through the same client instance.
 */
using System;
using System.IO;
using System.Net.Http;
using System.Net.Http.Json;
using System.Threading;
using System.Threading.Tasks;
using EpicQuestLauncher.Models;

namespace EpicQuestLauncher.Services
{
    public class ApiClient
    {
        private readonly string _base;
        private readonly HttpClient _http = new HttpClient { Timeout = TimeSpan.FromSeconds(30) };

        public ApiClient(string baseUrl)
        {
            // Trailing slashes are stripped so that a base ending in "/api/" becomes "/api", and
            // appending "/version" gives "/api/version" with no double slash.
            _base = baseUrl.TrimEnd('/');
        }

        public async Task<VersionInfo?> GetGameVersionAsync(CancellationToken ct = default)
        {
            var url = _base + "/version";
            // GetFromJsonAsync throws on a non-success status. Null is returned only when the body
            // itself deserializes to null.
            return await _http.GetFromJsonAsync<VersionInfo>(url, ct);
        }

        public async Task<LauncherInfo?> GetLauncherVersionAsync(CancellationToken ct = default)
        {
            var url = _base + "/launcher/version";
            return await _http.GetFromJsonAsync<LauncherInfo>(url, ct);
        }

        public async Task DownloadAsync(string url, string destination, IProgress<(long bytesRead, long? total)> progress, CancellationToken ct = default)
        {
            // ResponseHeadersRead returns once the headers arrive, so the body is streamed in
            // chunks instead of being buffered whole in memory.
            using var resp = await _http.GetAsync(url, HttpCompletionOption.ResponseHeadersRead, ct);
            resp.EnsureSuccessStatusCode();

            // This is null when the server sends no length header, and it is passed through
            // unchanged so the progress receiver can handle that case.
            var total = resp.Content.Headers.ContentLength;
            await using var stream = await resp.Content.ReadAsStreamAsync(ct);

            // Ensure directory exists
            Directory.CreateDirectory(Path.GetDirectoryName(destination)!);
            
            // File.Create truncates any existing file at the destination.
            await using var fs = File.Create(destination);
            var buffer = new byte[8192];
            var readTotal = 0L;
            int read;
            // Each pass writes exactly the bytes read and reports the running total. For example,
            // a 20,000-byte body reports 8192, 16384 and then 20000, and a zero-length read ends
            // the loop.
            while ((read = await stream.ReadAsync(buffer.AsMemory(0, buffer.Length), ct)) > 0)
            {
                await fs.WriteAsync(buffer.AsMemory(0, read), ct);
                readTotal += read;
                progress.Report((readTotal, total));
            }
        }
    }
}
