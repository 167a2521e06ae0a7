/*
 * Serves HTTP on a free loopback port until disposed. A background loop waits for each request,
 * calls the test's answer function and writes the string it returns as a UTF-8 JSON body, or "{}"
 * if it returns null. Dispose closes the listener, which makes the pending GetContextAsync throw,
 * and the loop then returns.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;

namespace BrabeniaTimeCardWebServerControl.Tests
{
    /// <summary>
    /// A one-shot HTTP server on 127.0.0.1 that records the requests it gets and answers each with
    /// the JSON that the test hands it.
    /// </summary>
    internal sealed class LocalHttpServer : IDisposable
    {
        private readonly HttpListener listener = new HttpListener();
        public string BaseUrl { get; }

        public LocalHttpServer(Func<HttpListenerRequest, string> answer)
        {
            // The TcpListener only finds a free port number and is stopped before HttpListener
            // registers that port.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            // HttpListener prefixes must end in a slash, so BaseUrl keeps its trailing one.
            BaseUrl = "http://127.0.0.1:" + port + "/";
            listener.Prefixes.Add(BaseUrl);
            listener.Start();
            Task.Run(async () =>
            {
                while (listener.IsListening)
                {
                    HttpListenerContext context;
                    // Any exception ends the loop, including the one raised when Dispose closes
                    // the listener.
                    try { context = await listener.GetContextAsync(); }
                    catch { return; }
                    // The answer runs on the loop's thread, once for each request, in the order
                    // the requests arrive.
                    byte[] body = Encoding.UTF8.GetBytes(answer(context.Request) ?? "{}");
                    context.Response.ContentType = "application/json";
                    context.Response.OutputStream.Write(body, 0, body.Length);
                    context.Response.Close();
                }
            });
        }

        public void Dispose()
        {
            listener.Close();
        }
    }
}
