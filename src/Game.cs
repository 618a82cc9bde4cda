/*
 * The game's install: reads the installed manifest, fetches the newest one from the feed under
 * Api.Server, downloads and checks a release's file, unzips it and starts the game. The feed
 * helpers serve the launcher's own update too.
 */
using System.Diagnostics;
using System.IO.Compression;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text.Json;

namespace DrasaVio.Launcher;

/// <summary>A failure with a message for the user.</summary>
public sealed class GameException(string message) : Exception(message);

public sealed class Game
{
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(20) };

    private static string Folder => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolderOption.Create),
        "DrasaVio", "game");

    private static string ManifestPath => Path.Combine(Folder, "manifest.json");

    /// <summary>The installed copy's manifest, or null when nothing is installed.</summary>
    public GameManifest? Installed => File.Exists(ManifestPath)
        ? JsonSerializer.Deserialize(File.ReadAllText(ManifestPath), JsonContext.Default.GameManifest)
        : null;

    public Task<GameManifest> LatestAsync() => ManifestAsync("game");

    /// <summary>Downloads (0 to 0.9), checks and unzips the release; writes its manifest last.</summary>
    public async Task InstallAsync(GameManifest manifest, IProgress<double> progress)
    {
        var zip = Path.Combine(Path.GetTempPath(), manifest.File);
        await DownloadAsync("game", manifest, zip, p => progress.Report(p * 0.9));
        try
        {
            if (Directory.Exists(Folder)) Directory.Delete(Folder, true);
            ZipFile.ExtractToDirectory(zip, Folder);
        }
        finally { File.Delete(zip); }
        progress.Report(1);
        File.WriteAllText(ManifestPath, JsonSerializer.Serialize(manifest, JsonContext.Default.GameManifest));
    }

    /// <summary>Starts the installed game, signed in with the token when there is one.</summary>
    public Process Start(GameManifest manifest, string? token)
    {
        var start = new ProcessStartInfo(Path.Combine(Folder, manifest.Executable)) { WorkingDirectory = Folder };
        if (token != null) { start.ArgumentList.Add("--token"); start.ArgumentList.Add(token); }
        return Process.Start(start)!;
    }

    internal static async Task<GameManifest> ManifestAsync(string feed)
    {
        try
        {
            return await Http.GetFromJsonAsync($"{Api.Server}/{feed}/manifest.json", JsonContext.Default.GameManifest)
                ?? throw new JsonException();
        }
        catch (Exception e) when (e is HttpRequestException or TaskCanceledException or JsonException)
        {
            throw new GameException("Couldn't reach the download server. Check your internet connection.");
        }
    }

    /// <summary>
    /// Saves the feed's file to path, reporting the bytes received against Size, and throws
    /// GameException when it fails or its SHA-256 differs, leaving no file behind.
    /// </summary>
    internal static async Task DownloadAsync(string feed, GameManifest manifest, string path, Action<double> progress)
    {
        using var sha = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        try
        {
            using var res = await Http.GetAsync($"{Api.Server}/{feed}/{manifest.File}", HttpCompletionOption.ResponseHeadersRead);
            res.EnsureSuccessStatusCode();
            await using var input = await res.Content.ReadAsStreamAsync();
            await using var output = File.Create(path);
            var buffer = new byte[81920];
            long received = 0;
            int n;
            while ((n = await input.ReadAsync(buffer)) > 0)
            {
                await output.WriteAsync(buffer.AsMemory(0, n));
                sha.AppendData(buffer, 0, n);
                received += n;
                progress(Math.Min(1, (double)received / Math.Max(1, manifest.Size)));
            }
        }
        catch (Exception e) when (e is HttpRequestException or TaskCanceledException or IOException)
        {
            File.Delete(path);
            throw new GameException("The download failed. Check your internet connection and try again.");
        }
        if (!Convert.ToHexString(sha.GetHashAndReset()).Equals(manifest.Sha256, StringComparison.OrdinalIgnoreCase))
        {
            File.Delete(path);
            throw new GameException("The download was damaged. Please try again.");
        }
    }
}
