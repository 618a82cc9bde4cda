/*
 * Runs the launcher's window headless against the stand-in server of stubs/server, which each test
 * starts on a free loopback port, with the user's data and temporary folders in a fresh folder.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Interactivity;
using Avalonia.LogicalTree;
using DrasaVio.Launcher;
using Xunit;

[assembly: AvaloniaTestApplication(typeof(DrasaVio.Launcher.Tests.TestApp))]
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace DrasaVio.Launcher.Tests;

public static class TestApp
{
    public static AppBuilder BuildAvaloniaApp() => Program.BuildAvaloniaApp().UseHeadless(new AvaloniaHeadlessPlatformOptions());
}

public sealed class Stub : IDisposable
{
    private static readonly string Temp = Path.GetTempPath();
    private Process _server = null!;
    private readonly List<string> _lines = [];

    public string Folder { get; } = Directory.CreateTempSubdirectory("launcher-test-").FullName;
    public string Feed => Path.Combine(Folder, "feed");
    public string GameFolder => Path.Combine(Folder, "data", "DrasaVio", "game");

    /// <summary>Starts the server with the given settings, such as "--GameVersion", "2.0.0".</summary>
    public Stub(params string[] settings)
    {
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Directory.CreateDirectory(Path.Combine(Folder, "config")).FullName);
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Directory.CreateDirectory(Path.Combine(Folder, "data")).FullName);
        Environment.SetEnvironmentVariable("TMPDIR", Directory.CreateDirectory(Path.Combine(Folder, "tmp")).FullName);
        Start(settings);
    }

    /// <summary>A new server, with no accounts, on the same folders.</summary>
    public void Restart(params string[] settings)
    {
        Stop();
        Start(settings);
    }

    private void Start(string[] settings)
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var url = $"http://127.0.0.1:{((IPEndPoint)listener.LocalEndpoint).Port}";
        listener.Stop();

        // The test's own bin/<configuration>/net10.0 names the server's.
        var bin = new DirectoryInfo(AppContext.BaseDirectory.TrimEnd('/'));
        var dll = Path.Combine(bin.FullName, "..", "..", "..", "..", "..", "stubs", "server", "bin", bin.Parent!.Name, bin.Name, "Server.dll");
        var start = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true };
        foreach (var a in new[] { dll, "--urls", url, "--Feed", Feed }.Concat(settings)) start.ArgumentList.Add(a);
        _server = Process.Start(start)!;
        _server.OutputDataReceived += (_, e) => { lock (_lines) if (e.Data != null) _lines.Add(e.Data); };
        _server.BeginOutputReadLine();
        SpinWait.SpinUntil(() => Lines.Any(l => l.Contains("Now listening")), TimeSpan.FromSeconds(30));

        Environment.SetEnvironmentVariable("LAUNCHER_SERVER", url + "/api");
    }

    private string[] Lines { get { lock (_lines) return [.. _lines]; } }

    /// <summary>The codes the server "emailed" to the address, oldest first.</summary>
    public string[] Codes(string email) =>
        [.. Lines.Where(l => l.StartsWith($"Code for {email}: ")).Select(l => l.Split(": ")[1])];

    /// <summary>Creates an account through the launcher's Api and saves its session, as a sign-in does.</summary>
    public static async Task<ApiResult> SignedIn(string email)
    {
        var r = await new Api().RegisterAsync(new RegisterBody(email, "first password", "Ada", "Byron", "GB", "1990-01-01", 170, 60, false));
        Session.Save(r.Token, r.Account);
        return r;
    }

    public static MainWindow Open()
    {
        var window = new MainWindow();
        window.Show();
        return window;
    }

    public static async Task Until(Func<bool> done, string what)
    {
        for (var i = 0; i < 400 && !done(); i++) await Task.Delay(50);
        Assert.True(done(), "Waited in vain for: " + what);
    }

    public static void Click(Window window, string content) => window.GetLogicalDescendants().OfType<Button>()
        .First(b => b.IsEffectivelyVisible && (b.Content as string) == content).RaiseEvent(new RoutedEventArgs(Button.ClickEvent));

    private void Stop()
    {
        _server.Kill(true);
        _server.WaitForExit();
        lock (_lines) _lines.Clear();
    }

    public void Dispose()
    {
        Stop();
        Environment.SetEnvironmentVariable("TMPDIR", Temp);
    }
}
