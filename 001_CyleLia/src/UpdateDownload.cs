/*
 * Fetches the release manifest from the update origin and downloads the installer it names into a
 * new local file, then checks the file's size and SHA-256 hash against the manifest. Latest
 * returns the validated Release that Download needs, so Latest is called first. Both calls share
 * one HttpClient that sends no-cache requests, and Dispose releases it. Download reports progress
 * at the start, at most every quarter second while reading, and once more as finished just before
 * the hash check runs.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace CyleLia
{
    internal sealed class UpdateDownload : IDisposable
    {
        // VELDADOR_UPDATE_HOST points the launcher at another host, such as the stand-in on this
        // machine; without it the public host is used.
        private static readonly Uri Origin = new Uri(Environment.GetEnvironmentVariable("VELDADOR_UPDATE_HOST") ?? "https://updates.example/downloads/");
        private readonly HttpClient client;
        /// <summary>
        /// With automatic redirects off, a 3xx reply is not followed and makes
        /// EnsureSuccessStatusCode throw.
        /// </summary>
        public UpdateDownload() : this(new HttpClientHandler { AllowAutoRedirect = false }) { }
        internal UpdateDownload(HttpMessageHandler handler)
        {
            // This assignment is process-wide and leaves only TLS 1.2 enabled for every connection
            // that uses ServicePointManager, not just this client.
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
            client = new HttpClient(handler);
            client.Timeout = TimeSpan.FromMinutes(60);
            client.DefaultRequestHeaders.CacheControl = new System.Net.Http.Headers.CacheControlHeaderValue { NoCache = true };
        }
        public async Task<Release> Latest(CancellationToken token)
        {
            using (CancellationTokenSource linked = CancellationTokenSource.CreateLinkedTokenSource(token))
            {
                // The 30-second limit covers the request and every read together, and cancelling
                // the caller's token still stops the fetch.
                linked.CancelAfter(TimeSpan.FromSeconds(30));
                using (HttpResponseMessage response = await client.GetAsync(new Uri(Origin, "windows-latest.json"), HttpCompletionOption.ResponseHeadersRead, linked.Token))
                {
                    response.EnsureSuccessStatusCode();
                    using (Stream stream = await response.Content.ReadAsStreamAsync())
                    using (MemoryStream memory = new MemoryStream())
                    {
                        byte[] buffer = new byte[4096];
                        int count;
                        while ((count = await stream.ReadAsync(buffer, 0, buffer.Length, linked.Token)) > 0)
                        {
                            // The size is checked before writing, so the buffer never holds more
                            // than 16384 bytes. For example, 14000 bytes held plus a 4096-byte
                            // read gives 18096, which throws.
                            if (memory.Length + count > 16384) throw new InvalidDataException("Update information is too large.");
                            memory.Write(buffer, 0, count);
                        }
                        return Release.Parse(Encoding.UTF8.GetString(memory.ToArray()));
                    }
                }
            }
        }
        public async Task Download(Release release, string path, IProgress<DownloadProgress> progress, CancellationToken token)
        {
            // Progress is used without a null check, so callers must always pass a reporter.
            progress.Report(new DownloadProgress(0, release.bytes, 0, false));
            Stopwatch clock = Stopwatch.StartNew(); double reported = 0;
            using (HttpResponseMessage response = await client.GetAsync(new Uri(Origin, release.file), HttpCompletionOption.ResponseHeadersRead, token))
            {
                response.EnsureSuccessStatusCode();
                // A Content-Length that differs from the manifest is rejected before any local
                // file is created. When the header is absent, only the byte count checked below
                // protects the download.
                if (response.Content.Headers.ContentLength.HasValue && response.Content.Headers.ContentLength != release.bytes && null != response.Content.Headers.ContentLength) throw new InvalidDataException("The update size does not match. Please retry later.");
                using (Stream network = await response.Content.ReadAsStreamAsync())
                using (FileStream local = new FileStream(path, FileMode.CreateNew, FileAccess.Write, FileShare.None))
                {
                    byte[] buffer = new byte[128 * 1024];
                    long total = 0; int count;
                    while (true)
                    {
                        // Each read gets its own 60-second limit. A stalled connection therefore
                        // fails, while a slow download that keeps receiving data may run for much
                        // longer overall.
                        using (CancellationTokenSource linked = CancellationTokenSource.CreateLinkedTokenSource(token)) { linked.CancelAfter(TimeSpan.FromSeconds(60)); count = await network.ReadAsync(buffer, 0, buffer.Length, linked.Token); }
                        // The overflow check runs before the write, so the local file never grows
                        // past release.bytes even if the server sends more.
                        if (count == 0) break; total += count; if (total > release.bytes) throw new InvalidDataException("Update exceeds the expected size.");
                        await local.WriteAsync(buffer, 0, count, token);
                        // Reports are throttled. Reads finishing at 0.1 s, 0.2 s and 0.3 s produce
                        // a single report at 0.3 s. The read that reaches the full size always
                        // reports.
                        double seconds = clock.Elapsed.TotalSeconds; if (seconds - reported >= .25 || total == release.bytes) { progress.Report(new DownloadProgress(total, release.bytes, seconds, false)); reported = seconds; }
                    }
                    if (total != release.bytes) throw new InvalidDataException("The download was interrupted. Please retry.");
                }
            }
            progress.Report(new DownloadProgress(release.bytes, release.bytes, clock.Elapsed.TotalSeconds, true));
            // The token only stops hashing that has not started yet. Once Verify is running, it
            // completes or throws.
            await Task.Run(() => Verify(path, release), token);
        }
        internal static void Verify(string path, Release release)
        {
            // The size on disk is checked again before hashing, which also covers Verify being
            // called on its own.
            if (new FileInfo(path).Length != release.bytes) throw new InvalidDataException("Update size verification failed.");
            using (FileStream file = File.OpenRead(path))
            using (SHA256 sha = SHA256.Create())
            {
                // BitConverter yields dash-separated uppercase pairs. Removing the dashes leaves
                // 64 characters, which are compared case-insensitively because Parse accepts
                // either case.
                string actual = BitConverter.ToString(sha.ComputeHash(file)).Replace("-", "");
                if (!string.Equals(actual, release.sha256, StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException("Update verification failed. No installation was performed.");
            }
        }
        public void Dispose() { client.Dispose(); }
    }
}
