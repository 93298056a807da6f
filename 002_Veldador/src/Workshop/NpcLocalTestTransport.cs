/*
 * Reroutes every HTTP request to a fixed loopback endpoint, keeping only the original query
 * string, and sends it through its own HttpClient. That client keeps cookies across requests and
 * follows no redirects. Requests without the NPC identity header are refused. The header can be
 * left off the forwarded copy. Origin is replaced whenever there is a body, and each query with
 * its status code can be recorded in Actions.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;

namespace Veldador.Workshop
{
    /// <summary>Development/test-only bridge to the local test server.</summary>
    public sealed class NpcLocalTestTransport:HttpMessageHandler
    {
        public const string Endpoint="http://127.0.0.1:33923/play/api/index.php";
        private readonly HttpClient inner;readonly bool recordActions,omitCapability;
        public readonly List<string> Actions=new List<string>();
        public NpcLocalTestTransport(bool recordActions=false,bool omitCapability=false)
        {this.recordActions=recordActions;this.omitCapability=omitCapability;
            inner=new HttpClient(new HttpClientHandler{CookieContainer=new System.Net.CookieContainer(),
                UseCookies=true,AllowAutoRedirect=false,UseProxy=false});}

        protected override async System.Threading.Tasks.Task<HttpResponseMessage> SendAsync(
            HttpRequestMessage request,System.Threading.CancellationToken cancel)
        {
            if(!request.Headers.Contains("X-Veldador-Npc-Identity"))
                throw new InvalidOperationException("Numeric NPC client capability is required.");
            // The original path and host are dropped: a request to any URL with "?action=a" goes
            // to Endpoint with "?action=a". The leading '?' is trimmed because the builder adds
            // its own.
            var uri=new UriBuilder(Endpoint){Query=request.RequestUri.Query.TrimStart('?')}.Uri;
            using(var forwarded=new HttpRequestMessage(request.Method,uri){Content=request.Content}){
                // The incoming Origin is skipped so that only the loopback value added below is
                // sent.
                foreach(var header in request.Headers)
                    if(header.Key!="Origin" && !(omitCapability && header.Key=="X-Veldador-Npc-Identity"))forwarded.Headers.TryAddWithoutValidation(header.Key,header.Value);
                // Browser CSRF enforcement requires a same-origin Origin value.
                if(request.Content!=null)forwarded.Headers.Add("Origin","http://127.0.0.1:33923");
                var response=await inner.SendAsync(forwarded,cancel);
                // Each entry is the query with its '?' plus the numeric status, such as
                // "?action=a:200".
                if(recordActions)Actions.Add(uri.Query+":"+(int)response.StatusCode);
                return response;}
        }

        /// <summary>
        /// The inner client is disposed only when disposing, before the base handler.
        /// </summary>
        protected override void Dispose(bool disposing){if(disposing)inner.Dispose();base.Dispose(disposing);}
    }
}
