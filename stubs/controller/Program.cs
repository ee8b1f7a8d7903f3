// STAND-IN for the controller (the outside server that commands gateways and that the client signs in to),
// written only from the client core's code in src/ (ControllerRoutes, ControllerFetcher, the contract and token
// types, UrlFormatter); it is not the real controller.
//
// Usage: controller --port PORT --config FILE --state DIR [--http]
//   Listens on 127.0.0.1:PORT with HTTPS (HTTP/1.1, keep-alive) using a server certificate from a test CA that it
//   makes in DIR at start (see Pki.cs for the files). --http serves plain HTTP instead (the client's managed-socket
//   path, no native shim needed); the CA is still made and served.
//   Prints the profile link (format of Shared.Client.Url.UrlFormatter) to stdout as "profile-link: <link>" and
//   writes it to DIR/profile-link.txt. Stops on SIGINT/SIGTERM.
//   API version: the Accept header value application/vnd.evsatix.controller-v<N>+json (ControllerRoutes.AcceptHeader);
//   N above "maxApiVersion" gets 406 {"maxVersion": max}. Requests without that media type are served as max.

using System.Net;
using Microsoft.AspNetCore.Server.Kestrel.Core;
using Shared.Client.Logic.Components.Controller;

namespace ControllerStub;

public static class Program
{
    private static int Usage(string why)
    {
        Console.Error.WriteLine($"controller: {why}");
        Console.Error.WriteLine("usage: controller --port PORT --config FILE --state DIR [--http]");
        return 2;
    }

    public static int Main(string[] args)
    {
        int port = 0;
        string? configPath = null, stateDir = null;
        var http = false;
        for (var i = 0; i < args.Length; i++)
        {
            switch (args[i])
            {
                case "--port" when i + 1 < args.Length && int.TryParse(args[i + 1], out port) && port is > 0 and < 65536:
                    i++;
                    break;
                case "--config" when i + 1 < args.Length:
                    configPath = args[++i];
                    break;
                case "--state" when i + 1 < args.Length:
                    stateDir = args[++i];
                    break;
                case "--http":
                    http = true;
                    break;
                default:
                    return Usage($"bad argument '{args[i]}'");
            }
        }
        if (port == 0 || configPath == null || stateDir == null)
        {
            return Usage("--port, --config and --state are required");
        }

        Settings settings;
        try
        {
            settings = Settings.Load(configPath);
        }
        catch (Exception e) when (e is IOException or System.Text.Json.JsonException or InvalidDataException or UnauthorizedAccessException)
        {
            Console.Error.WriteLine($"controller: cannot read configuration '{configPath}': {e.Message}");
            return 1;
        }

        var pki = Pki.Open(Path.GetFullPath(stateDir), settings.NextCa);
        var api = new Api(settings, pki);

        var builder = WebApplication.CreateSlimBuilder();
        builder.Logging.ClearProviders();
        builder.WebHost.ConfigureKestrel(kestrel =>
        {
            kestrel.AddServerHeader = false;
            kestrel.Listen(IPAddress.Loopback, port, listen =>
            {
                listen.Protocols = HttpProtocols.Http1;
                if (!http)
                {
                    listen.UseHttps(pki.ServerCertificate);
                }
            });
            UserActions.Listen(kestrel, settings);
        });
        var app = builder.Build();
        api.Idp.Resolve($"{(http ? "http" : "https")}://127.0.0.1:{port}");
        api.Idp.Map(app);
        UserActions.Map(app, settings);

        // API version negotiation, before any route.
        app.Use(async (ctx, next) =>
        {
            foreach (var value in ctx.Request.Headers.Accept.SelectMany(v => (v ?? "").Split(',')))
            {
                if (ControllerRoutes.TryParseApiVersion(value.Trim(), out var version) && (version < 1 || version > settings.MaxApiVersion))
                {
                    ctx.Response.StatusCode = 406;
                    await ctx.Response.WriteAsJsonAsync(new Dictionary<string, int> { [ControllerRoutes.MaxVersionField] = settings.MaxApiVersion });
                    return;
                }
            }
            await next(ctx);
        });

        // Every route of the shared table, each with its handler.
        var handlers = api.Handlers();
        foreach (var route in ControllerRoutes.All)
        {
            if (!handlers.TryGetValue(route, out var handler))
            {
                Console.Error.WriteLine($"controller: no handler for route {route}");
                return 1;
            }
            app.MapMethods(route.Path, new[] { route.Method }, async (HttpContext ctx) =>
            {
                var result = await handler(ctx);
                await result.ExecuteAsync(ctx);
            });
        }
        app.MapFallback(() => Api.Error(404, "No such operation."));

        var scheme = http ? "http" : "https";
        var link = $"{scheme}://127.0.0.1:{port}/?idp={Uri.EscapeDataString(settings.IdentityProviders[0].Name)}&ca={pki.CaFingerprint}"
                   + (pki.NextCaFingerprint != null ? $"&nextCa={pki.NextCaFingerprint}" : "");
        File.WriteAllText(Path.Combine(pki.StateDir, "profile-link.txt"), link + "\n");

        app.Start();
        UserActions.Resolve(app, settings, port, $"{scheme}://127.0.0.1:{port}", pki.CaFingerprint);
        Console.WriteLine($"controller: listening on {scheme}://127.0.0.1:{port}/, state in {pki.StateDir}");
        Console.WriteLine($"profile-link: {link}");
        Console.Out.Flush();
        app.WaitForShutdown();
        return 0;
    }
}
