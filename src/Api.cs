/*
 * Sends account requests to one fixed server and turns each outcome into an ApiResult. Every
 * public method goes through SendAsync, passing a JSON body where the endpoint takes one and a
 * bearer token where it acts on a signed-in session. SendAsync sends a single request, reads the
 * optional JSON reply, and maps success, server errors and connection failures to result values.
 * Callers check Ok, then read Token, Account or CodeSent, and SignedOut tells them a sent token
 * was refused.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;

namespace DrasaVio.Launcher;

/// <summary>
/// Serialized through JsonContext as the register request; height and weight are required here,
/// unlike the nullable ones on AccountInfo.
/// </summary>
public sealed record RegisterBody(
    string Email,
    string Password,
    string FirstName,
    string LastName,
    string Country,
    string DateOfBirth,
    float HeightCm,
    float WeightKg,
    bool HealthConsent
);

/// <summary>The server's reply.</summary>
internal sealed class Reply
{
    /// <summary>
    /// Any field may be absent from a reply; CodeSent then stays false.
    /// </summary>
    public string? Token { get; set; }
    public AccountInfo? Account { get; set; }
    public bool CodeSent { get; set; }
    public string? Error { get; set; }
}

/// <summary>What a call to the Landazo server comes back with.</summary>
public sealed record ApiResult(
    string? Error,
    string? Token = null,
    AccountInfo? Account = null,
    bool CodeSent = false,
    bool SignedOut = false
)
{
    /// <summary>
    /// Success means only that Error is null; a successful call can still carry no token or
    /// account.
    /// </summary>
    public bool Ok => Error is null;
}

/// <summary>Talks to the Landazo server - registration, sign-in, verification, password
/// reset.</summary>
public sealed class Api
{
    /// <summary>
    /// The base address adds a trailing slash, so relative paths such as account/login land under
    /// /api instead of replacing its last segment. LAUNCHER_SERVER replaces the default address.
    /// </summary>
    public static string Server => Environment.GetEnvironmentVariable("LAUNCHER_SERVER") ?? "https://landazo.example/api";

    /// <summary>
    /// A request that runs past this timeout raises TaskCanceledException, which SendAsync reports
    /// as no connection.
    /// </summary>
    private readonly HttpClient _http = new()
    {
        BaseAddress = new Uri(Server + "/"),
        Timeout = TimeSpan.FromSeconds(20),
    };

    public Api()
    {
        _http.DefaultRequestHeaders.UserAgent.ParseAdd("DalteBex/" + Program.Version);
    }

    public Task<ApiResult> RegisterAsync(RegisterBody body) =>
        SendAsync(HttpMethod.Post, "account/register",
            JsonContent.Create(body, JsonContext.Default.RegisterBody), null);

    public Task<ApiResult> SignInAsync(string email, string password) =>
        SendAsync(HttpMethod.Post, "account/login",
            JsonContent.Create(new LoginBody(email, password), JsonContext.Default.LoginBody), null);

    /// <summary>Fetches the account the token belongs to.</summary>
    public Task<ApiResult> AccountAsync(string token) => SendAsync(HttpMethod.Get, "account", null, token);

    public Task<ApiResult> VerifyAsync(string token, string code) =>
        SendAsync(HttpMethod.Post, "account/verify",
            JsonContent.Create(new CodeBody(code), JsonContext.Default.CodeBody), token);

    /// <summary>Sends a fresh verification code to the address on a signed-in account.</summary>
    public Task<ApiResult> ResendCodeAsync(string token) =>
        SendAsync(HttpMethod.Post, "account/resend-code", Empty, token);

    /// <summary>
    /// Sends no token, so a 401 here is reported as an error but never as signed out.
    /// </summary>
    public Task<ApiResult> ForgotAsync(string email) =>
        SendAsync(HttpMethod.Post, "account/forgot",
            JsonContent.Create(new EmailBody(email), JsonContext.Default.EmailBody), null);

    public Task<ApiResult> ResetAsync(string email, string code, string password) =>
        SendAsync(HttpMethod.Post, "account/reset",
            JsonContent.Create(new ResetBody(email, code, password), JsonContext.Default.ResetBody), null);

    public Task<ApiResult> SignOutAsync(string token) => SendAsync(HttpMethod.Post, "account/logout", Empty, token);

    /// <summary>A fresh empty body per call - a content instance can only be sent once.</summary>
    private static JsonContent Empty =>
        JsonContent.Create(new EmptyBody(), JsonContext.Default.EmptyBody);

    /// <summary>
    /// Disposing the request also disposes its content, which is why every call needs a freshly
    /// built body.
    /// </summary>
    private async Task<ApiResult> SendAsync(HttpMethod method, string path, HttpContent? body, string? token)
    {
        using var req = new HttpRequestMessage(method, path);
        if (body is not null) req.Content = body;
        if (token is not null) req.Headers.Authorization = new("Bearer", token);

        try
        {
            using var res = await _http.SendAsync(req);
            Reply? reply = null;
            // ContentLength is null when the length isn't declared, so only an explicit zero skips
            // reading; malformed JSON is swallowed and leaves reply null.
            if (res.Content.Headers.ContentLength is not 0)
            {
                try { reply = await res.Content.ReadFromJsonAsync(JsonContext.Default.Reply); }
                catch (JsonException) { }
            }

            if (res.IsSuccessStatusCode)
                return new ApiResult(null, reply?.Token, reply?.Account, reply?.CodeSent == true);

            // A server-supplied Error always wins; otherwise a 429 gets the wait message, and a
            // 500 gives "The server couldn't do that right now (500). Try again later."
            var error = reply?.Error
                ?? (res.StatusCode == HttpStatusCode.TooManyRequests
                    ? "Too many attempts. Wait a few minutes and try again."
                    : $"The server couldn't do that right now ({(int)res.StatusCode}). Try again later.");

            // A 401 on a token we sent means the stored session is gone.
            var signedOut = res.StatusCode == HttpStatusCode.Unauthorized && token is not null;
            return new ApiResult(error, SignedOut: signedOut);
        }
        catch (Exception e) when (e is HttpRequestException or TaskCanceledException)
        {
            // Exceptions of any other type are not caught here and reach the caller.
            return new ApiResult("No connection to the Landazo server. Check your internet connection.");
        }
    }
}
