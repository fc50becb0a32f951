// Stand-in for MasterHub, the hub and the remote machine, for running CALVEDEX and its tests on
// one machine. It is not the real server: one hub (itself), sessions kept in memory, a licence
// check that refuses every key, and a "remote machine" behind every session that serves a folder
// as its copied files, keeps what is pasted to it in an inbox folder, answers clipboard pulls with
// a text file and streams an H.264 file as its screen.
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Security.Cryptography;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace MasterHubStandIn
{
    public sealed class StandInOptions
    {
        public string Url = "http://127.0.0.1:5080";
        public int ControlPort = 1313;
        public int VideoPort = 1314;
        public string Share;
        public string Inbox = Path.Combine(Path.GetTempPath(), "MasterHubStandIn", "inbox");
        public string Text;
        public string Video;
        public string Update;

        public static StandInOptions Parse(string[] args)
        {
            var o = new StandInOptions();
            for (int i = 0; i + 1 < args.Length; i += 2)
            {
                string v = args[i + 1];
                switch (args[i])
                {
                    case "--url": o.Url = v; break;
                    case "--control-port": o.ControlPort = int.Parse(v); break;
                    case "--video-port": o.VideoPort = int.Parse(v); break;
                    case "--share": o.Share = v; break;
                    case "--inbox": o.Inbox = v; break;
                    case "--text": o.Text = v; break;
                    case "--video": o.Video = v; break;
                    case "--update": o.Update = v; break;
                    default: throw new ArgumentException("Unknown option " + args[i]);
                }
            }
            return o;
        }
    }

    public static class StandIn
    {
        private const string HubName = "local";

        private sealed class Client
        {
            public string Password;
            public string SessionId;
        }

        public static async Task Main(string[] args)
        {
            var app = await StartAsync(StandInOptions.Parse(args));
            Console.WriteLine("MasterHub stand-in on " + app.Urls.Count + " listeners; Ctrl+C stops it.");
            await app.WaitForShutdownAsync();
        }

        public static async Task<WebApplication> StartAsync(StandInOptions o)
        {
            string host = new Uri(o.Url).Host;
            var builder = WebApplication.CreateBuilder();
            builder.Logging.SetMinimumLevel(LogLevel.Warning);
            builder.WebHost.UseUrls(o.Url, $"http://{host}:{o.ControlPort}", $"http://{host}:{o.VideoPort}");
            var app = builder.Build();
            var clients = new ConcurrentDictionary<string, Client>();

            app.UseWebSockets();
            // The hub ports carry only WebSockets; everything else is the master's HTTP API.
            app.Use(async (ctx, next) =>
            {
                int port = ctx.Connection.LocalPort;
                if (port != o.ControlPort && port != o.VideoPort)
                {
                    await next();
                    return;
                }
                if (!ctx.WebSockets.IsWebSocketRequest)
                {
                    ctx.Response.StatusCode = StatusCodes.Status400BadRequest;
                    return;
                }
                using (var ws = await ctx.WebSockets.AcceptWebSocketAsync())
                {
                    if (port == o.ControlPort)
                        await new RemoteMachine(o, ws).RunControlAsync(ctx.RequestAborted);
                    else
                        await RemoteMachine.RunVideoAsync(ws, o.Video, ctx.RequestAborted);
                }
            });

            app.MapGet("health", () => Results.Ok("ok"));

            app.MapGet("api/v1/hubs", () => Results.Json(new
            {
                hubs = new[] { new { name = HubName, address = host, weightPercent = 100 } }
            }));

            app.MapPost("api/v1/client/hello", () =>
            {
                string id;
                do id = RandomNumberGenerator.GetInt32(100000000, 1000000000).ToString();
                while (clients.ContainsKey(id));
                var c = new Client
                {
                    Password = RandomNumberGenerator.GetInt32(0, 10000).ToString("D4"),
                    SessionId = Guid.NewGuid().ToString("D")
                };
                clients[id] = c;
                return Results.Json(new
                {
                    clientId = id,
                    password = c.Password,
                    sessionId = c.SessionId,
                    assignedHub = new { name = HubName, hubAddress = host, controlPort = o.ControlPort, videoPort = o.VideoPort, endpointToken = "" }
                });
            });

            app.MapPost("api/v1/master/connect", async (HttpRequest req) =>
            {
                var body = await JsonNode.ParseAsync(req.Body);
                string id = (string)body?["clientId"] ?? "";
                string password = (string)body?["password"] ?? "";
                if (!clients.TryGetValue(id, out var c) || c.Password != password)
                    return Results.StatusCode(StatusCodes.Status403Forbidden);
                return Results.Json(new
                {
                    clientId = id,
                    sessionId = c.SessionId,
                    hubName = HubName,
                    hubAddress = host,
                    controlPort = o.ControlPort,
                    videoPort = o.VideoPort,
                    isLocalHub = true
                });
            });

            // No key is ever valid here: a licence can only come from the real MasterHub.
            app.MapPost("api/v1/license/verify", () => Results.Json(new { active = false, reason = "not_found" }));

            app.MapGet("api/v1/update/info", () =>
            {
                if (o.Update == null || !File.Exists(o.Update)) return Results.NotFound();
                byte[] hash;
                using (var fs = File.OpenRead(o.Update)) hash = SHA256.HashData(fs);
                return Results.Json(new
                {
                    version = FileVersionInfo.GetVersionInfo(o.Update).FileVersion ?? "",
                    sizeBytes = new FileInfo(o.Update).Length,
                    sha256 = Convert.ToHexString(hash).ToLowerInvariant()
                });
            });

            app.MapGet("api/v1/update/client", () =>
                o.Update != null && File.Exists(o.Update)
                    ? Results.File(Path.GetFullPath(o.Update), "application/octet-stream", Path.GetFileName(o.Update))
                    : Results.NotFound());

            await app.StartAsync();
            return app;
        }
    }
}
