/*
 * Stand-in for the launcher's account server and its download feeds, for tries and tests on this
 * machine. All accounts live in memory; "sending" a code prints the address and the code on the
 * console. At start it writes the feeds into a folder (setting Feed): game/game.zip, zipped from
 * stubs/game, and launcher/install.sh from stubs/installer, and computes their manifests from those
 * files. Settings (command line --Name value, or environment): GameVersion (default 1.0.0),
 * LauncherVersion (default the launcher's own, from src/Launcher.csproj), Feed.
 */
using System.Collections.Concurrent;
using System.IO.Compression;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text.RegularExpressions;

var builder = WebApplication.CreateBuilder(args);
builder.Services.ConfigureHttpJsonOptions(o =>
    o.SerializerOptions.DefaultIgnoreCondition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull);
var app = builder.Build();
var config = app.Configuration;

var stubs = Path.GetDirectoryName(Path.GetDirectoryName(SourceFile()))!;
var launcherVersion = config["LauncherVersion"] ?? Regex.Match(
    File.ReadAllText(Path.Combine(stubs, "..", "src", "Launcher.csproj")), "<Version>(.*)</Version>").Groups[1].Value;
var feed = config["Feed"] ?? Path.Combine(AppContext.BaseDirectory, "feed");
Directory.CreateDirectory(Path.Combine(feed, "game"));
Directory.CreateDirectory(Path.Combine(feed, "launcher"));
File.Delete(Path.Combine(feed, "game", "game.zip"));
ZipFile.CreateFromDirectory(Path.Combine(stubs, "game"), Path.Combine(feed, "game", "game.zip"));
File.Copy(Path.Combine(stubs, "installer", "install.sh"), Path.Combine(feed, "launcher", "install.sh"), true);
var manifests = new Dictionary<string, object>
{
    ["game"] = Manifest("game", config["GameVersion"] ?? "1.0.0", "game.zip", "game.sh"),
    ["launcher"] = Manifest("launcher", launcherVersion, "install.sh", "install.sh"),
};

var accounts = new ConcurrentDictionary<string, Account>(StringComparer.OrdinalIgnoreCase);
var tokens = new ConcurrentDictionary<string, Account>();
long nextId = 0;

var api = app.MapGroup("/api");
api.MapGet("/{name}/manifest.json", (string name) =>
    manifests.TryGetValue(name, out var m) ? Results.Ok(m) : Results.NotFound());
api.MapGet("/{name}/{file}", (string name, string file) =>
    File.Exists(Path.Combine(feed, name, Path.GetFileName(file)))
        ? Results.File(Path.Combine(feed, name, Path.GetFileName(file)), "application/octet-stream")
        : Results.NotFound());

api.MapPost("/account/register", (RegisterBody b) =>
{
    var account = new Account(Interlocked.Increment(ref nextId), b);
    if (!accounts.TryAdd(b.Email, account)) return Error(409, "An account with that email already exists.");
    SendCode(account);
    return Results.Ok(new { token = NewToken(account), account = account.Info, codeSent = true });
});
api.MapPost("/account/login", (LoginBody b) =>
    accounts.TryGetValue(b.Email, out var a) && a.Password == b.Password
        ? Results.Ok(new { token = NewToken(a), account = a.Info })
        : Error(401, "Wrong email or password."));
api.MapGet("/account", (HttpRequest req) =>
    SignedIn(req) is { } a ? Results.Ok(new { account = a.Info }) : Error(401, "Please sign in."));
api.MapPost("/account/verify", (HttpRequest req, CodeBody b) =>
{
    if (SignedIn(req) is not { } a) return Error(401, "Please sign in.");
    if (a.Code == null || a.Code != b.Code.Trim()) return Error(400, "That code isn't right.");
    a.Verified = true;
    a.Code = null;
    return Results.Ok(new { account = a.Info });
});
api.MapPost("/account/resend-code", (HttpRequest req) =>
{
    if (SignedIn(req) is not { } a) return Error(401, "Please sign in.");
    SendCode(a);
    return Results.Ok(new { codeSent = true });
});
api.MapPost("/account/forgot", (EmailBody b) =>
{
    if (accounts.TryGetValue(b.Email, out var a)) SendCode(a);
    return Results.Ok(new { codeSent = true });
});
api.MapPost("/account/reset", (ResetBody b) =>
{
    if (!accounts.TryGetValue(b.Email, out var a) || a.Code == null || a.Code != b.Code.Trim())
        return Error(400, "That code isn't right.");
    a.Password = b.Password;
    a.Code = null;
    return Results.Ok(new { token = NewToken(a), account = a.Info });
});
api.MapPost("/account/logout", (HttpRequest req) =>
{
    tokens.TryRemove(BearerToken(req), out _);
    return Results.Ok(new { });
});

app.Run();

object Manifest(string name, string version, string file, string executable)
{
    var bytes = File.ReadAllBytes(Path.Combine(feed, name, file));
    return new { version, file, sha256 = Convert.ToHexString(SHA256.HashData(bytes)), size = bytes.LongLength, executable };
}

IResult Error(int status, string error) => Results.Json(new { error }, statusCode: status);

string NewToken(Account a)
{
    var token = Convert.ToHexString(RandomNumberGenerator.GetBytes(24));
    tokens[token] = a;
    return token;
}

string BearerToken(HttpRequest req) => req.Headers.Authorization.ToString().Replace("Bearer ", "");

Account? SignedIn(HttpRequest req) => tokens.GetValueOrDefault(BearerToken(req));

void SendCode(Account a)
{
    a.Code = RandomNumberGenerator.GetInt32(1_000_000).ToString("D6");
    Console.WriteLine($"Code for {a.Email}: {a.Code}");
}

static string SourceFile([CallerFilePath] string path = "") => path;

record RegisterBody(string Email, string Password, string FirstName, string LastName, string Country,
    string DateOfBirth, float HeightCm, float WeightKg, bool HealthConsent);
record LoginBody(string Email, string Password);
record CodeBody(string Code);
record EmailBody(string Email);
record ResetBody(string Email, string Code, string Password);

class Account(long id, RegisterBody body)
{
    public string Email => body.Email;
    public string Password { get; set; } = body.Password;
    public string? Code { get; set; }
    public bool Verified { get; set; }

    public object Info => new
    {
        id, email = body.Email, emailVerified = Verified, firstName = body.FirstName, lastName = body.LastName,
        country = body.Country, dateOfBirth = body.DateOfBirth, heightCm = body.HeightCm, weightKg = body.WeightKg,
        healthConsent = body.HealthConsent,
    };
}
