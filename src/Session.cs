/*
 * The signed-in session, kept as JSON in the user's application-data folder so a sign-in survives a
 * restart. Save keeps the stored token or account where it is passed null.
 */
using System.Text.Json;

namespace DrasaVio.Launcher;

public static class Session
{
    internal sealed record Stored(string? Token, AccountInfo? Account);

    private static string FilePath => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData, Environment.SpecialFolderOption.Create),
        "DrasaVio", "session.json");

    public static string? Token { get; private set; }
    public static AccountInfo? Account { get; private set; }

    public static void Load()
    {
        var stored = File.Exists(FilePath)
            ? JsonSerializer.Deserialize(File.ReadAllText(FilePath), JsonContext.Default.Stored)
            : null;
        Token = stored?.Token;
        Account = stored?.Account;
    }

    public static void Save(string? token, AccountInfo? account)
    {
        Token = token ?? Token;
        Account = account ?? Account;
        Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
        File.WriteAllText(FilePath, JsonSerializer.Serialize(new Stored(Token, Account), JsonContext.Default.Stored));
    }

    public static void Clear()
    {
        Token = null;
        Account = null;
        File.Delete(FilePath);
    }
}
