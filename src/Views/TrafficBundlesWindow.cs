/*
 * Shows the model's traffic bundle catalog for one TrafficMode as a list with a search box and a
 * row of category chips, and gives each bundle a switch that saves that mode's selection at once.
 * The constructor builds the fixed layout once. RenderAll then rebuilds the chips and the list
 * from scratch whenever the search text, the chosen chip or the watched model state changes. The
 * fields search and selectedCategory hold the filter state between renders, and PickedIds reads
 * the current selection from model.TrafficRules. Toggle works out the new selection and saves it
 * through the model, and Show puts refusals and service errors in the error row.
 */
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using Galvanor.Models;

namespace Galvanor.Views;

// The bundles library — a searchable list with a category filter row.
public sealed class TrafficBundlesWindow : Window
{
    private readonly AppModel model;
    private readonly TrafficMode mode;
    private readonly StackPanel filterBar = new() { Orientation = Orientation.Horizontal, Spacing = 8 };
    private readonly StackPanel list = new();
    private readonly DockPanel errorRow;
    private readonly TextBlock error;
    private string search = "";
    /// <summary>
    /// Holds "all", "selected" or a category Id; Chip and RenderList compare it by plain string
    /// equality.
    /// </summary>
    private string selectedCategory = "all";

    public TrafficBundlesWindow(AppModel model, TrafficMode mode)
    {
        this.model = model;
        this.mode = mode;
        Title = "Bundles";
        Width = 580;
        Height = 720;
        MinWidth = 420;
        MinHeight = 460;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;

        // ErrorRow also returns the row's TextBlock through the out parameter, and Show writes to
        // that TextBlock later.
        errorRow = FluentIcon.ErrorRow(Paint("ErrorBrush"), out error, new Thickness(0, 8, 0, 0));

        var header = new StackPanel { Margin = new Thickness(24, 24, 24, 12), Children =
        {
            new TextBlock { Text = "Bundles", FontSize = 22, FontWeight = FontWeight.SemiBold }.With(t => t.Margin = new Thickness(0, 0, 0, 14)),
        }};
        // Checked only while the window is built, so re-renders never add or remove this hint.
        if (!model.CanChangeTrafficRules)
            header.Children.Add(new TextBlock { Text = "You can change these once Galvanor finishes connecting.", Foreground = Paint("MutedBrush") }.With(t => t.Margin = new Thickness(0, 0, 0, 12)));

        var input = new TextBox { PlaceholderText = "Search bundles or sites", BorderThickness = new Thickness(0), Background = Brushes.Transparent, Padding = new Thickness(8, 10, 8, 10), MinHeight = 42 };
        AutomationProperties.SetName(input, "Search bundles or sites");
        var clear = new Button { Content = FluentIcon.Create(FluentIconSymbol.DismissCircle, 16, Paint("MutedBrush"), FluentIconStyle.Filled), Padding = new Thickness(6), MinHeight = 32, MinWidth = 32, VerticalAlignment = VerticalAlignment.Center, IsVisible = false };
        clear.Classes.Add("link");
        AutomationProperties.SetName(clear, "Clear search");
        // Setting Text to "" raises TextChanged, which resets search, hides this button and
        // re-renders the list.
        clear.Click += (_, _) => { input.Text = ""; input.Focus(); };
        // The search is trimmed but the button's visibility uses the raw text, so typing "  "
        // shows the clear button while the list stays unfiltered; each keystroke rebuilds only the
        // list, not the chips.
        input.TextChanged += (_, _) => { search = (input.Text ?? "").Trim(); clear.IsVisible = !string.IsNullOrEmpty(input.Text); RenderList(); };
        var searchRow = new DockPanel();
        var lens = FluentIcon.Create(FluentIconSymbol.Search, 18, Paint("MutedBrush"), FluentIconStyle.Regular, new Thickness(12, 0, 0, 0));
        DockPanel.SetDock(lens, Dock.Left);
        DockPanel.SetDock(clear, Dock.Right);
        searchRow.Children.Add(lens);
        searchRow.Children.Add(clear);
        // Added last so that, as the DockPanel's last child, the text box fills the space between
        // the lens and the clear button.
        searchRow.Children.Add(input);
        header.Children.Add(new Border { Background = Brushes.White, BorderBrush = Paint("LineBrush"), BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(8), Child = searchRow });
        header.Children.Add(new ScrollViewer { Content = filterBar, HorizontalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Auto, VerticalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Disabled, Margin = new Thickness(0, 12, 0, 0) });
        header.Children.Add(errorRow);

        var body = new DockPanel();
        DockPanel.SetDock(header, Dock.Top);
        body.Children.Add(header);
        // Added after the top-docked header, so the list's scroll viewer takes the remaining
        // height.
        body.Children.Add(new ScrollViewer { Content = list, VerticalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Auto, HorizontalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Disabled, Padding = new Thickness(24, 0, 24, 24) });
        Content = body;

        // The selection is joined into one string so that tuple equality compares the picked ids
        // by value rather than by array reference.
        var watched = () => (model.TrafficCatalog, model.LoadingTrafficCatalog, model.TrafficCatalogError, model.CanChangeTrafficRules, string.Join(",", PickedIds()));
        var shown = watched();
        void OnModelChanged(object? _, System.ComponentModel.PropertyChangedEventArgs e)
        {
            // A null or empty property name means every property may have changed; it re-renders
            // only when the catalog, its loading state, its error, the editability or this mode's
            // bundles did. Post runs the render on the UI thread, whichever thread raised the event.
            var now = watched();
            // The pattern binds tighter than &&, so a render is posted only when the property name
            // is null, empty or one of the three catalog names, and the snapshot has also changed;
            // shown is updated only in that case.
            if (e.PropertyName is null or "" or "TrafficCatalog" or "LoadingTrafficCatalog" or "TrafficCatalogError" && now != shown)
            {
                shown = now;
                Dispatcher.UIThread.Post(RenderAll);
            }
        }
        model.PropertyChanged += OnModelChanged;
        // Unsubscribing here stops the model from calling into a window that has been closed.
        Closed += (_, _) => model.PropertyChanged -= OnModelChanged;
        // Opened fires after the constructor's first RenderAll, so the first render shows whatever
        // catalog state the model already has, such as the loading text.
        Opened += (_, _) => model.SyncTrafficCatalog();
        RenderAll();
    }

    /// <summary>
    /// Falls back to gray when there is no running Application or the resource is not a brush.
    /// </summary>
    private static IBrush Paint(string key) => Application.Current?.FindResource(key) as IBrush ?? Brushes.Gray;

    private string[] PickedIds()
    {
        // A ServiceException from reading the rules counts as an empty selection, so rendering
        // carries on with nothing picked.
        try { return model.TrafficRules[mode].Groups; } catch (ServiceException) { return []; }
    }

    private void RenderAll()
    {
        RenderFilters();
        RenderList();
    }

    // "All" / "Selected" and one chip per category the catalog reports.
    private void RenderFilters()
    {
        filterBar.Children.Clear();
        var catalog = model.TrafficCatalog;
        // Without a catalog the filter row stays empty, and RenderList shows the loading or error
        // state instead.
        if (catalog is null) return;
        int picked = PickedIds().Length;
        filterBar.Children.Add(Chip("all", "All"));
        // The "Selected" chip appears only while at least one bundle is picked, and its label
        // carries the count.
        if (picked > 0) filterBar.Children.Add(Chip("selected", $"Selected ({picked})", FluentIconSymbol.Checkmark));
        // A null category list still leaves the "All" and "Selected" chips.
        foreach (var category in catalog.Categories ?? [])
            filterBar.Children.Add(Chip(category.Id, category.Emoji + " " + category.Name));
    }

    private Button Chip(string id, string label, FluentIconSymbol? icon = null)
    {
        bool on = selectedCategory == id;
        var ink = Paint(on ? "AccentBrush" : "MutedBrush");
        object content = label;
        // With an icon, the label and the icon sit in one row painted with ink; without one, the
        // label string is the content and Foreground colors it.
        if (icon is { } shown)
        {
            var row = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 5, VerticalAlignment = VerticalAlignment.Center };
            row.Children.Add(FluentIcon.Create(shown, 14, ink));
            row.Children.Add(new TextBlock { Text = label, Foreground = ink, VerticalAlignment = VerticalAlignment.Center });
            content = row;
        }
        var chip = new Button
        {
            Content = content,
            FontSize = 13,
            FontWeight = on ? FontWeight.SemiBold : FontWeight.Normal,
            Background = Paint(on ? "WashBrush" : "CardBrush"),
            BorderBrush = Paint(on ? "AccentBrush" : "LineBrush"),
            Foreground = ink,
            CornerRadius = new CornerRadius(16),
            Padding = new Thickness(12, 6),
            MinHeight = 32,
            Margin = new Thickness(0, 0, 0, 4),
        };
        chip.Classes.Add("secondary");
        AutomationProperties.SetName(chip, label);
        // Both parts are re-rendered so the highlight moves to the chip just chosen.
        chip.Click += (_, _) => { selectedCategory = id; RenderAll(); };
        return chip;
    }

    private void RenderList()
    {
        list.Children.Clear();
        var catalog = model.TrafficCatalog;
        if (catalog is null)
        {
            // With no catalog, the loading flag decides between the loading text and the error
            // text with a retry button.
            if (model.LoadingTrafficCatalog)
                list.Children.Add(new TextBlock { Text = "Loading bundles…", Foreground = Paint("MutedBrush") }.With(t => t.Margin = new Thickness(0, 20, 0, 0)));
            else
            {
                list.Children.Add(new TextBlock { Text = model.TrafficCatalogError ?? "Bundles couldn't be loaded. Check your connection and try again.", Foreground = Paint("MutedBrush") }.With(t => t.Margin = new Thickness(0, 20, 0, 12)));
                var retry = new Button { Content = "Try again", HorizontalAlignment = HorizontalAlignment.Left };
                // force: true asks the model to fetch again even after a failure.
                retry.Click += (_, _) => model.SyncTrafficCatalog(force: true);
                list.Children.Add(retry);
            }
            return;
        }
        bool canEdit = model.CanChangeTrafficRules;
        var picked = PickedIds().ToHashSet(StringComparer.Ordinal);
        // ToDictionary throws an ArgumentException if two categories share an Id.
        var categoriesById = (catalog.Categories ?? []).ToDictionary(c => c.Id);

        // A group must first pass the chip filter; a non-empty search then matches, ignoring case,
        // its name, subcategory, category name or any service, so "video" matches a group listing
        // a "Video" service.
        var groups = catalog.Groups.Where(group =>
        {
            bool inCategory = selectedCategory switch
            {
                "all" => true,
                "selected" => picked.Contains(group.Id),
                _ => group.Category == selectedCategory,
            };
            if (!inCategory) return false;
            if (search.Length == 0) return true;
            return group.Name.Contains(search, StringComparison.CurrentCultureIgnoreCase)
                || (group.Subcategory?.Contains(search, StringComparison.CurrentCultureIgnoreCase) ?? false)
                || (group.Category is not null && categoriesById.GetValueOrDefault(group.Category)?.Name.Contains(search, StringComparison.CurrentCultureIgnoreCase) == true)
                || group.Services.Any(s => s.Contains(search, StringComparison.CurrentCultureIgnoreCase));
        }).ToList();

        if (groups.Count == 0)
        {
            list.Children.Add(new TextBlock { Text = "No bundles match your search.", Foreground = Paint("MutedBrush") }.With(t => t.Margin = new Thickness(0, 16, 0, 0)));
            return;
        }

        // Sections keep the order in which their first group appears in the catalog, not
        // alphabetical order.
        var sectionOrder = new List<string>();
        var sections = new Dictionary<string, List<TrafficGroup>>(StringComparer.Ordinal);
        foreach (var group in groups)
        {
            var info = group.Category is null ? null : categoriesById.GetValueOrDefault(group.Category);
            string section;
            // In the "all" and "selected" views a region group with subcategory "Iran" goes under
            // "🇮🇷 <category name> · Iran", and groups with an unknown category go under "Bundles";
            // inside one category's view, the subcategory alone names the section.
            if (selectedCategory is "all" or "selected")
                section = info is null
                    ? "Bundles"
                    : group.Category == "regions" && !string.IsNullOrEmpty(group.Subcategory)
                        ? $"{RegionEmoji(group.Subcategory, info.Emoji)} {info.Name} · {group.Subcategory}"
                        : info.Emoji + " " + info.Name;
            else if (group.Category == "regions" && !string.IsNullOrEmpty(group.Subcategory))
                section = RegionEmoji(group.Subcategory, info?.Emoji ?? "🌍") + " " + group.Subcategory;
            else
                section = group.Subcategory ?? "Bundles";
            // The first group that lands in a section creates its list and records the section's
            // place in sectionOrder.
            if (!sections.TryGetValue(section, out var rows)) { rows = []; sections[section] = rows; sectionOrder.Add(section); }
            rows.Add(group);
        }
        foreach (var heading in sectionOrder)
        {
            list.Children.Add(new TextBlock { Text = heading.ToUpperInvariant(), FontSize = 12, FontWeight = FontWeight.SemiBold, Foreground = Paint("MutedBrush"), Margin = new Thickness(4, 14, 0, 6) });
            var rows = new StackPanel();
            var sectionRows = sections[heading];
            for (int i = 0; i < sectionRows.Count; i++)
            {
                // A one-pixel divider goes between rows but not before the first.
                if (i > 0) rows.Children.Add(new Border { Height = 1, Background = Paint("LineBrush") });
                rows.Children.Add(Row(sectionRows[i], picked.Contains(sectionRows[i].Id), canEdit, catalog));
            }
            list.Children.Add(TrafficRulesWindow.Card(rows, new Thickness(12, 4, 12, 4)).With(t => t.Margin = new Thickness(0, 0, 0, 6)));
        }
    }

    private DockPanel Row(TrafficGroup group, bool on, bool editable, TrafficCatalog catalog)
    {
        var row = new DockPanel { Margin = new Thickness(0, 5, 0, 5) };
        // The empty On/Off content leaves only the switch, and it is disabled while rules can't be
        // changed.
        var flip = new ToggleSwitch { IsChecked = on, IsEnabled = editable, OnContent = "", OffContent = "", MinWidth = 0, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(8, 0, 0, 0) };
        AutomationProperties.SetName(flip, group.Name);
        // Cancel a refused change by snapping back, rather than re-rendering.
        bool settling = false;
        // IsCheckedChanged also fires when code sets IsChecked, so the settling flag keeps the
        // snap-back below from calling Toggle a second time.
        flip.IsCheckedChanged += (_, _) =>
        {
            if (settling) return;
            bool wanted = flip.IsChecked == true;
            if (Toggle(group.Id, wanted, catalog))
            {
                // The list is not rebuilt here, so the row and its switch stay where they are.
                RenderFilters(); // the "Selected" chip's count moves
                return;
            }
            settling = true;
            flip.IsChecked = !wanted;
            settling = false;
        };
        DockPanel.SetDock(flip, Dock.Right);
        row.Children.Add(flip);

        // A group with no services gets neither an info button nor a detail line.
        var detail = string.Join(", ", group.Services);
        if (detail.Length > 0)
        {
            var info = TrafficRulesWindow.InfoButton(detail);
            DockPanel.SetDock(info, Dock.Right);
            row.Children.Add(info);
        }
        var text = new StackPanel { VerticalAlignment = VerticalAlignment.Center, Children =
        {
            new TextBlock { Text = group.Name, FontSize = 15, FontWeight = FontWeight.SemiBold, TextWrapping = TextWrapping.Wrap },
        }};
        if (detail.Length > 0)
            text.Children.Add(new TextBlock { Text = detail, FontSize = 12, Foreground = Paint("MutedBrush"), TextTrimming = TextTrimming.CharacterEllipsis, TextWrapping = TextWrapping.NoWrap, Margin = new Thickness(0, 1, 0, 0) });
        row.Children.Add(text);
        return row;
    }

    // Flip one bundle in or out of the mode's selection — every change saves on its own.
    private bool Toggle(string id, bool on, TrafficCatalog catalog)
    {
        try
        {
            var settings = model.TrafficRules;
            var selection = settings[mode];
            // The cap applies only to turning a bundle on and counts the current selection, so
            // with MaximumGroups bundles already on, every further switch-on is refused and snaps
            // back.
            if (on && selection.Groups.Length >= TrafficSettings.MaximumGroups)
            {
                Show($"You can turn on up to {TrafficSettings.MaximumGroups} bundles.");
                return false;
            }
            // Example: the selection is [x, b], the catalog order is [a, b, c], and a is turned
            // on, so nextSet is {x, b, a}, known is [a, b], custom is [x] and [a, b, x] is saved.
            var nextSet = (on ? selection.Groups.Append(id) : selection.Groups.Where(g => g != id)).ToHashSet(StringComparer.Ordinal);
            // Catalog ids come first, in catalog order, whatever order they were picked in.
            string[] known = catalog.Groups.Select(g => g.Id).Where(nextSet.Contains).ToArray();
            // Ids missing from the catalog keep their existing relative order after the known
            // ones.
            string[] custom = selection.Groups.Where(g => nextSet.Contains(g) && !known.Contains(g)).ToArray();
            // Only this mode's entry is replaced, and a ServiceException thrown while saving lands
            // in the catch below.
            model.SaveTrafficRules(settings.With(mode, selection with { Groups = [.. known, .. custom] }));
            // A successful save clears any earlier message.
            Show("");
            return true;
        }
        catch (ServiceException ex)
        {
            Show(ex.Message);
            return false;
        }
    }

    /// <summary>
    /// Only these subcategory names get a flag; any other name uses the caller's fallback.
    /// </summary>
    private static string RegionEmoji(string subcategory, string fallback) => subcategory switch
    {
        "Russia" => "🇷🇺",
        "China" => "🇨🇳",
        "Iran" => "🇮🇷",
        _ => fallback,
    };

    private void Show(string message)
    {
        error.Text = message;
        // An empty message hides the whole error row.
        errorRow.IsVisible = message.Length > 0;
    }
}
