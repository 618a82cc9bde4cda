/*
 * Positional records hold authentication request fields; they are immutable once built and
 * compared by value.
 */
namespace DrasaVio.Launcher;

// Auth payload records.

internal sealed record EmailBody(string Email);
internal sealed record CodeBody(string Code);
internal sealed record ResetBody(string Email, string Code, string Password);
internal sealed record EmptyBody();
internal sealed record LoginBody(string Email, string Password);
