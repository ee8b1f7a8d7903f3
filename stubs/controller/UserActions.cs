// STAND-IN for the controller, written from the client core's code in src/ (not the real product).
// What the controller asks of the user during a session, when its configuration says so:
//   "messageOfTheDay": "text"                              Authorize answers messageOfTheDay (AuthorizationData)
//   "passwordWarning": {"message": "..", "expires": ".."}   the authentication answers carry passwordWarning
//                                                           (AuthenticationData, PasswordWarningContract)
//   "profileSettings": {"controlledByAdmin": true, "force": false, "profiles": [{"url": "<profile link>"}]}
//                                                           Authorize answers it (ProfileSettingsContract); in a url
//                                                           "{controller}" is this controller's address, "{ca}" its CA fingerprint;
//                                                           a profile with "authorizations": N is only in the first N answers,
//                                                           later ones leave it out (the controller pushes its removal)
//   "clientUpdate": {"file": "install.sh", "content": "#!/bin/sh\n...", "force": false}
//                                                           Authorize answers clientUpdateUrl and forceClientUpdate; the
//     installer is served at GET (and HEAD) /client-update/<file>, with an ETag, on a second, plain-HTTP loopback port
//     of its own (the client downloads it with .NET's HttpClient and the system's trust, not the controller's CA); "url"
//     overrides the address.
// Log uploads from the client (a gateway's send-logs request) are taken by Api.UploadLogs (state dir, logs/).

using System.Net;
using Microsoft.AspNetCore.Hosting.Server;
using Microsoft.AspNetCore.Hosting.Server.Features;
using Microsoft.AspNetCore.Server.Kestrel.Core;

namespace ControllerStub;

public sealed class ClientUpdateSettings
{
    public string File { get; set; } = "install.sh";
    public string Content { get; set; } = "";
    public bool Force { get; set; }

    /// <summary>The client update URL; by default that of the installer on the plain-HTTP port.</summary>
    public string? Url { get; set; }
}

public sealed class PasswordWarningSettings
{
    public string Message { get; set; } = "";
    public string Expires { get; set; } = "";
}

public static class UserActions
{
    private const string Route = "/client-update/";

    /// <summary>A plain-HTTP loopback listener on a free port, for the installer.</summary>
    public static void Listen(KestrelServerOptions kestrel, Settings settings)
    {
        if (settings.ClientUpdate is { Url: null })
        {
            kestrel.Listen(IPAddress.Loopback, 0, listen => listen.Protocols = HttpProtocols.Http1);
        }
    }

    public static void Map(WebApplication app, Settings settings)
    {
        var update = settings.ClientUpdate;
        if (update == null)
        {
            return;
        }
        app.MapMethods(Route + "{file}", new[] { "GET", "HEAD" }, (string file) => file == update.File
            ? Results.Bytes(System.Text.Encoding.UTF8.GetBytes(update.Content), "application/octet-stream",
                entityTag: new Microsoft.Net.Http.Headers.EntityTagHeaderValue("\"installer\""))
            : Api.Error(404, "No such file."));
    }

    /// <summary>The profile configuration of the n-th authorization: without the profiles whose "authorizations" are used up.</summary>
    public static System.Text.Json.Nodes.JsonObject? ProfileSettings(Settings settings, int authorization)
    {
        if (settings.ProfileSettings?["profiles"] is not System.Text.Json.Nodes.JsonArray profiles)
        {
            return settings.ProfileSettings;
        }
        var answer = settings.ProfileSettings.DeepClone().AsObject();
        answer["profiles"] = new System.Text.Json.Nodes.JsonArray(profiles.Where(p => !(p?["authorizations"]?.GetValue<int>() < authorization)).Select(p => p!.DeepClone()).ToArray());
        return answer;
    }

    /// <summary>After the start: the profile links of the profile configuration, the client update URL on the port the plain-HTTP listener got.</summary>
    public static void Resolve(WebApplication app, Settings settings, int mainPort, string controller, string caFingerprint)
    {
        foreach (var profile in (settings.ProfileSettings?["profiles"] as System.Text.Json.Nodes.JsonArray ?? new()).OfType<System.Text.Json.Nodes.JsonObject>())
        {
            profile["url"] = profile["url"]?.GetValue<string>().Replace("{controller}", controller).Replace("{ca}", caFingerprint);
        }
        if (settings.ClientUpdate is not { Url: null } update)
        {
            return;
        }
        var address = app.Services.GetRequiredService<IServer>().Features.Get<IServerAddressesFeature>()!.Addresses
            .Select(a => new Uri(a)).First(a => a.Scheme == "http" && a.Port != mainPort);
        update.Url = $"http://127.0.0.1:{address.Port}{Route}{Uri.EscapeDataString(update.File)}";
        Console.WriteLine($"controller: client update at {update.Url}");
    }
}
