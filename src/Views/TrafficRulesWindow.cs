/*
 * Builds the split tunnelling settings page as one scrolling column that is wiped and rebuilt from
 * the model on every change. Render reads the current rules and draws the mode choice and, unless
 * the mode is Everything, cards for apps, bundles and sites. Every edit goes through Save, which
 * stores the new rules and re-renders, so each handler only ever sees the settings captured by the
 * render that built it. The fields site, siteError and error carry the typed site, its rejection
 * and the last save failure across rebuilds. Installed app names are read once the window opens
 * and again after the apps dialog closes.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using Galvanor.Models;
using Galvanor.Services;

namespace Galvanor.Views;

// Split tunnelling, as one ordinary page.
public sealed class TrafficRulesWindow : Window
{
    /// <summary>
    /// Shared model; its TrafficRules, catalog and CanChangeTrafficRules are read afresh on every
    /// render.
    /// </summary>
    private readonly AppModel model;
    private readonly StackPanel body = new() { Margin = new(24) };
    /// <summary>
    /// Text typed into the site box; it is kept here so a rebuild of the page does not lose it.
    /// </summary>
    private string site = "";
    /// <summary>
    /// Message shown under the site box; it is set by AddSite and left empty when there is nothing
    /// to show.
    /// </summary>
    private string siteError = "";
    /// <summary>
    /// Last save failure, shown above Done until a save succeeds or a dialog is opened.
    /// </summary>
    private string error = "";

    /// <summary>
    /// Installed app file mapped to its display name. It stays null until a read succeeds, and
    /// chips then fall back to the file.
    /// </summary>
    private Dictionary<string, string>? appNames;

    public TrafficRulesWindow(AppModel model)
    {
        this.model = model;
        Title = "Split tunneling";
        Width = 620;
        Height = 760;
        MinWidth = 440;
        MinHeight = 480;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        // The page is longer than a small window. Scroll it rather than clip it.
        Content = new ScrollViewer
        {
            Content = body,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
        };

        // The bundle catalog and the connection state can change while this page is open, and the page
        // reads both. Render on exactly those changes.
        var watched = () => (model.TrafficCatalog, model.LoadingTrafficCatalog, model.CanChangeTrafficRules);
        // Snapshot of the last rendered state, used so that a repeated notice with no real change
        // does not rebuild the page.
        var shown = watched();
        PropertyChangedEventHandler onModelChanged = (_, e) =>
        {
            // A null or empty property name means every property may have changed, so it
            // re-renders too, but only when one of those three did: the model's every-second
            // tick leaves the site field as it is. Post defers the render to the UI thread, so
            // the model may raise this from any thread.
            var now = watched();
            // The is-pattern covers all five names, and the && applies to the whole match: the
            // name must match and the tuple must differ, compared element by element with ==.
            if (e.PropertyName is null or "" or nameof(AppModel.TrafficCatalog)
                or nameof(AppModel.LoadingTrafficCatalog) or nameof(AppModel.CanChangeTrafficRules) && now != shown)
            {
                // The snapshot is updated before posting, so a burst of notices for one change
                // queues a single render.
                shown = now;
                Dispatcher.UIThread.Post(Render);
            }
        };
        model.PropertyChanged += onModelChanged;
        // Unsubscribing on close keeps the model from holding this window and rendering into it
        // after it is gone.
        Closed += (_, _) => model.PropertyChanged -= onModelChanged;

        // Draws at once with whatever the model already has, so the window never opens empty.
        Render();

        Opened += async (_, _) =>
        {
            // The catalog request runs first, and the installed-app read follows it.
            model.SyncTrafficCatalog(false);

            await ReadApps();
        };
    }

    private async Task ReadApps()
    {
        // One vanished entry must not cost every known app for the session.
        try
        {
            // Zero apps returns early, so a read that finds nothing keeps the old names and never
            // passes an empty installed set to ForgetUninstalledApps.
            var apps = await InstalledApps.Load();
            if (apps.Count == 0)
                return;

            // Keys compare ordinally, and a later entry with the same file overwrites the earlier
            // one.
            appNames = new(StringComparer.Ordinal);
            foreach (var app in apps)
                appNames[app.File] = app.Name;

            // Stored rules are pruned only while they can be changed, against the set of files
            // just read.
            if (model.CanChangeTrafficRules) model.ForgetUninstalledApps(apps.Select(a => a.File).ToHashSet(StringComparer.Ordinal));
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            // Keep the last known names. The chip falls back to the file name.
            return;
        }

        // Re-rendered only after a read that returned apps, so chips swap file names for app
        // names.
        Render();
    }

    /// <summary>
    /// Looks up a theme brush and falls back to gray when there is no application, the key is
    /// missing, or the resource is not a brush.
    /// </summary>
    private static IBrush Paint(string key) =>
        Application.Current?.FindResource(key) as IBrush ?? Brushes.Gray;

    // -- Layout --

    private void Render()
    {
        // Every control is rebuilt, so no handler from an earlier render stays reachable.
        body.Children.Clear();

        Add(new TextBlock
        {
            Text = "Split tunneling",
            FontSize = 22,
            FontWeight = FontWeight.SemiBold,
        });
        Add(new TextBlock
        {
            Text = "Choose what uses the VPN.",
            Foreground = Paint("MutedBrush"),
            Margin = new(0, 2, 0, 16),
        });

        // Read once, so every control in this render agrees on whether it is enabled.
        var editable = model.CanChangeTrafficRules;
        if (!editable)
        {
            Add(new TextBlock
            {
                Text = "You can change these once Galvanor finishes connecting.",
                Foreground = Paint("MutedBrush"),
                Margin = new(0, 0, 0, 14),
            });
        }

        // Corrupt state must not brick the page. Reading it throws; a reset button is offered instead of
        // an exception escaping into the window.
        TrafficSettings settings;
        try
        {
            // Reading the rules can throw ServiceException. That path shows only the reset and
            // Done.
            settings = model.TrafficRules;
        }
        catch (ServiceException)
        {
            Add(new TextBlock
            {
                Text = "Your split tunneling settings couldn't be read. Reset them to continue.",
                Margin = new(0, 0, 0, 14),
            });
            // Resetting saves a default TrafficSettings; the button stays disabled until rules can
            // be changed.
            Add(Command("Reset split tunneling", () => Save(new()), editable));
            Finish();
            return;
        }

        // The mode choice is always shown. The cards below appear only for Except and Only.
        Add(Modes(settings, editable));

        if (settings.Mode != TrafficMode.Everything)
        {
            var mode = settings.Mode;
            // The indexer gives the selection kept for this mode, so Except and Only each keep
            // their own picks.
            var selection = settings[mode];

            var apps = Header("Apps");
            apps.Margin = new(0, 0, 0, 8);
            Add(apps);
            Add(Apps(settings, mode, selection, editable));

            var bundles = Header("Bundles");
            bundles.Margin = new(0, 20, 0, 8);
            Add(bundles);
            Add(Bundles(settings, mode, selection, editable));

            // Warns only in Only mode with an empty selection, where nothing would use the VPN.
            if (mode == TrafficMode.Only && selection.IsEmpty)
            {
                var warning = new DockPanel { Margin = new(0, 10, 0, 0) };
                var warningIcon = FluentIcon.Create(FluentIconSymbol.Warning, 18, Paint("ErrorBrush"), margin: new(0, 1, 8, 0));
                warningIcon.VerticalAlignment = VerticalAlignment.Top;
                DockPanel.SetDock(warningIcon, Dock.Left);
                warning.Children.Add(warningIcon);
                warning.Children.Add(new TextBlock
                {
                    Text = "Nothing is picked, so everything skips the VPN.",
                    Foreground = Paint("ErrorBrush"),
                });
                Add(warning);
            }

            var sites = Header("Your sites");
            sites.Margin = new(0, 20, 0, 8);
            Add(sites);
            Add(Sites(settings, mode, selection, editable));
        }

        // Finish runs on both the normal path and the reset path.
        Finish();
    }

    private void Finish()
    {
        // A save failure is shown only when present, just above Done.
        if (error.Length > 0)
        {
            var errorRow = FluentIcon.ErrorRow(Paint("ErrorBrush"), out var errorText, new(0, 12, 0, 0));
            errorText.Text = error;
            errorRow.IsVisible = true;
            Add(errorRow);
        }

        // Done closes the window without saving anything; each change has already been saved.
        var done = Command("Done", Close);
        done.Margin = new(0, 20, 0, 0);
        done.HorizontalAlignment = HorizontalAlignment.Right;
        Add(done);
    }

    // -- Mode --

    private Border Modes(TrafficSettings settings, bool editable)
    {
        var column = new StackPanel();
        // One radio per enum value, in declaration order.
        foreach (var mode in Enum.GetValues<TrafficMode>())
        {
            // A divider goes between options, not above the first; it is indented 36 so it starts
            // past the radio circle.
            if (column.Children.Count > 0)
                column.Children.Add(new Border
                {
                    Height = 1,
                    Background = Paint("LineBrush"),
                    Margin = new(36, 0, 0, 0),
                });

            var title = new StackPanel { Margin = new(8, 0, 0, 0) };
            title.Children.Add(new TextBlock
            {
                Text = ModeTitle(mode),
                FontSize = 15,
                FontWeight = FontWeight.SemiBold,
            });
            title.Children.Add(new TextBlock
            {
                Text = Explain(mode),
                FontSize = 13,
                Foreground = Paint("MutedBrush"),
                Margin = new(0, 2, 0, 0),
            });

            // IsChecked is set before the handler is attached, so building the page does not
            // trigger a save.
            var choice = new RadioButton
            {
                GroupName = "trafficMode",
                IsChecked = settings.Mode == mode,
                IsEnabled = editable,
                VerticalContentAlignment = VerticalAlignment.Center,
                HorizontalContentAlignment = HorizontalAlignment.Stretch,
                HorizontalAlignment = HorizontalAlignment.Stretch,
                Content = title,
                Padding = new(0, 12),
                Margin = new(4, 0, 8, 0),
                Cursor = new(StandardCursorType.Hand),
            };
            // This also fires for the radio being unchecked. The guard saves only for the newly
            // checked one, and only when its mode differs.
            choice.IsCheckedChanged += (_, _) =>
            {
                // The with expression changes only Mode, so the selections for every mode are
                // kept.
                if (choice.IsChecked == true && settings.Mode != mode) Save(settings with { Mode = mode });
            };
            column.Children.Add(choice);
        }
        return Card(column, new(14, 4, 8, 4));
    }

    // -- Selection cards --

    // Names the things themselves, even off a list: "Microsoft 365" is a thing, "3 apps" is a
    // count, and a count always costs the person who wanted to know which one a lookup.
    private Border Apps(TrafficSettings settings, TrafficMode mode, TrafficSelection selection, bool editable)
    {
        // Apps and programs are counted together. For example, two apps and one program give "3
        // apps selected".
        var count = selection.Apps.Length + selection.Programs.Length;
        string summary = count switch
        {
            0 => "None",
            1 => "1 app selected",
            _ => $"{count} apps selected",
        };

        // Not "remove: {file}". A person shown a .exe path for a thing they click on will ask what those
        // are; the name they chose is the right thing to remove.
        var chips = selection.Apps
            .Select(file => (Label: appNames?.GetValueOrDefault(file) ?? file, Remove: (Action)(() =>
                Save(settings.With(mode, selection with { Apps = selection.Apps.Where(a => a != file).ToArray() })))))
            .Concat(selection.Programs.Select(program => (Label: program, Remove: (Action)(() =>
                Save(settings.With(mode, selection with { Programs = selection.Programs.Where(p => p != program).ToArray() }))))))
            .OrderBy(item => item.Label, StringComparer.CurrentCultureIgnoreCase)
            .ToList();

        // Opening the dialog clears the old error, waits for the modal to close, redraws, then
        // re-reads apps so names for new picks appear.
        return SelectionCard("Apps", FluentIconSymbol.Apps, summary, chips, editable,
            async () =>
            {
                error = "";
                await new TrafficAppsWindow(model, mode).ShowDialog(this);
                Render();
                await ReadApps();
            });
    }

    private Border Bundles(TrafficSettings settings, TrafficMode mode, TrafficSelection selection, bool editable)
    {
        // A bundle's display name comes from the catalog the service fetched; a bundle not in that
        // catalog is named by its id.
        var catalog = model.TrafficCatalog;
        string summary;
        // "Loading bundles…" is shown only when nothing is picked, a load is running and no
        // catalog has arrived yet. Otherwise an empty pick reads "None".
        if (selection.Groups.Length == 0)
            summary = model.LoadingTrafficCatalog && catalog is null ? "Loading bundles…" : "None";
        else if (selection.Groups.Length == 1)
            summary = "1 bundle selected";
        else
            summary = $"{selection.Groups.Length} bundles selected";

        // Unlike apps, bundle chips keep the selection's own order.
        var chips = selection.Groups
            .Select(id => (
                Label: catalog?.Group(id)?.Name ?? id,
                Remove: (Action)(() =>
                    Save(settings.With(mode, selection with { Groups = selection.Groups.Where(g => g != id).ToArray() }))
                )))
            .ToList();

        // Same flow as the apps card, but with no app re-read afterwards.
        return SelectionCard("Bundles", FluentIconSymbol.Grid, summary, chips, editable,
            async () =>
            {
                error = "";
                await new TrafficBundlesWindow(model, mode).ShowDialog(this);
                Render();
            });
    }

    /// <summary>
    /// Builds one card: a full-width button that runs open, and below it up to eight removable
    /// chips when there are any.
    /// </summary>
    private Border SelectionCard(string title, FluentIconSymbol iconSymbol, string summary,
        IReadOnlyList<(string Label, Action Remove)> chips, bool editable, Func<Task> open)
    {
        var line = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
        line.Children.Add(new TextBlock
        {
            Text = title,
            FontSize = 15,
            FontWeight = FontWeight.SemiBold,
            Foreground = Paint("InkBrush"),
        });
        line.Children.Add(new TextBlock
        {
            Text = summary,
            Foreground = Paint("MutedBrush"),
            FontWeight = FontWeight.Normal,
            TextTrimming = TextTrimming.CharacterEllipsis,
            Margin = new(0, 2, 0, 0),
        });

        var chevron = FluentIcon.Create(FluentIconSymbol.ChevronRight, 16, Paint("MutedBrush"));
        var icon = FluentIcon.Create(iconSymbol, 22, Paint("MutedBrush"), margin: new(0, 0, 14, 0));
        // The last child of the DockPanel fills the space left between the chevron on the right
        // and the icon on the left.
        var header = new DockPanel();
        DockPanel.SetDock(chevron, Dock.Right);
        DockPanel.SetDock(icon, Dock.Left);
        header.Children.Add(chevron);
        header.Children.Add(icon);
        header.Children.Add(line);

        var button = new Button
        {
            Content = header,
            HorizontalAlignment = HorizontalAlignment.Stretch,
            HorizontalContentAlignment = HorizontalAlignment.Stretch,
            Padding = new(16, 12),
        };
        button.Classes.Add("link");
        // Screen readers hear the title and the count together, for example "Apps: 3 apps
        // selected".
        AutomationProperties.SetName(button, title + ": " + summary);
        // The card opens the same editor as the "more" button.
        button.Click += async (_, _) => await open();

        var box = new StackPanel();
        box.Children.Add(button);

        if (chips.Count > 0)
        {
            box.Children.Add(new Border
            {
                Height = 1,
                Background = Paint("LineBrush"),
                Margin = new(16, 0, 0, 0),
            });

            var wrap = new WrapPanel { Margin = new(14, 10, 14, 6) };
            // At most eight pills are drawn. With 11 chips, eight show and the button reads "+3
            // more".
            foreach (var chip in chips.Take(8))
            {
                var remove = new Button
                {
                    IsEnabled = editable,
                    Content = FluentIcon.Create(FluentIconSymbol.DismissSmall, 12, Paint("MutedBrush")),
                    Padding = new(4, 2),
                    MinWidth = 20,
                    MinHeight = 20,
                };
                remove.Classes.Add("link");
                AutomationProperties.SetName(remove, "Remove " + chip.Label);
                // The foreach variable is fresh on each pass, so each pill removes its own entry.
                remove.Click += (_, _) => chip.Remove();

                var row = Row(
                    new TextBlock
                    {
                        Text = chip.Label,
                        FontSize = 13,
                        FontWeight = FontWeight.Medium,
                        MaxWidth = 190,
                        TextTrimming = TextTrimming.CharacterEllipsis,
                        TextWrapping = TextWrapping.NoWrap,
                        VerticalAlignment = VerticalAlignment.Center,
                    },
                    remove);

                // One pill per chip, carrying its own remove control.
                wrap.Children.Add(new Border
                {
                    Background = Paint("WashBrush"),
                    BorderBrush = Paint("AccentBrush"),
                    BorderThickness = new(1),
                    CornerRadius = new(14),
                    Padding = new(10, 3, 4, 3),
                    Margin = new(0, 0, 8, 8),
                    Child = row,
                });
            }

            // Past eight the rest is reached through the card's own control, which opens the full list.
            if (chips.Count > 8)
            {
                // This opens the same dialog as the card, where the full list can be reached.
                var more = new Button
                {
                    Content = $"+{chips.Count - 8} more",
                    FontSize = 12,
                    Padding = new(12, 4),
                    MinHeight = 28,
                    Margin = new(0, 0, 8, 8),
                };
                more.Classes.Add("secondary");
                more.Click += async (_, _) => await open();
                wrap.Children.Add(more);
            }

            box.Children.Add(wrap);
        }

        // The padding is zero so the header button and the divider reach the card's edges.
        var card = Card(box, new(0));
        card.Margin = new(0);
        return card;
    }

    // -- Sites --

    private void AddSite(TrafficSettings settings, TrafficMode mode, TrafficSelection selection)
    {
        // Add only what the rule grammar accepts, and no more than there is room for.
        var host = TrafficSite.Normalize(site);
        // Checks run in order: bad address, then duplicate, then the limit. A duplicate typed at
        // the limit reports the duplicate. Duplicates are compared through TrafficSite.Ascii on
        // both sides.
        siteError = host is null
            ? "That doesn't look like a site address."
            : selection.Sites.Any(s => TrafficSite.Ascii(s) == TrafficSite.Ascii(host))
                ? $"{host} is already in your list."
                : selection.Sites.Length >= TrafficSettings.MaximumSites
                    ? $"You can add up to {TrafficSettings.MaximumSites} sites."
                    : "";

        // On rejection, site is left as typed and the page is redrawn only to show the message.
        if (siteError.Length > 0)
        {
            Render();
            return;
        }

        // The field is cleared before Save, because Save's render reads site to fill the box.
        site = "";
        // The host is non-null here, since a null host set siteError above. New sites are appended
        // at the end.
        Save(settings.With(mode, selection with { Sites = [.. selection.Sites, host!] }));
    }

    private Border Sites(TrafficSettings settings, TrafficMode mode, TrafficSelection selection, bool editable)
    {
        var column = new StackPanel();

        // Every site gets a row and a divider after it, so the last divider separates the list
        // from the add row.
        foreach (var host in selection.Sites)
        {
            var remove = new Button
            {
                IsEnabled = editable,
                Padding = new(8),
                MinHeight = 32,
                Content = FluentIcon.Create(FluentIconSymbol.DismissCircle, 16, Paint("MutedBrush"),
                    FluentIconStyle.Filled),
            };
            remove.Classes.Add("link");
            AutomationProperties.SetName(remove, "Remove " + host);
            // Removing filters by equality, so every copy of that exact string goes.
            remove.Click += (_, _) =>
                Save(settings.With(mode, selection with { Sites = selection.Sites.Where(s => s != host).ToArray() }));

            var row = new DockPanel { Margin = new(0, 2) };
            DockPanel.SetDock(remove, Dock.Right);
            row.Children.Add(remove);
            row.Children.Add(Row(
                FluentIcon.Create(FluentIconSymbol.Globe, 18, Paint("MutedBrush"), margin: new(0, 0, 10, 0)),
                new TextBlock { Text = host, TextTrimming = TextTrimming.CharacterEllipsis, TextWrapping = TextWrapping.NoWrap, VerticalAlignment = VerticalAlignment.Center }));

            column.Children.Add(row);
            column.Children.Add(new Border { Height = 1, Background = Paint("LineBrush") });
        }

        // Prefilled from site, so text survives the rebuild after a rejection.
        var input = new TextBox
        {
            Text = site,
            IsEnabled = editable,
            FontSize = 13,
            BorderThickness = new(0),
            Background = Brushes.Transparent,
            PlaceholderText = "Paste a link or type a site",
            Margin = new(6, 0, 0, 0),
        };
        AutomationProperties.SetName(input, "Paste a link or type a site");

        // Add stays disabled for blank or whitespace-only text, and the same rule is applied again
        // on each keystroke.
        var add = new Button { Content = "Add", IsEnabled = editable && site.Trim().Length > 0 };
        add.Classes.Add("link");

        input.TextChanged += (_, _) =>
        {
            // Only the field and the button change here. Skipping a render keeps typing light.
            site = input.Text ?? "";
            add.IsEnabled = editable && site.Trim().Length > 0;
        };
        input.KeyDown += (_, e) =>
        {
            if (e.Key != Key.Enter) return;
            // Marked handled so Enter does not reach anything else.
            e.Handled = true;
            AddSite(settings, mode, selection);
        };
        // Enter and Add both go through AddSite with this render's snapshot. Each save re-renders,
        // so the snapshot is never stale.
        add.Click += (_, _) => AddSite(settings, mode, selection);

        var compose = new DockPanel { Margin = new(0, 4, 0, 0) };
        DockPanel.SetDock(add, Dock.Right);
        compose.Children.Add(add);
        var addIcon = FluentIcon.Create(FluentIconSymbol.AddCircle, 20, Paint("AccentBrush"), FluentIconStyle.Filled);
        DockPanel.SetDock(addIcon, Dock.Left);
        compose.Children.Add(addIcon);
        compose.Children.Add(input);

        column.Children.Add(compose);

        // A rejection is only useful next to the field that produced it.
        if (siteError.Length > 0)
        {
            var errorRow = FluentIcon.ErrorRow(Paint("ErrorBrush"), out var siteErrorText, new(2, 6, 0, 4));
            siteErrorText.Text = siteError;
            errorRow.IsVisible = true;
            column.Children.Add(errorRow);
        }

        return Card(column, new(16, 8, 8, 8));
    }

    /// <summary>
    /// Stores the rules and redraws from the model, whether the save worked or not. A failure keeps
    /// its message in error, and the page shows whatever model.TrafficRules now returns.
    /// </summary>
    private void Save(TrafficSettings value)
    {
        try
        {
            model.SaveTrafficRules(value);
            error = "";
        }
        catch (ServiceException ex)
        {
            error = ex.Message;
        }

        Render();
    }

    // -- Shared bits --

    private void Add(Control element) => body.Children.Add(element);

    /// <summary>
    /// Shared card look: the "card" style class plus the padding the caller gives.
    /// </summary>
    internal static Border Card(Control child, Thickness padding) => new()
    {
        Child = child,
        Classes = { "card" },
        Padding = padding,
    };

    /// <summary>
    /// Lays the controls out side by side in the order given.
    /// </summary>
    private static StackPanel Row(params Control[] children)
    {
        var row = new StackPanel { Orientation = Orientation.Horizontal };
        foreach (var child in children) row.Children.Add(child);
        return row;
    }

    /// <summary>
    /// Section headings are upper-cased with the invariant culture, so the result does not depend
    /// on the user's locale.
    /// </summary>
    private TextBlock Header(string title) => new()
    {
        Text = title.ToUpperInvariant(),
        FontSize = 12,
        FontWeight = FontWeight.SemiBold,
        Foreground = Paint("MutedBrush"),
    };

    /// <summary>
    /// Plain left-aligned button that runs the action on click, enabled unless told otherwise.
    /// </summary>
    private Button Command(string label, Action action, bool enabled = true)
    {
        var button = new Button { Content = label, IsEnabled = enabled, HorizontalAlignment = HorizontalAlignment.Left };
        button.Click += (_, _) => action();
        return button;
    }

    // An info button whose flyout carries the long-form explanation.
    internal static Button InfoButton(string text)
    {
        // The flyout opens below the button and wraps the text at 280 pixels.
        var button = new Button
        {
            Padding = new(6),
            MinHeight = 30,
            MinWidth = 30,
            VerticalAlignment = VerticalAlignment.Center,
            Content = FluentIcon.Create(FluentIconSymbol.Info, 18, Paint("MutedBrush")),
            Flyout = new Flyout
            {
                Placement = PlacementMode.Bottom,
                Content = new TextBlock
                {
                    Text = text,
                    TextWrapping = TextWrapping.Wrap,
                    Foreground = Paint("InkBrush"),
                    MaxWidth = 280,
                    LineHeight = 20,
                },
            },
        };
        button.Classes.Add("link");
        AutomationProperties.SetName(button, "More information");
        // The same text is given as help text, so screen readers can reach the explanation without
        // opening the flyout.
        AutomationProperties.SetHelpText(button, text);
        return button;
    }

    /// <summary>
    /// The default arm covers Everything and any other value.
    /// </summary>
    private static string ModeTitle(TrafficMode mode) => mode switch
    {
        TrafficMode.Except => "Everything except…",
        TrafficMode.Only => "Only…",
        _ => "Everything",
    };

    /// <summary>
    /// Same mapping as ModeTitle, giving the longer line shown under each radio.
    /// </summary>
    private static string Explain(TrafficMode mode) => mode switch
    {
        TrafficMode.Except => "What you pick skips the VPN. Everything else uses the VPN.",
        TrafficMode.Only => "Only what you pick uses the VPN. Everything else skips the VPN.",
        _ => "All your internet activity uses the VPN.",
    };
}
