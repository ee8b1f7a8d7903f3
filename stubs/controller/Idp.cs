// STAND-IN for the identity providers the controller trusts (a plain sign-in service, not the real product), hosted by
// the controller stand-in under /idp on its own port. Users are those of the configuration with the provider's name.
//   SAML ("type": "Saml"):  GET /idp/saml/{provider} shows a sign-in form (username, password); its POST answers with an
//     auto-submit form that posts a signed <samlp:Response> (enveloped XML-DSig, RSA-SHA256, over the Response) as
//     SAMLResponse to the provider's "acsUrl" (the client's local listener, default http://127.0.0.1:29001/saml).
//     A wrong password gives a signed Response with the status AuthnFailed (SAML core: the IdP must answer).
//   OIDC ("type": "Oidc"), authorization code flow with PKCE (S256) for loopback redirect URIs (RFC 8252):
//     GET  /idp/oidc/{provider}/.well-known/openid-configuration
//     GET  /idp/oidc/{provider}/authorize?response_type=code&client_id&redirect_uri&scope&state&code_challenge...
//          sign-in form; its POST redirects to redirect_uri?code=..&state=.. (or ?error=access_denied&state=..)
//     POST /idp/oidc/{provider}/token  grant_type=authorization_code (code, redirect_uri, client_id, code_verifier)
//          or grant_type=refresh_token (refresh_token, client_id): {id_token, access_token, refresh_token, ...}
//     id_token: JWT RS256 {iss, aud = client id, sub, preferred_username, iat, exp}.
// A provider's "redirectUrl" (SAML) and "issuer" (OIDC) default to these endpoints; the controller checks the
// SAML response and the ID token it gets from the client with the IdP's key (in memory, new at each start).

using System.Collections.Concurrent;
using System.Net;
using System.Security.Cryptography;
using System.Security.Cryptography.Xml;
using System.Text;
using System.Text.Json.Nodes;
using System.Xml;

namespace ControllerStub;

public sealed class Idp
{
    private const string Protocol = "urn:oasis:names:tc:SAML:2.0:protocol";
    private const string Assertion = "urn:oasis:names:tc:SAML:2.0:assertion";
    private const string Success = "urn:oasis:names:tc:SAML:2.0:status:Success";

    private readonly Settings _settings;
    private readonly RSA _key = RSA.Create(2048);
    private readonly ConcurrentDictionary<string, Grant> _codes = new();
    private readonly ConcurrentDictionary<string, Grant> _refreshTokens = new();

    private sealed record Grant(string Provider, string Username, string ClientId, string? RedirectUri, string? Challenge, DateTimeOffset Expires);

    public Idp(Settings settings)
    {
        _settings = settings;
    }

    /// <summary>Fills the default redirect URL / issuer / client id of SAML and OIDC providers with this controller's URL.</summary>
    public void Resolve(string baseUrl)
    {
        foreach (var p in _settings.IdentityProviders)
        {
            if (p.Type == "Saml")
            {
                p.RedirectUrl ??= $"{baseUrl}/idp/saml/{Uri.EscapeDataString(p.Name)}";
                p.AcsUrl ??= "http://127.0.0.1:29001/saml";
            }
            else if (p.Type == "Oidc")
            {
                p.Issuer ??= $"{baseUrl}/idp/oidc/{Uri.EscapeDataString(p.Name)}";
                p.ClientId ??= "security-client";
            }
        }
    }

    public void Map(WebApplication app)
    {
        app.MapGet("/idp/saml/{provider}", (string provider) => Provider(provider, "Saml") == null
            ? Api.Error(404, "No such SAML provider.") : Page(LoginForm("", new())));
        app.MapPost("/idp/saml/{provider}", async (string provider, HttpContext ctx) =>
        {
            var p = Provider(provider, "Saml");
            if (p == null) return Api.Error(404, "No such SAML provider.");
            var form = await ctx.Request.ReadFormAsync();
            var user = SignIn(p, form["username"], form["password"]);
            var response = Convert.ToBase64String(Encoding.UTF8.GetBytes(SamlResponse(p, user)));
            return Page($"<form method=\"post\" action=\"{Html(p.AcsUrl!)}\"><input type=\"hidden\" name=\"SAMLResponse\" value=\"{response}\"/></form>"
                        + "<script>document.forms[0].submit()</script>");
        });
        app.MapGet("/idp/oidc/{provider}/.well-known/openid-configuration", (string provider) =>
        {
            var p = Provider(provider, "Oidc");
            return p == null ? Api.Error(404, "No such OIDC provider.") : Results.Json(new Dictionary<string, object>
            {
                ["issuer"] = p.Issuer!, ["authorization_endpoint"] = p.Issuer + "/authorize", ["token_endpoint"] = p.Issuer + "/token",
                ["response_types_supported"] = new[] { "code" }, ["code_challenge_methods_supported"] = new[] { "S256" },
                ["id_token_signing_alg_values_supported"] = new[] { "RS256" }
            });
        });
        app.MapGet("/idp/oidc/{provider}/authorize", (string provider, HttpContext ctx) =>
        {
            var p = Provider(provider, "Oidc");
            var q = ctx.Request.Query;
            if (p == null || q["response_type"] != "code" || q["client_id"] != p.ClientId || !LoopbackRedirect(q["redirect_uri"]))
                return Api.Error(400, "Invalid authorization request.");
            var hidden = new[] { "client_id", "redirect_uri", "scope", "state", "code_challenge", "code_challenge_method" }
                .ToDictionary(k => k, k => q[k].ToString());
            return Page(LoginForm("authorize", hidden));
        });
        app.MapPost("/idp/oidc/{provider}/authorize", async (string provider, HttpContext ctx) =>
        {
            var p = Provider(provider, "Oidc");
            var form = await ctx.Request.ReadFormAsync();
            string redirect = form["redirect_uri"]!, state = Uri.EscapeDataString(form["state"].ToString());
            if (p == null || form["client_id"] != p.ClientId || !LoopbackRedirect(redirect))
                return Api.Error(400, "Invalid authorization request.");
            var user = SignIn(p, form["username"], form["password"]);
            if (user == null)
                return Results.Redirect($"{redirect}?error=access_denied&error_description={Uri.EscapeDataString("Invalid username or password.")}&state={state}");
            var code = Random();
            _codes[code] = new Grant(p.Name, user.Username, p.ClientId!, redirect,
                form["code_challenge_method"] == "S256" ? form["code_challenge"].ToString() : null, DateTimeOffset.UtcNow.AddMinutes(2));
            return Results.Redirect($"{redirect}?code={code}&state={state}");
        });
        app.MapPost("/idp/oidc/{provider}/token", async (string provider, HttpContext ctx) =>
        {
            var p = Provider(provider, "Oidc");
            var form = await ctx.Request.ReadFormAsync();
            Grant? grant = null;
            if (p != null && form["grant_type"] == "authorization_code" && _codes.TryRemove(form["code"].ToString(), out var g)
                && g.RedirectUri == form["redirect_uri"] && g.ClientId == form["client_id"]
                && (g.Challenge == null || g.Challenge == B64(SHA256.HashData(Encoding.ASCII.GetBytes(form["code_verifier"].ToString())))))
            {
                grant = g;
            }
            else if (p != null && form["grant_type"] == "refresh_token" && _refreshTokens.TryRemove(form["refresh_token"].ToString(), out var r)
                     && r.ClientId == form["client_id"])
            {
                Console.WriteLine($"idp: refresh token used for {r.Username}");
                grant = r;
            }
            if (grant == null || grant.Provider != p!.Name || grant.Expires < DateTimeOffset.UtcNow)
                return Results.Json(new { error = "invalid_grant" }, statusCode: 400);
            var refreshToken = Random();
            _refreshTokens[refreshToken] = grant with { Expires = DateTimeOffset.UtcNow.AddDays(30) };
            return Results.Json(new
            {
                id_token = IdToken(p, grant.Username), access_token = Random(), token_type = "Bearer", expires_in = 3600, refresh_token = refreshToken
            });
        });
    }

    /// <summary>The user a signed, successful SAML response (base64) of this provider names; null with a reason otherwise.</summary>
    public UserSettings? CheckSamlResponse(ProviderSettings provider, string samlResponse, out string reason)
    {
        var doc = new XmlDocument { PreserveWhitespace = true, XmlResolver = null };
        try
        {
            doc.LoadXml(Encoding.UTF8.GetString(Convert.FromBase64String(samlResponse)));
        }
        catch (Exception e) when (e is FormatException or XmlException)
        {
            reason = "The SAML response is not base64 XML.";
            return null;
        }
        var ns = new XmlNamespaceManager(doc.NameTable);
        ns.AddNamespace("p", Protocol);
        ns.AddNamespace("a", Assertion);
        ns.AddNamespace("ds", SignedXml.XmlDsigNamespaceUrl);
        var root = doc.DocumentElement;
        var signature = root?.SelectSingleNode("ds:Signature", ns) as XmlElement;
        var signed = new SignedXml(doc);
        if (root?.LocalName != "Response" || root.NamespaceURI != Protocol || signature == null)
        {
            reason = "The SAML response is not a signed samlp:Response.";
            return null;
        }
        signed.LoadXml(signature);
        if (signed.SignedInfo.References.Count != 1 || ((Reference)signed.SignedInfo.References[0]!).Uri != "#" + root.GetAttribute("ID")
            || !signed.CheckSignature(_key))
        {
            reason = "The signature of the SAML response is not valid.";
            return null;
        }
        if ((root.SelectSingleNode("p:Status/p:StatusCode", ns) as XmlElement)?.GetAttribute("Value") != Success)
        {
            reason = "The identity provider refused the sign-in.";
            return null;
        }
        var notOnOrAfter = (root.SelectSingleNode("a:Assertion/a:Conditions", ns) as XmlElement)?.GetAttribute("NotOnOrAfter");
        if (root.SelectSingleNode("a:Assertion/a:Issuer", ns)?.InnerText != provider.RedirectUrl
            || !DateTimeOffset.TryParse(notOnOrAfter, out var expires) || expires < DateTimeOffset.UtcNow)
        {
            reason = "The SAML assertion is not from this provider or has expired.";
            return null;
        }
        reason = "The SAML response names no user of this provider.";
        return _settings.FindUser(provider.Name, root.SelectSingleNode("a:Assertion/a:Subject/a:NameID", ns)?.InnerText);
    }

    /// <summary>The user of a valid ID token of this provider; null with a reason otherwise.</summary>
    public UserSettings? CheckIdToken(ProviderSettings provider, string idToken, out string reason)
    {
        reason = "The ID token is not valid.";
        var parts = idToken.Split('.');
        if (parts.Length != 3)
            return null;
        try
        {
            if (!_key.VerifyData(Encoding.ASCII.GetBytes(parts[0] + "." + parts[1]), Unb64(parts[2]), HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1))
                return null;
            var payload = JsonNode.Parse(Unb64(parts[1]))!;
            if (payload["iss"]?.GetValue<string>() != provider.Issuer || payload["aud"]?.GetValue<string>() != provider.ClientId
                || payload["exp"]!.GetValue<long>() < DateTimeOffset.UtcNow.ToUnixTimeSeconds())
                return null;
            reason = "The ID token names no user of this provider.";
            return _settings.FindUser(provider.Name, payload["preferred_username"]?.GetValue<string>());
        }
        catch (Exception e) when (e is FormatException or System.Text.Json.JsonException or InvalidOperationException or NullReferenceException)
        {
            return null;
        }
    }

    private ProviderSettings? Provider(string name, string type) => _settings.IdentityProviders.FirstOrDefault(p => p.Name == name && p.Type == type);

    private UserSettings? SignIn(ProviderSettings provider, string? username, string? password)
    {
        var user = _settings.FindUser(provider.Name, username);
        var ok = user != null && password != null && CryptographicOperations.FixedTimeEquals(Encoding.UTF8.GetBytes(user.Password), Encoding.UTF8.GetBytes(password));
        Console.WriteLine($"idp: sign-in of '{username}' at {provider.Name} {(ok ? "succeeded" : "failed")}");
        return ok ? user : null;
    }

    private static bool LoopbackRedirect(string? uri) =>
        Uri.TryCreate(uri, UriKind.Absolute, out var u) && u.Scheme == "http" && u.IsLoopback;

    private string SamlResponse(ProviderSettings p, UserSettings? user)
    {
        var now = DateTime.UtcNow;
        string Time(DateTime t) => t.ToString("yyyy-MM-ddTHH:mm:ssZ");
        var id = "_" + Guid.NewGuid().ToString("N");
        var status = user == null
            ? "<samlp:StatusCode Value=\"urn:oasis:names:tc:SAML:2.0:status:Responder\"><samlp:StatusCode Value=\"urn:oasis:names:tc:SAML:2.0:status:AuthnFailed\"/></samlp:StatusCode>"
            : $"<samlp:StatusCode Value=\"{Success}\"/>";
        var assertion = user == null ? "" :
            $"<saml:Assertion ID=\"_{Guid.NewGuid():N}\" Version=\"2.0\" IssueInstant=\"{Time(now)}\"><saml:Issuer>{Html(p.RedirectUrl!)}</saml:Issuer>"
            + $"<saml:Subject><saml:NameID>{Html(user.Username)}</saml:NameID></saml:Subject>"
            + $"<saml:Conditions NotBefore=\"{Time(now.AddMinutes(-1))}\" NotOnOrAfter=\"{Time(now.AddMinutes(5))}\"/>"
            + $"<saml:AuthnStatement AuthnInstant=\"{Time(now)}\"/></saml:Assertion>";
        var doc = new XmlDocument { PreserveWhitespace = true };
        doc.LoadXml($"<samlp:Response xmlns:samlp=\"{Protocol}\" xmlns:saml=\"{Assertion}\" ID=\"{id}\" Version=\"2.0\" IssueInstant=\"{Time(now)}\" Destination=\"{Html(p.AcsUrl!)}\">"
                    + $"<saml:Issuer>{Html(p.RedirectUrl!)}</saml:Issuer><samlp:Status>{status}</samlp:Status>{assertion}</samlp:Response>");
        var signed = new SignedXml(doc) { SigningKey = _key };
        signed.SignedInfo!.SignatureMethod = SignedXml.XmlDsigRSASHA256Url;
        signed.SignedInfo.CanonicalizationMethod = SignedXml.XmlDsigExcC14NTransformUrl;
        var reference = new Reference("#" + id) { DigestMethod = SignedXml.XmlDsigSHA256Url };
        reference.AddTransform(new XmlDsigEnvelopedSignatureTransform());
        reference.AddTransform(new XmlDsigExcC14NTransform());
        signed.AddReference(reference);
        signed.ComputeSignature();
        doc.DocumentElement!.InsertAfter(doc.ImportNode(signed.GetXml(), true), doc.DocumentElement.FirstChild);
        return doc.OuterXml;
    }

    private string IdToken(ProviderSettings p, string username)
    {
        var now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        var header = B64(Encoding.UTF8.GetBytes("{\"alg\":\"RS256\",\"typ\":\"JWT\"}"));
        var payload = B64(Encoding.UTF8.GetBytes(new JsonObject
        {
            ["iss"] = p.Issuer, ["aud"] = p.ClientId, ["sub"] = username, ["preferred_username"] = username, ["iat"] = now, ["exp"] = now + 3600
        }.ToJsonString()));
        var signature = _key.SignData(Encoding.ASCII.GetBytes(header + "." + payload), HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        return header + "." + payload + "." + B64(signature);
    }

    private static string LoginForm(string action, Dictionary<string, string> hidden) =>
        $"<form method=\"post\" action=\"{action}\">"
        + string.Concat(hidden.Select(h => $"<input type=\"hidden\" name=\"{h.Key}\" value=\"{Html(h.Value)}\"/>"))
        + "<input name=\"username\"/><input type=\"password\" name=\"password\"/><button type=\"submit\">Sign in</button></form>";

    private static IResult Page(string body) => Results.Content($"<!DOCTYPE html><html><body>{body}</body></html>", "text/html; charset=utf-8");

    private static string Html(string text) => WebUtility.HtmlEncode(text);

    private static string Random() => B64(RandomNumberGenerator.GetBytes(32));

    private static string B64(byte[] bytes) => Convert.ToBase64String(bytes).TrimEnd('=').Replace('+', '-').Replace('/', '_');

    private static byte[] Unb64(string text)
    {
        var b = text.Replace('-', '+').Replace('_', '/');
        return Convert.FromBase64String(b.PadRight(b.Length + (4 - b.Length % 4) % 4, '='));
    }
}
