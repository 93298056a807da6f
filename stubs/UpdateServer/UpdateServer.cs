// Stands in for the launcher's update host (https://updates.example/downloads/): serves
// windows-latest.json and the installer it names on http://127.0.0.1:<port>/downloads/.
using System;
using System.IO;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;

namespace UpdateServer
{
    /// <summary>
    /// Serves two files under /downloads/ on the loopback address: a JSON manifest describing the
    /// installer, and the installer itself under the name that manifest gives. A background thread
    /// answers requests until Dispose closes the listener.
    /// </summary>
    internal sealed class UpdateHost : IDisposable
    {
        private readonly HttpListener listener = new HttpListener();
        private readonly string version, installer;

        internal UpdateHost(string version, int port, string installer)
        {
            this.version = version;
            this.installer = installer;
            listener.Prefixes.Add("http://127.0.0.1:" + port + "/downloads/");
            // The listener is started before the serving thread runs, because GetContext on an
            // unstarted listener throws, and Serve would then return at once.
            listener.Start();
            // A background thread does not keep the process alive once Main returns.
            new Thread(Serve) { IsBackground = true }.Start();
        }

        /// <summary>
        /// The file name comes from the version: "1.2.0" gives "Veldador-Setup-1.2.0.exe". The
        /// manifest names this file, and requests are matched against it.
        /// </summary>
        internal string File { get { return "Veldador-Setup-" + version + ".exe"; } }

        // Answers until the listener is closed.
        private void Serve()
        {
            while (true)
            {
                HttpListenerContext context;
                // Blocks until a request arrives. Once the listener is closed, this throws and the
                // loop ends.
                try { context = listener.GetContext(); }
                catch (Exception) { return; }
                // A failing request is only logged, and the loop goes on. The response is closed
                // whether or not Answer succeeded.
                try { Answer(context); }
                catch (Exception error) { Console.Error.WriteLine(error.Message); }
                finally { context.Response.Close(); }
            }
        }

        private void Answer(HttpListenerContext context)
        {
            // "/downloads/windows-latest.json" gives "windows-latest.json". A bare "/downloads/"
            // gives an empty name, which falls through to 404.
            string name = context.Request.Url.AbsolutePath.Substring("/downloads/".Length);
            Console.WriteLine(context.Request.HttpMethod + " " + context.Request.Url.AbsolutePath);
            if (name == "windows-latest.json")
            {
                // Size and hash are read from the installer at each request, so they always
                // describe the file that is served.
                byte[] json = Encoding.UTF8.GetBytes(new JavaScriptSerializer().Serialize(new
                {
                    version,
                    platform = "windows-x64",
                    file = File,
                    bytes = new FileInfo(installer).Length,
                    sha256 = Sha256(installer),
                }));
                context.Response.ContentType = "application/json";
                // The length is set before the body is written.
                context.Response.ContentLength64 = json.Length;
                context.Response.OutputStream.Write(json, 0, json.Length);
            }
            else if (name == File)
            {
                using (FileStream file = System.IO.File.OpenRead(installer))
                {
                    context.Response.ContentType = "application/octet-stream";
                    context.Response.ContentLength64 = file.Length;
                    file.CopyTo(context.Response.OutputStream);
                }
            }
            else
            {
                // Any other name gets a 404 with an empty body.
                context.Response.StatusCode = 404;
            }
        }

        private static string Sha256(string path)
        {
            using (FileStream file = System.IO.File.OpenRead(path))
            using (SHA256 sha = SHA256.Create())
            {
                // Bytes AB 01 become "AB-01" and then "ab01": 64 lowercase hex characters for the
                // whole hash.
                return BitConverter.ToString(sha.ComputeHash(file)).Replace("-", "").ToLowerInvariant();
            }
        }

        public void Dispose() { listener.Close(); }
    }

    internal static class Program
    {
        // UpdateServer.exe <version> <port> <installer file>: serves for an hour, then stops.
        private static int Main(string[] args)
        {
            // Exits with 2 unless exactly three arguments are given.
            if (args.Length != 3)
            {
                Console.Error.WriteLine("Usage: UpdateServer.exe <version> <port> <installer file>");
                return 2;
            }
            // The port is parsed with int.Parse, which throws on non-numeric input. The installer
            // path is resolved once against the current directory.
            using (UpdateHost host = new UpdateHost(args[0], int.Parse(args[1]), Path.GetFullPath(args[2])))
            {
                Console.WriteLine("Serving " + host.File + " on http://127.0.0.1:" + args[1] + "/downloads/");
                // The main thread only waits. Leaving the using block disposes the host, which
                // closes the listener and stops Serve.
                Thread.Sleep(TimeSpan.FromHours(1));
            }
            return 0;
        }
    }
}
