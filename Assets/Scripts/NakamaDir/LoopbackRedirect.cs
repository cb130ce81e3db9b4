using System;
using System.Collections.Specialized;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace Assets.Scripts.NakamaDir
{
    /// <summary>
    /// Приём OAuth-редиректа браузера на loopback-адрес (вход itch.io и Google).
    /// </summary>
    internal static class LoopbackRedirect
    {
        private const string DonePage = "<html><body><p>HexaWars: signed in. You can close this tab.</p></body></html>";

        // itch.io отдаёт токен во фрагменте (#access_token=…), который браузер серверу не шлёт:
        // страница переносит фрагмент в запрос.
        private const string FragmentPage = "<html><body><script>"
            + "location.replace(location.pathname + '?' + location.hash.substring(1));"
            + "</script><p>HexaWars: finishing sign-in...</p></body></html>";

        /// <summary>
        /// Port 0 lets the OS choose a free loopback port. The listener is stopped right away so
        /// WaitAsync can bind it.
        /// </summary>
        public static int FreePort()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        /// <summary>Ждёт запрос к http://127.0.0.1:port/path с параметром key; отмена — OperationCanceledException.</summary>
        public static async Task<NameValueCollection> WaitAsync(int port, string path, string key, CancellationToken ct)
        {
            using var listener = new HttpListener();
            // HttpListener prefixes must end with '/'. Both callers pass "/" or "/itch/callback/".
            listener.Prefixes.Add($"http://127.0.0.1:{port}{path}");
            listener.Start();
            // Cancelling stops the listener, which makes the pending GetContextAsync throw.
            using (ct.Register(() => listener.Stop()))
            {
                while (true)
                {
                    HttpListenerContext context;
                    try
                    {
                        context = await listener.GetContextAsync();
                    }
                    catch (Exception) when (ct.IsCancellationRequested)
                    {
                        throw new OperationCanceledException(ct);
                    }
                    NameValueCollection query = context.Request.QueryString;
                    // A request with neither key nor error, like the first redirect whose data
                    // sits in the fragment, gets FragmentPage. The loop then waits for the reload.
                    bool done = query[key] != null || query["error"] != null;
                    byte[] body = Encoding.UTF8.GetBytes(done ? DonePage : FragmentPage);
                    context.Response.ContentType = "text/html; charset=utf-8";
                    await context.Response.OutputStream.WriteAsync(body, 0, body.Length);
                    // The response is closed before returning, so the browser gets the page even
                    // if the caller throws next.
                    context.Response.Close();
                    if (done)
                        return query;
                }
            }
        }
    }
}
