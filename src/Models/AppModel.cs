/*
 * Acts as the single view model for a desktop VPN client. It covers sign-in by email, code or
 * browser, account and device polling, plan checkout in the browser, tunnel connect, disconnect
 * and location switching, split-tunneling rules, and self-update. State changes reach the UI
 * through Notify, which reports every property at once. Tunnel events are posted onto the UI
 * thread and handled in OnTunnel. Long-running work captures accountGeneration and drops its
 * result once that counter has moved, which happens on sign-in, sign-out or session loss. Run and
 * Busy keep user actions from overlapping. Initialize must run after construction to start the
 * first account load.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Diagnostics;
using System.Net.Http;
using System.Runtime.CompilerServices;
using System.Text.Json;
using Avalonia.Threading;
using Galvanor.Services;

namespace Galvanor.Models;

public sealed partial class AppModel : INotifyPropertyChanged, IAsyncDisposable
{
    private readonly RuntimeConfig config;
    private readonly SecureStore store;
    private readonly ApiClient api;
    /// <summary>
    /// The tunnel client lives as long as the model. DisposeAsync disposes it after all work that
    /// could still call it has been cancelled and awaited.
    /// </summary>
    private readonly TunnelClient tunnel = new();
    private readonly AnalyticsService analytics;
    private readonly AppUpdater updater;
    /// <summary>
    /// Non-null while an update is known. UpdateAvailable and every update label derive from it,
    /// and a later check that finds nothing clears it.
    /// </summary>
    private AvailableUpdate? availableUpdate;
    private bool updateChecking;
    private bool updateDownloading;
    private bool updateInstalling;
    private bool updateBannerDismissed;
    private double updateProgress;
    /// <summary>
    /// Tick64 deadline for the next automatic update check. Zero means none is scheduled yet, and
    /// Tick only acts once this is positive and reached.
    /// </summary>
    private long nextAutoUpdateCheck;
    private CancellationTokenSource? updateDownloadCts;
    /// <summary>
    /// Tick64 time when the current connect began. Zero means no attempt is being timed, so
    /// OnTunnel reports 0 ms instead of a bogus span.
    /// </summary>
    private long connectAttemptStartedMs;
    private string updateNote = "";
    /// <summary>
    /// Country code and reason recorded with connect and disconnect analytics. The reason is reset
    /// to "user" on each connect and set just before a programmatic disconnect.
    /// </summary>
    private string activeLocationCode = "unknown";
    private string disconnectReason = "user";
    public event PropertyChangedEventHandler? PropertyChanged;
    public event Action? BrowserAuthCompleted;
    public event Action? UpdateInstallerLaunched;

    public AppModel(RuntimeConfig config, SecureStore store)
    {
        this.config = config;
        this.store = store;
        api = new ApiClient(config, store);
        // When the store can't be read, a fresh identifier is used for this run only, because
        // nothing saved is available.
        var clientId = !store.CannotRead
            ? store.State.AnalyticsClientId
            : Guid.NewGuid().ToString();
        analytics = new AnalyticsService(config, "linux", clientId, null);
        updater = new AppUpdater(config, null);
        // Seeding from the client's current state lets the bindings show a tunnel that is already
        // up before the first Changed event arrives.
        tunnelState = tunnel.State;
        // Changed may fire off the UI thread, and OnTunnel touches observable collections and
        // raises PropertyChanged, so each event is posted to the dispatcher.
        tunnel.Changed += value => Dispatcher.UIThread.Post(() => OnTunnel(value));
        // Saved account data is shown only when the store is readable and a session exists, so the
        // home screen has content before any network call.
        if (!store.CannotRead && api.SignedIn) RestoreSaved();
    }

    private void RestoreSaved()
    {
        // Copies the cached account, devices and subscription into the live state. A subscription
        // that fails to restore becomes null, and ShowLocations then lists no locations.
        var saved = store.State;
        Account = saved.Account;
        foreach (var device in saved.Devices ?? []) devices.Add(device);
        try { subscription = saved.Subscription?.Restore(); }
        catch { subscription = null; }
        ShowLocations();
    }

    public async Task Initialize()
    {
        try
        {
            // Consent is stamped to the current disclosure version when either saved consent is
            // older. A failure to save is reported and stops the rest of initialization.
            if (!store.CannotRead &&
                (store.State.AccountConsent < config.DisclosureVersion ||
                 store.State.TrafficConsent < config.DisclosureVersion))
            {
                store.Change(state => state with
                {
                    AccountConsent = config.DisclosureVersion,
                    TrafficConsent = config.DisclosureVersion
                });
            }
        }
        catch (Exception error)
        {
            await Report(error);
            return;
        }
        analytics.AppOpened();
        // Old update downloads are removed on every launch, and the first update check is delayed
        // in the background so startup is not held up.
        AppUpdater.CleanupOldDownloads();
        if (config.HasUpdater) _ = ScheduleInitialUpdateCheck();
        // A tunnel left running while no session exists is shut down. Tunnel state belongs to the
        // signed-in account.
        if (!store.CannotRead && !api.SignedIn &&
            (connecting is not null ||
             tunnelState is "connecting" or "connected" or "reconnecting"))
            await StopActiveTunnel();
        // The catalog sync runs without being awaited; it sets its own error text and notifies the
        // UI itself.
        _ = SyncTrafficCatalog();
        // Skipped when closed, unreadable, signed out, or when a poll is already running.
        // Assigning accountPollingTask below also makes PollAccount stand aside until this load
        // ends.
        if (closed || store.CannotRead || !api.SignedIn ||
            !accountPollingTask.IsCompleted)
            return;
        accountPolling?.Dispose();
        accountPolling = new();
        await (accountPollingTask = LoadAtLaunch(accountGeneration, accountPolling.Token));
    }

    /// <summary>
    /// Runs the first account, plan and location load at launch under a generation and token. Once
    /// a cached account is on screen, errors other than a session end or full device slots are
    /// dropped.
    /// </summary>
    private async Task LoadAtLaunch(long generation, CancellationToken cancellation)
    {
        try
        {
            await FirstLoad(async () =>
            {
                await Refresh(cancellation);
                await LoadPlans(cancellation);
                await LoadLocations(cancellation);
            });
        }
        catch (OperationCanceledException) { }
        catch (Exception error)
        {
            // A result from a superseded account or a cancelled load is ignored, so an old failure
            // never overwrites the new state.
            if (closed || cancellation.IsCancellationRequested || generation != accountGeneration) return;
            // Example: offline with a saved account, the error is a plain network failure,
            // keepSaved is true, and the cached data stays without a message. An ended session or
            // full slots still goes to Report.
            var keepSaved = Account is not null &&
                (error is not ServiceException oops ||
                 (!oops.SessionEnded && oops.Code != "device_slots_full"));
            if (keepSaved) return;
            await Report(error);
        }
    }

    /// <summary>
    /// Loads the account, then plans, then locations, in that order. LoadPlans needs the
    /// entitlement from Refresh to decide whether plans are offered.
    /// </summary>
    public Task LoadAccount() => FirstLoad(async () =>
    {
        await Refresh();
        await LoadPlans();
        await LoadLocations();
    });

    /// <summary>
    /// Sets firstLoad only while no account is known yet. This drives the location skeleton and
    /// blocks CanToggleTunnel, and the flag is reset in finally even when the load throws.
    /// </summary>
    private async Task FirstLoad(Func<Task> load)
    {
        var first = Account is null;
        if (first)
        {
            firstLoad = true;
            Notify();
        }
        try { await load(); }
        finally
        {
            if (first)
            {
                firstLoad = false;
                Notify();
            }
        }
    }

    public string AppVersionText =>
        $"Version {AppUpdater.CurrentVersion}";

    public bool UpdateAvailable => availableUpdate is not null;

    public string? AvailableUpdateVersion =>
        availableUpdate?.Version.ToString();

    public bool UpdateChecking => updateChecking;

    public bool UpdateDownloading => updateDownloading;

    /// <summary>
    /// Any of the three phases blocks another check or install. CanCheckUpdates and CanStartUpdate
    /// also wait for checkout to finish.
    /// </summary>
    public bool UpdateInProgress =>
        updateChecking || updateDownloading || updateInstalling;

    public bool CanCheckUpdates =>
        !UpdateInProgress && !CheckoutInProgress;

    public bool CanStartUpdate =>
        UpdateAvailable && !UpdateInProgress && !CheckoutInProgress;

    /// <summary>
    /// A dismissed banner comes back while a download or install runs, so progress stays visible.
    /// </summary>
    public bool ShowUpdateBanner =>
        (UpdateAvailable && !updateBannerDismissed) ||
        updateDownloading || updateInstalling;

    public bool ShowUpdateNowAction =>
        UpdateAvailable && !updateDownloading && !updateInstalling;

    /// <summary>
    /// The downloader reports a ratio from 0 to 1. Example: 0.437 gives 43.7, which the texts round
    /// to 44; a stray value above 1 is clamped to 100.
    /// </summary>
    public double UpdateProgressPercent =>
        Math.Clamp(updateProgress * 100, 0, 100);

    public string UpdateBannerText
    {
        get
        {
            if (updateInstalling) return "Installing update…";
            if (updateDownloading)
                return $"Downloading Galvanor VPN {AvailableUpdateVersion}… {Math.Round(UpdateProgressPercent):0}%";
            return availableUpdate is null
                ? ""
                : $"Galvanor VPN {AvailableUpdateVersion} is available.";
        }
    }

    public string UpdateStatusText
    {
        get
        {
            // Shows the first state that applies, in the order installing, downloading, checking,
            // available, then any saved note. Example: during a download at 0.5 it reads the
            // version, then "Downloading x (50%)…".
            if (updateInstalling) return $"{AppVersionText} · Installing update…";
            if (updateDownloading)
                return $"{AppVersionText} · " +
                       $"Downloading {AvailableUpdateVersion} ({Math.Round(UpdateProgressPercent):0}%)…";
            if (updateChecking) return $"{AppVersionText} · Checking for updates…";
            if (availableUpdate is not null)
                return $"{AppVersionText} · Version {AvailableUpdateVersion} is available.";
            return updateNote.Length > 0
                ? $"{AppVersionText} · {updateNote}"
                : AppVersionText;
        }
    }
    private readonly ObservableCollection<Device> devices = [];
    private readonly ObservableCollection<Location> locations = [];
    /// <summary>
    /// Allows one Refresh at a time. Connect, polling and purchase flows can all refresh the
    /// account concurrently, and this gate makes them take turns.
    /// </summary>
    private readonly SemaphoreSlim accountRefreshGate = new(1, 1);
    private Challenge? challenge;
    private Device? currentDevice;
    private Location? selectedLocation;
    private Subscription? subscription;
    private DateTimeOffset? connectedAt;
    private string tunnelState;
    /// <summary>
    /// Seconds to wait after a failed poll. PollAccountCore doubles it up to 300, and a successful
    /// Refresh resets it to 60.
    /// </summary>
    private int accountRetrySeconds = 60;
    private bool closed;
    /// <summary>
    /// Counts disconnect requests. ChooseLocation compares it before and after a pending connect to
    /// tell whether that connect was cancelled.
    /// </summary>
    private int disconnects;
    public Account? Account { get; private set; }
    private string authMode = "login";
    private string email = "", code = "";
    public string EmailError { get; private set; } = "";
    public string PasswordError { get; private set; } = "";
    public string CodeError { get; private set; } = "";
    public ObservableCollection<Device> Devices => devices;
    public ObservableCollection<Location> Locations => locations;
    public ObservableCollection<StripePlan> Plans { get; } = [];
    public string Email
    {
        get => email;
        set
        {
            // Editing the email abandons a browser sign-in that is still waiting, but not an
            // account-link wait, and clears a shown email error.
            if (email == value) return;
            email = value;
            CancelPendingSignIn();
            if (EmailError.Length > 0)
            {
                EmailError = "";
                Notify();
            }
        }
    }
    public string Code
    {
        get => code;
        set
        {
            // No equality check is made here, so assigning the same code still clears a shown code
            // error.
            code = value;
            if (CodeError.Length > 0)
            {
                CodeError = "";
                Notify();
            }
        }
    }
    public bool HasEmailError => EmailError.Length > 0;
    public bool HasPasswordError => PasswordError.Length > 0;
    public bool HasCodeError => CodeError.Length > 0;
    public string Message { get; private set; } = "";
    public bool Busy { get; private set; }
    public bool CanAct => !Busy;
    public bool CheckoutInProgress { get; private set; }
    public bool CanUseApp => !CheckoutInProgress;
    public bool ShowBusyProgress => Busy && CanUseApp;
    private TaskCompletionSource? cancelCheckout;
    /// <summary>
    /// True only while a checkout wait has a completion source that hasn't fired yet. BuyPlan drops
    /// the source when checkout ends.
    /// </summary>
    public bool CanCancelCheckout => cancelCheckout?.Task.IsCompleted == false;
    public bool HasMessage => Message.Length > 0;
    public bool ShowStorage => store.CannotRead;
    /// <summary>
    /// admitting keeps the sign-in screen up while Admit is still registering the device, even
    /// though a session already exists.
    /// </summary>
    public bool ShowAuth => !ShowStorage && (!api.SignedIn || admitting);
    public bool ShowHome => !ShowStorage && api.SignedIn && !admitting;
    
    /// <summary>
    /// Reads and clears the device-limit flag in one step, so the caller sees true once per
    /// refusal.
    /// </summary>
    public bool TakeDeviceLimitRefusal()
    {
        if (!deviceLimitRefused) return false;
        deviceLimitRefused = false;
        return true;
    }
    public bool HasCode => challenge is not null;
    public bool IsEmailVerification => HasCode && !IsReset;
    public bool ShowEmailVerification => ShowAuth && IsEmailVerification;
    public bool ShowAuthForm => ShowAuth && !IsEmailVerification;
    public bool ShowBrandHeader => !ShowEmailVerification && !ShowHome;
    public string VerificationEmail => Email.Trim();
    public bool CanEditEmail => !Busy && !HasCode;
    public bool ShowForgotPassword => !HasCode && authMode == "login";
    public bool ShowProviders => !HasCode && authMode != "reset";
    public bool IsReset => authMode == "reset";
    public bool ShowAuthTabs => !HasCode && !IsReset;
    public bool ShowAuthHeading => IsReset;
    public bool ShowAuthBack => IsReset;
    public bool IsSignInTab => authMode != "register";
    public bool IsSignUpTab => authMode == "register";
    /// <summary>
    /// The password field shows for sign-in, for registration before a code is sent, and for a
    /// reset once the code stage is reached to take the new password.
    /// </summary>
    public bool ShowPassword => authMode == "login" || (authMode == "register" && !HasCode) || (IsReset && HasCode);
    public string AuthTitle => HasCode && IsReset ? "Set a new password."
        : authMode switch
        {
            "register" => "Create your account",
            "reset" => "Reset your password",
            _ => "Sign in"
        };
    public string AuthSubtitle => HasCode && IsReset ? "Enter the six-digit code sent to your email."
        : authMode == "reset" ? "We'll send a code if this account supports password sign-in."
        : "";
    public bool HasAuthSubtitle => AuthSubtitle.Length > 0;
    public string AuthAction => HasCode && IsReset ? "Update password"
        : authMode switch
        {
            "register" => "Create account",
            "reset" => "Send reset code",
            _ => "Sign in"
        };
    public string AuthSwitch => HasCode || IsReset
        ? "Back to sign in"
        : authMode == "register"
            ? "Already have an account? Sign in"
            : "New to Galvanor? Create an account";
    public string PasswordHint => authMode == "login" ? "Password" : IsReset ? "New password" : "Create a password";
    /// <summary>
    /// Counts as active from the moment a connect starts, before the tunnel reports any state, so
    /// Disconnect is offered at once.
    /// </summary>
    public bool TunnelActive => connecting is not null || tunnelState != "disconnected";
    private TrafficSettings? connectedTrafficRules;
    /// <summary>
    /// The cached catalog is loaded when the field is initialized, so bundle names are available
    /// before the first network sync.
    /// </summary>
    private TrafficCatalog? trafficCatalog = TrafficCatalog.LoadCached();
    /// <summary>
    /// Validated runs on every read, and bad saved rules surface as a ServiceException.
    /// TrafficSummary and ForgetUninstalledApps catch it.
    /// </summary>
    public TrafficSettings TrafficRules => store.State.TrafficRules.Validated();
    public TrafficCatalog? TrafficCatalog => trafficCatalog;
    public bool LoadingTrafficCatalog { get; private set; }
    public string? TrafficCatalogError { get; private set; }

    /// <summary>
    /// Rules may change only when the tunnel is fully down or fully up, with no connect in flight
    /// and no action busy.
    /// </summary>
    public bool CanChangeTrafficRules =>
        !Busy && connecting is null &&
        tunnelState is "disconnected" or "connected";

    /// <summary>
    /// True when the saved rules differ from the rules the current connection was started with, so
    /// the UI can point out that a reconnect applies them.
    /// </summary>
    public bool TrafficChangesPending =>
        tunnelState == "connected" &&
        connectedTrafficRules is not null &&
        connectedTrafficRules != store.State.TrafficRules;

    public string TrafficSummary
    {
        get
        {
            try { return TrafficRules.Summary(trafficCatalog); }
            catch (ServiceException) { return "Your settings need a reset"; }
        }
    }

    /// <summary>
    /// Refreshes the split-tunneling catalog. Cached data is kept when the server revision matches,
    /// unless force is set. A second call made while one runs returns at once.
    /// </summary>
    public async Task SyncTrafficCatalog(
        bool force = false,
        CancellationToken cancellation = default)
    {
        if (LoadingTrafficCatalog) return;
        LoadingTrafficCatalog = true;
        Notify();
        try
        {
            var current = trafficCatalog ??= TrafficCatalog.LoadCached();
            // Only the revision is fetched when a cached catalog exists, and the full JSON is
            // downloaded only when the revisions differ.
            if (!force && current is not null &&
                await api.TrafficGroupsVersion(cancellation) == current.Revision)
            {
                TrafficCatalogError = null;
                return;
            }
            var response = TrafficCatalog.SaveCached(
                await api.TrafficGroupsJson(cancellation));
            // A null result from SaveCached counts as a failed download. An older catalog already
            // held stays in use, and the error text appears only when no catalog exists at all.
            if (response is not null)
            {
                trafficCatalog = response;
                TrafficCatalogError = null;
            }
            else if (trafficCatalog is null)
            {
                TrafficCatalogError =
                    "Bundles couldn't be loaded. Check your connection " +
                    "and try again.";
            }
        }
        catch (OperationCanceledException) { }
        catch
        {
            if (trafficCatalog is null)
            {
                TrafficCatalogError =
                    "Bundles couldn't be loaded. Check your connection " +
                    "and try again.";
            }
        }
        finally
        {
            LoadingTrafficCatalog = false;
            Notify();
        }
    }

    /// <summary>
    /// Builds the tunnel's traffic request from the active selection, or returns null when no
    /// selection is active. A selection that names bundles needs a catalog holding every named
    /// group.
    /// </summary>
    private async Task<TrafficRequest?> ResolveTrafficRequest(
        TrafficSettings settings, CancellationToken cancellation)
    {
        var selection = settings.Active;
        if (selection is null) return null;
        if (selection.Groups.Length > 0)
        {
            var catalog = trafficCatalog ??= TrafficCatalog.LoadCached();
            // Example: the selection names a group the cached catalog lacks, so the catalog is
            // downloaded once more. If it still can't be parsed, connecting fails with a clear
            // message.
            if (catalog is null || !selection.Groups.All(
                id => catalog.Group(id) is not null))
            {
                var response = TrafficCatalog.SaveCached(
                    await api.TrafficGroupsJson(cancellation)) ??
                    throw new ServiceException(
                        "rules",
                        "Split tunneling bundles couldn't be loaded. " +
                        "Check your connection and try again.");
                trafficCatalog = catalog = response;
                TrafficCatalogError = null;
                Notify();
            }
            return settings.BuildRequest(catalog);
        }
        return settings.BuildRequest(trafficCatalog);
    }

    /// <summary>
    /// Validates and saves new rules, logs them and refreshes the UI. It throws while a connect or
    /// disconnect is in progress.
    /// </summary>
    public void SaveTrafficRules(TrafficSettings value)
    {
        if (!CanChangeTrafficRules)
            throw new ServiceException(
                "rules", "You can change split tunneling once Galvanor " +
                "finishes connecting.");
        var valid = value.Validated();
        store.Change(state => state with { TrafficRules = valid });
        analytics.TrafficRulesUpdated(valid);
        Notify();
    }

    /// <summary>
    /// Removes rules for apps that are no longer installed. An empty set returns early, so a
    /// listing that found nothing never prunes every app.
    /// </summary>
    public void ForgetUninstalledApps(
        IReadOnlySet<string> installed)
    {
        if (installed.Count == 0) return;
        TrafficSettings rules;
        try { rules = TrafficRules; }
        catch (ServiceException) { return; }
        var pruned = rules.Pruned(installed.Contains);
        // Nothing is written when pruning leaves the rules unchanged.
        if (pruned == rules) return;
        store.Change(state => state with { TrafficRules = pruned });
        Notify();
    }
    public bool CanChangeConnectAutomatically => !TunnelActive && !Busy;
    public bool ConnectAutomatically
    {
        get => store.State.ConnectAutomatically;
        set
        {
            // The choice is stored only while the tunnel is down and nothing is busy. Notify runs
            // either way, so a toggle the user flipped while locked snaps back to the stored
            // value.
            if (CanChangeConnectAutomatically)
            {
                try
                {
                    store.Change(state => state with { ConnectAutomatically = value });
                }
                catch
                {
                    Message = "Your choice could not be saved.";
                }
            }
            Notify();
        }
    }
    /// <summary>
    /// Disconnect stays possible at any time. Connecting needs a loaded account, a selected
    /// location, the first load finished and no action busy.
    /// </summary>
    public bool CanToggleTunnel => TunnelActive || (!Busy && !firstLoad && Account is not null && selectedLocation is not null);
    public string ConnectLabel => TunnelActive ? "Disconnect" : "Connect";
    /// <summary>
    /// A connect has started, but the tunnel hasn't reported any state yet.
    /// </summary>
    private bool CheckingConnect => connecting is not null && tunnelState == "disconnected";
    public bool Working => CheckingConnect || tunnelState is "connecting" or "reconnecting";
    public bool Engaging => Working && !Connected;
    public bool Blocked => tunnelState == "blocked";

    public string ControlAutomationName =>
        Connected ? "Disconnect VPN" :
        Engaging ? "Cancel VPN connection" :
        TunnelActive ? "Disconnect VPN" : "Connect VPN";

    public string Status => CheckingConnect ? "Connecting" : tunnelState switch
    {
        "connected" => "Connected",
        "connecting" => "Connecting",
        "reconnecting" => "Reconnecting",
        "blocked" => "Internet blocked",
        _ => "Disconnected"
    };
    public string ConnectionCaption => tunnelState switch
    {
        "connected" when connectedAt is { } value => (DateTimeOffset.UtcNow - value).ToString(@"hh\:mm\:ss"),
        "connected" => "",
        "reconnecting" when OffersPlans =>
            "Your plan has ended. Disconnect to restore normal internet access.",
        "blocked" => "Open Settings and select Restore internet settings.",
        _ => Working ? "Verifying the VPN connection." : "Click the button to connect.",
    };
    public bool HasCurrentPlan => Account?.Entitlement.ShowsCurrentPlan ?? false;
    public bool HasVerifiedAccess => Account?.Entitlement.Usable ?? false;
    public string PlanStatus => !HasVerifiedAccess ? "Checking renewal" : "Active";
    public bool CanRetryMembership => Account is null && !firstLoad && !Busy;
    /// <summary>
    /// The title falls back by entitlement. Without one it shows the retry or loading text, then
    /// "no subscription", then granted access, then a name chosen from the product id.
    /// </summary>
    public string PlanTitle =>
        Account?.Entitlement is not { } entitlement ? (CanRetryMembership ? "Membership details unavailable" : "Loading membership…")
        : !entitlement.ShowsCurrentPlan ? "No active subscription"
        : entitlement.Granted ? "Galvanor VPN access"
        : entitlement.ProductId switch
        {
            "net.galvanor.vpn.monthly" => "Galvanor VPN Monthly",
            "net.galvanor.vpn.sixmonth" => "Galvanor VPN 6 months",
            "net.galvanor.vpn.yearly" => "Galvanor VPN Yearly",
            _ => "Galvanor VPN subscription"
        };
    public string PlanNote => Account?.Entitlement.Granted == true ? "Access granted by Galvanor." : "";
    public bool HasPlanNote => PlanNote.Length > 0;
    public string PlanPeriodLabel => Account?.Entitlement.OpenEnded == true ? "Access period" : "Active until";
    public string PlanPeriod =>
        Account?.Entitlement is { Usable: true } entitlement
        ? entitlement.OpenEnded ? "No end date"
            : $"{entitlement.ExpiresAt.ToLocalTime():d MMM yyyy, HH:mm}"
        : "";
    /// <summary>
    /// The billing store is known only for a current plan that was bought, not one granted. Billing
    /// and management texts are empty otherwise.
    /// </summary>
    private string? PlanStore =>
        Account?.Entitlement is { ShowsCurrentPlan: true, Granted: false } entitlement
        ? entitlement.Store : null;
    public string PlanBilling => PlanStore switch
    {
        "apple" => "App Store",
        "google" => "Google Play",
        "stripe" => "Stripe",
        _ => ""
    };
    public bool HasPlanBilling => PlanBilling.Length > 0;
    public string PlanManagement => PlanStore switch
    {
        "apple" => "Manage this subscription in the App Store on your Apple device.",
        "google" => "Manage this subscription on your Android device.",
        _ => ""
    };
    public bool HasPlanFacts => HasVerifiedAccess || HasPlanBilling;
    public bool HasMembershipDetails => HasPlanFacts || OffersPlans || CanRetryMembership;
    public bool OffersPlans => Account?.Entitlement.ShowsCurrentPlan == false;
    public bool ShowSubscriptionSummary => Account is not null;
    /// <summary>
    /// The trailing ?? "" keeps the bound text non-null when PlanTitle or the switch yields null.
    /// </summary>
    public string SubscriptionSummaryTitle =>
        Account?.Entitlement switch
        {
            null => "",
            { ShowsCurrentPlan: false } => "Subscription required",
            { Granted: true } => "You have access",
            _ => PlanTitle
        } ?? "";
    public string SubscriptionSummaryDetail =>
        Account?.Entitlement switch
        {
            null => "",
            { ShowsCurrentPlan: false } => "Choose a plan to keep connecting.",
            { Usable: false } => PlanStatus,
            { OpenEnded: true } => PlanPeriod,
            { Granted: true } => "Until " + PlanPeriod,
            _ => "Access until " + PlanPeriod
        } ?? "";
    /// <summary>
    /// Plans count as unavailable only when they are offered, the last load failed and nothing was
    /// kept.
    /// </summary>
    public bool PlansUnavailable => OffersPlans && plansFailed && Plans.Count is 0;
    private bool awaitingPlan;
    private bool plansFailed;
    private int trialDays;

    public string TrialNotice =>
        trialDays > 0 && Plans.Count > 0
        ? $"Your first plan starts with a {trialDays}-day free trial. " +
          "Your card is charged when the trial ends, unless you cancel " +
          "before then."
        : "";
    public bool HasTrialNotice => TrialNotice.Length > 0;
    public bool ManagedByStripe => PlanStore == "stripe";
    public bool HasPlanManagement => PlanManagement.Length > 0;
    /// <summary>
    /// Example: two devices on an account limited to three reads "2 of 3 devices"; it is empty
    /// before the account loads.
    /// </summary>
    public string DeviceCount => Account is null ? "" : $"{Devices.Count} of {Account.DeviceLimit} devices";
    public bool AppleLinked => Account?.AppleLinked == true;
    public bool AppleNotLinked => !AppleLinked;
    public bool GoogleLinked => Account?.GoogleLinked == true;
    public bool GoogleNotLinked => !GoogleLinked;
    public string LinkedMethodsHint => AppleLinked && GoogleLinked
        ? "Apple and Google both sign in to this same Galvanor account."
        : "Link another way to sign in to this same Galvanor account.";
    public Location? SelectedLocation
    {
        // During a switch the getter returns the target, so the list shows the pending choice
        // while the old tunnel comes down.
        get => switchingTo ?? selectedLocation;
        set
        {
            // Changes are ignored while ShowLocations rebuilds the list, because clearing and
            // refilling Locations would push stray selections back through the binding.
            if (updatingLocations || value is null || value == selectedLocation) return;
            // With a tunnel active, picking a location goes through the full
            // disconnect-and-reconnect switch. Otherwise it is only stored, and only when nothing
            // is busy.
            if (TunnelActive) ChooseLocation(value);
            else if (!Busy) Select(value);
        }
    }
    private Location? switchingTo;

    /// <summary>
    /// Sets the selection and saves its id, so ShowLocations and the next launch pick it again. A
    /// failed save only sets a message.
    /// </summary>
    private void Select(Location value)
    {
        selectedLocation = value;
        if (value is not null)
        {
            try { store.Change(state => state with { LocationId = value.Id }); }
            catch { Message = "Your location could not be saved."; }
        }
        Notify();
    }

    public bool Connected => tunnelState == "connected";
    /// <summary>
    /// A switch is allowed during a connect even though Busy is set, so a user can retarget a
    /// connect that is still starting.
    /// </summary>
    public bool CanSwitchLocation
        => switchingTo is null && tunnelState != "blocked" && (connecting is not null || !Busy);
    public bool CanPickLocation => CanSwitchLocation && Locations.Count > 0;

    /// <summary>
    /// Switches location by waiting out any pending connect, bringing the tunnel down, storing the
    /// new choice, and reconnecting only if a tunnel was or would have been up.
    /// </summary>
    public async Task ChooseLocation(Location location)
    {
        if (!CanSwitchLocation || location == selectedLocation) return;
        switchingTo = location;
        Notify();
        try
        {
            var connectingBefore = connecting is not null;
            var disconnectsBefore = disconnects;
            await connectRun;
            // Example: a connect was pending and the user didn't disconnect during it, so
            // disconnects is unchanged and the switch reconnects. If the user disconnected
            // meanwhile, the counter moved and no reconnect follows.
            var reconnect = connectingBefore ? disconnects == disconnectsBefore : TunnelActive;
            if (TunnelActive)
            {
                disconnectReason = "location_switch";
                await RestoreInternet(false);
            }
            // Polls up to 50 times at 100 ms, about five seconds, for the tunnel to report it is
            // down.
            for (var waited = 0; TunnelActive && waited < 50; waited++)
                await Task.Delay(100);
            // Never retarget a tunnel that we could not bring down.
            if (TunnelActive) return;
            analytics.LocationSelected(location.CountryCode, reconnect);
            Select(location);
            if (reconnect) await ToggleTunnel();
        }
        catch (Exception error) { await Report(error); }
        finally
        {
            switchingTo = null;
            Notify();
        }
    }

    public bool ShowLocationSkeleton => firstLoad && locations.Count == 0;
    public bool ShowLocationList => !ShowLocationSkeleton;
    private bool updatingLocations, admitting, deviceLimitRefused;
    /// <summary>
    /// Texts shown when sign-in is refused because all device slots are taken. RefuseSignIn sets
    /// the flag the UI reads through TakeDeviceLimitRefusal.
    /// </summary>
    public const string DeviceLimitTitle = "All device slots are in use";
    public const string DeviceLimitText =
        "Your account is already signed in on 3 devices. Remove a device "
        + "in Account on one of your signed-in devices, or contact "
        + "info@galvanor.net if you no longer have access to them.";
    /// <summary>
    /// Incremented whenever the signed-in identity changes or ends. Each async flow captures it and
    /// drops its result once it no longer matches.
    /// </summary>
    private long accountGeneration;
    /// <summary>
    /// Tick64 time before which PollAccount skips an unforced poll. Refresh pushes it 60 seconds
    /// ahead, and a failed poll pushes it by the backoff.
    /// </summary>
    private long nextAccountRefresh;
    /// <summary>
    /// stripeSyncUntil closes the window for server-side payment syncs, and nextStripeSync spaces
    /// those syncs out. Zero in the first ends the window.
    /// </summary>
    private long stripeSyncUntil, nextStripeSync;

    private async Task LoadPlans(CancellationToken cancellation = default)
    {
        // Loads only when plans are offered and none are held, so repeated polls don't refetch the
        // list.
        if (!OffersPlans || Plans.Count > 0) return;
        try
        {
            var offer = await api.Request<StripePlans>(HttpMethod.Get, "v1/purchases/stripe/plans", null, true, cancellation);
            cancellation.ThrowIfCancellationRequested();
            // Plans with a zero or negative amount or length are dropped. If none remain, the list
            // counts as failed and a retry is offered.
            foreach (var plan in offer.Plans ?? [])
                if (plan.Amount > 0 && plan.Months > 0) Plans.Add(plan);
            trialDays = offer.TrialDays;
            plansFailed = Plans.Count == 0;
        }
        catch (ServiceException error) when (!error.SessionEnded)
        {
            plansFailed = true;
        }
        Notify();
    }

    public Task ReloadPlans() => LoadPlans();

    public async Task BuyPlan(StripePlan plan)
    {
        // Checkout blocks the whole app through CheckoutInProgress. Run sets Busy and reports
        // errors, and the cancel source is dropped when checkout ends.
        if (Busy || CheckoutInProgress || !OffersPlans) return;
        CheckoutInProgress = true;
        Notify();
        try { await Run(() => Checkout(plan)); }
        finally
        {
            CheckoutInProgress = false;
            cancelCheckout = null;
            Notify();
        }
    }

    public void CancelCheckout() => cancelCheckout?.TrySetResult();

    /// <summary>
    /// Starts a checkout bound to a local listener port and a fresh state value, opens it in the
    /// browser, and waits for the return or a cancel. The verified account is applied, or else
    /// payment polling begins.
    /// </summary>
    private async Task Checkout(StripePlan plan)
    {
        analytics.PurchaseStarted(plan.ProductId, "stripe");
        try
        {
            // The listener is disposed when Checkout returns or throws, which also ends a wait
            // that is still open.
            using var browser = new BrowserSignIn(true);
            var state = BrowserSignIn.NewVerifier();
            var link = await api.Request<StripeCheckoutLink>(HttpMethod.Post, "v1/purchases/stripe/checkout",
                new { product_id = plan.ProductId, port = browser.Port, state }, true);
            if (string.IsNullOrEmpty(link.CheckoutId)) throw new ServiceException("invalid_response");
            OpenInBrowser(link.Url);
            cancelCheckout = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
            Notify();
            var status = await WaitForCheckout(browser, state, link.CheckoutId, cancelCheckout.Task);
            // Null means the payment is still settling, so polling takes over instead of failing.
            if (status is null)
            {
                AwaitStripePayment();
                return;
            }
            if (status.Status == "expired")
            {
                Message = "Checkout ended.";
                return;
            }
            var verified = status.Account ?? throw new ServiceException("invalid_response");
            // The returned account must be the one signed in and must carry an entitlement before
            // it replaces the current one.
            if (verified.Id != Account?.Id || verified.Entitlement is null)
                throw new ServiceException("invalid_response");
            Account = verified;
            Save(state => state with { Account = verified });
            if (verified.Entitlement.Usable)
            {
                Plans.Clear();
                analytics.PurchaseSucceeded(plan.ProductId, "stripe");
                Message = "Your plan is active.";
            }
            else AwaitStripePayment();
        }
        catch (ServiceException error) when (error.Code == "plan_active")
        {
            await Refresh();
            throw;
        }
        catch (ServiceException error) when (error.Code == "purchase_pending")
        {
            await Refresh();
            if (Account?.Entitlement.Usable != true) AwaitStripePayment();
        }
        catch (Exception error)
        {
            analytics.PurchaseFailed(plan.ProductId, "stripe", error);
            throw;
        }
    }

    /// <summary>
    /// Waits for the browser to come back to the checkout listener with the state sent along, or
    /// for CancelCheckout. Returns the paid status with its account, the "expired" status, or null
    /// while payment is still settling.
    /// </summary>
    private async Task<StripeCheckoutStatus?> WaitForCheckout(
        BrowserSignIn browser, string state, string checkoutId, Task cancelled)
    {
        // stop ends the listener when the user cancels, and the cancelled receive is awaited so
        // its exception is observed.
        using var stop = new CancellationTokenSource();
        var answer = browser.Receive("/checkout", stop.Token);
        if (await Task.WhenAny(answer, cancelled) != answer)
        {
            stop.Cancel();
            try { await answer; } catch (OperationCanceledException) { }
            throw new OperationCanceledException();
        }
        // The returned state must match the value sent with the checkout request, or the callback
        // is rejected.
        if ((await answer).GetValueOrDefault("state") != state) throw new ServiceException("invalid_state");
        var status = await api.Request<StripeCheckoutStatus>(HttpMethod.Get,
            "v1/purchases/stripe/checkout/" + Uri.EscapeDataString(checkoutId), null, true);
        // Any status other than complete or expired is passed back as null, meaning the payment is
        // still pending.
        return status.Status is "complete" or "expired" ? status : null;
    }

    /// <summary>
    /// Marks a plan as awaited, opens the sync window, and brings the next account poll forward to
    /// five seconds. Refresh clears the flag once the entitlement becomes usable.
    /// </summary>
    private void AwaitStripePayment()
    {
        awaitingPlan = true;
        SyncWithStripe();
        nextAccountRefresh = Environment.TickCount64 + 5000;
        Message = "Stripe is confirming your payment. Your plan will appear here once it’s verified.";
    }

    public async Task ManageSubscription()
    {
        // Opens the billing portal, then starts the sync window so changes made there show up
        // without a restart.
        var portal = await api.Request<StripeLink>(HttpMethod.Post, "v1/purchases/stripe/portal", null, true);
        OpenInBrowser(portal.Url);
        SyncWithStripe();
        Message = "Manage your subscription in your browser. Any changes appear here by themselves.";
    }

    private void SyncWithStripe()
    {
        // Opens a 1,800,000 ms, or 30-minute, sync window with the first sync due after 30
        // seconds. PollStripe spaces later syncs 45 seconds apart.
        stripeSyncUntil = Environment.TickCount64 + 1_800_000;
        nextStripeSync = Environment.TickCount64 + 30_000;
    }

    private static void OpenInBrowser(string url)
    {
        // The URL must pass BrowserLink.IsSafe before anything is launched. Otherwise it counts as
        // an invalid server response.
        if (!BrowserLink.IsSafe(url)) throw new ServiceException("invalid_response");
        try
        {
            // Shell execution hands the URL to the desktop's default handler. The returned process
            // handle is disposed at once because it is not needed.
            Process.Start(new ProcessStartInfo(url) { UseShellExecute = true })?.Dispose();
        }
        catch (Exception error) when (error is Win32Exception or InvalidOperationException)
        {
            throw new ServiceException("browser",
                "Galvanor couldn't open your browser. Please check your default browser and try again.");
        }
    }

    /// <summary>
    /// Asks the server to sync payment state, but only inside the window and only once the next
    /// sync is due. Non-session errors are ignored, so the account refresh still runs.
    /// </summary>
    private async Task PollStripe(CancellationToken cancellation)
    {
        var now = Environment.TickCount64;
        if (now >= stripeSyncUntil || now < nextStripeSync) return;
        nextStripeSync = now + 45_000;
        try
        {
            await api.Request<Account>(HttpMethod.Post, "v1/purchases/stripe/sync", null, true, cancellation);
        }
        catch (ServiceException error) when (!error.SessionEnded) { }
    }

    private void Save(Func<SavedState, SavedState> change)
    {
        // Writes only while signed in, so a result that arrives after sign-out can't put account
        // data back into the store.
        try { if (api.SignedIn) store.Change(change); }
        catch (ServiceException) { } // Inability to save should not end use after refresh.
    }

    private void Keep(SubscriptionLink link, Subscription downloaded)
    {
        subscription = downloaded;
        Save(state => state with { Subscription = SavedSubscription.From(link, downloaded) });
    }

    /// <summary>
    /// Registers this device and downloads the subscription, keeping its locations. It does nothing
    /// while a tunnel is up, and a non-session error becomes a message instead of failing the load.
    /// </summary>
    private async Task LoadLocations(CancellationToken cancellation = default)
    {
        if (TunnelActive) return;
        var generation = accountGeneration;
        try
        {
            await Register(cancellation);
            var (link, downloaded) = await DownloadSubscription(cancellation);
            // A sign-out or account change during the download drops the result.
            if (closed || generation != accountGeneration) return;
            Keep(link, downloaded);
            if (downloaded.Locations.Count == 0) Message = new ServiceException("no_locations").Message;
        }
        catch (ServiceException error) when (!error.SessionEnded && error.Code != "device_slots_full")
        { if (closed || generation != accountGeneration) return; Message = error.Message; }
        // The list is rebuilt even after an error, so whatever subscription is held stays visible.
        ShowLocations(); Notify();
    }

    private async Task Register(CancellationToken cancellation)
    {
        // The server's device_limit is translated into device_slots_full, which Report and Admit
        // treat as a sign-in refusal.
        try { currentDevice = await RequestDevice(cancellation); }
        catch (ServiceException error) when (error.Code == "device_limit")
        { throw new ServiceException("device_slots_full", DeviceLimitText); }
        // The server's device id must parse as a GUID, because RemoveDevice builds a request path
        // from device ids.
        if (!Guid.TryParse(currentDevice.Id, out _)) throw new ServiceException("invalid_response");
        if (!devices.Any(d => d.Id == currentDevice.Id)) devices.Add(currentDevice);
        Save(state => state with { Devices = [.. devices], DeviceId = currentDevice.Id });
    }

    private Task<Device> RequestDevice(CancellationToken cancellation)
        => api.Request<Device>(HttpMethod.Post, "v1/devices",
            new { installation_id = store.State.InstallationId, device_name = "Linux PC", platform = "linux" },
            true, cancellation);

    public void SwitchAuth(string mode)
    {
        if (Busy) return;
        CancelPendingSignIn();
        // "toggle" returns to sign-in from code entry, reset or registration, and goes to
        // registration from sign-in. Any other value is used as the mode itself.
        authMode = mode == "toggle" ? HasCode || IsReset || authMode == "register" ? "login" : "register" : mode;
        challenge = null;
        Code = "";
        Message = "";
        ClearFieldErrors();
        Notify();
    }
    public void CancelEmailVerification()
    {
        if (Busy) return;
        CancelPendingSignIn();
        challenge = null;
        Code = ""; Message = "";
        ClearFieldErrors();
        Notify();
    }
    public void ClearPasswordError()
    {
        if (PasswordError.Length <= 0) return;
        PasswordError = "";
        Notify();
    }
    private void ClearFieldErrors()
    {
        EmailError = "";
        PasswordError = "";
        CodeError = "";
    }
    public bool CheckCredentials(string password)
    {
        CancelPendingSignIn();
        // Only visible fields are checked. The email is skipped while verifying a code, the code
        // is checked only once one is expected, and the password uses the sign-in rule or the
        // stricter new-password rule.
        EmailError = IsEmailVerification ? "" : CredentialRules.EmailProblem(Email) ?? "";
        CodeError = HasCode ? CredentialRules.CodeProblem(Code) ?? "" : "";
        PasswordError = !ShowPassword
            ? ""
            : authMode == "login"
                ? CredentialRules.PasswordProblem(password) ?? ""
                : CredentialRules.NewPasswordProblem(password) ?? "";
        Notify();
        return !HasEmailError && !HasPasswordError && !HasCodeError;
    }
    public async Task Authenticate(string password)
    {
        if (!CheckCredentials(password)) return;
        try { await Submit(password); }
        catch (ServiceException error)
        {
            var invalid = error.Code == "invalid_request";
            // Server errors tied to a field are shown under that field, with generic wording for
            // invalid_request. Anything else is rethrown for the caller to report.
            switch (CredentialRules.FieldFor(error.Code, HasCode))
            {
                case "email":
                    EmailError = invalid ? CredentialRules.InvalidEmail : error.Message;
                    break;
                case "password":
                    PasswordError = error.Message;
                    break;
                case "code":
                    CodeError = invalid ? CredentialRules.InvalidCode : error.Message;
                    break;
                default: throw;
            }
            Notify();
        }
    }
    /// <summary>
    /// Chooses one step from the form state: request a reset code, complete a reset, verify an
    /// emailed code, register, or sign in. The result decides the next screen.
    /// </summary>
    private async Task Submit(string password)
    {
        var normalized = Email.Trim();
        var entered = Code.Trim();
        if (IsReset)
        {
            if (challenge is null)
            {
                challenge = await api.Request<Challenge>(HttpMethod.Post, "v1/auth/password-reset/request", new { email = normalized }, false);
            }
            else
            {
                // A completed reset returns to sign-in, and the user signs in again with the new
                // password instead of being signed in automatically.
                await api.Request<bool>(HttpMethod.Post, "v1/auth/password-reset/complete",
                    new { challenge_id = challenge.ChallengeId, code = entered, new_password = password }, false);
                authMode = "login"; challenge = null; Code = "";
                Message = "Password updated. Sign in with your new password.";
            }
        }
        else if (challenge is not null)
        {
            analytics.AuthStarted("email", "signup");
            try
            {
                var session = await api.Request<Session>(
                    HttpMethod.Post, "v1/auth/verify-code",
                    new { challenge_id = challenge.ChallengeId, code = entered }, false);
                challenge = null; Code = ""; await Admit(session);
                analytics.AuthSucceeded("email", "signup");
            }
            catch (Exception error)
            {
                analytics.AuthFailed("email", "signup", error);
                throw;
            }
        }
        else if (authMode == "register")
        {
            analytics.AuthStarted("email", "signup");
            try
            {
                var registration = await api.Request<Registration>(HttpMethod.Post, "v1/auth/register", new { email = normalized, password }, false);
                // Registration returns either a session, which signs in at once, or a challenge
                // for email verification. A response with neither is invalid.
                if (registration.Session is { } session)
                {
                    await Admit(session);
                    analytics.AuthSucceeded("email", "signup");
                }
                else challenge = registration.Challenge ?? throw new ServiceException("invalid_response");
            }
            catch (Exception error)
            {
                analytics.AuthFailed("email", "signup", error);
                throw;
            }
        }
        else
        {
            analytics.AuthStarted("email", "signin");
            try
            {
                var session = await api.Request<Session>(HttpMethod.Post, "v1/auth/login", new { email = normalized, password }, false);
                await Admit(session);
                analytics.AuthSucceeded("email", "signin");
            }
            catch (Exception error)
            {
                analytics.AuthFailed("email", "signin", error);
                throw;
            }
        }
        Notify();
    }

    /// <summary>
    /// Holds one browser sign-in or link wait: the listener and timeout source it owns, the texts
    /// shown, and the generation it started under.
    /// </summary>
    private sealed class PendingBrowserAuth(
        BrowserSignIn browser, CancellationTokenSource cancellation,
        string url, string notice, string? analyticsMethod, bool isLink,
        long generation)
    {
        public BrowserSignIn Browser { get; } = browser;
        public CancellationTokenSource Cancellation { get; } = cancellation;
        public string Url { get; } = url;
        public string Notice { get; } = notice;
        public string? AnalyticsMethod { get; } = analyticsMethod;
        public bool IsLink { get; } = isLink;
        public long Generation { get; } = generation;
        public Task WaitTask { get; set; } = Task.CompletedTask;
    }

    private PendingBrowserAuth? pendingBrowserAuth;
    private Task? browserAuthTask;

    public bool WaitingForBrowser => pendingBrowserAuth is not null;
    public string BrowserAuthNotice => pendingBrowserAuth?.Notice ?? "";
    public string? BrowserAuthUrl => pendingBrowserAuth?.Url;
    public bool BrowserAuthLinkCopied { get; private set; }
    public string BrowserAuthCopyLabel => BrowserAuthLinkCopied ? "Copied" : "Copy link";
    public FluentIconSymbol BrowserAuthCopyIcon =>
        BrowserAuthLinkCopied ? FluentIconSymbol.Checkmark : FluentIconSymbol.Copy;

    /// <summary>
    /// Ends the current browser wait. Clearing the field first lets AwaitBrowserCallback see that
    /// its wait is no longer current, and the source may already be disposed by that wait's
    /// finally.
    /// </summary>
    public void CancelBrowserSignIn()
    {
        var pending = pendingBrowserAuth;
        if (pending is null) return;
        pendingBrowserAuth = null;
        BrowserAuthLinkCopied = false;
        copyResetGeneration++;
        try { pending.Cancellation.Cancel(); }
        catch (ObjectDisposedException) { }
        Notify();
    }

    /// <summary>
    /// Abandons a browser sign-in but leaves an account-link wait running.
    /// </summary>
    public void CancelPendingSignIn()
    {
        var pending = pendingBrowserAuth;
        if (pending is null || pending.IsLink) return;
        CancelBrowserSignIn();
    }

    public void ReopenBrowserSignIn()
    {
        var pending = pendingBrowserAuth;
        if (pending is null) return;
        try { OpenInBrowser(pending.Url); }
        catch (ServiceException oops)
        {
            Message = oops.Message;
            Notify();
        }
    }

    private long copyResetGeneration;

    public void MarkBrowserAuthLinkCopied()
    {
        if (pendingBrowserAuth is null) return;
        // Each copy bumps the generation, so only the last reset timer clears the "Copied" label.
        // Example: two copies one second apart keep the label until 2.5 seconds after the second.
        var copiedGeneration = ++copyResetGeneration;
        BrowserAuthLinkCopied = true;
        Notify();
        _ = ResetCopiedLabel(copiedGeneration);
    }

    private async Task ResetCopiedLabel(long generation)
    {
        try { await Task.Delay(TimeSpan.FromSeconds(2.5)); }
        catch { return; }
        if (closed || generation != copyResetGeneration || !BrowserAuthLinkCopied) return;
        BrowserAuthLinkCopied = false;
        Notify();
    }

    private void ClearPendingBrowserAuth(PendingBrowserAuth pending)
    {
        // Only the wait that is still current is cleared, so a finished old wait can't erase a
        // newer one.
        if (!ReferenceEquals(pendingBrowserAuth, pending)) return;
        pendingBrowserAuth = null;
        BrowserAuthLinkCopied = false;
        copyResetGeneration++;
        Notify();
    }

    public async Task SignInWithGoogle()
    {
        // Any earlier browser wait is cancelled first, because only one callback listener is
        // active at a time.
        CancelBrowserSignIn();
        if (!config.OffersGoogle) throw new ServiceException("google_unavailable");
        analytics.AuthStarted("google", "signin");
        BrowserSignIn? browser = null;
        try
        {
            browser = new BrowserSignIn(false);
            // The callback keeps its own reference: browser is cleared once the wait owns it.
            var listener = browser;
            var (url, state, nonce, verifier) = await PrepareGoogleAuth(browser, CancellationToken.None);
            OpenInBrowser(url);
            StartBrowserWait(browser, url, "Finish signing in with Google in your browser.",
                "google", false, "/",
                async (answer, cancellation) =>
                {
                    var code = ReadGoogleCode(answer, state);
                    await FinishBrowserAuth("google", false, async () =>
                    {
                        var token = await listener.GoogleIdToken(config, code, verifier, cancellation);
                        var session = await api.Request<Session>(HttpMethod.Post, "v1/auth/google",
                            new { id_token = token, nonce }, false, cancellation);
                        await Admit(session);
                        analytics.AuthSucceeded("google", "signin");
                        Notify();
                    });
                });
            // Once the wait owns the listener, the local is cleared so the catch below doesn't
            // dispose a listener that is still in use.
            browser = null;
        }
        catch (Exception error)
        {
            browser?.Dispose();
            // Cancellation is not counted as a failed sign-in.
            if (error is not OperationCanceledException)
                analytics.AuthFailed("google", "signin", error);
            throw;
        }
    }

    public async Task SignInWithApple()
    {
        CancelBrowserSignIn();
        analytics.AuthStarted("apple", "signin");
        BrowserSignIn? browser = null;
        try
        {
            browser = new BrowserSignIn(false);
            var (url, verifier) = await PrepareAppleAuth(browser, false, CancellationToken.None);
            OpenInBrowser(url);
            StartBrowserWait(browser, url, "Finish signing in with Apple in your browser.",
                "apple", false, "/apple",
                async (answer, cancellation) =>
                {
                    var code = ReadAppleCode(answer);
                    await FinishBrowserAuth("apple", false, async () =>
                    {
                        Session session;
                        try
                        {
                            session = await api.Request<Session>(
                                HttpMethod.Post, "v1/auth/apple/web/redeem",
                                new { code, code_verifier = verifier }, false, cancellation);
                        }
                        catch (ServiceException oops) when (oops.Code == "invalid_code")
                        {
                            // An expired or reused authorization code is shown as an expired
                            // sign-in.
                            throw new ServiceException("sign_in_expired");
                        }
                        await Admit(session);
                        analytics.AuthSucceeded("apple", "signin");
                        Notify();
                    });
                });
            browser = null;
        }
        catch (Exception error)
        {
            browser?.Dispose();
            if (error is not OperationCanceledException)
                analytics.AuthFailed("apple", "signin", error);
            throw;
        }
    }

    public async Task LinkGoogle()
    {
        CancelBrowserSignIn();
        if (!config.OffersGoogle)
            throw new ServiceException("google_unavailable");
        BrowserSignIn? browser = null;
        try
        {
            browser = new BrowserSignIn(false);
            var listener = browser;
            var (url, state, nonce, verifier) =
                await PrepareGoogleAuth(browser, CancellationToken.None);
            OpenInBrowser(url);
            StartBrowserWait(browser, url, "Finish linking Google in your browser.",
                null, true, "/",
                async (answer, cancellation) =>
                {
                    var code = ReadGoogleCode(answer, state);
                    await FinishBrowserAuth(null, true, async () =>
                    {
                        var token = await listener.GoogleIdToken(
                            config, code, verifier, cancellation);
                        var linked = await api.Request<Account>(
                            HttpMethod.Post, "v1/auth/link/google",
                            new { id_token = token, nonce }, true, cancellation);
                        // The linked account replaces the current one only if it has the same id,
                        // so a reply meant for another account is not shown here.
                        if (Account?.Id == linked.Id)
                        {
                            Account = linked;
                            Save(state => state with { Account = linked });
                        }
                        Message = "Google is linked to your Galvanor account.";
                        Notify();
                    });
                });
            browser = null;
        }
        catch
        {
            browser?.Dispose();
            throw;
        }
    }

    public async Task LinkApple()
    {
        CancelBrowserSignIn();
        BrowserSignIn? browser = null;
        try
        {
            browser = new BrowserSignIn(false);
            var (url, verifier) =
                await PrepareAppleAuth(browser, true, CancellationToken.None);
            OpenInBrowser(url);
            StartBrowserWait(browser, url, "Finish linking Apple in your browser.",
                null, true, "/apple",
                async (answer, cancellation) =>
                {
                    var code = ReadAppleCode(answer);
                    await FinishBrowserAuth(null, true, async () =>
                    {
                        try
                        {
                            await api.Request<Session>(
                                HttpMethod.Post, "v1/auth/apple/web/redeem",
                                new { code, code_verifier = verifier }, false, cancellation);
                        }
                        catch (ServiceException oops) when (oops.Code == "invalid_code")
                        {
                            throw new ServiceException("sign_in_expired");
                        }
                        // The redeem reply is not used; Refresh loads the account so its linked
                        // flags update.
                        await Refresh();
                        Message = "Apple is linked to your Galvanor account.";
                        Notify();
                    });
                });
            browser = null;
        }
        catch
        {
            browser?.Dispose();
            throw;
        }
    }

    /// <summary>
    /// Gets a one-time nonce from the server, makes a fresh state value and a code verifier, and
    /// builds the browser URL with the challenge derived from that verifier.
    /// </summary>
    private async Task<(string Url, string State, string Nonce, string Verifier)> PrepareGoogleAuth(
        BrowserSignIn browser, CancellationToken cancellation)
    {
        var nonce = (await api.Request<FederatedChallenge>(
            HttpMethod.Post, "v1/auth/federated-challenge", null, false, cancellation)).Nonce;
        var state = BrowserSignIn.NewVerifier();
        var verifier = BrowserSignIn.NewVerifier();
        var url = browser.GoogleUrl(
            config.GoogleClientId, state, nonce, BrowserSignIn.Challenge(verifier));
        return (url, state, nonce, verifier);
    }

    private async Task<(string Url, string Verifier)> PrepareAppleAuth(
        BrowserSignIn browser, bool link, CancellationToken cancellation)
    {
        var verifier = BrowserSignIn.NewVerifier();
        var start = await api.Request<WebStart>(
            HttpMethod.Post,
            link ? "v1/auth/apple/web/link/start" : "v1/auth/apple/web/start",
            new
            {
                challenge = BrowserSignIn.Challenge(verifier),
                client = "desktop",
                port = browser.Port
            }, link, cancellation);
        // The authorization URL must be absolute and on the identity provider's host before it is
        // opened.
        if (!Uri.TryCreate(start.AuthorizationUrl, UriKind.Absolute, out var uri)
            || uri.Host != "appleid.apple.com")
            throw new ServiceException("invalid_response");
        return (start.AuthorizationUrl, verifier);
    }

    private static string ReadGoogleCode(
        IReadOnlyDictionary<string, string> answer, string state)
    {
        // The state check comes first, so an error reply without the right state is rejected as
        // well. A user denial becomes a silent cancel.
        if (answer.GetValueOrDefault("state") != state)
            throw new ServiceException("invalid_state");
        if (answer.TryGetValue("error", out var error))
            throw error == "access_denied"
                ? new OperationCanceledException()
                : new ServiceException("google_failed");
        return answer.GetValueOrDefault("code") ??
            throw new ServiceException("google_failed");
    }

    private static string ReadAppleCode(
        IReadOnlyDictionary<string, string> answer)
    {
        // A "cancelled" reply becomes a silent cancel. Any other error text is raised as that
        // error's code.
        if (answer.TryGetValue("error", out var error))
            throw error == "cancelled"
                ? new OperationCanceledException()
                : new ServiceException(error);
        return answer.GetValueOrDefault("code") ??
            throw new ServiceException("invalid_response");
    }

    private void StartBrowserWait(
        BrowserSignIn browser, string url, string notice,
        string? analyticsMethod, bool isLink, string path,
        Func<IReadOnlyDictionary<string, string>, CancellationToken, Task> onAnswer)
    {
        // The wait times out after ten minutes. Its generation is captured so a reply arriving
        // after sign-out or an account change is dropped.
        var cancellation = new CancellationTokenSource(TimeSpan.FromMinutes(10));
        var pending = new PendingBrowserAuth(browser, cancellation, url, notice, analyticsMethod, isLink, accountGeneration);
        pendingBrowserAuth = pending;
        BrowserAuthLinkCopied = false;
        copyResetGeneration++;
        Notify();
        pending.WaitTask = AwaitBrowserCallback(pending, path, onAnswer);
        browserAuthTask = pending.WaitTask;
    }

    private async Task AwaitBrowserCallback(
        PendingBrowserAuth pending, string path,
        Func<IReadOnlyDictionary<string, string>, CancellationToken, Task> onAnswer)
    {
        try
        {
            IReadOnlyDictionary<string, string> answer;
            try
            {
                answer = await pending.Browser.Receive(path, pending.Cancellation.Token);
                // Replies to a wait that was cancelled or replaced, or that come after close or an
                // account change, are dropped.
                if (!ReferenceEquals(pendingBrowserAuth, pending) || closed ||
                    pending.Generation != accountGeneration)
                    return;
                ClearPendingBrowserAuth(pending);
                // A sign-in reply is dropped if someone is already signed in, and a link reply is
                // dropped if no one is.
                if (!pending.IsLink && api.SignedIn) return;
                if (pending.IsLink && !api.SignedIn) return;
                // Up to 100 waits of 100 ms, about ten seconds, for a busy action to finish,
                // because FinishBrowserAuth goes through Run, which returns at once while Busy.
                for (var waited = 0;
                    Busy && !closed && pending.Generation == accountGeneration && waited < 100;
                    waited++)
                    await Task.Delay(100);
                if (closed || pending.Generation != accountGeneration ||
                    (!pending.IsLink && api.SignedIn) || (pending.IsLink && !api.SignedIn))
                    return;
                await onAnswer(answer, CancellationToken.None);
                BrowserAuthCompleted?.Invoke();
            }
            catch (OperationCanceledException)
            {
                // This is true only while the wait was still current, meaning it was cancelled
                // before any reply. The event fires only when the reply was taken and its own
                // token wasn't cancelled, as when the browser reported a denial.
                var replaced = ReferenceEquals(pendingBrowserAuth, pending);
                ClearPendingBrowserAuth(pending);
                if (!replaced && !closed &&
                    !pending.Cancellation.IsCancellationRequested &&
                    pending.Generation == accountGeneration)
                    BrowserAuthCompleted?.Invoke();
            }
            catch (Exception error)
            {
                ClearPendingBrowserAuth(pending);
                if (closed || pending.Generation != accountGeneration) return;
                if (pending.AnalyticsMethod is { } method)
                    analytics.AuthFailed(method, "signin", error);
                await Report(error);
                BrowserAuthCompleted?.Invoke();
            }
        }
        finally
        {
            // The wait owns the listener and timeout source and disposes both however it ends.
            pending.Browser.Dispose();
            pending.Cancellation.Dispose();
        }
    }

    /// <summary>
    /// Runs the final step through Run, so Busy and error reporting apply. A failure is counted for
    /// sign-ins only; link failures and cancellations are not counted.
    /// </summary>
    private Task FinishBrowserAuth(
        string? analyticsMethod, bool isLink, Func<Task> work)
        => Run(async () =>
        {
            try { await work(); }
            catch (Exception error)
            {
                if (!isLink && analyticsMethod is not null &&
                    error is not OperationCanceledException)
                    analytics.AuthFailed(analyticsMethod, "signin", error);
                throw;
            }
        });

    /// <summary>
    /// Signs in with a session by stopping any tunnel, accepting the session, bumping the
    /// generation, and registering this device. It then loads the account, with the sign-in screen
    /// kept up throughout.
    /// </summary>
    private async Task Admit(Session session)
    {
        admitting = true;
        try
        {
            await StopActiveTunnel();
            await api.Accept(session);
            accountGeneration++;
            try { await Register(CancellationToken.None); }
            catch (ServiceException error) when (error.Code == "device_slots_full")
            {
                await RefuseSignIn();
                throw new OperationCanceledException();
            }
            catch (ServiceException error) when (!error.SessionEnded) { }
        }
        finally { admitting = false; }
        authMode = "login";
        await LoadAccount();
    }
    public async Task Resend()
    {
        // Asks for a new reset or verification code, replacing the challenge, so the old code no
        // longer matches what is submitted.
        challenge = await api.Request<Challenge>(
            HttpMethod.Post,
            IsReset ? "v1/auth/password-reset/request" : "v1/auth/request-code",
            new { email = Email.Trim() }, false);
        Code = ""; Message = "A new code was requested. Check your inbox and spam folder."; Notify();
    }

    /// <summary>
    /// Reloads the account and device list under accountRefreshGate. Check runs after each await,
    /// so a cancel, close or account change stops the update before stale data is applied.
    /// </summary>
    public async Task Refresh(CancellationToken cancellation = default)
    {
        var generation = accountGeneration;
        void Check()
        {
            cancellation.ThrowIfCancellationRequested();
            if (closed || generation != accountGeneration) throw new OperationCanceledException();
        }
        await accountRefreshGate.WaitAsync(cancellation);
        try
        {
            Check();

            var account = await api.Request<Account>(HttpMethod.Get, "v1/me", null, true, cancellation);
            Check();
            if (string.IsNullOrEmpty(account.Id) || account.Entitlement is null)
                throw new ServiceException("invalid_response");
            Account = account;
            // A plan that was awaited and is now usable ends the payment sync window and confirms
            // the plan.
            if (awaitingPlan && account.Entitlement.Usable)
            {
                awaitingPlan = false;
                stripeSyncUntil = 0;
                Message = "Your plan is active.";
            }
            if (account.Entitlement.Usable) Plans.Clear();
            Notify();

            var list = await api.Request<DeviceList>(HttpMethod.Get, "v1/devices", null, true, cancellation);
            Check();
            if (list.Devices is null) throw new ServiceException("invalid_response");
            devices.Clear();
            foreach (var device in list.Devices) devices.Add(device);
            Save(state => state with { Account = account, Devices = list.Devices });
            ShowLocations();
            // Success resets the retry backoff and schedules the next poll in 60 seconds.
            accountRetrySeconds = 60;
            nextAccountRefresh = Environment.TickCount64 + 60 * 1000;
            Notify();
        }
        finally { accountRefreshGate.Release(); }
    }

    /// <summary>
    /// Rebuilds Locations from the subscription and keeps the previous selection by id. While a
    /// tunnel is up, its location stays listed even if the subscription no longer offers it.
    /// </summary>
    private void ShowLocations()
    {
        var activeLocation = selectedLocation;
        var previous = activeLocation?.Id ?? store.State.LocationId;
        updatingLocations = true;
        try
        {
            Locations.Clear(); foreach (var item in subscription?.Locations ?? []) Locations.Add(item);
            if (TunnelActive && activeLocation is not null &&
                !Locations.Any(l => l.Id == activeLocation.Id))
                Locations.Add(activeLocation);
            // Example: the saved id is absent and no tunnel is up, so the first listed location is
            // selected. With a tunnel up, the active location is kept.
            selectedLocation = Locations.FirstOrDefault(l => l.Id == previous) ??
                (TunnelActive ? activeLocation : Locations.FirstOrDefault());
        }
        finally { updatingLocations = false; }
    }

    /// <summary>
    /// connecting is set only while ToggleTunnel runs, and refreshing drives RefreshSubscription.
    /// connectRun completes when a connect attempt ends and is awaited by ChooseLocation.
    /// </summary>
    private CancellationTokenSource? connecting, refreshing;
    private Task connectRun = Task.CompletedTask;
    private Task refreshTask = Task.CompletedTask;
    private CancellationTokenSource? accountPolling;
    private Task accountPollingTask = Task.CompletedTask;
    public Task PollAccount(bool force = false)
    {
        // Polls only when signed in, idle, not already polling, and due, unless force is set. The
        // task is returned so callers can await this poll.
        if (closed || Busy || store.CannotRead || !api.SignedIn ||
            !accountPollingTask.IsCompleted || (!force && Environment.TickCount64 < nextAccountRefresh))
            return Task.CompletedTask;
        accountPolling?.Dispose();
        accountPolling = new();
        return accountPollingTask = PollAccountCore(accountGeneration, accountPolling.Token);
    }
    /// <summary>
    /// Syncs payment state, refreshes the account, loads plans and checks the subscription
    /// download, in that order. Failures push the next poll back by a doubling delay.
    /// </summary>
    private async Task PollAccountCore(long generation, CancellationToken cancellation)
    {
        try
        {
            await PollStripe(cancellation);
            await Refresh(cancellation);
            await LoadPlans(cancellation);
            await PollSubscription(generation, cancellation);
        }
        catch (OperationCanceledException) { }
        catch (Exception error)
        {
            if (closed || cancellation.IsCancellationRequested || generation != accountGeneration) return;
            // Example: the first failure waits 60 s, then 120, 240 and 300, where the delay stays.
            nextAccountRefresh = Environment.TickCount64 + accountRetrySeconds * 1000;
            accountRetrySeconds = Math.Min(accountRetrySeconds * 2, 300);
            // An ended session clears all account data at once, so the UI returns to sign-in with
            // the server's message.
            if (error is ServiceException { SessionEnded: true })
            {
                CancelBrowserSignIn();
                accountGeneration++;
                await StopActiveTunnel();
                Account = null; currentDevice = null; subscription = null;
                devices.Clear(); locations.Clear();
                Message = error.Message; Notify();
            }
        }
    }
    private async Task PollSubscription(long generation, CancellationToken cancellation)
    {
        // Skipped while a tunnel is up or when the saved state doesn't call for a new download for
        // these devices.
        if (TunnelActive || !store.State.PollDownloads(devices, DateTimeOffset.UtcNow)) return;
        var (link, downloaded) = await DownloadSubscription(cancellation);
        cancellation.ThrowIfCancellationRequested();
        if (closed || generation != accountGeneration || TunnelActive) return;
        Keep(link, downloaded); ShowLocations(); Notify();
    }
    /// <summary>
    /// Cancels and awaits the running poll, so a user action never overlaps a poll that writes the
    /// same state.
    /// </summary>
    private async Task CancelAccountPolling()
    {
        accountPolling?.Cancel();
        if (accountPollingTask is not null) await accountPollingTask;
    }

    /// <summary>
    /// Disconnects an active tunnel. Otherwise it refreshes the account, checks access, registers
    /// the device, downloads the subscription and resolves the traffic rules before connecting. The
    /// refresh loop then starts.
    /// </summary>
    public async Task ToggleTunnel()
    {
        if (TunnelActive) { await RestoreInternet(); return; }
        if (Busy || Account is null) return;
        var cancellation = new CancellationTokenSource();
        connecting = cancellation;
        var finished = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        // connectRun completes in finally however the attempt ends, so ChooseLocation can wait for
        // it.
        connectRun = finished.Task;
        Busy = true; Message = ""; Notify();
        try
        {
            await CancelAccountPolling();
            await Refresh(cancellation.Token);
            // A current plan that is not yet usable is reported as a pending renewal, and no
            // entitlement at all shows the paywall.
            if (Account?.Entitlement is { Usable: false, ShowsCurrentPlan: true })
            {
                throw new ServiceException("renewal_pending");
            }
            if (Account?.Entitlement.Usable != true)
            {
                analytics.PaywallViewed("connect");
                throw new ServiceException("entitlement_required");
            }
            var location = selectedLocation ?? throw new ServiceException("input", "No locations are available yet. Try refreshing your account.");
            await Register(cancellation.Token);
            var (link, downloaded) = await DownloadSubscription(cancellation.Token);
            cancellation.Token.ThrowIfCancellationRequested();
            Keep(link, downloaded);
            if (downloaded.Locations.Count == 0) throw new ServiceException("no_locations");
            // The selection must still be in the fresh download. Otherwise the connect fails
            // without falling back to another location.
            location = downloaded.Locations.FirstOrDefault(l => l.Id == location.Id)
                       ?? throw new ServiceException("location_unavailable");
            selectedLocation = location;
            try
            {
                ForgetUninstalledApps(await InstalledApps.Files());
            }
            catch (Exception error) when (
                error is not OperationCanceledException)
            {
                // Split tunneling simply stays as it is.
            }
            var trafficRules = TrafficRules;
            var trafficRequest = await ResolveTrafficRequest(
                trafficRules, cancellation.Token);
            // The rules used for this connection are kept so TrafficChangesPending can compare
            // them with later edits.
            connectedTrafficRules = trafficRules;
            activeLocationCode = location.CountryCode;
            disconnectReason = "user";
            connectAttemptStartedMs = Environment.TickCount64;
            analytics.VpnConnectRequested(activeLocationCode, ConnectAutomatically, trafficRules.Mode);
            await tunnel.Connect(Server(location, downloaded), trafficRequest,
                ConnectAutomatically, cancellation.Token);
            cancellation.Token.ThrowIfCancellationRequested();
            refreshing?.Cancel();
            refreshing = new();
            // Starts the loop that refreshes the subscription for this connection, replacing any
            // older loop.
            refreshTask = RefreshSubscription(location, downloaded.RefreshAfter(link), refreshing.Token);
        }
        catch (OperationCanceledException) { }
        catch (Exception error) { await Report(error); }
        finally
        {
            // connecting is cleared only if it still points at this attempt, and Busy, the list
            // and connectRun are always released.
            if (ReferenceEquals(connecting, cancellation)) connecting = null;
            cancellation.Dispose(); Busy = false; ShowLocations(); Notify(); finished.TrySetResult();
        }
    }

    private async Task<(SubscriptionLink Link, Subscription Subscription)> DownloadSubscription(
        CancellationToken cancellation)
    {
        var link = await api.Request<SubscriptionLink>(HttpMethod.Get, "v1/subscription", null, true, cancellation);
        // The download is bound to this installation's id.
        var downloaded = await api.Download(link, store.State.InstallationId, cancellation);
        return (link, downloaded);
    }

    private static TunnelServer Server(Location location, Subscription downloaded) =>
        new(location.Id, downloaded.Content);

    /// <summary>
    /// Refreshes the subscription while connected, pushing new server details to the tunnel. Lost
    /// access turns the tunnel off, and other failures retry with a growing delay.
    /// </summary>
    private async Task RefreshSubscription(Location location, TimeSpan interval, CancellationToken cancellation)
    {
        var generation = accountGeneration;
        try
        {
            var delay = interval; var retry = TimeSpan.FromSeconds(30);
            while (!cancellation.IsCancellationRequested)
            {
                await Task.Delay(delay, cancellation);
                try
                {
                    var (link, downloaded) = await DownloadSubscription(cancellation);
                    cancellation.ThrowIfCancellationRequested();
                    // A result arriving after an account change turns the tunnel off, because the
                    // connection belongs to the old account.
                    if (closed || generation != accountGeneration)
                    {
                        await TurnOffTunnel();
                        return;
                    }
                    Keep(link, downloaded);
                    ShowLocations();
                    Notify();
                    // A location that is no longer offered keeps its current connection, and the
                    // user is asked to pick another.
                    if (!downloaded.Offers(location))
                    {
                        Message = "Your location is no longer offered. Choose another location.";
                        Notify();
                    }
                    else await tunnel.Refresh(Server(location, downloaded), cancellation);
                    delay = interval = downloaded.RefreshAfter(link); retry = TimeSpan.FromSeconds(30);
                }
                catch (OperationCanceledException) { throw; }
                catch (ServiceException error) when (error.AccessEnded)
                {
                    await TurnOffTunnel();
                    await Report(error);
                    return;
                }
                catch (Exception error)
                {
                    // Failures after the tunnel went down end the loop.
                    if (!TunnelActive) return;
                    if (error is ServiceException { Code: "device_limit" or "device_id_rejected" or "invalid_configuration" } oops)
                    {
                        Message = oops.Message; Notify();
                    }
                    // Retries start at 30 s and double up to 30 minutes, but never wait longer
                    // than the normal interval. Example: with a 10-minute interval, waits are 30
                    // s, 60 s, 120 s, 240 s, 480 s, then 600 s.
                    delay = retry < interval ? retry : interval;
                    retry = retry * 2 < TimeSpan.FromMinutes(30) ? retry * 2 : TimeSpan.FromMinutes(30);
                }
            }
        }
        catch (OperationCanceledException) { }
    }

    public async Task RestoreInternet(bool showNotice = true)
    {
        // Cancelling connecting and refreshing stops a starting connect and the refresh loop
        // before the tunnel is told to disconnect.
        disconnects++; // Invalidate any connection that is still starting.
        connecting?.Cancel(); refreshing?.Cancel();
        await tunnel.Disconnect();
        if (showNotice)
        {
            Message = "Disconnected. Normal internet access is restored.";
            Notify();
        }
    }
    public async Task RemoveDevice(Device device)
    {
        // The id must parse as a GUID before it goes into the request path.
        if (!Guid.TryParse(device.Id, out _)) throw new ServiceException("invalid_response");
        var isOwn = currentDevice?.Id == device.Id;
        // Removing this device first brings its tunnel down, then forgets the local device record.
        if (isOwn && TunnelActive) await RestoreInternet();
        await api.Request<bool>(HttpMethod.Delete, "v1/devices/" + device.Id, null, true);
        analytics.DeviceRemoved(isOwn);
        if (isOwn) currentDevice = null;
        await Refresh();
    }
    public async Task ChangePassword(string currentPassword, string newPassword)
    {
        await api.Request<bool>(HttpMethod.Post, "v1/auth/password-change", new { current_password = currentPassword, new_password = newPassword }, true);
        Message = "Your password has been updated."; Notify();
    }
    public async Task SignOut()
    {
        CancelBrowserSignIn();
        disconnectReason = "sign_out";
        // The generation bump comes before the awaits, so every flow still running drops its
        // result.
        accountGeneration++;
        awaitingPlan = false;
        stripeSyncUntil = 0;
        Plans.Clear();
        if (TunnelActive || TunnelClient.RecoveryNeeded) await RestoreInternet();
        refreshing?.Cancel();
        // Logout gets at most eight seconds, so sign-out can't hang on the network.
        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(8));
        await api.Logout(timeout.Token);
        analytics.SignedOut();
        Account = null;
        currentDevice = null; subscription = null;
        devices.Clear(); locations.Clear(); selectedLocation = null; authMode = "login"; Message = "Signed out."; Notify();
    }
    public async Task DeleteAccount()
    {
        // The tunnel is restored before deletion. SignOut then clears local state, and the final
        // message replaces the "Signed out." one.
        if (TunnelActive || TunnelClient.RecoveryNeeded) await RestoreInternet();
        await api.Request<bool>(HttpMethod.Delete, "v1/me", null, true);
        analytics.AccountDeleted();
        await SignOut();
        Message = "Your account was deleted. A Stripe subscription ended with it; Apple and Google subscriptions must be canceled separately.";
        Notify();
    }
    private async Task RefuseSignIn()
    {
        // A device-slot refusal is a sign-in failure, not an expired
        // account: say why in the sign-in form.
        CancelBrowserSignIn();
        // Clears all account state like SignOut but leaves the tunnel alone and shows no message,
        // and sets the flag the sign-in form reads.
        analytics.DeviceLimitReached();
        accountGeneration++;
        awaitingPlan = false;
        stripeSyncUntil = 0;
        Plans.Clear();
        refreshing?.Cancel();
        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(8));
        await api.Logout(timeout.Token);
        Account = null;
        currentDevice = null; subscription = null;
        devices.Clear(); locations.Clear(); selectedLocation = null;
        authMode = "login"; challenge = null; Code = "";
        ClearFieldErrors(); Message = "";
        deviceLimitRefused = true; Notify();
    }

    /// <summary>
    /// Clears the saved store, for when it can't be read, and turns off any tunnel first.
    /// </summary>
    public async Task ResetSavedSignIn()
    {
        CancelBrowserSignIn();
        accountGeneration++;
        if (TunnelActive || TunnelClient.RecoveryNeeded) await RestoreInternet();
        store.Reset();
        Account = null; subscription = null; authMode = "login"; Notify();
    }
    /// <summary>
    /// Runs a user action with Busy set and polling stopped. A call made while busy is ignored,
    /// cancellations stay silent, and other errors go to Report.
    /// </summary>
    public async Task Run(Func<Task> action)
    {
        if (Busy) return;
        Busy = true; Message = ""; Notify();
        try { await CancelAccountPolling(); await action(); }
        catch (OperationCanceledException) { }
        catch (Exception error) { await Report(error); }
        finally { Busy = false; Notify(); }
    }

    private bool firstLoad;

    /// <summary>
    /// Shows an error and handles two cases. Full device slots refuse the sign-in, and an ended
    /// session stops the tunnel and clears the account.
    /// </summary>
    public async Task Report(Exception error)
    {
        if (error is ServiceException { Code: "device_slots_full" })
        {
            await RefuseSignIn(); return;
        }
        Message = error is ServiceException oops ? oops.Message : "We could not complete that action. Please try again.";
        if (error is ServiceException { SessionEnded: true })
        {
            CancelBrowserSignIn();
            accountGeneration++;
            await StopActiveTunnel();
            Account = null; currentDevice = null; subscription = null;
            devices.Clear(); locations.Clear();
        }
        Notify();
    }

    /// <summary>
    /// Bumps disconnects and cancels the connect and refresh before turning off a tunnel that is up
    /// or starting.
    /// </summary>
    private async Task StopActiveTunnel()
    {
        disconnects++;
        connecting?.Cancel();
        refreshing?.Cancel();
        if (tunnelState is "connecting" or "connected" or "reconnecting")
            await TurnOffTunnel();
    }
    /// <summary>
    /// Disconnect errors are ignored, because callers run it while the account state is already
    /// being torn down.
    /// </summary>
    private async Task TurnOffTunnel()
    {
        try { await tunnel.Disconnect(); }
        catch { }
    }

    private void OnTunnel(TunnelEvent value)
    {
        // Events that arrive after close are ignored.
        if (closed) return;
        var previous = tunnelState;
        tunnelState = value.State;
        if (value.State == "connected")
        {
            // Timing and analytics run only on the change into connected, so repeated connected
            // events don't log twice. connectedAt keeps the first time.
            if (previous != "connected")
            {
                var ms = connectAttemptStartedMs > 0 ? Environment.TickCount64 - connectAttemptStartedMs : 0;
                connectAttemptStartedMs = 0;
                analytics.VpnConnected(activeLocationCode, ms,
                    (connectedTrafficRules ?? TrafficRules).Mode);
            }
            connectedAt ??= DateTimeOffset.UtcNow;
        }
        if (value.State == "disconnected")
        {
            // Duration is logged only when the tunnel had actually connected, and negative clock
            // drift counts as zero.
            if (previous == "connected" && connectedAt is { } start)
            {
                var seconds = Math.Max(0L, (long)(DateTimeOffset.UtcNow - start).TotalSeconds);
                analytics.VpnDisconnected(activeLocationCode, seconds, disconnectReason);
            }
            connectedAt = null;
            refreshing?.Cancel();
            // Outside a switch, the next poll is made due at once and the list is rebuilt, because
            // a dropped tunnel may have been hiding account changes.
            if (switchingTo is null)
            {
                // Reconcile account state at once, even within cooldown.
                nextAccountRefresh = 0;
                ShowLocations();
            }
        }
        // A blocked tunnel ends the timed attempt, stops the refresh loop, and shows the engine's
        // failure text for its code.
        if (value.State == "blocked")
        {
            connectAttemptStartedMs = 0;
            analytics.VpnConnectFailed(activeLocationCode, "engine");
            refreshing?.Cancel();
            Message = TunnelClient.Failure(value.Code).Message;
        }
        Notify();
    }

    public void Tick()
    {
        // Starts an automatic update check once one is scheduled and due, then notifies every tick
        // so the connected timer refreshes.
        if (!closed && config.HasUpdater && !UpdateInProgress &&
            nextAutoUpdateCheck > 0 && Environment.TickCount64 >= nextAutoUpdateCheck)
            _ = CheckForUpdates(false);
        Notify();
    }

    private async Task ScheduleInitialUpdateCheck()
    {
        try
        {
            // The first check runs five seconds after launch. Any failure is swallowed so startup
            // continues.
            await Task.Delay(TimeSpan.FromSeconds(5));
            if (!closed) await CheckForUpdates(false);
        }
        catch { /* Launch is not blocked by the update service. */ }
    }

    public void DismissUpdateBanner()
    {
        if (updateDownloading || updateInstalling) return;
        updateBannerDismissed = true;
        Notify();
    }

    public void CancelUpdateDownload() => updateDownloadCts?.Cancel();

    /// <summary>
    /// Checks for an update and schedules the next automatic check six hours out whether it
    /// succeeds or fails. Only manual checks show notes and log failures.
    /// </summary>
    public async Task CheckForUpdates(bool manual)
    {
        if (closed || UpdateInProgress) return;
        if (!config.HasUpdater)
        {
            if (manual)
            {
                updateNote = "Automatic updates aren't enabled in this build.";
                Notify();
            }
            return;
        }
        updateChecking = true;
        if (manual) updateNote = "";
        Notify();
        try
        {
            var found = await updater.CheckAsync();
            if (closed) return;
            nextAutoUpdateCheck = Environment.TickCount64 +
                (long)TimeSpan.FromHours(6).TotalMilliseconds;
            if (found is not null)
            {
                // A newer version, or any manual check, brings a dismissed banner back, but the
                // same version found again stays dismissed.
                var isNewVersion = availableUpdate is null ||
                                   found.Version > availableUpdate.Version;
                availableUpdate = found;
                if (isNewVersion || manual) updateBannerDismissed = false;
                updateNote = "";
                analytics.AppUpdateAvailable(found.Version.ToString(),
                    manual ? "manual" : "auto");
            }
            else
            {
                availableUpdate = null;
                updateNote = manual ? "You're on the latest version." : "";
            }
        }
        catch (UpdateException oops)
        {
            // Wait before asking again instead of every tick.
            nextAutoUpdateCheck = Environment.TickCount64 +
                (long)TimeSpan.FromHours(6).TotalMilliseconds;
            if (manual)
            {
                updateNote = oops.Message;
                analytics.AppUpdateFailed("", oops.Stage, oops.Code);
            }
        }
        catch (Exception unexpected)
        {
            nextAutoUpdateCheck = Environment.TickCount64 +
                (long)TimeSpan.FromHours(6).TotalMilliseconds;
            if (manual)
            {
                updateNote = "Could not check for updates. Please try again.";
                analytics.AppUpdateFailed(
                    "", "check", AnalyticsService.Categorize(unexpected));
            }
        }
        finally
        {
            updateChecking = false;
            Notify();
        }
    }

    /// <summary>
    /// Downloads the update with progress, then disconnects any tunnel and installs. The installer
    /// takes over and the app relaunches, and each failure resets the phase flags and shows a note.
    /// </summary>
    public async Task InstallAvailableUpdate()
    {
        if (closed || availableUpdate is not { } target || UpdateInProgress) return;
        updateDownloading = true;
        updateProgress = 0;
        updateNote = "";
        updateBannerDismissed = false;
        updateDownloadCts?.Dispose();
        updateDownloadCts = new CancellationTokenSource();
        analytics.AppUpdateStarted(target.Version.ToString(), target.Artifact.Format);
        Notify();

        string packagePath;
        try
        {
            // Progress reports go through Progress, which posts to the context it was created on,
            // so the bound percentage updates there.
            var progress = new Progress<double>(ratio =>
            {
                updateProgress = ratio;
                Notify();
            });
            packagePath = await updater.DownloadAsync(
                target, progress, updateDownloadCts.Token);
        }
        catch (OperationCanceledException)
        {
            updateDownloading = false;
            updateProgress = 0;
            updateNote = "Update download cancelled.";
            Notify();
            return;
        }
        catch (UpdateException oops)
        {
            updateDownloading = false;
            updateProgress = 0;
            updateNote = oops.Message;
            Message = oops.Message;
            analytics.AppUpdateFailed(target.Version.ToString(), oops.Stage, oops.Code);
            Notify();
            return;
        }
        catch (Exception unexpected)
        {
            updateDownloading = false;
            updateProgress = 0;
            updateNote = "The update download failed. Please try again.";
            Message = updateNote;
            analytics.AppUpdateFailed(
                target.Version.ToString(), "download",
                AnalyticsService.Categorize(unexpected));
            Notify();
            return;
        }

        updateDownloading = false;
        updateInstalling = true;
        Notify();
        try
        {
            // Installing needs the tunnel down. The disconnect gets about five seconds, as in
            // ChooseLocation, and the install is refused if the tunnel stays up.
            if (TunnelActive || TunnelClient.RecoveryNeeded)
            {
                disconnectReason = "app_update";
                await RestoreInternet(false);
                for (var waited = 0; TunnelActive && waited < 50; waited++)
                    await Task.Delay(100);
                if (TunnelActive || TunnelClient.RecoveryNeeded)
                    throw new UpdateException(
                        "install", "tunnel_active",
                        "Disconnect the VPN before installing the update.");
            }
            await AppUpdater.InstallPackageAsync(packagePath, target.Artifact);
            analytics.AppUpdateLaunched(target.Version.ToString(), target.Artifact.Format);
            // Analytics are flushed before the relaunch, so the launch event isn't lost when the
            // process exits.
            await analytics.FlushAsync();
            AppUpdater.RelaunchAfterUpdate();
            UpdateInstallerLaunched?.Invoke();
        }
        catch (UpdateException oops)
        {
            updateInstalling = false;
            updateNote = oops.Message;
            Message = oops.Message;
            analytics.AppUpdateFailed(target.Version.ToString(), oops.Stage, oops.Code);
            Notify();
        }
        catch (Exception unexpected)
        {
            updateInstalling = false;
            updateNote = "Could not install the update. You can download it from " +
                         "galvanor.net/yolkavpn/linux.";
            Message = updateNote;
            analytics.AppUpdateFailed(
                target.Version.ToString(), "install",
                AnalyticsService.Categorize(unexpected));
            Notify();
        }
    }

    /// <summary>
    /// An empty property name tells bindings that every property changed, so each one re-reads
    /// after any update.
    /// </summary>
    private void Notify([CallerMemberName] string? name = null) 
        => PropertyChanged?.Invoke(this, new(""));

    public async ValueTask DisposeAsync()
    {
        // closed is set first so every callback and loop stops acting. Work is then cancelled and
        // awaited before the services it uses are disposed.
        closed = true;
        CancelBrowserSignIn();
        updateDownloadCts?.Cancel();
        connecting?.Cancel();
        refreshing?.Cancel();
        await CancelAccountPolling();
        if (browserAuthTask is not null)
            try { await browserAuthTask; } catch { }
        if (refreshTask is not null) try { await refreshTask; } catch { }
        await analytics.FlushAsync();
        await analytics.DisposeAsync();
        await tunnel.DisposeAsync();
        api.Dispose();
        updater.Dispose();
        updateDownloadCts?.Dispose();
        refreshing?.Dispose();
        accountPolling?.Dispose();
    }
}
