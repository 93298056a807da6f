/*
 * Runs UpdateDownload against an UpdateHost on a loopback port chosen once for the class. The
 * static constructor puts the host's address in VELDADOR_UPDATE_HOST before any test runs. Each
 * test starts its own host in a using block, so the listener is closed before the next test binds
 * the same port. The constructor writes a 300000-byte installer into a folder for each test.
 * Latest and Download wrap single UpdateDownload calls, and Reports keeps the last progress value
 * so tests can check the final state.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using CyleLia;
using UpdateServer;
using Xunit;

namespace CyleLia.Tests
{
    // Every test that touches UpdateDownload lives here: it reads its host once, so the setting
    // must be made before the first use.
    public class UpdateDownloadTests : IDisposable
    {
        static readonly int Port;
        readonly string folder = Path.Combine(Path.GetTempPath(), "CyleLiaTests-" + Guid.NewGuid().ToString("N"));
        readonly string installer;

        static UpdateDownloadTests()
        {
            // Port 0 makes the system pick a free port. The probe is stopped at once so the port
            // is free for UpdateHost to bind.
            TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            Port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            Environment.SetEnvironmentVariable("VELDADOR_UPDATE_HOST", "http://127.0.0.1:" + Port + "/downloads/");
        }

        public UpdateDownloadTests()
        {
            Directory.CreateDirectory(folder);
            installer = Path.Combine(folder, "served.exe");
            // Large enough to arrive in several reads.
            byte[] content = new byte[300000];
            // A fixed seed gives the same bytes on every run.
            new Random(7).NextBytes(content);
            File.WriteAllBytes(installer, content);
        }

        public void Dispose() { Directory.Delete(folder, true); }

        sealed class Reports : IProgress<DownloadProgress>
        {
            public DownloadProgress Last;
            public void Report(DownloadProgress value) { Last = value; }
        }

        static async Task<Release> Latest()
        {
            using (UpdateDownload updates = new UpdateDownload()) return await updates.Latest(CancellationToken.None);
        }

        async Task<string> Download(Release release, Reports reports = null)
        {
            // The download lands in the test folder under the release's file name and is removed
            // with that folder.
            string path = Path.Combine(folder, release.file);
            using (UpdateDownload updates = new UpdateDownload())
                await updates.Download(release, path, reports ?? new Reports(), CancellationToken.None);
            return path;
        }

        [Fact]
        public async Task ChecksTheHostForItsLatestRelease()
        {
            using (new UpdateHost("1.4.2", Port, installer))
            {
                Release release = await Latest();
                Assert.Equal("1.4.2", release.version);
                // The size matches the 300000 bytes written, because the host reads it from the
                // file when it answers.
                Assert.Equal(300000, release.bytes);
            }
        }

        [Fact]
        public async Task DownloadsTheInstallerAndVerifiesIt()
        {
            using (new UpdateHost("1.4.2", Port, installer))
            {
                Reports reports = new Reports();
                string path = await Download(await Latest(), reports);
                Assert.Equal(File.ReadAllBytes(installer), File.ReadAllBytes(path));
                // The last report must be the verifying step at 100 percent, so verification comes
                // after the full download.
                Assert.True(reports.Last.Verifying);
                Assert.Equal(100, reports.Last.Percent);
            }
        }

        [Theory]
        [InlineData(1, null, "The update size does not match. Please retry later.")]
        [InlineData(0, "0000000000000000000000000000000000000000000000000000000000000000", "Update verification failed. No installation was performed.")]
        public async Task RefusesADownloadThatDoesNotMatchItsRelease(int extraBytes, string sha256, string message)
        {
            using (new UpdateHost("1.4.2", Port, installer))
            {
                Release release = await Latest();
                // The Release from Latest has settable fields. One extra byte fails the size
                // check. The second case keeps the size and swaps in another sha256, so the
                // download is refused only after its content is compared.
                release.bytes += extraBytes;
                release.sha256 = sha256 ?? release.sha256;
                InvalidDataException error = await Assert.ThrowsAsync<InvalidDataException>(() => Download(release));
                Assert.Equal(message, error.Message);
            }
        }

        [Fact]
        public async Task AnUnreachableHostFailsTheCheck()
        {
            // No host is started here, so nothing listens on Port and the request itself fails.
            await Assert.ThrowsAsync<HttpRequestException>(Latest);
        }

        // The runner checks the installer in its workspace again before it runs it.
        [Theory]
        [InlineData(false, "Update verification failed. No installation was performed.")]
        [InlineData(true, "Update size verification failed.")]
        public async Task TheRunnerRefusesAnInstallerChangedAfterDownload(bool append, string message)
        {
            string path;
            Release release;
            using (new UpdateHost("1.4.2", Port, installer))
            {
                release = await Latest();
                path = await Download(release);
            }
            // The untouched file passes first, so the failure below comes from the change alone.
            UpdateDownload.Verify(path, release);
            using (FileStream file = new FileStream(path, FileMode.Open))
            {
                // Without append, the zero overwrites the first byte and the size stays 300000,
                // which reaches the hash check. With append, the file grows to 300001 bytes and
                // the size check fails first.
                if (append) file.Seek(0, SeekOrigin.End);
                file.WriteByte(0);
            }
            InvalidDataException error = Assert.Throws<InvalidDataException>(() => UpdateDownload.Verify(path, release));
            Assert.Equal(message, error.Message);
        }
    }
}
