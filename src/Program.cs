/*
 * Starts the launcher on the desktop, with the Inter font so it draws on a machine without system
 * fonts. Version is the launcher's own, set in the build file.
 */
using Avalonia;

namespace DrasaVio.Launcher;

public static class Program
{
    public static readonly string Version = typeof(Program).Assembly.GetName().Version!.ToString(3);

    [STAThread]
    public static void Main(string[] args) => BuildAvaloniaApp().StartWithClassicDesktopLifetime(args);

    public static AppBuilder BuildAvaloniaApp() => AppBuilder.Configure<App>().UsePlatformDetect().WithInterFont();
}
