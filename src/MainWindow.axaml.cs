/*
 * Drives the launcher's window by switching between five page panels and reporting results through
 * one error line and one info line. Once the window opens, StartAsync runs the self-updater first,
 * then loads the saved session and checks it with the server. Every button handler that calls the
 * server goes through Busy, which shares the _busy flag so only one action runs at a time. Showing
 * the play page starts CheckGameAsync, which stores the newest release in _latest. OnPlay uses
 * that value to decide whether to download before it starts the game, and it runs the check again
 * when the game exits.
 */
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;

namespace DrasaVio.Launcher;

public partial class MainWindow : Window
{
    /// <summary>
    /// Opened by OnPrivacy through the operating system's default handler.
    /// </summary>
    private const string PrivacyUrl = "https://launcher.example/privacy";

    private readonly Api _api = new();
    private readonly Game _game = new();
    /// <summary>
    /// Manifest from the last successful CheckGameAsync. It is null before that check finishes or
    /// after it fails, and OnPlay then skips installing.
    /// </summary>
    private GameManifest? _latest;
    /// <summary>
    /// True only while a Busy action is running. A click made during that time is dropped, not
    /// queued.
    /// </summary>
    private bool _busy;

    public MainWindow()
    {
        InitializeComponent();
        LauncherVersion.Text = "Launcher " + Program.Version;

        CreateCountry.ItemsSource = Countries.All.Select(c => c.Name).ToList();
        // The calendar offers no birthday less than 16 or more than 110 years back. OnCreate still
        // checks the 16-year rule on its own.
        CreateDob.DisplayDateEnd = DateTime.Today.AddYears(-16).Date;
        CreateDob.DisplayDateStart = DateTime.Today.AddYears(-110).Date;
        CreateDob.DisplayDate = new DateTime(1990, 1, 1);

        // Startup work begins only after the window is visible, so the status text and progress
        // bar can be seen.
        Opened += async (_, _) => await StartAsync();
    }

    // ---- pages ----------------------------------------------------------------

    private void Show(StackPanel page)
    {
        // Exactly one page is visible at a time. The Error and Info lines sit outside the pages,
        // so they are cleared here.
        foreach (var p in new[] { StartPage, SignInPage, CreatePage, ForgotPage, PlayPage })
            p.IsVisible = ReferenceEquals(p, page);
        Say(null);
    }

    /// <summary>
    /// An error always wins. Say("x", "y") shows only "x", and Say(null) hides both lines. OnResend
    /// relies on this by passing the error and the success text together.
    /// </summary>
    private void Say(string? error, string? info = null)
    {
        Error.Text = error;        Error.IsVisible = error != null;
        Info.Text = error == null ? info : null;
        Info.IsVisible = error == null && info != null;
    }

    /// Runs an async action, one at a time, with a wait cursor.
    private async Task Busy(Func<Task> work)
    {
        // A second call while one is running returns at once and never runs its work.
        if (_busy) return;
        _busy = true;
        Cursor = new Cursor(StandardCursorType.Wait);
        try   { await work(); }
        finally
        {
            _busy = false;
            Cursor = Cursor.Default;
        }
    }

    // ---- start: update the launcher, check the session ------------------------

    private async Task StartAsync()
    {
        Show(StartPage);
        // Progress created on the UI thread reports back to it. The first report switches the bar
        // from indeterminate to a real value.
        var progress = new Progress<int>(p => { StartProgress.IsIndeterminate = false; StartProgress.Value = p; });

        // When the updater returns true, startup stops here and StartPage stays shown.
        if (await Updater.UpdateAsync(s => StartStatus.Text = s, progress))
            return;

        Session.Load();
        if (Session.Token == null)
        {
            ShowSignIn();
            return;
        }

        // The cached account is shown before the server confirms it.
        ShowPlay();                                              // optimistic: show the game while we check
        var result = await _api.AccountAsync(Session.Token);
        if (result.Ok)
        {
            // Only the account is refreshed, with no new token. ShowPlay then redraws the greeting
            // and verify panel and starts another game check.
            Session.Save(null, result.Account);                 // refresh (e.g. email_verified)
            ShowPlay();
        }
        else if (result.SignedOut)
        {
            Session.Clear();
            ShowSignIn();
            Say("Please sign in again.");
        }
        // otherwise (offline, …) the play page stays.
    }

    // ---- sign in / create -----------------------------------------------------

    private void ShowSignIn()
    {
        Show(SignInPage);
        SignInEmail.Focus();
    }

    private void ShowPlay()
    {
        Show(PlayPage);
        var a = Session.Account;
        Hello.Text = a != null ? $"Hi {a.FirstName}!" : "Hi!";
        // Shows the country's name, or the raw code when Countries.Name returns null.
        AccountLine.Text = a != null ? $"{a.Email} · {Countries.Name(a.Country) ?? a.Country}" : "";
        VerifyPanel.IsVisible = a != null && !a.EmailVerified;
        // The task is not awaited. CheckGameAsync handles GameException itself.
        _ = CheckGameAsync();
    }

    /// <summary>
    /// The handler is async void because it is an event handler. Busy ignores repeat clicks while a
    /// request is in flight.
    /// </summary>
    private async void OnSignIn(object? s, RoutedEventArgs e) => await Busy(async () =>
    {
        Say(null);
        var r = await _api.SignInAsync(SignInEmail.Text?.Trim() ?? "", SignInPassword.Text ?? "");
        if (!r.Ok) { Say(r.Error); return; }

        // The password is cleared only on success, so a failed attempt can be retried without
        // retyping.
        SignInPassword.Text = "";
        Session.Save(r.Token, r.Account);
        ShowPlay();
    });

    private void OnShowCreate(object? s, RoutedEventArgs e)
    {
        Show(CreatePage);
        // The sign-in email is copied over only when the field is empty, so earlier input is kept.
        if (string.IsNullOrEmpty(CreateEmail.Text)) CreateEmail.Text = SignInEmail.Text;
    }

    private void OnShowSignIn(object? s, RoutedEventArgs e) => ShowSignIn();

    private async void OnCreate(object? s, RoutedEventArgs e) => await Busy(async () =>
    {
        var email = CreateEmail.Text?.Trim() ?? "";
        var password = CreatePassword.Text ?? "";
        // A country matches only on its full name, ignoring case. Partial text typed into the box
        // fails the country == null check below.
        var country = Countries.All.FirstOrDefault(c =>
            string.Equals(c.Name, CreateCountry.Text?.Trim(), StringComparison.OrdinalIgnoreCase)).Code;
        var dob = CreateDob.SelectedDate;

        // The checks run in order and only the first failure is reported. If the 16th birthday
        // falls today, AddYears(16) equals Today and passes. If it falls tomorrow, the account is
        // rejected.
        string? problem =
            !email.Contains('@')            ? "That email address doesn't look right." :
            password.Length < 10            ? "Use a password of at least 10 characters." :
            password != CreatePassword2.Text ? "The two passwords are different." :
            string.IsNullOrWhiteSpace(CreateFirst.Text) ? "Enter your first name." :
            string.IsNullOrWhiteSpace(CreateLast.Text)  ? "Enter your last name." :
            country == null                 ? "Choose your country from the list." :
            dob == null                     ? "Enter your date of birth." :
            dob.Value.Date.AddYears(16) > DateTime.Today ? "You must be at least 16 to use DrasaVio." :
            CreatePrivacy.IsChecked != true ? "Please read and accept the privacy policy." :
            null;
        if (problem != null) { Say(problem); return; }

        // An empty height or weight box falls back to 178 cm or 75 kg. The date of birth is sent
        // as year-month-day.
        var body = new RegisterBody(email, password, CreateFirst.Text!.Trim(), CreateLast.Text!.Trim(),
            country!, dob!.Value.ToString("yyyy-MM-dd"),
            (float)(CreateHeight.Value ?? 178), (float)(CreateWeight.Value ?? 75),
            CreateConsent.IsChecked == true);

        var r = await _api.RegisterAsync(body);
        if (!r.Ok) { Say(r.Error); return; }

        CreatePassword.Text = CreatePassword2.Text = "";
        Session.Save(r.Token, r.Account);
        ShowPlay();
        // This runs after ShowPlay, because Show clears any message.
        Say(null, r.CodeSent ? $"Account created. We sent a code to {email} to confirm it." : "Account created.");
    });

    // ---- forgot password ------------------------------------------------------

    private void OnShowForgot(object? s, RoutedEventArgs e)
    {
        Show(ForgotPage);
        ForgotEmail.Text = SignInEmail.Text;
        // The code fields and reset button stay hidden until a code has been requested.
        ForgotCodePanel.IsVisible = ForgotReset.IsVisible = false;
        ForgotSend.Content = "Send me a code";
    }

    private async void OnForgotSend(object? s, RoutedEventArgs e) => await Busy(async () =>
    {
        var r = await _api.ForgotAsync(ForgotEmail.Text?.Trim() ?? "");
        if (!r.Ok) { Say(r.Error); return; }
        ForgotHint.Text = $"If {ForgotEmail.Text?.Trim()} has an account, a 6-digit code is on its way (check your spam folder too).";
        // Shows the code and new-password fields. The send button is relabelled so it can request
        // another code.
        ForgotCodePanel.IsVisible = ForgotReset.IsVisible = true;
        ForgotSend.Content = "Send another code";
        Say(null);
    });

    private async void OnForgotReset(object? s, RoutedEventArgs e) => await Busy(async () =>
    {
        var password = ForgotPassword.Text ?? "";
        // Applies the same password rules as OnCreate before calling the server.
        if (password.Length < 10) { Say("Use a password of at least 10 characters."); return; }
        if (password != ForgotPassword2.Text)        { Say("The two passwords are different."); return; }

        var r = await _api.ResetAsync(ForgotEmail.Text?.Trim() ?? "", ForgotCode.Text ?? "", password);
        if (!r.Ok) { Say(r.Error); return; }

        // Clears the code and passwords so they don't remain if the page is shown again.
        ForgotPassword.Text = ForgotPassword2.Text = ForgotCode.Text = "";
        Session.Save(r.Token, r.Account);
        ShowPlay();
        Say(null, "New password set. You're signed in.");
    });

    // ---- verify ---------------------------------------------------------------

    private async void OnVerify(object? s, RoutedEventArgs e) => await Busy(async () =>
    {
        // With no token, nothing happens and no message is shown.
        if (Session.Token == null) return;
        var r = await _api.VerifyAsync(Session.Token, VerifyCode.Text ?? "");
        if (!r.Ok) { Say(r.Error); return; }

        // The panel is hidden directly instead of through ShowPlay, so the game check doesn't
        // restart.
        Session.Save(null, r.Account);
        VerifyPanel.IsVisible = false;
        Say(null, "Email confirmed. Thanks!");
    });

    private async void OnResend(object? s, RoutedEventArgs e) => await Busy(async () =>
    {
        if (Session.Token == null) return;
        var r = await _api.ResendCodeAsync(Session.Token);
        Say(r.Error, $"New code sent to {Session.Account?.Email}.");
    });

    private async void OnSignOut(object? s, RoutedEventArgs e) => await Busy(async () =>
    {
        // The local session is cleared whatever the server returns.
        if (Session.Token != null) await _api.SignOutAsync(Session.Token);
        Session.Clear();
        ShowSignIn();
    });

    private void OnPrivacy(object? s, RoutedEventArgs e)
        => System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(PrivacyUrl) { UseShellExecute = true });

    // ---- game: check, update, play --------------------------------------------

    private async Task CheckGameAsync()
    {
        // Read before the network call, so both the success and failure messages can use it.
        var installed = _game.Installed;
        // Disabled during the check so OnPlay can't act on an old _latest.
        PlayButton.IsEnabled = false;
        GameStatus.Text = "Checking the game…";
        try
        {
            _latest = await _game.LatestAsync();
            if (installed == null)
            {
                // Bytes are divided by 1,048,576 to give MB. For example, 157,286,400 bytes shows
                // as 150 MB.
                GameStatus.Text = $"DrasaVio {_latest.Version} is ready to download ({_latest.Size / 1_048_576.0:0} MB).";
                PlayButton.Content = "Install";
            }
            else if (installed.Version != _latest.Version)
            {
                GameStatus.Text = $"Update available: {installed.Version} → {_latest.Version}.";
                PlayButton.Content = "Update and play";
            }
            else
            {
                GameStatus.Text = $"DrasaVio {installed.Version} is up to date.";
                PlayButton.Content = "Play";
            }
            PlayButton.IsEnabled = true;
        }
        catch (GameException e)
        {
            // With no manifest, OnPlay skips installing and launches the installed copy.
            _latest = null;
            GameStatus.Text = installed != null
                ? $"DrasaVio {installed.Version} (couldn't check for updates: {e.Message})"
                : e.Message;
            PlayButton.Content = "Play";
            // Play stays disabled only when nothing is installed and the check failed.
            PlayButton.IsEnabled = installed != null;
        }
    }

    private async void OnPlay(object? s, RoutedEventArgs e) => await Busy(async () =>
    {
        Say(null);
        try
        {
            var installed = _game.Installed;

            // Installs when a release is known and the installed copy is missing or has a
            // different version.
            if (_latest != null && (installed == null || installed.Version != _latest.Version))
            {
                PlayButton.IsEnabled = false;
                GameProgress.IsVisible = true;
                GameStatus.Text = $"Downloading Cyclarena {_latest.Version}…";
                await _game.InstallAsync(_latest, new Progress<double>(p =>
                {
                    GameProgress.Value = p;
                    // Progress up to 0.9 is the download, which is scaled to a full percentage.
                    // For example, p = 0.45 shows 50%. Anything above 0.9 shows as installing.
                    GameStatus.Text = p < 0.9
                        ? $"Downloading Cyclarena {_latest.Version}… {p / 0.9:P0}"
                        : "Installing…";
                }));
                GameProgress.IsVisible = false;
                // Read again so the newly installed version is the one that starts.
                installed = _game.Installed;
            }

            if (installed == null)
            {
                Say("The game isn't installed yet.");
                return;
            }

            GameStatus.Text = $"DrasaVio {installed.Version} is running.";
            var proc = _game.Start(installed, Session.Token);
            WindowState = WindowState.Minimized;
            // The launcher stays minimized until the game exits. Busy stays held meanwhile, so
            // other clicks are dropped.
            await proc.WaitForExitAsync();
            WindowState = WindowState.Normal;
            await CheckGameAsync();
        }
        catch (Exception ex) when (ex is GameException or IOException or UnauthorizedAccessException or System.ComponentModel.Win32Exception)
        {
            GameProgress.IsVisible = false;
            Say(ex is GameException ? ex.Message : "Couldn't install or start the game: " + ex.Message);
            // Checking again restores the status text and re-enables Play when possible.
            await CheckGameAsync();
        }
    });
}
