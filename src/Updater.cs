/*
 * Updates the launcher itself: when the feed names another version, downloads and checks its
 * installer and starts it. Any failure leaves the running launcher as it is.
 */
using System.ComponentModel;
using System.Diagnostics;

namespace DrasaVio.Launcher;

public static class Updater
{
    /// <summary>True when an installer was started, so startup stops.</summary>
    public static async Task<bool> UpdateAsync(Action<string> status, IProgress<int> percent)
    {
        try
        {
            var manifest = await Game.ManifestAsync("launcher");
            if (manifest.Version == Program.Version) return false;

            status($"Downloading launcher {manifest.Version}…");
            var installer = Path.Combine(Path.GetTempPath(), manifest.File);
            await Game.DownloadAsync("launcher", manifest, installer, p => percent.Report((int)(p * 100)));
            if (!OperatingSystem.IsWindows())
                File.SetUnixFileMode(installer, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
            Process.Start(installer);
            status($"Installing launcher {manifest.Version}…");
            return true;
        }
        catch (Exception e) when (e is GameException or IOException or UnauthorizedAccessException or Win32Exception)
        {
            return false;
        }
    }
}
