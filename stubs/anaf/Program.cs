// Stand-in for the ANAF OAuth2 server (logincert.anaf.ro), for running and testing OAuth.Anaf here.
// One registered client (ClientId / ClientSecret settings), random single-use codes, HS256 JWT tokens.
using System.Collections.Concurrent;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

var builder = WebApplication.CreateBuilder(args);
builder.WebHost.ConfigureKestrel(k => k.Listen(IPAddress.Loopback, 443,
    l => l.UseHttps(builder.Configuration["Pfx"]!, builder.Configuration["PfxPassword"])));
var app = builder.Build();
string clientId = app.Configuration["ClientId"] ?? "test-client";
string clientSecret = app.Configuration["ClientSecret"] ?? "test-secret";
byte[] key = RandomNumberGenerator.GetBytes(32);
var codes = new ConcurrentDictionary<string, (string Client, string Redirect)>();

app.MapGet("/anaf-oauth2/v1/authorize", (string client_id, string redirect_uri) =>
{
    if (client_id != clientId)
        return Results.Redirect(redirect_uri + "?error=access_denied");
    string code = Convert.ToHexString(RandomNumberGenerator.GetBytes(16));
    codes[code] = (client_id, redirect_uri);
    return Results.Redirect(redirect_uri + "?code=" + code);
});

app.MapPost("/anaf-oauth2/v1/token", async (HttpRequest req) =>
{
    var form = req.HasFormContentType ? await req.ReadFormAsync() : FormCollection.Empty;
    if (form["grant_type"] != "authorization_code" || !codes.TryRemove(form["code"].ToString(), out var issued)
        || form["client_id"] != issued.Client || form["client_secret"] != clientSecret
        || form["redirect_uri"] != issued.Redirect)
        return Results.Json(new { error = "invalid_grant" }, statusCode: 400);
    long now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
    string jwt = Base64Url(JsonSerializer.SerializeToUtf8Bytes(new { alg = "HS256", typ = "JWT" })) + "."
        + Base64Url(JsonSerializer.SerializeToUtf8Bytes(new { client_id = issued.Client, iat = now, exp = now + 3600 }));
    jwt += "." + Base64Url(HMACSHA256.HashData(key, Encoding.ASCII.GetBytes(jwt)));
    return Results.Json(new
    {
        access_token = jwt, token_type = "Bearer", expires_in = 3600,
        refresh_token = Convert.ToHexString(RandomNumberGenerator.GetBytes(32))
    });
});

app.MapGet("/{**page}", () => "ANAF stand-in: redirect target");
app.Run();

static string Base64Url(byte[] b) => Convert.ToBase64String(b).TrimEnd('=').Replace('+', '-').Replace('/', '_');
