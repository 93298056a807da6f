/*
 * Sends JSON requests to one HTTPS endpoint with the action as the only query parameter: no body
 * means GET, a body means POST with Origin and CSRF headers. Request wraps RequestCore with a
 * per-action timeout, logs elapsed time on failure and tags each exception with the action.
 * RequestCore builds headers from Csrf, Slot and Token, sends, logs slow replies and turns
 * non-JSON or error statuses into exceptions. WorkshopApiException carries the HTTP status
 * alongside the server's error text.
 */
using Newtonsoft.Json.Linq;
using System;
using System.Diagnostics;
using System.Net.Http;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;

namespace Veldador.Workshop
{
    public sealed class WorkshopApi : IDisposable
    {
        private readonly HttpClient client;
        private readonly Uri endpoint;
        /// <summary>
        /// Null means each request gets its timeout from RequestTimeout.
        /// </summary>
        private readonly TimeSpan? timeoutOverride;
        /// <summary>
        /// Lets a cancellation caused by Dispose be told apart from a timeout.
        /// </summary>
        private bool disposed;

        public string Csrf { get; set; }
        public string Slot { get; set; }
        public string Token { get; set; }

        public WorkshopApi(string address)
            : this(address, InstalledNpcTestConnection.CreateHandler())
        {
        }

        internal WorkshopApi(string address, HttpMessageHandler handler,
            TimeSpan? requestTimeout = null)
        {
            endpoint = new Uri(address);
            timeoutOverride = requestTimeout;
            // Any query would be overwritten by the action, and credentials or fragments are
            // refused; an http address throws here.
            if (endpoint.Scheme != "https" ||
                endpoint.UserInfo != "" || endpoint.Query != "" || endpoint.Fragment != "")
                throw new ArgumentException("Use an HTTPS API endpoint without credentials or query parameters.");
            // The client never times out by itself because each request carries its own
            // cancellation; a response over 4 MiB fails instead of being read.
            client = new HttpClient(handler)
            {
                Timeout = Timeout.InfiniteTimeSpan,
                MaxResponseContentBufferSize = 4 * 1024 * 1024
            };
        }

        public async Task<JObject> Request(string action, JObject body = null)
        {
            Stopwatch clock = Stopwatch.StartNew();
            TimeSpan timeout = timeoutOverride ?? RequestTimeout(action);
            using (CancellationTokenSource cancellation = new CancellationTokenSource(timeout))
            {
                try
                {
                    return await RequestCore(action, body, cancellation.Token, clock);
                }
                catch (OperationCanceledException error)
                {
                    // The token firing after Dispose is reported as a closed connection, not a
                    // timeout; cancellation without the token firing is also reported as closed.
                    bool timedOut = cancellation.IsCancellationRequested && !disposed;
                    string message = timedOut
                        ? string.Format("The server took too long to respond ({0:0} seconds). Please try again.", timeout.TotalSeconds)
                        : "The connection was closed before the request finished. Please sign in again.";
                    UnityEngine.Debug.LogWarning(string.Format(
                        "Veldador API {0}: action={1}; elapsed={2:F2}s",
                        timedOut ? "timeout" : "canceled", action, clock.Elapsed.TotalSeconds));
                    // The original cancellation stays as the inner exception, and the
                    // player-facing message replaces its text.
                    throw new TaskCanceledException(message, error)
                    {
                        Data = { ["VeldadorAction"] = action }
                    };
                }
                catch (Exception error)
                {
                    // Other errors are rethrown unchanged, only tagged with the action for
                    // callers.
                    error.Data["VeldadorAction"] = action;
                    UnityEngine.Debug.LogWarning(string.Format(
                        "Veldador API failed: action={0}; elapsed={1:F2}s; type={2}",
                        action, clock.Elapsed.TotalSeconds, error.GetType().Name));
                    throw;
                }
            }
        }

        internal static TimeSpan RequestTimeout(string action)
        {
            // Sign-in and selection actions get 60 seconds and all others 20; "login" gets 60 and
            // "town" 20.
            bool startup = action == "session" || action == "login"
                || action == "account-dashboard" || action == "town-select" || action == "character-select";
            return TimeSpan.FromSeconds(startup ? 60 : 20);
        }

        private async Task<JObject> RequestCore(string action, JObject body, CancellationToken cancellation, Stopwatch clock)
        {
            HttpMethod method = body == null ? HttpMethod.Get : HttpMethod.Post;
            // The action is escaped and replaces the query, which the constructor guaranteed was
            // empty.
            UriBuilder url = new UriBuilder(endpoint) { Query = "action=" + Uri.EscapeDataString(action) };
            using (HttpRequestMessage message = new HttpRequestMessage(method, url.Uri))
            {
                message.Headers.Accept.ParseAdd("application/json");
                message.Headers.Add("X-Veldador-World", "unity");
                message.Headers.Add("X-Veldador-Version", UnityEngine.Application.version);
                message.Headers.Add("X-Veldador-Npc-Identity", "2");
                // Slot and token are sent only as a pair, and only when a token is set.
                if (!string.IsNullOrEmpty(Token))
                {
                    message.Headers.Add("X-Character-Slot", Slot);
                    message.Headers.Add("X-Character-Token", Token);
                }
                if (body != null)
                {
                    // Origin is the scheme, host and port of the endpoint.
                    message.Headers.Add("Origin", endpoint.GetLeftPart(UriPartial.Authority));
                    message.Headers.Add("X-CSRF-Token", Csrf);
                    using (Veldador.Game.GraphicsPathDiagnostics.Scope encode = new Veldador.Game.GraphicsPathDiagnostics.Scope(action == "town" ? "Update/Town API JSON encode" : "Update/Other API JSON encode"))
                        message.Content = new StringContent(body.ToString(Newtonsoft.Json.Formatting.None),
                            Encoding.UTF8, "application/json");
                }
                using (HttpResponseMessage response = await client.SendAsync(message, cancellation))
                {
                    // Measured from the start of Request, so slow-reply logging at 3 seconds
                    // includes time spent building the request.
                    TimeSpan responseReady = clock.Elapsed;
                    if (responseReady.TotalSeconds >= 3)
                    {
                        string server = "unavailable";
                        if (response.Headers.TryGetValues("Server-Timing", out System.Collections.Generic.IEnumerable<string> timing))
                        {
                            // A header such as "total;dur=123.4" is logged as 123.4ms; without a
                            // total entry the log shows unavailable.
                            Match duration = Regex.Match(string.Join(",", timing), @"(?:^|[,\s])total;dur=([0-9.]+)");
                            if (duration.Success) server = duration.Groups[1].Value + "ms";
                        }
                        UnityEngine.Debug.LogWarning(string.Format(
                            "Veldador API slow: action={0}; elapsed={1:F2}s; server={2}; HTTP={3}",
                            action, clock.Elapsed.TotalSeconds, server, (int)response.StatusCode));
                    }
                    // MediaType ignores a charset parameter; a non-JSON error status becomes
                    // WorkshopApiException, while a non-JSON success becomes
                    // InvalidOperationException.
                    if (response.Content.Headers.ContentType?.MediaType != "application/json")
                    {
                        if (!response.IsSuccessStatusCode)
                            throw new WorkshopApiException((int)response.StatusCode, "The server returned an unavailable or invalid API response.");
                        throw new InvalidOperationException("The API did not return JSON. No automatic retry was made.");
                    }
                    string text = await response.Content.ReadAsStringAsync();
                    JObject json;
                    using (Veldador.Game.GraphicsPathDiagnostics.Scope parse = new Veldador.Game.GraphicsPathDiagnostics.Scope(action == "town" ? "Update/Town API JSON parse" : "Update/Other API JSON parse"))
                        json = JObject.Parse(text);
                    // The body is parsed before the status check, so malformed JSON on an error
                    // status throws a parse error; well-formed replies use their error field or
                    // "Request rejected."
                    if (!response.IsSuccessStatusCode)
                        throw new WorkshopApiException((int)response.StatusCode, (string)json["error"] ?? "Request rejected.");
                    return json;
                }
            }
        }

        public void Dispose()
        {
            // The flag is set before the client closes so in-flight requests report a closed
            // connection.
            disposed = true;
            client.Dispose();
        }
    }

    public sealed class WorkshopApiException : Exception
    {
        public int Status { get; }
        public WorkshopApiException(int status, string message) : base(message) { Status = status; }
    }
}
