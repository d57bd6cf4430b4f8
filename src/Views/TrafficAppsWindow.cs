/*
 * Lets a person edit the app and program lists of one traffic mode. Installed apps appear as
 * switches, and typed program names go into a separate list with remove buttons. Every change goes
 * through Save, which applies a function to the mode's current selection, checks the combined
 * count and stores the whole settings through the model. RenderList then rebuilds all rows from
 * the model, so the window keeps no copy of the selection apart from the installed apps. The apps
 * load once the window opens, and the controls follow the model's CanChangeTrafficRules until the
 * window closes.
 */
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Galvanor.Models;
using Galvanor.Services;

namespace Galvanor.Views;

// The apps of one mode: installed applications switched in or out, and programs typed by name.
public sealed class TrafficAppsWindow : Window
{
    private readonly AppModel model;
    private readonly TrafficMode mode;
    private readonly StackPanel list = new();
    private readonly DockPanel errorRow;
    private readonly TextBlock error;
    /// <summary>
    /// This is null until the load in Opened finishes, and RenderList shows a loading note while it
    /// is null. After an empty or failed load it is an empty list, which shows that no apps were
    /// found.
    /// </summary>
    private IReadOnlyList<InstalledApp>? apps;

    public TrafficAppsWindow(AppModel model, TrafficMode mode)
    {
        this.model = model;
        this.mode = mode;
        Title = "Apps";
        Width = 560;
        Height = 700;
        MinWidth = 420;
        MinHeight = 460;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;

        // ErrorRow hands back its text block through error, so Show can set the text and the row's
        // visibility together.
        errorRow = FluentIcon.ErrorRow(Paint("ErrorBrush"), out error, new Thickness(0, 8, 0, 0));
        var header = new StackPanel { Margin = new Thickness(24, 24, 24, 12) };
        header.Children.Add(new TextBlock { Text = "Apps", FontSize = 22, FontWeight = FontWeight.SemiBold, Margin = new Thickness(0, 0, 0, 14) });
        // The hint is added only when the window opens while the rules cannot change.
        if (!model.CanChangeTrafficRules)
            header.Children.Add(new TextBlock { Text = "You can change these once Galvanor finishes connecting.", Foreground = Paint("MutedBrush"), Margin = new Thickness(0, 0, 0, 12) });

        var input = new TextBox { PlaceholderText = "Type a program name, like firefox", IsEnabled = model.CanChangeTrafficRules };
        AutomationProperties.SetName(input, "Program name");
        var add = new Button { Content = "Add", IsEnabled = model.CanChangeTrafficRules, Margin = new Thickness(8, 0, 0, 0) };
        // Trims the typed name and accepts it only if TrafficSettings.IsProgram allows it. A name
        // already in Apps or Programs leaves the selection as it is, but Save still runs, so the
        // count check and the write still happen and the box is cleared.
        void AddProgram()
        {
            var name = (input.Text ?? "").Trim();
            if (!TrafficSettings.IsProgram(name))
            {
                Show("Type the program's file name, without a folder.");
                return;
            }
            if (Save(selection => selection.Apps.Contains(name) || selection.Programs.Contains(name)
                    ? selection : selection with { Programs = [.. selection.Programs, name] }))
                input.Text = "";
            // The list is redrawn whether or not the save worked, so after a refusal it shows what
            // is stored.
            RenderList();
        }
        add.Click += (_, _) => AddProgram();
        input.KeyDown += (_, e) =>
        {
            // Marking Enter as handled keeps the key from going further once it has added the
            // program.
            if (e.Key != Key.Enter) return;
            e.Handled = true;
            AddProgram();
        };
        var compose = new DockPanel();
        DockPanel.SetDock(add, Dock.Right);
        compose.Children.Add(add);
        compose.Children.Add(input);
        header.Children.Add(compose);
        header.Children.Add(errorRow);

        var body = new DockPanel();
        DockPanel.SetDock(header, Dock.Top);
        body.Children.Add(header);
        body.Children.Add(new ScrollViewer { Content = list, Padding = new Thickness(24, 0, 24, 24) });
        Content = body;

        // The connection can finish or start while this window is open; the fields and the list
        // follow whether the rules can change.
        var editable = model.CanChangeTrafficRules;
        // Runs on every property change of the model but acts only when CanChangeTrafficRules
        // flips. The control updates are posted to the UI thread.
        void OnModelChanged(object? _, System.ComponentModel.PropertyChangedEventArgs e)
        {
            if (model.CanChangeTrafficRules == editable) return;
            editable = model.CanChangeTrafficRules;
            Avalonia.Threading.Dispatcher.UIThread.Post(() => { input.IsEnabled = add.IsEnabled = editable; RenderList(); });
        }
        model.PropertyChanged += OnModelChanged;
        // Unsubscribing on close stops the model's event from keeping this window alive.
        Closed += (_, _) => model.PropertyChanged -= OnModelChanged;
        // Any failure other than running out of memory gives an empty list, so the window never
        // stays on the loading note.
        Opened += async (_, _) =>
        {
            try { apps = await InstalledApps.Load(); }
            catch (Exception ex) when (ex is not OutOfMemoryException) { apps = []; }
            RenderList();
        };
        // The first render shows the typed programs and the loading note before the apps arrive.
        RenderList();
    }

    private static IBrush Paint(string key) => Application.Current?.FindResource(key) as IBrush ?? Brushes.Gray;

    /// <summary>
    /// If reading the rules throws ServiceException, an empty selection is shown instead, so
    /// rendering does not fail on it.
    /// </summary>
    private TrafficSelection Selection()
    {
        try { return model.TrafficRules[mode]; } catch (ServiceException) { return new(); }
    }

    /// <summary>
    /// Clears and refills the list from scratch. Typed programs come first. Then comes either a
    /// loading or empty note, or one card with a switch per installed app that is on when the app's
    /// file is in Apps.
    /// </summary>
    private void RenderList()
    {
        list.Children.Clear();
        var selection = Selection();
        var editable = model.CanChangeTrafficRules;
        foreach (var program in selection.Programs)
        {
            var remove = new Button { Content = FluentIcon.Create(FluentIconSymbol.DismissCircle, 16, Paint("MutedBrush"), FluentIconStyle.Filled), IsEnabled = editable, Padding = new Thickness(8), MinHeight = 32 };
            remove.Classes.Add("link");
            AutomationProperties.SetName(remove, "Remove " + program);
            // Drops every entry equal to this program, then redraws.
            remove.Click += (_, _) => { Save(s => s with { Programs = s.Programs.Where(p => p != program).ToArray() }); RenderList(); };
            var row = new DockPanel { Margin = new Thickness(0, 2) };
            DockPanel.SetDock(remove, Dock.Right);
            row.Children.Add(remove);
            row.Children.Add(new TextBlock { Text = program, VerticalAlignment = VerticalAlignment.Center });
            list.Children.Add(row);
        }
        if (apps is null || apps.Count == 0)
        {
            list.Children.Add(new TextBlock { Text = apps is null ? "Loading apps…" : "No apps were found on this computer.", Foreground = Paint("MutedBrush"), Margin = new Thickness(0, 16, 0, 0) });
            return;
        }
        var rows = new StackPanel();
        foreach (var app in apps)
        {
            // A one-pixel line goes between app rows, never before the first one.
            if (rows.Children.Count > 0) rows.Children.Add(new Border { Height = 1, Background = Paint("LineBrush") });
            var flip = new ToggleSwitch { IsChecked = selection.Apps.Contains(app.File), IsEnabled = editable, OnContent = "", OffContent = "", MinWidth = 0, VerticalAlignment = VerticalAlignment.Center };
            AutomationProperties.SetName(flip, app.Name);
            // Each row has its own settling flag. Without it, putting the switch back after a
            // refused save would fire this handler again and try another save.
            var settling = false;
            flip.IsCheckedChanged += (_, _) =>
            {
                if (settling) return;
                var wanted = flip.IsChecked == true;
                // Switching on removes the file and then appends it, so the file appears once;
                // switching off removes every copy. For example, Apps [a, b] with b switched on
                // again stays [a, b].
                if (Save(s => s with { Apps = wanted ? [.. s.Apps.Where(a => a != app.File), app.File] : s.Apps.Where(a => a != app.File).ToArray() })) return;
                // A refused change snaps back without saving again.
                settling = true;
                flip.IsChecked = !wanted;
                settling = false;
            };
            // Uses the app's own picture at 24 pixels when it has one, and otherwise a generic
            // icon.
            Control icon = app.Icon is { } picture
                ? new Image { Source = picture, Width = 24, Height = 24 }
                : FluentIcon.Create(FluentIconSymbol.AppGeneric, 22, Paint("MutedBrush"));
            icon.Margin = new Thickness(0, 0, 12, 0);
            var row = new DockPanel { Margin = new Thickness(0, 6) };
            DockPanel.SetDock(flip, Dock.Right);
            DockPanel.SetDock(icon, Dock.Left);
            row.Children.Add(flip);
            row.Children.Add(icon);
            row.Children.Add(new TextBlock { Text = app.Name, FontSize = 15, VerticalAlignment = VerticalAlignment.Center });
            rows.Children.Add(row);
        }
        list.Children.Add(TrafficRulesWindow.Card(rows, new Thickness(12, 4, 12, 4)));
    }

    // Every change saves on its own; Apps and Programs share one limit.
    private bool Save(Func<TrafficSelection, TrafficSelection> change)
    {
        // Applies change to this mode's selection and refuses the result when Apps plus Programs
        // exceed TrafficSettings.MaximumApps. On success the other modes are written back
        // unchanged through With, and the error row is cleared. It returns false on a refusal or a
        // ServiceException, and shows the reason.
        try
        {
            var settings = model.TrafficRules;
            var next = change(settings[mode]);
            if (next.Apps.Length + next.Programs.Length > TrafficSettings.MaximumApps)
            {
                Show($"You can pick up to {TrafficSettings.MaximumApps} apps.");
                return false;
            }
            model.SaveTrafficRules(settings.With(mode, next));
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
    /// An empty message hides the row; any other text shows it.
    /// </summary>
    private void Show(string message)
    {
        error.Text = message;
        errorRow.IsVisible = message.Length > 0;
    }
}
