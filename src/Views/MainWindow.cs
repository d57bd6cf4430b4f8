/*
 * Builds the whole main window in code and keeps it in step with one AppModel. Most controls take
 * their text, visibility and enabled state from reflection bindings to that model, while a list of
 * refresh actions covers what bindings can't, such as error classes and clearing typed passwords.
 * Every model change is posted to the UI thread and handled in OnModelChanged, which also
 * retargets the connect animation, whose frames are stepped by Animate and drawn by the nested
 * ConnectControl. Tunnel, restore and quit requests come from the buttons, the tray and window
 * closing.
 */
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Input.Platform;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform;
using Avalonia.Threading;
using Galvanor.Models;
using Galvanor.Services;
using Location = Galvanor.Models.Location;

namespace Galvanor.Views;

/// <summary>
/// The main window: the sign-in views, then Home, Account and Settings, all bound to one AppModel.
/// </summary>
public sealed class MainWindow : Window
{
    /// <summary>
    /// Kept only for the policy, terms and support links built in SettingsPage.
    /// </summary>
    private readonly RuntimeConfig config;
    /// <summary>
    /// Shared by OnModelChanged, which sets its target, Animate, which steps it, and
    /// ConnectControl, which reads its values when drawing.
    /// </summary>
    private readonly CometAnimator comet = new();
    /// <summary>
    /// Holds the state that tells a credential autofill burst apart from typing; used only by
    /// WatchAutoFill.
    /// </summary>
    private readonly CredentialAutoFill autoFill = new();
    private readonly DispatcherTimer timer;
    /// <summary>
    /// Refresh actions added by Field, AccountPage and ChangePassword while the layout is built;
    /// OnModelChanged runs them all on every model change.
    /// </summary>
    private readonly List<Action> fields = [];
    /// <summary>
    /// The password is never bound to the model; Submit reads it, and OnModelChanged empties it
    /// once the sign-in views are hidden.
    /// </summary>
    private readonly TextBox password = new() { PasswordChar = '•' };
    private readonly Button signInTab = new() { Content = "Sign in" }, signUpTab = new() { Content = "Create account" };
    /// <summary>
    /// The card around the connect button, styled through its "engaging" and "connected" classes.
    /// </summary>
    private readonly Border connectCard = new();
    private readonly TextBlock connectGlyph = new();
    /// <summary>
    /// Assigned in the constructor before Build, because HomePage places it in the layout.
    /// </summary>
    private readonly ConnectControl connect;
    /// <summary>
    /// A field so OnModelChanged can set its selection again after the bound list is rebuilt.
    /// </summary>
    private readonly ListBox locations = new() { MaxHeight = 320 };
    /// <summary>
    /// quitting lets OnClosing allow the close and stops a second Quit; pressed mirrors the big
    /// button's press; animating is true while a frame loop is queued.
    /// </summary>
    private bool quitting, pressed, animating;
    /// <summary>
    /// Null until the first OnModelChanged, so the first comparison always differs and the comet is
    /// set up once at start.
    /// </summary>
    private (bool Connected, bool Working, bool Pressed)? cometTarget;

    public AppModel Model { get; }

    public MainWindow(RuntimeConfig config, SecureStore store, bool restoreInternet)
    {
        this.config = config;
        // The model must exist before Build, because the bindings and Field's reflection read it
        // during layout.
        Model = new AppModel(config, store);
        DataContext = Model;
        connect = new ConnectControl(comet) { Width = 200, Height = 200 };
        Title = "Galvanor VPN";
        Width = 980;
        Height = 720;
        MinWidth = 760;
        MinHeight = 560;
        // A missing or unreadable icon asset leaves Icon unset instead of failing construction.
        try { Icon = new WindowIcon(AssetLoader.Open(new Uri("avares://Galvanor/Assets/Galvanor.png"))); } catch { }
        // Build runs before the handlers and the first OnModelChanged, so the refresh actions in
        // fields already exist when they first run.
        Content = Build();
        // Model events are posted so the handlers always run on the UI thread, whatever thread
        // raised them.
        Model.PropertyChanged += (_, _) => Dispatcher.UIThread.Post(OnModelChanged);
        Model.BrowserAuthCompleted += () => Dispatcher.UIThread.Post(() => Surface(false));
        // The quit is started and not awaited, because the handler has nothing to return it to.
        Model.UpdateInstallerLaunched += () => Dispatcher.UIThread.Post(() => _ = Quit());
        // The connected timer and the update schedule tick once a second; PollAccount keeps its own
        // schedule and returns at once when nothing is due.
        timer = new DispatcherTimer(TimeSpan.FromSeconds(1), DispatcherPriority.Background, (_, _) =>
        {
            Model.Tick();
            _ = Model.PollAccount();
        });
        timer.Start();
        // A first pass so classes, refresh actions and the comet match the model before any change
        // arrives.
        OnModelChanged();
        // Not awaited; Start reports its own restore errors, and the window opens while
        // initialisation runs.
        _ = Start(restoreInternet);
    }

    private async Task Start(bool restoreInternet)
    {
        // The restore finishes or fails before Initialize, so the model starts with internet
        // settings already restored.
        if (restoreInternet) await Reporting(() => Model.RestoreInternet());
        await Model.Initialize();
    }

    // Restore and the connect toggle run outside Model.Run, which ignores a call while a connect
    // keeps Busy (RestoreInternet cancels that connect); their errors show as the model's message.
    private async Task Reporting(Func<Task> action)
    {
        // A cancelled operation is dropped silently; any other exception is handed to Model.Report
        // instead of escaping into the UI event handler.
        try { await action(); }
        catch (OperationCanceledException) { }
        catch (Exception error) { await Model.Report(error); }
    }

    // -- What App and Tray call --

    public void Surface(bool restore)
    {
        // Show comes first so a hidden window is back before it is restored from minimised and
        // activated.
        Show();
        if (WindowState == WindowState.Minimized) WindowState = WindowState.Normal;
        Activate();
        if (restore) _ = Reporting(() => Model.RestoreInternet());
    }

    /// <summary>
    /// Shares Reporting with the Home buttons, so a failed toggle from the tray shows up as the
    /// model's message.
    /// </summary>
    public Task TrayToggle() => Reporting(Model.ToggleTunnel);

    /// <summary>The same as choosing the location in the list.</summary>
    public Task TrayChoose(Location location)
    {
        // The two-way binding carries the value to the list, and OnModelChanged selects it there
        // again if needed.
        Model.SelectedLocation = location;
        return Task.CompletedTask;
    }

    public async Task Quit()
    {
        // quitting is set before any await, so a second Quit while the model is being disposed
        // returns at once.
        if (quitting) return;
        quitting = true;
        // Stopped first so no Tick or PollAccount reaches a disposed model.
        timer.Stop();
        await Model.DisposeAsync();
        // Under the classic desktop lifetime the whole app shuts down; otherwise Close runs, and
        // OnClosing lets it through because quitting is already set.
        if (Application.Current?.ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop) desktop.Shutdown();
        else Close();
    }

    protected override void OnClosing(WindowClosingEventArgs e)
    {
        base.OnClosing(e);
        // A close started by Quit goes ahead.
        if (quitting) return;
        // With a tray the window only hides; without one, closing it quits.
        e.Cancel = true;
        _ = HideOrQuit();
    }

    private async Task HideOrQuit()
    {
        if (await TrayHost.Available()) Hide();
        else await Quit();
    }

    private void OnModelChanged()
    {
        // Surface comes before the notice so the owning window is visible when the notice opens.
        if (Model.TakeDeviceLimitRefusal())
        {
            // A notice cannot be owned by a window hidden in the tray.
            Surface(false);
            new NoticeWindow(AppModel.DeviceLimitText, AppModel.DeviceLimitTitle).Show(this);
        }
        // The style classes follow the model flags, which have no bound property on these
        // controls.
        signInTab.Classes.Set("active", Model.IsSignInTab);
        signUpTab.Classes.Set("active", Model.IsSignUpTab);
        connectCard.Classes.Set("engaging", Model.Engaging);
        connectCard.Classes.Set("connected", Model.Connected);
        // The model notifies every second; the comet is retargeted only when its inputs change.
        if ((Model.Connected, Model.Working, pressed) != cometTarget)
        {
            cometTarget = (Model.Connected, Model.Working, pressed);
            // The glyph and its brush switch only with Connected, so they are set only when the
            // tuple changes.
            connectGlyph.Text = FluentIcons.Get(Model.Connected ? FluentIconSymbol.ShieldCheckmark : FluentIconSymbol.Shield, FluentIconStyle.Filled).Text;
            connectGlyph.Foreground = Model.Connected ? App.CreatePaletteBrush(7) : App.CreatePaletteBrush(4);
            comet.UpdateTarget(Model.Connected, Model.Working, pressed, false);
            Animate();
        }
        // Runs the refresh actions for error classes and for clearing data once the home views are
        // gone.
        foreach (var field in fields) field();
        // A rebuilt list drops its selection while the model's stays the same, so it is set again.
        if (!Equals(locations.SelectedItem, Model.SelectedLocation)) locations.SelectedItem = Model.SelectedLocation;
        // The typed password is cleared whenever the sign-in views are hidden, so nothing typed
        // stays in the box after sign-in or on another screen.
        if (!Model.ShowAuth) password.Text = "";
    }

    // Steps the comet once a frame until it settles.
    private void Animate()
    {
        // When a loop is already queued or there is nothing to move, only a redraw is needed for
        // the new target.
        if (animating || comet.IsSettled) { connect.InvalidateVisual(); return; }
        animating = true;
        TimeSpan? last = null;
        void Frame(TimeSpan now)
        {
            // The first frame steps by zero because there is no earlier time; after that the step
            // is the time between frames, so frames at 1.000 s and 1.016 s step the comet by 0.016
            // s.
            comet.Step(last is { } before ? (now - before).TotalSeconds : 0, false);
            last = now;
            connect.InvalidateVisual();
            // The loop ends once the comet settles or the window loses its top level, and
            // animating is cleared so a later change can start a new loop.
            if (comet.IsSettled || GetTopLevel(this) is not { } top) { animating = false; return; }
            top.RequestAnimationFrame(Frame);
        }
        // Without a top level no frame can be asked for, so the flag is cleared at once instead of
        // staying stuck on true.
        if (GetTopLevel(this) is { } level) level.RequestAnimationFrame(Frame);
        else animating = false;
    }

    // -- Layout --

    private Control Build()
    {
        var root = new DockPanel();
        // Banners and notices stack at the top and only take the height they need.
        var top = new StackPanel { Margin = new(24, 16, 24, 0) };
        top.Children.Add(UpdateBanner());
        top.Children.Add(Shown(Notice(Text("Message")), "HasMessage"));
        top.Children.Add(BrowserWait());
        var checkout = new DockPanel();
        // The checkout notice puts its cancel button on the right, with the text filling the rest
        // of the row.
        var cancel = Act("Cancel checkout", () => Model.CancelCheckout(), "secondary");
        Bind(cancel, IsEnabledProperty, "CanCancelCheckout");
        DockPanel.SetDock(cancel, Dock.Right);
        checkout.Children.Add(cancel);
        checkout.Children.Add(new TextBlock { Text = "Finish checkout in your browser. Galvanor checks your plan when you return.", VerticalAlignment = VerticalAlignment.Center });
        top.Children.Add(Shown(Notice(checkout), "CheckoutInProgress"));
        DockPanel.SetDock(top, Dock.Top);
        root.Children.Add(top);

        // The spinner is docked nowhere, so it fills the body panel and sits over the views,
        // aligned to the top right.
        var spinner = new ContentControl
        {
            Content = Application.Current?.FindResource("LoadingSpinner"),
            HorizontalAlignment = HorizontalAlignment.Right,
            VerticalAlignment = VerticalAlignment.Top,
            Margin = new(0, 8, 24, 0),
        };
        // The returned control is not needed here; the call only binds the spinner's visibility.
        Shown(spinner, "ShowBusyProgress");

        // The storage, sign-in and home views share one panel, and their bound visibility decides
        // which one shows.
        var views = new Panel();
        views.Children.Add(Shown(Storage(), "ShowStorage"));
        views.Children.Add(Shown(Scroll(Auth()), "ShowAuth"));
        views.Children.Add(Shown(Home(), "ShowHome"));
        // The three views are disabled together whenever CanUseApp is false, while the banners
        // above stay usable.
        Bind(views, IsEnabledProperty, "CanUseApp");
        // The spinner is added after the views, so it is drawn on top of them.
        var body = new Panel { Children = { views, spinner } };
        root.Children.Add(body);
        return root;
    }

    private Control UpdateBanner()
    {
        var actions = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
        var now = Act("Update now", () => Model.InstallAvailableUpdate());
        // Update now and Dismiss share one visibility flag, so both appear and hide together.
        Shown(now, "ShowUpdateNowAction");
        Bind(now, IsEnabledProperty, "CanStartUpdate");
        actions.Children.Add(now);
        actions.Children.Add(Shown(Act("Cancel download", () => Model.CancelUpdateDownload(), "secondary"), "UpdateDownloading"));
        actions.Children.Add(Shown(Act("Dismiss", () => Model.DismissUpdateBanner(), "link"), "ShowUpdateNowAction"));
        // The bound percent is read on a scale from 0 to 100.
        var progress = new ProgressBar { Minimum = 0, Maximum = 100, Margin = new(0, 8, 0, 0) };
        Bind(progress, ProgressBar.ValueProperty, "UpdateProgressPercent");
        Shown(progress, "UpdateDownloading");
        var icon = FluentIcon.Create(FluentIconSymbol.ArrowDownloadLarge, 22, Paint("AccentBrush"), margin: new(0, 0, 12, 0));
        var row = new DockPanel();
        DockPanel.SetDock(icon, Dock.Left);
        DockPanel.SetDock(actions, Dock.Right);
        row.Children.Add(icon);
        row.Children.Add(actions);
        row.Children.Add(Text("UpdateBannerText"));
        // The icon and actions dock left and right, and the banner text fills the space between
        // them.
        return Shown(Notice(new StackPanel { Children = { row, progress } }), "ShowUpdateBanner");
    }

    private Control Storage()
    {
        // Shown when the saved sign-in can't be read; the reset runs through Model.Run like the
        // other account actions.
        var column = Column(
            new TextBlock { Text = "Your saved sign-in can't be read", Classes = { "title" } },
            new TextBlock { Text = "Galvanor could not open the sign-in saved on this computer. Reset it to sign in again; your account is not affected.", Classes = { "body" } },
            Act("Reset saved sign-in", () => Model.Run(Model.ResetSavedSignIn)).With(b => b.Margin = new(0, 16, 0, 0)));
        return new Border { Classes = { "card" }, Child = column, MaxWidth = 520, Margin = new(24), VerticalAlignment = VerticalAlignment.Center };
    }

    // -- Sign-in, sign-up, reset and email verification --

    private Control Auth()
    {
        // Fixed at 420 wide and centred, so the form keeps its width when the window is resized.
        var column = new StackPanel { Width = 420, Margin = new(0, 24, 0, 24), HorizontalAlignment = HorizontalAlignment.Center };
        column.Children.Add(Shown(new TextBlock { Text = "Galvanor VPN", Classes = { "heading" }, HorizontalAlignment = HorizontalAlignment.Center }, "ShowBrandHeader"));
        // The form card and the verification card each have their own visibility flag.
        column.Children.Add(Shown(new Border { Classes = { "card" }, Child = AuthForm() }, "ShowAuthForm"));
        column.Children.Add(Shown(new Border { Classes = { "card" }, Child = Verification() }, "ShowEmailVerification"));
        return column;
    }

    private Control AuthForm()
    {
        var form = new StackPanel { Spacing = 4 };
        // SwitchAuth takes a mode string: "login", "register", "reset" or "toggle", as used on
        // this form.
        form.Children.Add(Shown(Act("‹ Back", () => Model.SwitchAuth("login"), "back").With(b => b.HorizontalAlignment = HorizontalAlignment.Left), "ShowAuthBack"));
        signInTab.Classes.Add("authTab");
        signUpTab.Classes.Add("authTab");
        signInTab.Click += (_, _) => Model.SwitchAuth("login");
        signUpTab.Click += (_, _) => Model.SwitchAuth("register");
        var tabs = new UniformGrid { Columns = 2, Margin = new(0, 0, 0, 12), Children = { signInTab, signUpTab } };
        // Both tabs stretch to fill their half of the two-column grid.
        signInTab.HorizontalAlignment = signUpTab.HorizontalAlignment = HorizontalAlignment.Stretch;
        form.Children.Add(Shown(tabs, "ShowAuthTabs"));
        form.Children.Add(Shown(Text("AuthTitle", "title"), "ShowAuthHeading"));
        form.Children.Add(Shown(Text("AuthSubtitle", "body"), "HasAuthSubtitle"));

        var email = new TextBox { PlaceholderText = "Email" };
        AutomationProperties.SetName(email, "Email");
        Bind(email, TextBox.TextProperty, "Email", BindingMode.TwoWay);
        // The email box can be locked by the model while it stays visible.
        Bind(email, IsEnabledProperty, "CanEditEmail");
        form.Children.Add(Label("Email"));
        form.Children.Add(Field(email, "EmailError", "HasEmailError"));

        // MaxLength stops typing past six characters; the bound CodeError and HasCodeError report
        // any other problem with the code.
        var code = new TextBox { PlaceholderText = "Six-digit code", MaxLength = 6 };
        AutomationProperties.SetName(code, "Code");
        Bind(code, TextBox.TextProperty, "Code", BindingMode.TwoWay);
        // The code row, with its own resend link, appears only while the model holds a code step.
        form.Children.Add(Shown(Column(Label("Code from your email"), Field(code, "CodeError", "HasCodeError"),
            Act("Send a new code", () => Model.Run(Model.Resend), "link")), "HasCode"));

        AutomationProperties.SetName(password, "Password");
        Bind(password, TextBox.PlaceholderTextProperty, "PasswordHint");
        // Any edit clears the password error shown from a previous attempt.
        password.TextChanged += (_, _) => Model.ClearPasswordError();
        // Enter in the password box submits the same way as the main button.
        password.KeyDown += async (_, e) => { if (e.Key == Key.Enter) await Submit(); };
        var forgot = Act("Forgot password?", () => Model.SwitchAuth("reset"), "inlineLink");
        forgot.HorizontalAlignment = HorizontalAlignment.Right;
        form.Children.Add(Shown(Column(Label("Password"), Field(password, "PasswordError", "HasPasswordError"), Shown(forgot, "ShowForgotPassword")), "ShowPassword"));
        // Hooked after the password handlers above, so it sees each change after the error has
        // been cleared.
        WatchAutoFill(email);

        var submit = new Button { HorizontalAlignment = HorizontalAlignment.Stretch, Margin = new(0, 14, 0, 0) };
        // The button's label and enabled state both follow the model, so one button serves
        // sign-in, sign-up and reset.
        Bind(submit, ContentControl.ContentProperty, "AuthAction");
        Bind(submit, IsEnabledProperty, "CanAct");
        submit.Click += async (_, _) => await Submit();
        form.Children.Add(submit);
        var toggle = new Button { Classes = { "link" }, HorizontalAlignment = HorizontalAlignment.Center };
        Bind(toggle, ContentControl.ContentProperty, "AuthSwitch");
        toggle.Click += (_, _) => Model.SwitchAuth("toggle");
        form.Children.Add(toggle);

        // Provider sign-in runs through Model.Run like the other model actions.
        var google = Act("Continue with Google", () => Model.Run(Model.SignInWithGoogle), "provider");
        var apple = Act("Continue with Apple", () => Model.Run(Model.SignInWithApple), "provider", "apple");
        google.HorizontalAlignment = apple.HorizontalAlignment = HorizontalAlignment.Stretch;
        // The cast is needed because With is applied to the Control returned by Shown.
        form.Children.Add(Shown(Column(new TextBlock { Text = "or", HorizontalAlignment = HorizontalAlignment.Center, Classes = { "body" } }, google, apple).With(c => ((StackPanel)c).Spacing = 8), "ShowProviders"));
        return form;
    }

    private Control BrowserWait()
    {
        var copy = new Button { Classes = { "secondary" } };
        Bind(copy, ContentControl.ContentProperty, "BrowserAuthCopyLabel");
        copy.Click += async (_, _) =>
        {
            // Nothing happens when the model has no URL or the window has no clipboard; the link
            // is marked copied only after the text has been set.
            if (Model.BrowserAuthUrl is { } url && Clipboard is { } clipboard)
            {
                await clipboard.SetTextAsync(url);
                Model.MarkBrowserAuthLinkCopied();
            }
        };
        var buttons = new WrapPanel
        {
            Margin = new(0, 8, 0, 0),
            Children =
            {
                copy,
                Act("Open again", () => Model.ReopenBrowserSignIn(), "link"),
                Act("Cancel", () => Model.CancelBrowserSignIn(), "link"),
            },
        };
        // Shown in the top area, above every view, while the model waits for the browser.
        return Shown(Notice(Column(Text("BrowserAuthNotice"), buttons)), "WaitingForBrowser");
    }

    private Control Verification()
    {
        var code = new TextBox { PlaceholderText = "Six-digit code", MaxLength = 6 };
        AutomationProperties.SetName(code, "Verification code");
        // Bound to the same Code property as the box in the sign-in form, so both show the same
        // digits.
        Bind(code, TextBox.TextProperty, "Code", BindingMode.TwoWay);
        // Enter submits through the same Submit, which also reads the sign-in password box.
        code.KeyDown += async (_, e) => { if (e.Key == Key.Enter) await Submit(); };
        var sent = new TextBlock { Classes = { "body" } };
        // The converter puts the model's address into the sentence; with no address the sentence
        // ends in a blank.
        Bind(sent, TextBlock.TextProperty, "VerificationEmail", converter: value => $"Enter the six-digit code we sent to {value}.");
        var verify = Act("Verify", Submit);
        verify.HorizontalAlignment = HorizontalAlignment.Stretch;
        Bind(verify, IsEnabledProperty, "CanAct");
        return Column(
            new TextBlock { Text = "Check your email", Classes = { "title" } },
            sent,
            Field(code, "CodeError", "HasCodeError").With(c => c.Margin = new(0, 12, 0, 12)),
            verify,
            new WrapPanel
            {
                HorizontalAlignment = HorizontalAlignment.Center,
                Children =
                {
                    Act("Send a new code", () => Model.Run(Model.Resend), "link"),
                    Act("Cancel", () => Model.CancelEmailVerification(), "link"),
                },
            });
    }

    private async Task Submit()
    {
        // Read before Run, so the attempt uses the text as it was when submit was pressed, and
        // null counts as an empty password.
        var entered = password.Text ?? "";
        await Model.Run(() => Model.Authenticate(entered));
    }

    // Autofill fills email and password in one burst; when signing in, that signs in at once.
    private void WatchAutoFill(TextBox email)
    {
        // These remember both boxes as they were at the last change, so the next change can pass
        // its previous value to Record.
        string lastEmail = "", lastPassword = "";
        void Changed(CredentialAutoFill.Field field)
        {
            // For the box that changed this picks its previous value, its new value and the other
            // box's current text; for example, an email change from empty to a full address passes
            // the empty string, the address and the password text.
            var (old, value, other) = field == CredentialAutoFill.Field.Email
                ? (lastEmail, email.Text ?? "", password.Text ?? "")
                : (lastPassword, password.Text ?? "", email.Text ?? "");
            // Both are updated on every change, so each later change compares against the latest
            // text in both boxes.
            lastEmail = email.Text ?? "";
            lastPassword = password.Text ?? "";
            // An automatic submit happens only on the plain sign-in step, with no reset or code
            // step, and only while the model allows an action.
            if (autoFill.Record(field, old, value, false, other) && Model.IsSignInTab && !Model.IsReset && !Model.HasCode && Model.CanAct)
                _ = Submit();
        }
        email.TextChanged += (_, _) => Changed(CredentialAutoFill.Field.Email);
        password.TextChanged += (_, _) => Changed(CredentialAutoFill.Field.Password);
    }

    // -- Home, Account and Settings --

    private Control Home()
    {
        var navigation = new StackPanel { Width = 210, Margin = new(16, 24, 8, 16) };
        var content = new Panel();
        // Each entry pairs a navigation button with its page, and the page is built once here, not
        // on every switch.
        foreach (var (name, symbol, page) in new[]
                 {
                     ("Home", FluentIconSymbol.Shield, HomePage()),
                     ("Account", FluentIconSymbol.PersonCircle, AccountPage()),
                     ("Settings", FluentIconSymbol.Settings, SettingsPage()),
                 })
        {
            var scroller = Scroll(page);
            // Only Home is visible at first, to match the checked button.
            scroller.IsVisible = name == "Home";
            content.Children.Add(scroller);
            // The radio buttons share one parent, so checking one unchecks the others.
            var item = new RadioButton
            {
                Classes = { "navItem" },
                IsChecked = name == "Home",
                Content = Row(FluentIcon.Create(symbol, 20, Paint("AccentBrush"), margin: new(0, 0, 10, 0)), new TextBlock { Text = name }),
            };
            AutomationProperties.SetName(item, name);
            // Each page follows its own button, so exactly one page is visible at a time.
            item.IsCheckedChanged += (_, _) => scroller.IsVisible = item.IsChecked == true;
            navigation.Children.Add(item);
        }
        var grid = new DockPanel();
        DockPanel.SetDock(navigation, Dock.Left);
        grid.Children.Add(navigation);
        grid.Children.Add(content);
        return grid;
    }

    private Control HomePage()
    {
        // The link style and zero padding leave only the connect drawing and glyph inside the 200
        // by 200 button.
        var button = new Button { Classes = { "link" }, Padding = new(0), Width = 200, Height = 200, Content = new Panel { Children = { connect, connectGlyph } } };
        connectGlyph.FontFamily = new FontFamily("avares://Galvanor/Assets/Fonts#FluentSystemIcons-Filled");
        connectGlyph.FontSize = 56;
        connectGlyph.HorizontalAlignment = HorizontalAlignment.Center;
        connectGlyph.VerticalAlignment = VerticalAlignment.Center;
        // The glyph ignores hits, so clicks land on the button beneath it.
        connectGlyph.IsHitTestVisible = false;
        Bind(button, IsEnabledProperty, "CanToggleTunnel");
        // The accessible name follows the model, because the button shows no text of its own.
        Bind(button, AutomationProperties.NameProperty, "ControlAutomationName");
        button.Click += async (_, _) => await Reporting(Model.ToggleTunnel);
        // Only IsPressed counts; it updates pressed and reruns OnModelChanged so the comet can
        // react to a press while the model stays unchanged.
        button.PropertyChanged += (_, e) =>
        {
            if (e.Property != Button.IsPressedProperty) return;
            pressed = button.IsPressed;
            OnModelChanged();
        };
        var state = Column(Text("Status", "title"), Text("ConnectionCaption", "body"));
        var toggle = new Button { Margin = new(0, 14, 0, 0), HorizontalAlignment = HorizontalAlignment.Left };
        Bind(toggle, ContentControl.ContentProperty, "ConnectLabel");
        Bind(toggle, IsEnabledProperty, "CanToggleTunnel");
        // The text button runs the same toggle as the round button.
        toggle.Click += async (_, _) => await Reporting(Model.ToggleTunnel);
        state.Children.Add(toggle);
        state.VerticalAlignment = VerticalAlignment.Center;
        state.Margin = new(24, 0, 0, 0);
        connectCard.Classes.Add("card");
        connectCard.Child = Row(button, state);

        var summary = Card(Column(Text("SubscriptionSummaryTitle", "title"), Text("SubscriptionSummaryDetail", "body")));

        var skeleton = new StackPanel { Classes = { "pulse" }, Spacing = 8 };
        // Three placeholder rows are shown while the model has no location list to show.
        for (var i = 0; i < 3; i++) skeleton.Children.Add(new Border { Classes = { "locationSkeleton" } });
        // Templates are also built for a container that was emptied, with no item.
        var list = locations;
        // For the empty-container case the template returns a blank panel instead of reading a
        // null location.
        list.ItemTemplate = new FuncDataTemplate<Location>((location, _) => location is null ? new Panel() : LocationRow(location));
        AutomationProperties.SetName(list, "Locations");
        Bind(list, ItemsControl.ItemsSourceProperty, "Locations");
        // Two-way, so a click in the list sets the model's location; the same property is what
        // TrayChoose sets.
        Bind(list, SelectingItemsControl.SelectedItemProperty, "SelectedLocation", BindingMode.TwoWay);
        Bind(list, IsEnabledProperty, "CanPickLocation");
        var chooser = Card(Column(new TextBlock { Text = "Location", Classes = { "title" }, Margin = new(0, 0, 0, 10) },
            Shown(skeleton, "ShowLocationSkeleton"), Shown(list, "ShowLocationList")));

        var automatic = new ToggleSwitch { Content = "Connect automatically", OnContent = "On", OffContent = "Off" };
        Bind(automatic, ToggleButton.IsCheckedProperty, "ConnectAutomatically", BindingMode.TwoWay);
        Bind(automatic, IsEnabledProperty, "CanChangeConnectAutomatically");

        var split = new Button { Classes = { "secondary" }, HorizontalAlignment = HorizontalAlignment.Stretch, HorizontalContentAlignment = HorizontalAlignment.Left };
        split.Content = Column(new TextBlock { Text = "Split tunneling" }, Text("TrafficSummary", "small"));
        // The split tunneling window opens as a dialog on the same model, and the click handler
        // waits until it closes.
        split.Click += async (_, _) => await new TrafficRulesWindow(Model).ShowDialog(this);
        // An empty path leaves the text unbound, so the fixed sentence is set on the next line.
        var pending = Text("", "small");
        pending.Text = "Disconnect and connect again to use your new split tunneling settings.";
        var settings = Card(Column(automatic, split.With(b => b.Margin = new(0, 12, 0, 0)), Shown(pending, "TrafficChangesPending")));
        return Column(connectCard, Shown(summary, "ShowSubscriptionSummary"), chooser, settings);
    }

    /// <summary>
    /// Caches each flag by path, including failed loads stored as null, so no asset is opened
    /// twice; it is static and shared by every row.
    /// </summary>
    private static readonly Dictionary<string, Bitmap?> Flags = [];

    // A flag shows only where its asset loads.
    private static Control LocationRow(Location location)
    {
        // Locations without a flag path all share the one cache entry under the empty key.
        var path = location.FlagPath ?? "";
        if (!Flags.TryGetValue(path, out var flag))
        {
            // Any failure to open or decode the asset leaves the location without a flag.
            try { flag = new Bitmap(AssetLoader.Open(new Uri(path))); } catch { flag = null; }
            Flags[path] = flag;
        }
        // With no flag the image takes no width and no margin, so the name starts where the flag
        // would have been.
        return Row(new Image { Source = flag, Width = flag is null ? 0 : 32, Height = 24, Margin = new(0, 0, flag is null ? 0 : 12, 0) },
            new TextBlock { Text = location.Name, VerticalAlignment = VerticalAlignment.Center, FontSize = 15 });
    }

    private Control AccountPage()
    {
        // Each status line pairs fixed text with a bound value; the billing line appears only when
        // the model has a billing date.
        var facts = Column(
            Row(new TextBlock { Text = "Status: " }, Text("PlanStatus")),
            Row(Text("PlanPeriodLabel"), new TextBlock { Text = ": " }, Text("PlanPeriod")),
            Shown(Row(new TextBlock { Text = "Billed through " }, Text("PlanBilling")), "HasPlanBilling"));
        var membership = Column(
            Text("PlanTitle", "title"),
            Shown(Text("PlanNote", "body"), "HasPlanNote"),
            Shown(facts.With(f => f.Margin = new(0, 8, 0, 0)), "HasPlanFacts"),
            Shown(Text("PlanManagement", "body"), "HasPlanManagement"),
            Shown(Act("Manage subscription", () => Model.Run(Model.ManageSubscription), "secondary"), "ManagedByStripe"),
            Shown(Act("Try again", () => Model.Run(Model.LoadAccount), "secondary"), "CanRetryMembership"));

        // Here the template also returns a blank panel when the container has no item.
        var plans = new ItemsControl { ItemTemplate = new FuncDataTemplate<StripePlan>((plan, _) => plan is null ? new Panel() : PlanRow(plan)) };
        Bind(plans, ItemsControl.ItemsSourceProperty, "Plans");
        var offers = Column(Shown(Text("TrialNotice", "body"), "HasTrialNotice"), plans,
            Shown(Column(new TextBlock { Text = "Plans couldn't be loaded.", Classes = { "body" } }, Act("Try again", () => Model.Run(Model.ReloadPlans), "secondary")), "PlansUnavailable"));

        var devices = new ItemsControl { ItemTemplate = new FuncDataTemplate<Device>((device, _) => device is null ? new Panel() : DeviceRow(device)) };
        Bind(devices, ItemsControl.ItemsSourceProperty, "Devices");

        var linkApple = Shown(Act("Link Apple", () => Model.Run(Model.LinkApple), "secondary"), "AppleNotLinked");
        var linkGoogle = Shown(Act("Link Google", () => Model.Run(Model.LinkGoogle), "secondary"), "GoogleNotLinked");
        var methods = Column(new TextBlock { Text = "Sign-in methods", Classes = { "title" } }, Text("LinkedMethodsHint", "body"),
            Shown(new TextBlock { Text = "Apple is linked." }, "AppleLinked"), linkApple,
            Shown(new TextBlock { Text = "Google is linked." }, "GoogleLinked"), linkGoogle);
        methods.Spacing = 6;

        // Declared first so the delete button's lambda can refer to it; it is assigned before any
        // click can happen.
        StackPanel confirm = null!;
        // The first delete click only reveals the confirmation, and the delete itself waits for
        // the second button.
        var remove = Act("Delete account", () => confirm.IsVisible = true, "secondary", "danger");
        confirm = Column(new TextBlock { Text = "This deletes your Galvanor account and ends a Stripe subscription. It can't be undone.", Classes = { "body" } },
            Row(Act("Delete my account", () => Model.Run(Model.DeleteAccount), "secondary", "danger"), Act("Keep my account", () => confirm.IsVisible = false, "link")));
        confirm.IsVisible = false;
        // The confirmation goes with the account.
        fields.Add(() => { if (!Model.ShowHome) confirm.IsVisible = false; });

        return Column(
            Shown(Card(membership), "HasMembershipDetails"),
            Shown(Card(offers), "OffersPlans"),
            Card(Column(Row(new TextBlock { Text = "Devices", Classes = { "title" } }), Text("DeviceCount", "body"), devices)),
            Card(methods),
            Card(ChangePassword()),
            Card(Column(Act("Sign out", () => Model.Run(Model.SignOut), "secondary"), remove.With(b => b.Margin = new(0, 10, 0, 0)), confirm)));
    }

    private Control PlanRow(StripePlan plan)
    {
        var buy = Act("Choose", () => Model.BuyPlan(plan));
        AutomationProperties.SetName(buy, plan.SubscribeName);
        // Inside the template the DataContext is the plan, so the binding is sourced from the
        // model to reach CanAct.
        buy.Bind(IsEnabledProperty, new ReflectionBinding("CanAct") { Source = Model });
        DockPanel.SetDock(buy, Dock.Right);
        return new DockPanel
        {
            Margin = new(0, 8, 0, 0),
            Children = { buy, Column(new TextBlock { Text = plan.Title, FontWeight = FontWeight.SemiBold }, new TextBlock { Text = plan.Summary, Classes = { "small" } }) },
        };
    }

    private Control DeviceRow(Device device)
    {
        // Each row captures its own device, so Remove deletes the device it was built for.
        var remove = Act("Remove", () => Model.Run(() => Model.RemoveDevice(device)), "link", "danger");
        // Without a name the accessible label reads "Remove device".
        AutomationProperties.SetName(remove, "Remove " + (device.Name ?? "device"));
        DockPanel.SetDock(remove, Dock.Right);
        var icon = FluentIcon.Create(device.PlatformIcon, 22, Paint("MutedBrush"), margin: new(0, 0, 12, 0));
        DockPanel.SetDock(icon, Dock.Left);
        return new DockPanel
        {
            Margin = new(0, 6, 0, 0),
            Children = { remove, icon, Column(new TextBlock { Text = device.Name ?? "Device" }, new TextBlock { Text = $"{device.PlatformName} · added {device.CreatedAt.ToLocalTime():d MMM yyyy}", Classes = { "small" } }) },
        };
    }

    private Control ChangePassword()
    {
        // Each box gets its placeholder and accessible name from one string.
        TextBox Secret(string name) => new TextBox { PasswordChar = '•', PlaceholderText = name }.With(t => AutomationProperties.SetName(t, name));
        var current = Secret("Current password");
        var next = Secret("New password");
        var confirmation = Secret("Confirm new password");
        // The error lines start hidden and are shown only by Show.
        TextBlock Problem() => new() { Classes = { "fieldError" }, IsVisible = false };
        var (currentProblem, nextProblem, confirmProblem) = (Problem(), Problem(), Problem());
        // Puts the problem text in its error line and shows it, and returns true only when there
        // is no problem.
        static bool Show(TextBlock target, string? problem)
        {
            target.Text = problem ?? "";
            target.IsVisible = problem is not null;
            return problem is null;
        }
        var change = Act("Change password", async () =>
        {
            var ok = Show(currentProblem, CredentialRules.PasswordProblem(current.Text ?? ""));
            // &= is not short-circuit, so all three checks run and every problem appears at once;
            // for example, an empty current password and a mismatched confirmation show both
            // errors.
            ok &= Show(nextProblem, CredentialRules.NewPasswordProblem(next.Text ?? ""));
            ok &= Show(confirmProblem, CredentialRules.ConfirmPasswordProblem(next.Text ?? "", confirmation.Text ?? ""));
            // Nothing is sent to the model until all three checks pass.
            if (!ok) return;
            await Model.Run(() => Model.ChangePassword(current.Text ?? "", next.Text ?? ""));
            // The boxes are cleared only when the model's message is the success text; after a
            // failure the typed values stay for another try.
            if (Model.Message == "Your password has been updated.") current.Text = next.Text = confirmation.Text = "";
        }, "secondary");
        change.Margin = new(0, 8, 0, 0);
        // The typed passwords go with the account.
        fields.Add(() => { if (!Model.ShowHome) current.Text = next.Text = confirmation.Text = ""; });
        return Column(new TextBlock { Text = "Change password", Classes = { "title" } }, current, currentProblem, next, nextProblem, confirmation, confirmProblem, change)
            .With(c => ((StackPanel)c).Spacing = 6);
    }

    private Control SettingsPage()
    {
        var restore = Card(Column(
            new TextBlock { Text = "Restore internet settings", Classes = { "title" } },
            new TextBlock { Text = "If websites stop loading after Galvanor was closed or disconnected, this removes Galvanor's traffic protection and restores normal internet access.", Classes = { "body" } },
            Act("Restore internet settings", () => Reporting(() => Model.RestoreInternet()), "secondary").With(b => b.Margin = new(0, 12, 0, 0))));
        // The true argument passes through to CheckForUpdates; the timer's schedule does not call
        // it from here.
        var check = Act("Check for updates", () => Model.CheckForUpdates(true), "secondary");
        Bind(check, IsEnabledProperty, "CanCheckUpdates");
        var updates = Card(Column(new TextBlock { Text = "Updates", Classes = { "title" } }, Text("UpdateStatusText", "body"), check.With(b => b.Margin = new(0, 12, 0, 0))));
        var links = new WrapPanel();
        foreach (var (label, url) in new[] { ("Privacy policy", config.PrivacyUrl), ("Terms of service", config.TermsUrl), ("Support", config.SupportUrl) })
            links.Children.Add(Act(label, async () => { if (GetTopLevel(this)?.Launcher is { } launcher) await launcher.LaunchUriAsync(new Uri(url)); }, "link"));
        return Column(restore, updates, Card(Column(new TextBlock { Text = "About", Classes = { "title" } }, links)));
    }

    // -- Small builders --

    private static IBrush Paint(string key) => Application.Current?.FindResource(key) as IBrush ?? Brushes.Gray;

    private static T Bind<T>(T control, AvaloniaProperty property, string path, BindingMode mode = BindingMode.OneWay,
        Func<object?, object?>? converter = null) where T : Control
    {
        // The path is resolved at runtime against the control's DataContext, which is the model
        // unless a template sets another.
        var binding = new ReflectionBinding(path) { Mode = mode };
        // The function is wrapped as a one-way converter; the TwoWay bindings in this window don't
        // pass one.
        if (converter is not null) binding.Converter = new Avalonia.Data.Converters.FuncValueConverter<object?, object?>(converter);
        control.Bind(property, binding);
        return control;
    }

    /// <summary>
    /// The control is returned, so it can be built, bound and added in one expression.
    /// </summary>
    private static T Shown<T>(T control, string path) where T : Control => Bind(control, IsVisibleProperty, path);

    private static TextBlock Text(string path, params string[] classes)
    {
        var text = new TextBlock();
        foreach (var name in classes) text.Classes.Add(name);
        // An empty path leaves the block unbound, so the caller can set the text itself.
        return path.Length > 0 ? Bind(text, TextBlock.TextProperty, path) : text;
    }

    private static TextBlock Label(string text) => new() { Text = text, Classes = { "label" }, Margin = new(0, 8, 0, 6) };

    // The box takes the error class while its field has an error.
    private Control Field(TextBox box, string error, string hasError)
    {
        // The property is found once by name; a missing name fails here, while the layout is
        // built.
        var property = typeof(AppModel).GetProperty(hasError)!;
        // Re-read on every model change, so the box's error class follows the same flag that shows
        // the error text below it.
        fields.Add(() => box.Classes.Set("error", (bool)property.GetValue(Model)!));
        return Column(box, Shown(Text(error, "fieldError"), hasError));
    }

    private static Button Act(string label, Func<Task> action, params string[] classes)
    {
        var button = new Button { Content = label };
        foreach (var name in classes) button.Classes.Add(name);
        // The handler awaits the action, so each button can take sync or async work.
        button.Click += async (_, _) => await action();
        return button;
    }

    /// <summary>
    /// Wraps a synchronous action as a finished task so both overloads share one click handler.
    /// </summary>
    private static Button Act(string label, Action action, params string[] classes) =>
        Act(label, () => { action(); return Task.CompletedTask; }, classes);

    private static StackPanel Column(params Control[] children)
    {
        var column = new StackPanel();
        foreach (var child in children) column.Children.Add(child);
        return column;
    }

    private static StackPanel Row(params Control[] children)
    {
        var row = new StackPanel { Orientation = Orientation.Horizontal };
        foreach (var child in children) row.Children.Add(child);
        return row;
    }

    private static Border Card(Control child) => new() { Classes = { "card" }, Child = child };

    private static Border Notice(Control child) => new() { Classes = { "notice" }, Padding = new(16, 12), Child = child };

    /// <summary>
    /// The larger right padding keeps content clear of the scroll bar.
    /// </summary>
    private static ScrollViewer Scroll(Control content) => new() { Content = content, Padding = new(8, 8, 24, 8) };

    /// <summary>
    /// The connect control: the halo, the ring while connected and the comet while working, stepped by
    /// CometAnimator in App's palette colours.
    /// </summary>
    private sealed class ConnectControl(CometAnimator comet) : Control
    {
        public override void Render(DrawingContext context)
        {
            // For the 200 by 200 control this gives a centre of (100, 100) and a radius of 86,
            // which leaves 14 on each side for the halo and the stroke.
            var center = new Point(Bounds.Width / 2, Bounds.Height / 2);
            var radius = Math.Min(Bounds.Width, Bounds.Height) / 2 - 14;
            var halo = App.CreatePaletteBrush(8);
            // The halo's opacity runs from 0.35 while disconnected to 1 once ConnectedMix reaches
            // 1.
            halo.Opacity = 0.35 + 0.65 * comet.ConnectedMix;
            // The halo's size follows HaloScale and always reaches 8 past the ring's radius.
            context.DrawEllipse(halo, null, center, radius * comet.HaloScale + 8, radius * comet.HaloScale + 8);
            // The background track is always drawn, under the ring and the comet.
            context.DrawEllipse(null, new Pen(App.CreatePaletteBrush(10), 6), center, radius, radius);
            if (comet.RingProgress > 0)
            {
                // As RingProgress goes from 0 to 1 the sweep grows from the handoff sweep to a
                // full circle; with a 90-degree handoff, a progress of 0.5 gives 225 degrees.
                var sweep = comet.HandoffSweepDegrees + (360 - comet.HandoffSweepDegrees) * comet.RingProgress;
                Arc(context, center, radius, comet.HandoffTailDegrees, sweep, new Pen(App.CreatePaletteBrush(4), 6, lineCap: PenLineCap.Round));
            }
            if (comet.CurrentComet(false) is { } sample)
            {
                var brush = App.CreatePaletteBrush(5);
                // The comet fades by both its own opacity and its intro value.
                brush.Opacity = sample.Opacity * sample.Intro;
                Arc(context, center, radius, sample.TailDegrees, sample.SweepDegrees, new Pen(brush, 6, lineCap: PenLineCap.Round));
                var (x, y) = CometKinematics.PointOnCircle(center.X, center.Y, radius, sample.HeadDegrees);
                // The head dot's radius is 5 scaled by the stop pulse.
                context.DrawEllipse(brush, null, new Point(x, y), 5 * sample.StopPulseScale, 5 * sample.StopPulseScale);
                if (sample.ShockwaveProgress is { } wave)
                {
                    var ring = App.CreatePaletteBrush(6);
                    // As the wave runs from 0 to 1 the ring fades out and grows to 1.25 times the
                    // radius.
                    ring.Opacity = 1 - wave;
                    context.DrawEllipse(null, new Pen(ring, 2), center, radius * (1 + 0.25 * wave), radius * (1 + 0.25 * wave));
                }
            }
            // The disc takes the connected colour once ConnectedMix passes half, and until then a
            // colour chosen by EngagedMix.
            var disc = comet.ConnectedMix > 0.5 ? App.CreatePaletteBrush(4) : App.CreatePaletteBrush(comet.EngagedMix > 0.5 ? 9 : 7);
            // At ButtonScale 1 and radius 86 the inner disc has a radius of 72.
            var inner = (radius - 14) * comet.ButtonScale;
            context.DrawEllipse(disc, new Pen(App.CreatePaletteBrush(10), 1), center, inner, inner);
        }

        private static void Arc(DrawingContext context, Point center, double radius, double from, double sweep, Pen pen)
        {
            // Capped below 360 because an arc whose end equals its start draws nothing, so a full
            // ring is drawn as 359.9 degrees.
            sweep = Math.Clamp(sweep, 0, 359.9);
            if (sweep <= 0) return;
            var (x1, y1) = CometKinematics.PointOnCircle(center.X, center.Y, radius, from);
            var (x2, y2) = CometKinematics.PointOnCircle(center.X, center.Y, radius, from + sweep);
            var geometry = new StreamGeometry();
            using (var figure = geometry.Open())
            {
                figure.BeginFigure(new Point(x1, y1), false);
                // Sweeps over 180 degrees need the large-arc flag, or the shorter arc between the
                // same two points would be drawn.
                figure.ArcTo(new Point(x2, y2), new Size(radius, radius), 0, sweep > 180, SweepDirection.Clockwise);
                figure.EndFigure(false);
            }
            context.DrawGeometry(null, pen, geometry);
        }
    }
}
