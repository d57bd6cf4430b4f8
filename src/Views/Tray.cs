/*
 * Shows a system tray icon whose menu mirrors the app model: a disabled status line, a connect
 * toggle, a location submenu, and open and quit items. The constructor wires menu clicks to the
 * main window, builds the menu, renders it once and then re-renders on every model property
 * change. Update packs the displayed state into one string and skips all work when it matches the
 * previous one. Location rows are rebuilt only when the location list text changes, while radio
 * check marks are refreshed on every update.
 */
using System.ComponentModel;
using Avalonia.Controls;
using Avalonia.Media.Imaging;
using Avalonia;
using Avalonia.Platform;
using Galvanor.Models;
using Location = Galvanor.Models.Location;

namespace Galvanor.Views;

public sealed class Tray : IDisposable
{
    private readonly MainWindow window;
    private readonly AppModel model;
    /// <summary>
    /// Either icon is null when its asset fails to load.
    /// </summary>
    private readonly WindowIcon? on, off;
    private readonly TrayIcon icon = new();
    private readonly NativeMenuItem status = new() { IsEnabled = false };
    private readonly NativeMenuItem toggle = new();
    private readonly NativeMenuItem locations = new() { Header = "Location", Menu = new() };
    private readonly NativeMenuItem quit = new() { Header = "Quit Galvanor VPN" };
    /// <summary>
    /// shown holds the last rendered signature and listed holds the last location list text. Both
    /// start empty.
    /// </summary>
    private string shown = "", listed = "";

    public Tray(MainWindow window)
    {
        this.window = window;
        model = window.Model;
        (on, off) = Icons();

        var open = new NativeMenuItem { Header = "Open Galvanor VPN" };
        // Clicks are handed to the window, which owns the tunnel and location actions.
        toggle.Click += async (_, _) => await window.TrayToggle();
        open.Click += (_, _) => window.Surface(false);
        quit.Click += (_, _) => window.Quit();
        icon.Clicked += (_, _) => window.Surface(false);
        icon.Menu = new NativeMenu { Items = { status, toggle, locations, new NativeMenuItemSeparator(), open, quit } };
        // Renders before subscribing and registering, so the icon first appears with its headers
        // already set.
        Update();
        model.PropertyChanged += Changed;
        // Requires a running Avalonia application, because Application.Current is dereferenced.
        TrayIcon.SetIcons(Application.Current!, [icon]);
    }

    private void Changed(object? sender, PropertyChangedEventArgs e) => Update();

    private void Update()
    {
        var home = model.ShowHome;
        // With the tunnel active on the home screen, status Connected and location Paris, this
        // gives Connected · Paris. With the tunnel inactive off the home screen, it gives Sign in
        // to connect.
        var state = model.TunnelActive
            ? home && model.SelectedLocation?.Name is { } active ? model.Status + " · " + active : model.Status
            : home ? "Not connected" : "Sign in to connect";
        // Builds one line per location of id, name and country code. Off the home screen it is
        // empty, which hides the submenu.
        var list = home ? string.Join('\n', model.Locations.Select(l => $"{l.Id}\t{l.Name}\t{l.CountryCode}")) : "";
        // A change in any of these values, including the selected id, forces a full refresh. A
        // change to any other model property leaves the menu untouched.
        var signature = string.Join('\n', state, model.ConnectLabel, model.CanToggleTunnel, model.CanSwitchLocation, model.Connected,
            model.SelectedLocation?.Id, model.CanUseApp, list);
        if (signature == shown) return;
        shown = signature;

        status.Header = state;
        toggle.Header = model.ConnectLabel;
        toggle.IsEnabled = model.CanUseApp && model.CanToggleTunnel;
        quit.IsEnabled = model.CanUseApp;
        icon.Icon = model.Connected ? on : off;
        icon.ToolTipText = "Galvanor VPN: " + state;
        locations.IsVisible = list.Length > 0;
        locations.IsEnabled = model.CanUseApp && model.CanSwitchLocation;
        var switches = locations.Menu!.Items;
        // Only rebuild rows when the catalogue changes. Status polls refresh RTT text, but
        // replacing every row while AppKit tracks the menu makes the Locations submenu flicker.
        if (list != listed)
        {
            listed = list;
            switches.Clear();
            // Rows are added only on the home screen and in model order, which the index-based
            // check loop below relies on.
            if (home) foreach (var location in model.Locations)
            {
                var select = new NativeMenuItem { Header = location.Name, ToggleType = MenuItemToggleType.Radio, Icon = Flag(location) };
                // Each handler captures its own location, so a click selects the entry that the
                // row was built for.
                select.Click += async (_, _) => await window.TrayChoose(location);
                switches.Add(select);
            }
        }
        // Keep the submenu open while selection changes by updating only check state in place.
        for (var i = 0; i < switches.Count && i < model.Locations.Count; i++)
            if (switches[i] is NativeMenuItem row) row.IsChecked = model.Locations[i].Id == model.SelectedLocation?.Id;
    }

    /// <summary>
    /// Returns a 32 by 24 scaled copy of the flag asset. It returns null when the path is not a
    /// valid URI or the asset cannot be loaded, which leaves the row without an icon.
    /// </summary>
    private static Bitmap? Flag(Location location)
    {
        try
        {
            using var stream = AssetLoader.Open(new Uri(location.FlagPath));
            using var bitmap = new Bitmap(stream);
            return bitmap.CreateScaledBitmap(new PixelSize(32, 24), BitmapInterpolationMode.HighQuality);
        }
        catch
        {
            return null;
        }
    }

    private static (WindowIcon? On, WindowIcon? Off) Icons() => (Icon("Tray"), Icon("TrayOff"));

    /// <summary>
    /// Loads Assets/&lt;name&gt;.png from the Galvanor assembly. Any failure yields null.
    /// </summary>
    private static WindowIcon? Icon(string name)
    {
        try
        {
            using var stream = AssetLoader.Open(new Uri($"avares://Galvanor/Assets/{name}.png"));
            return new(new Bitmap(stream));
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Unsubscribes first, so no model change can update the icon while it is being hidden and
    /// disposed.
    /// </summary>
    public void Dispose() { model.PropertyChanged -= Changed; icon.IsVisible = false; icon.Dispose(); }
}
