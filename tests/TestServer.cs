/*
 * Serves HTTP on a loopback port, passing each request to the supplied handler and then closing
 * its response. Reply writes a UTF-8 body with a status code, and Dispose closes the listener.
 */
using System.Net;
using System.Net.Sockets;

namespace templates.Tests
{
    /// <summary>
    /// Test helper: an HttpListener on a free port of 127.0.0.1 that answers every request with the
    /// given handler.
    /// </summary>
    sealed class TestServer : IDisposable
    {
        readonly HttpListener listener = new HttpListener();
        public string Url { get; }

        public TestServer(Func<HttpListenerContext, Task> handler)
        {
            // Url has no trailing slash; the prefix gets one because HttpListener prefixes must
            // end in "/".
            Url = $"http://127.0.0.1:{FreePort()}";
            listener.Prefixes.Add(Url + "/");
            listener.Start();
            Task.Run(async () =>
            {
                while (listener.IsListening)
                {
                    var context = await listener.GetContextAsync();
                    // Each request runs on its own task, so a slow handler does not hold up
                    // accepting the next one.
                    _ = Task.Run(async () =>
                    {
                        try { await handler(context); } catch { }
                        // The response is closed even if the handler threw, and both failures are
                        // swallowed.
                        try { context.Response.Close(); } catch { }
                    });
                }
            });
        }

        /// <summary>
        /// Writes the text as the body with the given status.
        /// </summary>
        public static async Task Reply(HttpListenerContext context, string text, int status = 200)
        {
            context.Response.StatusCode = status;
            var bytes = System.Text.Encoding.UTF8.GetBytes(text);
            await context.Response.OutputStream.WriteAsync(bytes);
        }

        public static int FreePort()
        {
            // Binding to port 0 makes the OS pick an unused port, which is read back and then
            // released.
            var socket = new TcpListener(IPAddress.Loopback, 0);
            socket.Start();
            var port = ((IPEndPoint)socket.LocalEndpoint).Port;
            socket.Stop();
            return port;
        }

        public void Dispose() => listener.Close();
    }
}
