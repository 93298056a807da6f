// Unity stand-in: UnityWebRequest over System.Net.Http. The request runs off the main thread; its result
// is filled in and its operation finished on the main thread, in the next frame.
using System;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace UnityEngine.Networking
{
    public sealed class UnityWebRequestAsyncOperation : AsyncOperation
    {
        internal UnityWebRequestAsyncOperation() { }
    }

    public class DownloadHandler
    {
        internal byte[] data = new byte[0];
        public string text => Encoding.UTF8.GetString(data);
    }

    public class UnityWebRequest : IDisposable
    {
        /// <summary>
        /// Unity's Result also has DataProcessingError, which this stub never reports.
        /// </summary>
        public enum Result { InProgress, Success, ConnectionError, ProtocolError }

        readonly string url;
        readonly CancellationTokenSource cancel = new CancellationTokenSource();
        UnityWebRequestAsyncOperation operation;

        UnityWebRequest(string url) { this.url = url; }

        public static UnityWebRequest Get(string uri) => new UnityWebRequest(uri);

        public int timeout { get; set; }
        public int redirectLimit { get; set; } = 32;
        public Result result { get; private set; }
        public DownloadHandler downloadHandler { get; } = new DownloadHandler();

        public UnityWebRequestAsyncOperation SendWebRequest()
        {
            // Sending again only returns the running operation; Unity throws
            // InvalidOperationException when a request that was already sent is sent again.
            if (operation != null) return operation;
            operation = new UnityWebRequestAsyncOperation();
            int seconds = timeout, redirects = redirectLimit;
            Task.Run(() => Fetch(seconds, redirects));
            return operation;
        }

        async Task Fetch(int seconds, int redirects)
        {
            Result outcome;
            byte[] body = new byte[0];
            try
            {
                using (var handler = new HttpClientHandler { AllowAutoRedirect = redirects > 0, MaxAutomaticRedirections = Math.Max(1, redirects) })
                using (var client = new HttpClient(handler) { Timeout = seconds > 0 ? TimeSpan.FromSeconds(seconds) : Timeout.InfiniteTimeSpan })
                using (HttpResponseMessage response = await client.GetAsync(url, cancel.Token).ConfigureAwait(false))
                {
                    int code = (int)response.StatusCode;
                    body = await response.Content.ReadAsByteArrayAsync().ConfigureAwait(false);
                    // A redirect past the limit fails as a connection error, an HTTP error status as a protocol error.
                    outcome = code >= 400 ? Result.ProtocolError : code >= 300 ? Result.ConnectionError : Result.Success;
                }
            }
            catch (Exception) { outcome = Result.ConnectionError; }
            PlayerLoop.Context.Post(_ =>
            {
                downloadHandler.data = body;
                result = outcome;
                operation.Finish();
            }, null);
        }

        // Disposing cancels a request still in flight.
        public void Dispose()
        {
            if (!cancel.IsCancellationRequested) cancel.Cancel();
        }
    }
}
