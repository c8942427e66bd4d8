/*
 * Serves in-memory files over HTTP on a loopback port. The constructor picks a free port, starts
 * the listener and starts a loop in the background. That loop answers each request by looking up
 * its raw URL in Files and sends the stored bytes or a 404. Closing the listener on dispose ends
 * the loop.
 */
using System;
using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;

namespace Badlands.Launcher.Tests
{
    /// <summary>A release site on a loopback port: each path answers with the bytes put there, anything else 404.</summary>
    internal sealed class LocalSite : IDisposable
    {
        private readonly HttpListener listener = new HttpListener();
        public readonly ConcurrentDictionary<string, byte[]> Files = new ConcurrentDictionary<string, byte[]>();

        public LocalSite()
        {
            var port = FreePort();
            Url = "http://127.0.0.1:" + port;
            listener.Prefixes.Add(Url + "/");
            listener.Start();
            Task.Run(Serve);
        }

        public string Url { get; }

        /// <summary>
        /// Binding to port zero lets the operating system choose a free port, which is read back
        /// and then released for the listener to use.
        /// </summary>
        public static int FreePort()
        {
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            var port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            return port;
        }

        private async Task Serve()
        {
            while (listener.IsListening)
            {
                HttpListenerContext context;
                // Once the listener is closed, waiting for a request throws, and the loop returns
                // quietly instead of faulting.
                try { context = await listener.GetContextAsync(); }
                catch (Exception) { return; }
                using (var response = context.Response)
                {
                    // Keys must equal the raw URL as sent, meaning the path plus any query string.
                    if (Files.TryGetValue(context.Request.RawUrl, out var body))
                    {
                        response.ContentLength64 = body.Length;
                        await response.OutputStream.WriteAsync(body, 0, body.Length);
                    }
                    else response.StatusCode = 404;
                }
            }
        }

        public void Dispose() => listener.Close();
    }
}
