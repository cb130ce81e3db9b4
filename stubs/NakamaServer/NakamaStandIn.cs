// Stand-in for the Nakama server's HTTP API on 127.0.0.1 (the calls NakamaClient 3.23.0 makes for this game:
// authenticate custom/google, session refresh and logout, account, RPC, channel history, the /ws socket)
// and for the itch.io and Google sign-in pages that the game's settings point here (any token is accepted).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace HexaWars.NakamaServer
{
    /// <summary>The running stand-in: its port, its backend state (settings, clock), Stop/Dispose.</summary>
    public sealed class NakamaStandIn : IDisposable
    {
        public BackendState Backend { get; } = new BackendState();
        public string Host => "127.0.0.1";
        public int Port { get; private set; }

        /// <summary>The clock of the game rules (repairs, squad-pick deadline, timestamps).</summary>
        public Func<DateTimeOffset> Clock { get => Backend.Clock; set => Backend.Clock = value; }

        /// <summary>Lifetime of new session tokens; a negative one issues tokens already expired.</summary>
        public TimeSpan SessionLifetime { get => Backend.SessionLifetime; set => Backend.SessionLifetime = value; }
        public TimeSpan RefreshLifetime { get => Backend.RefreshLifetime; set => Backend.RefreshLifetime = value; }

        private WebApplication app;
        private Realtime realtime;
        private Timer ticker;
        private readonly Dictionary<string, string> googleCodes = new Dictionary<string, string>();

        /// <summary>Starts the server on 127.0.0.1 (port 0 = a free port; see Port).</summary>
        public static NakamaStandIn Start(int port = 0, string gameServer = "127.0.0.1:7777", string mapsDir = null, bool inventoryEnabled = true)
        {
            var standIn = new NakamaStandIn();
            BackendState backend = standIn.Backend;
            int colon = (gameServer ?? "").LastIndexOf(':');
            if (colon <= 0 || !int.TryParse(gameServer.Substring(colon + 1), out backend.GameServerPort))
                throw new ArgumentException("--game-server wants HOST:PORT, not '" + gameServer + "'");
            backend.GameServerHost = gameServer.Substring(0, colon);
            backend.MapsDir = Path.GetFullPath(mapsDir ?? DefaultMapsDir());
            backend.InventoryEnabled = inventoryEnabled;
            standIn.realtime = backend.Realtime = new Realtime(backend);

            WebApplicationBuilder builder = WebApplication.CreateSlimBuilder(new WebApplicationOptions { ContentRootPath = AppContext.BaseDirectory });
            builder.Logging.ClearProviders();
            builder.WebHost.ConfigureKestrel(options => options.Listen(IPAddress.Loopback, port));
            builder.Services.Configure<HostOptions>(options => options.ShutdownTimeout = TimeSpan.FromSeconds(2));
            builder.Services.AddSingleton<IHostLifetime, NoSignalsLifetime>(); // the process decides on Ctrl+C, not each in-process server
            standIn.app = builder.Build();
            standIn.Map(standIn.app);
            standIn.app.StartAsync().GetAwaiter().GetResult();
            standIn.Port = new Uri(standIn.app.Urls.First()).Port;
            standIn.ticker = new Timer(_ =>
            {
                try
                {
                    backend.Tick();
                }
                catch (Exception ex)
                {
                    Console.Error.WriteLine("[NakamaServer] tick: " + ex);
                }
            }, null, 1000, 1000);
            return standIn;
        }

        /// <summary>The repository's maps/ folder (found upwards from the binaries or the working folder).</summary>
        private static string DefaultMapsDir()
        {
            foreach (string start in new[] { AppContext.BaseDirectory, Directory.GetCurrentDirectory() })
                for (DirectoryInfo dir = new DirectoryInfo(start); dir != null; dir = dir.Parent)
                    if (File.Exists(Path.Combine(dir.FullName, "HexaWars.sln")))
                        return Path.Combine(dir.FullName, "maps");
            return "maps";
        }

        public void Stop()
        {
            if (app == null)
                return;
            ticker.Dispose();
            realtime.CloseAll();
            app.StopAsync().GetAwaiter().GetResult();
            app.DisposeAsync().AsTask().GetAwaiter().GetResult();
            app = null;
        }

        public void Dispose() => Stop();

        private sealed class NoSignalsLifetime : IHostLifetime
        {
            public Task WaitForStartAsync(CancellationToken cancellationToken) => Task.CompletedTask;
            public Task StopAsync(CancellationToken cancellationToken) => Task.CompletedTask;
        }

        // ── Routes ──────────────────────────────────────────────────────────────

        private void Map(WebApplication web)
        {
            web.UseWebSockets(new WebSocketOptions { KeepAliveInterval = TimeSpan.FromSeconds(15) });
            web.MapPost("/v2/account/authenticate/custom", ctx => Api(ctx, AuthenticateCustom));
            web.MapPost("/v2/account/authenticate/google", ctx => Api(ctx, AuthenticateGoogle));
            web.MapPost("/v2/account/session/refresh", ctx => Api(ctx, (c, body) =>
            {
                RequireServerKey(c);
                JsonObject p = Body(body);
                return Backend.RefreshSession(BackendState.Str(p, "token"), Vars(p));
            }));
            web.MapPost("/v2/session/logout", ctx => Api(ctx, (c, body) =>
            {
                JsonObject p = Body(body);
                Backend.Logout(BackendState.Str(p, "token"), BackendState.Str(p, "refresh_token"));
                return "{}";
            }));
            web.MapGet("/v2/account", ctx => Api(ctx, (c, body) => Backend.AccountJson(Backend.GetAccount(UserOf(c)))));
            web.MapPost("/v2/rpc/{id}", ctx => Api(ctx, (c, body) => Rpc(c, body)));
            web.MapGet("/v2/channel/{channelId}", ctx => Api(ctx, (c, body) =>
            {
                UserOf(c);
                IQueryCollection q = c.Request.Query;
                return realtime.History((string)c.Request.RouteValues["channelId"], int.TryParse(q["limit"], out int limit) ? limit : 0,
                    string.Equals(q["forward"], "true", StringComparison.OrdinalIgnoreCase), q["cursor"]);
            }));
            web.Map("/ws", realtime.HandleAsync);
            web.MapGet("/itch/authorize", ItchAuthorize);
            web.MapGet("/google/authorize", GoogleAuthorize);
            web.MapPost("/google/token", GoogleToken);
            web.MapFallback(ctx => WriteError(ctx, RpcException.NotFound("Not Found")));
        }

        /// <summary>Runs a handler; answers its JSON, or the Nakama error JSON ({error, message, code}) with its status.</summary>
        private static async Task Api(HttpContext context, Func<HttpContext, string, string> handler)
        {
            string body;
            using (var reader = new StreamReader(context.Request.Body, Encoding.UTF8))
                body = await reader.ReadToEndAsync();
            string answer;
            try
            {
                answer = handler(context, body);
            }
            catch (RpcException ex)
            {
                await WriteError(context, ex);
                return;
            }
            catch (Exception ex)
            {
                Console.Error.WriteLine("[NakamaServer] " + context.Request.Path + ": " + ex);
                await WriteError(context, new RpcException(500, 13, "Internal Server Error"));
                return;
            }
            context.Response.ContentType = "application/json";
            await context.Response.WriteAsync(answer);
        }

        internal static Task WriteError(HttpContext context, RpcException error)
        {
            context.Response.StatusCode = error.Status;
            context.Response.ContentType = "application/json";
            return context.Response.WriteAsync(new JsonObject { ["error"] = error.Message, ["message"] = error.Message, ["code"] = error.Code }.ToJsonString(BackendState.JsonOptions));
        }

        private static JsonObject Body(string body)
        {
            try
            {
                return string.IsNullOrWhiteSpace(body) ? new JsonObject() : JsonNode.Parse(body) as JsonObject ?? new JsonObject();
            }
            catch (JsonException)
            {
                throw RpcException.BadInput("Request body is not valid JSON.");
            }
        }

        private static Dictionary<string, string> Vars(JsonObject p)
        {
            var vars = new Dictionary<string, string>();
            if (p["vars"] is JsonObject map)
                foreach (var pair in map)
                    vars[pair.Key] = pair.Value is JsonValue v && v.TryGetValue(out string s) ? s : pair.Value?.ToJsonString(BackendState.JsonOptions);
            return vars;
        }

        private void RequireServerKey(HttpContext context)
        {
            string header = context.Request.Headers.Authorization.ToString();
            string key = null;
            if (header.StartsWith("Basic ", StringComparison.OrdinalIgnoreCase))
            {
                try
                {
                    key = Encoding.UTF8.GetString(Convert.FromBase64String(header.Substring(6).Trim())).Split(':')[0];
                }
                catch (FormatException)
                {
                    key = null;
                }
            }
            if (key != Backend.ServerKey)
                throw RpcException.Unauthenticated("Server key invalid");
        }

        /// <summary>The user id of the Bearer session token; 401 when it is missing, foreign, expired or logged out.</summary>
        private string UserOf(HttpContext context)
        {
            string header = context.Request.Headers.Authorization.ToString();
            JsonObject token = header.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase) ? Backend.ValidateToken(header.Substring(7).Trim()) : null;
            return token == null ? throw RpcException.Unauthenticated("Auth token invalid") : (string)token["uid"];
        }

        // ── Authentication: the identity the client gives makes the account; no outside service is asked ──

        private static bool Create(HttpContext context) =>
            !bool.TryParse(context.Request.Query["create"], out bool create) || create;

        private string AuthenticateCustom(HttpContext context, string body)
        {
            RequireServerKey(context);
            JsonObject p = Body(body);
            string id = BackendState.Str(p, "id");
            // Any ID of 1 to 128 UTF-16 characters passes this check, whereas the Nakama server
            // refuses custom IDs shorter than 6 or longer than 128 bytes.
            if (id.Length == 0 || id.Length > 128)
                throw RpcException.BadInput("Custom ID is required and must be at most 128 bytes.");
            string username = context.Request.Query["username"];
            if (id.StartsWith("itch:", StringComparison.Ordinal))
                username = "itch_" + BackendState.Hex(id.Substring(5), 6);
            else if (id.StartsWith("dev:", StringComparison.Ordinal) && string.IsNullOrWhiteSpace(username))
                username = id.Substring(4);
            Account account = Backend.FindOrCreateAccount("custom:" + id, username, Create(context), out bool created);
            account.CustomId ??= id;
            return Backend.IssueSession(account, Vars(p), created);
        }

        /// <summary>A Google ID token is read, not verified: sub is the account, name or email the username.</summary>
        private string AuthenticateGoogle(HttpContext context, string body)
        {
            RequireServerKey(context);
            JsonObject p = Body(body);
            string token = BackendState.Str(p, "token");
            if (token.Length == 0)
                throw RpcException.BadInput("Google access token is required.");
            JsonObject claims = BackendState.JwtPayload(token) ?? new JsonObject();
            string sub = BackendState.Str(claims, "sub");
            if (sub.Length == 0)
                sub = "h" + BackendState.Hex(token, 20);
            string name = BackendState.Str(claims, "name").Trim();
            string email = BackendState.Str(claims, "email").Trim();
            string username = context.Request.Query["username"];
            if (string.IsNullOrWhiteSpace(username))
                username = name.Length > 0 ? string.Join("_", name.Split(' ', StringSplitOptions.RemoveEmptyEntries))
                    : email.Length > 0 ? email.Split('@')[0] : "google_" + BackendState.Hex(sub, 6);
            Account account = Backend.FindOrCreateAccount("google:" + sub, username, Create(context), out bool created);
            if (created)
            {
                account.GoogleId = sub;
                account.Email = email.Length > 0 ? email : null;
                account.DisplayName = name.Length > 0 ? name : account.Username;
            }
            return Backend.IssueSession(account, Vars(p), created);
        }

        private string Rpc(HttpContext context, string body)
        {
            string userId = UserOf(context);
            string id = (string)context.Request.RouteValues["id"];
            JsonObject payload;
            try
            {
                // The client sends the payload as a JSON string literal; a bare object is taken too.
                JsonNode node = string.IsNullOrWhiteSpace(body) ? null : JsonNode.Parse(body);
                if (node is JsonValue value && value.TryGetValue(out string inner))
                    node = string.IsNullOrWhiteSpace(inner) ? null : JsonNode.Parse(inner);
                payload = node == null ? new JsonObject() : node as JsonObject ?? throw RpcException.BadInput("RPC payload must be a JSON object.");
            }
            catch (JsonException)
            {
                throw RpcException.BadInput("RPC payload is not valid JSON.");
            }
            string answer = Backend.Rpc(userId, id, payload);
            return new JsonObject { ["id"] = id, ["payload"] = answer }.ToJsonString(BackendState.JsonOptions);
        }

        // ── Sign-in pages (itch.io OAuth implicit grant, Google OAuth code + token exchange) ──

        private static string RandomToken() => "standin-" + Convert.ToHexString(RandomNumberGenerator.GetBytes(12)).ToLowerInvariant();

        private static async Task<bool> RequireRedirect(HttpContext context, string redirect)
        {
            if (!string.IsNullOrEmpty(redirect))
                return true;
            context.Response.StatusCode = 400;
            await context.Response.WriteAsync("redirect_uri is required");
            return false;
        }

        private static async Task ItchAuthorize(HttpContext context)
        {
            string redirect = context.Request.Query["redirect_uri"];
            if (!await RequireRedirect(context, redirect))
                return;
            string state = context.Request.Query["state"];
            // The itch.io authorize page asks the player and checks the client ID and the
            // registered redirect URI. This stub checks neither and redirects at once with a fresh
            // random access token.
            context.Response.Redirect(redirect + "#access_token=" + RandomToken() + (string.IsNullOrEmpty(state) ? "" : "&state=" + Uri.EscapeDataString(state)));
        }

        /// <summary>Signs in at once; login_hint (default "player") chooses which stand-in Google user it is.</summary>
        private async Task GoogleAuthorize(HttpContext context)
        {
            string redirect = context.Request.Query["redirect_uri"];
            if (!await RequireRedirect(context, redirect))
                return;
            string code = RandomToken();
            string hint = context.Request.Query["login_hint"];
            lock (googleCodes)
                googleCodes[code] = string.IsNullOrWhiteSpace(hint) ? "player" : hint.Trim();
            string state = context.Request.Query["state"];
            context.Response.Redirect(redirect + (redirect.Contains('?') ? "&" : "?") + "code=" + Uri.EscapeDataString(code)
                + (state == null ? "" : "&state=" + Uri.EscapeDataString(state)));
        }

        private async Task GoogleToken(HttpContext context)
        {
            IFormCollection form = context.Request.HasFormContentType ? await context.Request.ReadFormAsync() : null;
            string code = form?["code"].ToString() ?? "";
            context.Response.ContentType = "application/json";
            if (code.Length == 0)
            {
                context.Response.StatusCode = 400;
                await context.Response.WriteAsync(new JsonObject { ["error"] = "invalid_request", ["error_description"] = "Missing code." }.ToJsonString(BackendState.JsonOptions));
                return;
            }
            string user;
            lock (googleCodes)
                user = googleCodes.Remove(code, out string hint) ? hint : "player";
            string email = user.Contains('@') ? user : user + "@standin.local";
            string name = user.Split('@')[0];
            long now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
            // Unlike Google's token endpoint, no client secret or redirect URI is checked. The
            // client_id form field, even when empty, is copied into aud as given.
            string idToken = Backend.SignJwt(new JsonObject
            {
                ["iss"] = "https://accounts.google.com",
                ["aud"] = form["client_id"].ToString(),
                ["sub"] = "standin-" + BackendState.Hex(email, 16),
                ["email"] = email,
                ["email_verified"] = true,
                ["name"] = name,
                ["iat"] = now,
                ["exp"] = now + 3600,
            });
            await context.Response.WriteAsync(new JsonObject
            {
                ["id_token"] = idToken,
                ["access_token"] = RandomToken(),
                ["expires_in"] = 3599,
                ["token_type"] = "Bearer",
                ["scope"] = "openid email profile",
            }.ToJsonString(BackendState.JsonOptions));
        }
    }
}
