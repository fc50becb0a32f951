/*
 * Hosts a minimal ASP.NET Core app on loopback whose single catch-all handler records each
 * request's path and body and replies with the status and UTF-8 body that Answer returns for that
 * path. Tests read LastPath and LastBody after a call; until Answer is replaced every path gets
 * 404.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Logging;

namespace CALVEDEX.Tests
{
    /// <summary>
    /// A local HTTP server whose answer to each request the test sets: status and body by path.
    /// </summary>
    internal sealed class Responder : IAsyncDisposable
    {
        private readonly WebApplication _app;

        public Func<string, (int Status, string Body)> Answer = path => (404, "");
        public string LastPath;
        public string LastBody;
        public string Url { get; private set; }

        private Responder(WebApplication app)
        {
            _app = app;
        }

        public static async Task<Responder> StartAsync()
        {
            var builder = WebApplication.CreateBuilder();
            builder.Logging.ClearProviders();
            // Port 0 lets the OS pick a free port; Urls after StartAsync holds the one actually
            // bound.
            builder.WebHost.UseUrls("http://127.0.0.1:0");
            var r = new Responder(builder.Build());
            r._app.Run(async ctx =>
            {
                // The leading slash is trimmed so answers and assertions compare against paths
                // like api/v1/hubs.
                r.LastPath = ctx.Request.Path.Value.TrimStart('/');
                r.LastBody = await new StreamReader(ctx.Request.Body).ReadToEndAsync();
                var (status, body) = r.Answer(r.LastPath);
                byte[] bytes = Encoding.UTF8.GetBytes(body);
                ctx.Response.StatusCode = status;
                // Setting ContentLength gives clients the total size before the body arrives.
                ctx.Response.ContentLength = bytes.Length;
                await ctx.Response.Body.WriteAsync(bytes);
            });
            await r._app.StartAsync();
            r.Url = r._app.Urls.First();
            return r;
        }

        /// <summary>A port on this machine that nothing listens on.</summary>
        public static int FreePort()
        {
            var l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            // The port is released on Stop, so nothing listens there unless something else binds
            // it first.
            int port = ((IPEndPoint)l.LocalEndpoint).Port;
            l.Stop();
            return port;
        }

        public async ValueTask DisposeAsync()
        {
            await _app.StopAsync();
            await _app.DisposeAsync();
        }
    }
}
