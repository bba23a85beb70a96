/*
 * Runs a browser-based login and waits for the token to come back to the app over a loopback TCP
 * socket. RunAsync binds an OS-chosen port, opens the login page with that port and a fresh state
 * value, then accepts connections one at a time, passing each to HandleAsync until one carries the
 * matching state and a token. HandleAsync parses the HTTP request line by hand, answers with a
 * redirect or a 404, and returns the token or null. The loop ends with the token, or with null
 * once the caller cancels or ten minutes pass.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Web;

namespace BotamiOverlay
{
    // One-shot localhost listener used to receive the session token after the
    // user logs in with Discord: open the browser, accept a single connection
    // on 127.0.0.1:<random port>, redirect to a confirmation page, return the token.
    internal static class LoginServer
    {
        private static readonly TimeSpan Timeout = TimeSpan.FromMinutes(10);

        public static async Task<string> RunAsync(string baseUrl, CancellationToken cancel)
        {
            // Port 0 lets the OS pick a free port, and binding to Loopback means only processes on
            // this machine can connect.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            try
            {
                int port = ((IPEndPoint)listener.LocalEndpoint).Port;
                // CSRF protection: a random state is sent through the login and
                // must come back unchanged, so a local page cannot plant its own
                // session token just by hitting the callback URL.
                string state = NewState();
                Shell.Open(baseUrl + "/app/connect?port=" + port + "&state=" + state);

                using (var timeout = CancellationTokenSource.CreateLinkedTokenSource(cancel))
                {
                    timeout.CancelAfter(Timeout);
                    // AcceptTcpClientAsync takes no cancellation token, so stopping the listener
                    // on cancel or timeout makes the pending accept throw, which the filter below
                    // turns into a null result.
                    using (timeout.Token.Register(listener.Stop))
                    {
                        while (true)
                        {
                            TcpClient client;
                            try
                            {
                                // An accept failure that happens without cancellation or timeout
                                // is not caught by the filter and propagates to the caller.
                                client = await listener.AcceptTcpClientAsync().ConfigureAwait(false);
                            }
                            catch (Exception) when (timeout.IsCancellationRequested)
                            {
                                return null;
                            }
                            using (client)
                            // Async reads ignore ReceiveTimeout, so closing the client ends a silent
                            // connection after the same five seconds, or at once on cancel or timeout.
                            using (var stalled = CancellationTokenSource.CreateLinkedTokenSource(timeout.Token))
                            using (stalled.Token.Register(client.Close))
                            {
                                stalled.CancelAfter(5000);
                                string token;
                                try
                                {
                                    token = await HandleAsync(client, baseUrl, state).ConfigureAwait(false);
                                }
                                catch (Exception e) when (e is IOException || e is ObjectDisposedException)
                                {
                                    continue; // a silent, closed or reset connection is noise too
                                }
                                if (token != null) return token;
                                // Not a valid callback (probe / noise) — keep listening.
                            }
                        }
                    }
                }
            }
            finally
            {
                // Runs on every exit path, whether a token was returned, the wait was cancelled,
                // or an exception escaped, so the port is always released.
                listener.Stop();
            }
        }

        private static string NewState()
        {
            byte[] bytes = new byte[24];
            using (RandomNumberGenerator rng = RandomNumberGenerator.Create())
            {
                rng.GetBytes(bytes);
            }
            // 24 random bytes encode to exactly 32 base64 characters with no padding; replacing +
            // and / with - and _ lets the value sit in the query string without escaping.
            return Convert.ToBase64String(bytes).TrimEnd('=').Replace('+', '-').Replace('/', '_');
        }

        private static async Task<string> HandleAsync(TcpClient client, string baseUrl, string state)
        {
            client.ReceiveTimeout = 5000;
            NetworkStream stream = client.GetStream();
            var reader = new StreamReader(stream, Encoding.ASCII);
            string requestLine = await reader.ReadLineAsync().ConfigureAwait(false) ?? "";

            // Drain the header block so the browser sees a clean response.
            string line;
            while (!string.IsNullOrEmpty(line = await reader.ReadLineAsync().ConfigureAwait(false)))
            {
            }

            string token = null;
            string[] parts = requestLine.Split(' ');
            // Example: the request line "GET /callback?state=abc&token=xyz HTTP/1.1" splits into
            // three parts; parts[1] without the "/callback?" prefix is "state=abc&token=xyz",
            // which ParseQueryString URL-decodes into the two values.
            if (parts.Length >= 2 && parts[0] == "GET" && parts[1].StartsWith("/callback?", StringComparison.Ordinal))
            {
                var q = HttpUtility.ParseQueryString(parts[1].Substring("/callback?".Length));
                // The state must match exactly under ordinal string equality and the token must be
                // non-empty; anything else leaves token null, so RunAsync keeps waiting instead of
                // failing.
                if (q["state"] == state && !string.IsNullOrEmpty(q["token"]))
                {
                    token = q["token"];
                }
            }

            // Only the valid callback gets a redirect here; everything else is
            // answered with 404 so a stray browser or port probe cannot end the login.
            string response = token != null
                ? "HTTP/1.1 302 Found\r\nLocation: " + baseUrl + "/app/connected\r\nContent-Length: 0\r\nConnection: close\r\n\r\n"
                : "HTTP/1.1 404 Not Found\r\nContent-Length: 0\r\nConnection: close\r\n\r\n";
            byte[] resp = Encoding.ASCII.GetBytes(response);
            await stream.WriteAsync(resp, 0, resp.Length).ConfigureAwait(false);

            return token;
        }
    }
}
