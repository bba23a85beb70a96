/*
 * Stand-in for the boss-timer web service at BOTAMI_BASE_URL, serving the API that the overlay's
 * page, sign-in, sign-out and updater call, on 127.0.0.1. Sign-in is a plain stand-in: /app/connect
 * gives a fresh random token to whoever asks, and only tokens given out here are accepted.
 *   BotamiServer --port N --data FILE [--release VERSION=FILE]
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Web.Script.Serialization;

namespace BotamiServer {
    public static class Program {
        static readonly JavaScriptSerializer Json = new JavaScriptSerializer();
        static readonly HashSet<string> Tokens = new HashSet<string>();
        static readonly DateTime Started = DateTime.UtcNow;
        static List<Dictionary<string, object>> guilds;
        static string releaseVersion, releaseFile, releaseSha256;

        public static void Main(string[] args) {
            string port = "8080", data = "data.json";
            for (int i = 0; i + 1 < args.Length; i += 2) {
                switch (args[i]) {
                    case "--port": port = args[i + 1]; break;
                    case "--data": data = args[i + 1]; break;
                    case "--release":
                        string[] release = args[i + 1].Split(new[] { '=' }, 2);
                        releaseVersion = release[0];
                        releaseFile = release[1];
                        using (SHA256 sha = SHA256.Create()) {
                            releaseSha256 = BitConverter.ToString(sha.ComputeHash(File.ReadAllBytes(releaseFile))).Replace("-", "").ToLowerInvariant();
                        }
                        break;
                }
            }
            guilds = Items(Json.Deserialize<Dictionary<string, object>>(File.ReadAllText(data))["guilds"]).ToList();
            HttpListener listener = new HttpListener();
            listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
            listener.Start();
            Console.WriteLine("listening on http://127.0.0.1:" + port);
            while (true) {
                HttpListenerContext context = listener.GetContext();
                try {
                    Handle(context.Request, context.Response);
                } catch (Exception e) {
                    Console.Error.WriteLine(e);
                    context.Response.StatusCode = 500;
                }
                context.Response.Close();
            }
        }

        static void Handle(HttpListenerRequest request, HttpListenerResponse response) {
            string path = request.Url.AbsolutePath;
            Console.WriteLine(request.HttpMethod + " " + request.Url.PathAndQuery);
            if (path == "/app/connect") {
                string token = NewToken();
                lock (Tokens) Tokens.Add(token);
                response.Redirect("http://127.0.0.1:" + request.QueryString["port"] + "/callback?state="
                    + Uri.EscapeDataString(request.QueryString["state"] ?? "") + "&token=" + token);
                return;
            }
            if (path == "/" || path == "/app/connected") {
                Write(response, 200, "text/html; charset=utf-8", Encoding.UTF8.GetBytes(path == "/"
                    ? "<!doctype html><meta charset=utf-8><title>보탐이</title><h1>보탐이</h1><p>길드 보스 타이머 서비스입니다.</p>"
                    : "<!doctype html><meta charset=utf-8><title>보탐이</title><p>로그인되었습니다. 이 창을 닫고 오버레이로 돌아가세요.</p>"));
                return;
            }
            if (path.StartsWith("/app/download/", StringComparison.Ordinal) && releaseFile != null
                    && path.Substring("/app/download/".Length) == Path.GetFileName(releaseFile)) {
                Write(response, 200, "application/octet-stream", File.ReadAllBytes(releaseFile));
                return;
            }
            if (!path.StartsWith("/api/app/", StringComparison.Ordinal)) {
                response.StatusCode = 404;
                return;
            }
            // The updater asks before any sign-in and sends no token.
            if (path == "/api/app/update") {
                if (releaseVersion == null) {
                    response.StatusCode = 204;
                    return;
                }
                WriteJson(response, new { version = releaseVersion, setup = "/app/download/" + Path.GetFileName(releaseFile), sha256 = releaseSha256 });
                return;
            }
            string auth = request.Headers["Authorization"] ?? "";
            string bearer = auth.StartsWith("Bearer ", StringComparison.Ordinal) ? auth.Substring(7) : null;
            lock (Tokens) {
                if (bearer == null || !Tokens.Contains(bearer)) {
                    response.StatusCode = 401;
                    return;
                }
                if (path == "/api/app/logout" && request.HttpMethod == "POST") {
                    Tokens.Remove(bearer);
                    response.StatusCode = 204;
                    return;
                }
            }
            string[] parts = path.Split('/');   // "", "api", "app", "guilds", id, "timers"
            if (path == "/api/app/guilds") {
                WriteJson(response, guilds.Select(g => new { id = g["id"], name = g["name"] }));
            } else if (parts.Length == 6 && parts[3] == "guilds" && parts[5] == "timers") {
                Dictionary<string, object> guild = guilds.FirstOrDefault(g => Convert.ToString(g["id"]) == parts[4]);
                if (guild == null) {
                    response.StatusCode = 404;
                    return;
                }
                WriteJson(response, Items(guild["bosses"]).Select(b => new {
                    name = b["name"],
                    nextAt = (long)(Started.AddMinutes(Convert.ToDouble(b["respawn"]) - Convert.ToDouble(b["cut"]))
                        - new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc)).TotalMilliseconds,
                    actor = b["actor"],
                    loot = b["loot"]
                }).OrderBy(t => t.nextAt));
            } else {
                response.StatusCode = 404;
            }
        }

        static IEnumerable<Dictionary<string, object>> Items(object list) {
            return ((System.Collections.IEnumerable)list).Cast<Dictionary<string, object>>();
        }

        static string NewToken() {
            byte[] bytes = new byte[24];
            using (RandomNumberGenerator rng = RandomNumberGenerator.Create()) rng.GetBytes(bytes);
            return BitConverter.ToString(bytes).Replace("-", "").ToLowerInvariant();
        }

        static void WriteJson(HttpListenerResponse response, object value) {
            Write(response, 200, "application/json; charset=utf-8", Encoding.UTF8.GetBytes(Json.Serialize(value)));
        }

        static void Write(HttpListenerResponse response, int status, string type, byte[] body) {
            response.StatusCode = status;
            response.ContentType = type;
            response.ContentLength64 = body.Length;
            response.OutputStream.Write(body, 0, body.Length);
        }
    }
}
