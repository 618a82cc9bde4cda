/*
 * One test a job of the launcher, through the real MainWindow against the stand-in server, then
 * the rules and error paths those jobs rest on.
 */
using Avalonia.Headless.XUnit;
using Xunit;
using static DrasaVio.Launcher.Tests.Stub;

namespace DrasaVio.Launcher.Tests;

/// <summary>
/// Each test makes its own Stub, which gives the config, data and temporary folders and
/// LAUNCHER_SERVER fresh values, and disposes it at the end; tests run one at a time because these
/// environment variables and the static Session are shared by the process.
/// </summary>
public class LauncherTests
{
    /// <summary>
    /// Mirrors Session.FilePath: on Linux .NET maps the ApplicationData folder to XDG_CONFIG_HOME,
    /// which Stub points at its own config folder.
    /// </summary>
    private static string SessionFile => Path.Combine(Environment.GetEnvironmentVariable("XDG_CONFIG_HOME")!, "DrasaVio", "session.json");

    [AvaloniaFact]
    public async Task A_newer_launcher_is_downloaded_and_its_installer_started()
    {
        // 9.9.9 differs from Program.Version, so Updater downloads install.sh into
        // Path.GetTempPath, which follows TMPDIR to the stub's tmp folder; installer.log appearing
        // there is what this test takes as proof the installer ran.
        using var stub = new Stub("--LauncherVersion", "9.9.9");
        var window = Open();
        await Until(() => File.Exists(Path.Combine(stub.Folder, "tmp", "installer.log")), "the installer to run");
        await Until(() => window.StartStatus.Text == "Installing launcher 9.9.9…", "the installing status");
        // UpdateAsync returned true, so startup stops on the start page instead of going on to
        // sign-in.
        Assert.True(window.StartPage.IsVisible);
    }

    [AvaloniaFact]
    public async Task A_damaged_launcher_download_leaves_the_launcher_running()
    {
        using var stub = new Stub("--LauncherVersion", "9.9.9");
        // The server hashed and sized install.sh when it started, so the file served now fails
        // DownloadAsync's SHA-256 check; Updater turns the GameException into false and startup
        // carries on to sign-in.
        File.WriteAllText(Path.Combine(stub.Feed, "launcher", "install.sh"), "damaged");
        var window = Open();
        await Until(() => window.SignInPage.IsVisible, "the sign-in page");
        Assert.False(File.Exists(Path.Combine(stub.Folder, "tmp", "installer.log")));
    }

    [AvaloniaFact]
    public async Task A_saved_session_opens_the_play_page_and_a_refused_one_is_cleared()
    {
        using var stub = new Stub();
        await SignedIn("ada@example.org");
        var window = Open();
        await Until(() => window.PlayPage.IsVisible && window.Hello.Text == "Hi Ada!", "the greeting");
        // The account was registered with country "GB", so this line shows the window turning that
        // code into the country's name.
        Assert.Equal("ada@example.org · United Kingdom", window.AccountLine.Text);

        // Save keeps the stored account because it is passed null, and swaps in a token the server
        // never issued, so GET /account answers 401 and the window clears the session file.
        Session.Save("refused", null);
        window = Open();
        await Until(() => window.SignInPage.IsVisible, "the sign-in page");
        Assert.Equal("Please sign in again.", window.Error.Text);
        Assert.False(File.Exists(SessionFile));
    }

    [AvaloniaFact]
    public async Task Offline_the_saved_session_stays_and_the_game_check_says_why()
    {
        using var stub = new Stub();
        await SignedIn("ada@example.org");
        // Port 9 on loopback is expected to refuse connections, so the manifest request fails and
        // ManifestAsync turns it into the message awaited next; the saved session is kept, the
        // play page shows and Play stays disabled.
        Environment.SetEnvironmentVariable("LAUNCHER_SERVER", "http://127.0.0.1:9/api");
        var window = Open();
        await Until(() => window.GameStatus.Text == "Couldn't reach the download server. Check your internet connection.", "the feed's message");
        Assert.True(window.PlayPage.IsVisible);
        Assert.False(window.PlayButton.IsEnabled);
    }

    [AvaloniaFact]
    public async Task Sign_in_shows_the_servers_error_then_opens_the_play_page()
    {
        using var stub = new Stub();
        // Registers straight through Api and saves no session, so the window starts signed out
        // with an account to sign in to.
        await new Api().RegisterAsync(new RegisterBody("ada@example.org", "first password", "Ada", "Byron", "GB", "1990-01-01", 170, 60, false));
        var window = Open();
        await Until(() => window.SignInPage.IsVisible, "the sign-in page");
        window.SignInEmail.Text = "ada@example.org";
        window.SignInPassword.Text = "wrong password";
        Click(window, "Sign in");
        await Until(() => window.Error.Text == "Wrong email or password.", "the server's error");
        Assert.True(window.SignInPage.IsVisible);

        window.SignInPassword.Text = "first password";
        Click(window, "Sign in");
        await Until(() => window.PlayPage.IsVisible && window.Hello.Text == "Hi Ada!", "the play page");
        Assert.True(File.Exists(SessionFile));
    }

    [AvaloniaFact]
    public async Task Create_account_checks_the_form_then_sends_a_code()
    {
        using var stub = new Stub();
        var window = Open();
        await Until(() => window.SignInPage.IsVisible, "the sign-in page");
        Click(window, "Create an account");
        window.CreateEmail.Text = "ada@example.org";
        window.CreatePassword.Text = window.CreatePassword2.Text = "first password";
        window.CreateLast.Text = "Byron";
        window.CreateCountry.Text = "United Kingdom";
        window.CreateDob.SelectedDate = new DateTime(1990, 1, 1);
        window.CreatePrivacy.IsChecked = true;
        // Every field but the first name is filled, and the error is asserted without waiting, so
        // the form is checked in the window before any request is made.
        Click(window, "Create account");
        Assert.Equal("Enter your first name.", window.Error.Text);

        window.CreateFirst.Text = "Ada";
        Click(window, "Create account");
        await Until(() => window.Info.Text == "Account created. We sent a code to ada@example.org to confirm it.", "the code sent");
        Assert.True(window.PlayPage.IsVisible && window.VerifyPanel.IsVisible);
        // Registering sends exactly one code, which the server prints and Stub.Codes reads back.
        Assert.Single(stub.Codes("ada@example.org"));
    }

    [AvaloniaFact]
    public async Task Create_account_refuses_each_mistake_in_its_order()
    {
        using var stub = new Stub();
        var window = Open();
        await Until(() => window.SignInPage.IsVisible, "the sign-in page");
        Click(window, "Create an account");
        // Clicks Create account and returns the error shown, which the form sets at once.
        string Create() { Click(window, "Create account"); return window.Error.Text!; }

        Assert.Equal("That email address doesn't look right.", Create());
        window.CreateEmail.Text = "ada@example.org";
        // "too short" has 9 characters, one under the 10 required; the second password is still
        // empty, so the length check runs before the match check.
        window.CreatePassword.Text = "too short";
        Assert.Equal("Use a password of at least 10 characters.", Create());
        window.CreatePassword.Text = "first password";
        Assert.Equal("The two passwords are different.", Create());
        window.CreatePassword2.Text = "first password";
        window.CreateFirst.Text = "Ada";
        window.CreateLast.Text = "Byron";
        // "United" matches no country while "united kingdom" passes, so the list match ignores
        // case.
        window.CreateCountry.Text = "United";
        Assert.Equal("Choose your country from the list.", Create());
        window.CreateCountry.Text = "united kingdom";
        Assert.Equal("Enter your date of birth.", Create());
        // One day short of 16 years is refused; exactly 16 years, set next, passes and leads to
        // the privacy check.
        window.CreateDob.SelectedDate = DateTime.Today.AddYears(-16).AddDays(1);
        Assert.Equal("You must be at least 16 to use DrasaVio.", Create());
        window.CreateDob.SelectedDate = DateTime.Today.AddYears(-16);
        Assert.Equal("Please read and accept the privacy policy.", Create());
        // Nothing was registered, since a successful register would have printed a code.
        Assert.Empty(stub.Codes("ada@example.org"));
    }

    [AvaloniaFact]
    public async Task Verify_refuses_a_wrong_code_resends_and_takes_the_right_one()
    {
        using var stub = new Stub();
        // Registering already sent a first code and left the email unconfirmed, which is why the
        // verify panel opens.
        await SignedIn("ada@example.org");
        var window = Open();
        await Until(() => window.PlayPage.IsVisible && window.VerifyPanel.IsVisible, "the verify panel");
        window.VerifyCode.Text = "wrong";
        Click(window, "Confirm");
        await Until(() => window.Error.Text == "That code isn't right.", "the code's error");

        Click(window, "Send a new code");
        await Until(() => window.Info.Text == "New code sent to ada@example.org.", "the resent code");
        await Until(() => stub.Codes("ada@example.org").Length == 2, "the second code");
        // Index 1 is the newest code; each send replaces the account's code on the server, so only
        // this one can be accepted.
        window.VerifyCode.Text = stub.Codes("ada@example.org")[1];
        Click(window, "Confirm");
        await Until(() => window.Info.Text == "Email confirmed. Thanks!", "the confirmation");
        Assert.False(window.VerifyPanel.IsVisible);
        Assert.True(Session.Account!.EmailVerified);
    }

    [AvaloniaFact]
    public async Task Forgot_password_sets_a_new_one_with_the_sent_code()
    {
        using var stub = new Stub();
        await SignedIn("ada@example.org");
        // Clearing only the local session keeps the account and its register code on the server,
        // so the launcher opens signed out and the forgot code is the second one printed.
        Session.Clear();
        var window = Open();
        await Until(() => window.SignInPage.IsVisible, "the sign-in page");
        window.SignInEmail.Text = "ada@example.org";
        Click(window, "Forgot your password?");
        Click(window, "Send me a code");
        await Until(() => window.ForgotCodePanel.IsVisible && stub.Codes("ada@example.org").Length == 2, "the code");

        window.ForgotCode.Text = stub.Codes("ada@example.org")[1];
        window.ForgotPassword.Text = window.ForgotPassword2.Text = "second password";
        Click(window, "Set new password");
        await Until(() => window.Info.Text == "New password set. You're signed in.", "the new password");
        Assert.True(window.PlayPage.IsVisible);
        // Reset replaced the password on the server: the old one is now refused and the new one
        // accepted.
        Assert.False((await new Api().SignInAsync("ada@example.org", "first password")).Ok);
        Assert.True((await new Api().SignInAsync("ada@example.org", "second password")).Ok);
    }

    [AvaloniaFact]
    public async Task Sign_out_ends_the_session_also_after_a_restart()
    {
        using var stub = new Stub();
        var token = (await SignedIn("ada@example.org")).Token!;
        var window = Open();
        await Until(() => window.PlayPage.IsVisible, "the play page");
        Click(window, "Sign out");
        await Until(() => window.SignInPage.IsVisible, "the sign-in page");
        // Sign out removed the token on the server, which now treats it as unknown.
        Assert.True((await new Api().AccountAsync(token)).SignedOut);
        Assert.False(File.Exists(SessionFile));

        window = Open();
        await Until(() => window.SignInPage.IsVisible, "the sign-in page after a restart");
        // Load found no session file, so the restarted window holds no token.
        Assert.Null(Session.Token);
    }

    [AvaloniaFact]
    public async Task The_game_installs_starts_with_the_token_and_is_then_up_to_date()
    {
        using var stub = new Stub();
        var token = (await SignedIn("ada@example.org")).Token!;
        var window = Open();
        await Until(() => window.GameStatus.Text?.StartsWith("DrasaVio 1.0.0 is ready to download") == true, "ready to download");
        var progress = new List<double>();
        window.GameProgress.PropertyChanged += (_, e) => { if (e.Property.Name == "Value") progress.Add(window.GameProgress.Value); };
        Click(window, "Install");
        await Until(() => window.GameStatus.Text == "DrasaVio 1.0.0 is up to date.", "up to date");
        // InstallAsync scales download progress by 0.9; the last chunk brings received up to Size,
        // so 1 × 0.9 is reported before unzipping and the final 1.
        Assert.Contains(0.9, progress);
        // The log in the game folder records the arguments Start passed: --token followed by the
        // session's token.
        Assert.Equal($"game started with: --token {token}\n", File.ReadAllText(Path.Combine(stub.GameFolder, "game.log")));
        Assert.Equal("Play", window.PlayButton.Content);
    }

    [AvaloniaFact]
    public async Task A_newer_game_is_offered_as_an_update()
    {
        using var stub = new Stub();
        await SignedIn("ada@example.org");
        var window = Open();
        await Until(() => window.PlayButton.IsEnabled, "the game check");
        Click(window, "Install");
        await Until(() => window.GameStatus.Text == "DrasaVio 1.0.0 is up to date.", "the install");

        // The new server computes a 2.0.0 manifest and has no accounts, so the user registers
        // again; the installed 1.0.0 manifest stays in the data folder.
        stub.Restart("--GameVersion", "2.0.0");
        await SignedIn("ada@example.org");
        window = Open();
        await Until(() => window.GameStatus.Text == "Update available: 1.0.0 → 2.0.0.", "the update");
        Assert.Equal("Update and play", window.PlayButton.Content);
    }

    [AvaloniaFact]
    public async Task A_damaged_game_download_shows_its_error_and_installs_nothing()
    {
        using var stub = new Stub();
        await SignedIn("ada@example.org");
        // Overwriting the zip after start makes it mismatch the manifest's SHA-256, so
        // DownloadAsync deletes it and throws before InstallAsync deletes or fills the game
        // folder.
        File.WriteAllText(Path.Combine(stub.Feed, "game", "game.zip"), "damaged");
        var window = Open();
        await Until(() => window.PlayButton.IsEnabled, "the game check");
        Click(window, "Install");
        await Until(() => window.Error.Text == "The download was damaged. Please try again.", "the error");
        Assert.Null(new Game().Installed);
        Assert.False(Directory.Exists(stub.GameFolder));
    }
}
