using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Markup.Xaml;
using Avalonia.Styling;
using Avalonia.Threading;
using System.Net.Http;
using System.Net.Http.Json;
using System.Net.Sockets;
using System.Text.Json;

namespace Galvanor;

public partial class App : Application
{
    private GalvanorHostProcess? _host;
    private GalvanorHostProcess? _autoStartHost;
    private GalvanorHostClient? _externalHost;
    private GalvanorApp? _app;
    private TrayIcon? _tray;
    private NativeMenuItem? _trayToggle;
    private NativeMenuItem? _trayConnect;
    private NativeMenuItem? _traySettings;

    public override void Initialize()
    {
        AvaloniaXamlLoader.Load(this);
    }

    public override void OnFrameworkInitializationCompleted()
    {
        if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime lifetime)
        {
            var owner = new GalvanorApp();
            lifetime.MainWindow = owner.window;
            // Closing the main window does not end the process. The app quits only through an
            // explicit Shutdown, such as the tray's quit item.
            lifetime.ShutdownMode = ShutdownMode.OnExplicitShutdown;
            _app = owner;
            CreateTray(owner);
            lifetime.ShutdownRequested += OnShutdownRequested;
            // A startup command is parsed only when arguments were given.
            if (lifetime.Args?.Length > 0)
                owner.window.ApplyStartupCommand(GalvanorStartupCommand.Parse(lifetime.Args));
            if (GalvanorStartup.IsMinimized(lifetime.Args))
                _ = Dispatcher.UIThread.InvokeAsync(owner.window.HideToTray);
            // Not awaited, so the window appears before the helper is configured.
            _ = ConfigureHostAsync(owner);
        }

        base.OnFrameworkInitializationCompleted();
    }

    private void OnShutdownRequested(object? sender, ShutdownRequestedEventArgs e)
    {
        // With no helper handles, shutdown proceeds normally.
        if (_host == null && _externalHost == null && _autoStartHost == null)
            return;

        // Shutdown is held back while any helper handle exists so helpers stop first;
        // ShutdownAsync calls Shutdown itself once they have.
        e.Cancel = true;
        _ = ShutdownAsync((IClassicDesktopStyleApplicationLifetime)sender!);
    }

    private async Task ShutdownAsync(IClassicDesktopStyleApplicationLifetime lifetime)
    {
        var stopped = false;
        if (_host != null)
            stopped = (await _host.StopAsync()).Success;
        if (_autoStartHost != null)
            await _autoStartHost.StopAsync();
        if (_externalHost != null)
        {
            var externalRoot = await _externalHost.TryShutdownAsync(TimeSpan.FromSeconds(10));
            // This exact reply means no root helper was running, so it counts as stopped. The
            // match is ordinal, so any change to the wording makes it a failure.
            stopped |= externalRoot.Success || string.Equals(externalRoot.Error, "root There is no galvanor-root.", StringComparison.Ordinal);
        }
        // Protected runtime files are removed only when a stop was confirmed. The removal runs on
        // a worker thread to keep the UI responsive.
        if (stopped && _host != null)
            await Task.Run(() => GalvanorHostProcess.RemoveProtectedRuntime(_host.Paths));
        // The tray is hidden and disposed on the UI thread before the lifetime ends.
        await Dispatcher.UIThread.InvokeAsync(() =>
        {
            if (_tray != null)
            {
                _tray.IsVisible = false;
                _tray.Dispose();
                _tray = null;
            }
            lifetime.Shutdown();
        });
    }

    private async Task ConfigureHostAsync(GalvanorApp owner)
    {
        var loggedIn = await owner.getStoredUserDataAsync();
        var settings = await owner.getsettings();
        var install = GalvanorHostInstaller.Detect();
        if (!install.Installed)
            await InstallBundledHostIfPresentAsync();
        GalvanorHostProcess? fallback = null;
        try
        {
            _host = GalvanorHostProcess.Discover();
        }
        catch (GalvanorException ex)
        {
            // The discovery error is shown only when no install was detected.
            if (!install.Installed)
                owner.window.SetSetting("app", ex.Message);
            fallback = GalvanorHostProcess.TryDiscoverAutoStart();
            if (fallback == null) return;
            _host = fallback;
        }
        // The user is passed for connecting only if a profile exists, no login is needed and
        // automatic connect is on. Otherwise it gets null.
        _host.SetConnectUser(loggedIn is { hasProfile: true } && !loggedIn.needsLogin
            && settings is { automaticConnect: true } ? loggedIn.user : null);
        // A null fallback means Discover succeeded. A non-null one means _host is the auto-start
        // helper and an already running root is tried next.
        if (fallback == null)
        {
            // Runs concurrently with the rest of this method and is not awaited.
            _ = EnableAutoStartHostAsync(owner, install.Installed);
            if (install.Installed)
            {
                // When the helper is installed, it is reached through its control socket instead
                // of being started directly.
                var bridge = await _host.TryStartAsync(_host.Paths.ControlSocket);
                if (!bridge.Success)
                {
                    owner.window.SetSetting("app", GalvanorResources.HostUnavailable);
                    return;
                }
                await _host.WaitForConnectionAsync(TimeSpan.FromSeconds(3), null);
                if (!owner.window.SelectStoredProfile())
                    await owner.window.ShowLocationsForFirstUseAsync();
                return;
            }
            var root = await _host.TryStartAsync(attachTimeout: TimeSpan.FromMilliseconds(500));
            if (!root.Success)
            {
                owner.window.SetSetting("app", root.Error
                    ?? GalvanorResources.DaemonOffline);
                return;
            }
            await _host.WaitForConnectionAsync(TimeSpan.FromSeconds(3), null);
            if (!owner.window.SelectStoredProfile())
                await owner.window.ShowLocationsForFirstUseAsync();
            return;
        }
        try
        {
            _externalHost = await GalvanorHostClient.TryConnectAsync(_host.Paths);
            if (_externalHost == null)
            {
                fallback.Dispose();
                var bridge = await _host.TryStartAsync(_host.Paths.ControlSocket);
                if (!bridge.Success)
                {
                    owner.window.SetSetting("app", GalvanorResources.HostUnavailable);
                    _ = EnableAutoStartHostAsync(owner);
                    return;
                }
                await _host.WaitForConnectionAsync(TimeSpan.FromSeconds(3), null);
                if (!owner.window.SelectStoredProfile())
                    await owner.window.ShowLocationsForFirstUseAsync();
                _ = EnableAutoStartHostAsync(owner);
                return;
            }
            await _externalHost.SendAsync(new
            {
                id = 1,
                method = "status.get"
            });
            using var bootstrap = await _externalHost.SendAsync(new
            {
                id = 2,
                method = "bootstrap.get"
            });
            // Connected means "running" and "connected" are both true. A null activeLocation shows
            // as the automatic location.
            var status = bootstrap.RootElement.GetProperty("result").GetProperty("status");
            GalvanorConnection connection = new(
                status.GetProperty("running").GetBoolean() && status.GetProperty("connected").GetBoolean(),
                "root",
                status.GetProperty("running").GetBoolean() && status.GetProperty("connected").GetBoolean()
                    ? GalvanorResources.Connected : GalvanorResources.Disconnected,
                status.GetProperty("activeLocation").GetString() ?? GalvanorResources.AutomaticLocation);
            var buildElement = bootstrap.RootElement.GetProperty("result").GetProperty("build");
            // Gives "<id> commit <commit>", e.g. id "7" and commit "ab12" yield "7 commit ab12".
            var build = buildElement.GetProperty("id").GetString() + " commit " + buildElement.GetProperty("commit").GetString();
            owner.window.ApplyHostStatus(connection, build);
            // A signed-in user without automatic connect is asked to press connect.
            if (loggedIn is { hasProfile: true } && !loggedIn.needsLogin && settings is not { automaticConnect: true })
                owner.window.SetSetting("locations", GalvanorResources.PressConnectPerformFull0d0af);
            if (!owner.window.SelectStoredProfile())
                await owner.window.ShowLocationsForFirstUseAsync();
            // Repair and event listening happen only when the root reports an active connection.
            if (status.GetProperty("running").GetBoolean() && status.GetProperty("connected").GetBoolean())
            {
                var repair = await _externalHost.SendAsync(new
                {
                    id = 3,
                    method = "vpn.repair"
                });
                _ = _externalHost.WaitForEventsAsync(OnExternalHostEvent);
            }
            fallback.Dispose();
        }
        catch (JsonException ex)
        {
            fallback.Dispose();
            if (!install.Installed)
            {
                owner.window.SetSetting("app", GalvanorResources.HostUnavailable);
                return;
            }
            var bridge = await _host.TryStartAsync(_host.Paths.ControlSocket);
            if (!bridge.Success)
            {
                owner.window.SetSetting("app", GalvanorResources.HostUnavailable);
                return;
            }
            await _host.WaitForConnectionAsync(TimeSpan.FromSeconds(3), null);
            if (!owner.window.SelectStoredProfile())
                await owner.window.ShowLocationsForFirstUseAsync();
            return;
        }
        catch (GalvanorException ex) when (ex.Message.Contains(GalvanorResources.RootIpcUntrusted0996b, StringComparison.Ordinal))
        {
            fallback.Dispose();
            owner.window.SetSetting("app", GalvanorResources.LocalApplicationProtected);
            return;
        }
        catch (GalvanorException ex) when (ex.Message.Contains("Incompatible root API", StringComparison.Ordinal)
            && !ex.Message.Contains("repair"))
        {
            await _externalHost!.TryShutdownAsync(TimeSpan.FromSeconds(10));
            owner.window.SetSetting("app", GalvanorResources.RootReconnecting);
            var retry = await _host.TryStartAsync(attachTimeout: TimeSpan.FromMilliseconds(500));
            if (!retry.Success)
            {
                owner.window.SetSetting("app", retry.Error ?? GalvanorResources.RootReconnecting);
                return;
            }
            await _host.WaitForConnectionAsync(TimeSpan.FromSeconds(3), null);
            if (!owner.window.SelectStoredProfile())
                await owner.window.ShowLocationsForFirstUseAsync();
            return;
        }
        catch (Exception ex) when (ex is GalvanorException or SocketException or IOException or OperationCanceledException)
        {
            if (_externalHost != null)
                await _externalHost.TryShutdownAsync(TimeSpan.FromSeconds(10));
            var fresh = await _host.TryStartAsync(attachTimeout: TimeSpan.FromMilliseconds(500));
            if (!fresh.Success)
            {
                _host.Dispose();
                _host = fallback;
                owner.window.SetSetting("app", fresh.Error ?? GalvanorResources.DaemonOffline);
                return;
            }
            await _host.WaitForConnectionAsync(TimeSpan.FromSeconds(3), null);
            if (!owner.window.SelectStoredProfile())
                await owner.window.ShowLocationsForFirstUseAsync();
        }
    }

    /// <summary>
    /// Install failures are swallowed here, and Discover then decides how to proceed.
    /// </summary>
    private async Task InstallBundledHostIfPresentAsync()
    {
        try
        {
            await GalvanorHostInstaller.InstallBundledIfPresentAsync();
        }
        catch (Exception ex) when (ex is GalvanorException or InvalidOperationException or IOException
            or UnauthorizedAccessException or OperationCanceledException)
        {
        }
    }

    /// <summary>
    /// installedPrivileges only chooses which message is shown when starting fails.
    /// </summary>
    private async Task EnableAutoStartHostAsync(GalvanorApp owner, bool installedPrivileges = false)
    {
        try
        {
            var installed = GalvanorHostInstaller.Detect();
            // An installed service that is not running is started before discovery.
            if (installed.Installed && !installed.ServiceRunning)
                await GalvanorHostInstaller.EnsureCurrentServiceRunningAsync();
            // A configured root command means a service helper is used. Otherwise the
            // path-discovered helper is started.
            if (installed.RootCommand is { Length: > 0 })
            {
                try
                {
                    _autoStartHost = GalvanorHostProcess.Discover();
                }
                catch (GalvanorException ex)
                {
                    _autoStartHost = GalvanorHostProcess.TryDiscoverAutoStart();
                    if (_autoStartHost == null)
                    {
                        owner.window.SetSetting("app", ex.Message);
                        return;
                    }
                }
                await _autoStartHost.TryStartAsync();
                // With no external root, this waits for the stored location.
                if (_externalHost == null)
                {
                    var profiles = HostConfiguration.Profiles();
                    string? location = null;
                    // The location comes from "active" when it is a string. Otherwise it comes
                    // from the older "server" object's "id".
                    if (profiles.TryGetProperty("active", out var active) && active.ValueKind == JsonValueKind.String)
                        location = active.GetString();
                    if (string.IsNullOrEmpty(location)
                        && profiles.TryGetProperty("server", out var legacy)
                        && legacy.ValueKind == JsonValueKind.Object
                        && legacy.TryGetProperty("id", out var identity))
                        location = identity.GetString();
                    await _autoStartHost.WaitForConnectionAsync(TimeSpan.FromSeconds(3), location);
                }
                return;
            }
            // An existing _host is reused and is never replaced here.
            _host ??= GalvanorHostProcess.TryDiscoverAutoStart();
            if (_host == null)
            {
                owner.window.SetSetting("app", GalvanorResources.HostOnPathNotFound);
                return;
            }
            var result = await _host.TryStartAsync(attachTimeout: TimeSpan.FromMilliseconds(500));
            if (!result.Success)
            {
                owner.window.SetSetting("app", result.Error
                    ?? (installedPrivileges
                        ? GalvanorResources.RootHostUnavailable
                        : GalvanorResources.NativePrivilegeConsentRequired));
                return;
            }
            // From here _autoStartHost and _host refer to the same instance.
            _autoStartHost = _host;
            var externalHostWasActive = _externalHost != null;
            if (_externalHost == null)
            {
                await _host.WaitForConnectionAsync(TimeSpan.FromSeconds(3), null);
                if (!owner.window.SelectStoredProfile())
                    await owner.window.ShowLocationsForFirstUseAsync();
            }
            // A selected location the helper cannot use stops the method before connecting.
            if (!externalHostWasActive && owner.window.SelectedLocation is { Id: not null } selected
                && !await _autoStartHost.CanSelectLocationAsync(selected.Id!))
                return;
            // Connecting is only requested when an external root was already active at this point.
            if (externalHostWasActive)
                await _autoStartHost.ConnectAsync();
        }
        catch (Exception ex) when (ex is InvalidOperationException or IOException or TimeoutException)
        {
            owner.window.SetSetting("app",
                ex.Message.Contains(GalvanorResources.ClosedStandardOutput702ef, StringComparison.Ordinal)
                    || ex.Message.Contains("stdout", StringComparison.OrdinalIgnoreCase)
                    ? GalvanorResources.HostUnavailableAutomaticFeatures
                    : ex.Message);
        }
    }

    /// <summary>
    /// This is async void because it is an event callback. Only "status.updated" messages are
    /// applied, and no build text is passed.
    /// </summary>
    private async void OnExternalHostEvent(JsonElement message)
    {
        if (message.GetProperty("type").GetString() != "status.updated" || _app == null)
            return;
        var status = message.GetProperty("status");
        GalvanorConnection view = new(
            status.GetProperty("running").GetBoolean() && status.GetProperty("connected").GetBoolean(),
            "root",
            status.GetProperty("running").GetBoolean() && status.GetProperty("connected").GetBoolean()
                ? GalvanorResources.Connected : GalvanorResources.Disconnected,
            status.GetProperty("activeLocation").GetString() ?? GalvanorResources.AutomaticLocation);
        // Window state is changed only on the UI thread.
        await Dispatcher.UIThread.InvokeAsync(() => _app.window.ApplyHostStatus(view));
    }

    /// <summary>
    /// Builds the tray menu. Labels come from resources, with built-in fallback text.
    /// </summary>
    private void CreateTray(GalvanorApp owner)
    {
        var menu = new NativeMenu();
        _trayToggle = new NativeMenuItem(TrayText(owner, "focus", "Открыть приложение"));
        _trayToggle.Click += async (_, _) => await Dispatcher.UIThread.InvokeAsync(owner.window.ToggleWindow);
        _trayConnect = new NativeMenuItem(TrayText(owner, "connect", "Подключиться"));
        _trayConnect.Click += async (_, _) =>
        {
            // False means no connection change began, so the tray is left as it is.
            if (!owner.window.ToggleConnectionCommand())
                return;
            // Waits two seconds so the connection state can change before the labels are
            // refreshed.
            await Task.Delay(TimeSpan.FromSeconds(2));
            await Dispatcher.UIThread.InvokeAsync(UpdateTray);
        };
        _traySettings = new NativeMenuItem(TrayText(owner, "settings", "Настройки"));
        _traySettings.Click += async (_, _) => await Dispatcher.UIThread.InvokeAsync(owner.SwitchToSettings);
        var quit = new NativeMenuItem(TrayText(owner, "quit", "Выйти"));
        quit.Click += (_, _) =>
        {
            ((IClassicDesktopStyleApplicationLifetime)ApplicationLifetime!).Shutdown();
        };
        menu.Add(_trayToggle);
        menu.Add(_trayConnect);
        menu.Add(_traySettings);
        menu.Add(new NativeMenuItemSeparator());
        menu.Add(quit);
        _tray = new TrayIcon
        {
            Icon = owner.Icon,
            ToolTipText = GalvanorConnection.Offline.Description,
            Menu = menu,
            IsVisible = true
        };
        // A tray click shows the window on the settings page rather than toggling it.
        _tray.Clicked += async (_, _) => await Dispatcher.UIThread.InvokeAsync(() =>
        {
            owner.window.ShowWindow();
            owner.SwitchToSettings();
        });
    }

    /// <summary>
    /// The connect item follows the current connection state. It reads "disconnect" while
    /// connected.
    /// </summary>
    private void UpdateTray()
    {
        if (_app == null || _tray == null) return;
        _tray.ToolTipText = _app.window.connection.Description;
        if (_trayConnect != null)
            _trayConnect.Header = TrayText(_app, _app.window.connection.IsConnected ? "disconnect" : "connect",
                _app.window.connection.IsConnected ? "Отключиться" : "Подключиться");
        if (_traySettings != null)
            _traySettings.Header = TrayText(_app, "settings", "Настройки");
    }

    /// <summary>
    /// Resources are looked up for the current theme variant. A missing, non-string or blank value
    /// uses the fallback.
    /// </summary>
    private static string TrayText(GalvanorApp owner, string key, string fallback)
    {
        return owner.Resources.TryGetResource(key, owner.ActualThemeVariant, out var value)
            && value is string text && !string.IsNullOrWhiteSpace(text) ? text : fallback;
    }
}
