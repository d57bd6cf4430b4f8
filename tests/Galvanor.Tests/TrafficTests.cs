/*
 * Tests the traffic rule windows together on one AppModel: the bundles list, the rules page and
 * the apps picker. A fake desktop entry under XDG_DATA_HOME gives the picker an installed app to
 * list. Busy holds the model in a running task so the windows can be checked before the data
 * arrives and while rules are locked. Dispatch drains the UI queue after each change so bindings
 * have caught up before the assertions run.
 */
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.Interactivity;
using Avalonia.VisualTree;
using Galvanor.Models;
using Galvanor.Views;

namespace Galvanor.Tests;

// Job 13: split tunneling in its three windows, saved for the next connect.
public class TrafficTests
{
    private static T Find<T>(Window window, Func<T, bool> match) where T : Control =>
        window.GetVisualDescendants().OfType<T>().First(match);

    private static void Click(Button button) => button.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));

    [AvaloniaFact]
    public async Task Picks_mode_bundles_apps_and_sites()
    {
        var store = Stand.Fresh();
        // Desktop entries are read from the applications folder under XDG_DATA_HOME, which is
        // created here for the test.
        var apps = Path.Combine(Environment.GetEnvironmentVariable("XDG_DATA_HOME")!, "applications");
        Directory.CreateDirectory(apps);
        var program = Path.Combine(apps, "gnotes");
        // Exec points at this empty file, so the entry names a program that exists on disk.
        File.WriteAllText(program, "");
        File.WriteAllText(Path.Combine(apps, "notes.desktop"), $"[Desktop Entry]\nType=Application\nName=Notes\nExec={program} %U\n");
        var model = new AppModel(Stand.Config, store);
        // Opened before the bundles have arrived and while rules can't change (as while
        // connecting), the list follows the bundles in and turns editable when they can.
        var busy = Busy(model, out var done);
        var bundles = new TrafficBundlesWindow(model, TrafficMode.Only);
        bundles.Show();
        // Queued UI jobs are drained on every poll because the toggles appear only after the
        // bundles are delivered through the dispatcher.
        await Stand.Until(() => { Dispatch(); return bundles.GetVisualDescendants().OfType<ToggleSwitch>().Any(); });
        Assert.False(Find<ToggleSwitch>(bundles, t => true).IsEnabled);
        done.SetResult();
        await busy;
        Dispatch();
        var music = Find<ToggleSwitch>(bundles, t => Avalonia.Automation.AutomationProperties.GetName(t) == "Music");
        Assert.True(music.IsEnabled);
        music.IsChecked = true;
        // The Only groups already hold social, video and ai, and Music is appended at the end.
        Assert.Equal(["social", "video", "ai", "music"], model.TrafficRules.Only.Groups);

        var rules = new TrafficRulesWindow(model);
        rules.Show();
        // The mode radio buttons are found by the text inside them, because their content is a
        // template and not a plain string.
        Find<RadioButton>(rules, r => r.GetVisualDescendants().OfType<TextBlock>().Any(t => t.Text == "Only…")).IsChecked = true;
        Assert.Equal(TrafficMode.Only, model.TrafficRules.Mode);

        await Stand.Until(() => model.TrafficCatalog is not null && !model.LoadingTrafficCatalog);
        Dispatch();
        // A bundle removed on the rules page is switched off in the open bundles list too.
        Click(Find<Button>(rules, b => Avalonia.Automation.AutomationProperties.GetName(b) == "Remove Music"));
        Dispatch();
        Assert.False(Find<ToggleSwitch>(bundles, t => Avalonia.Automation.AutomationProperties.GetName(t) == "Music").IsChecked);
        var site = Find<TextBox>(rules, t => t.PlaceholderText == "Paste a link or type a site");
        // The pasted link is stored as the bare, lowercased host: the scheme, the www prefix and
        // the path are all dropped, so it becomes example.com.
        site.Text = "https://www.Example.com/page";
        model.Tick();
        Dispatch();
        // After a tick, the same TextBox must still be in the tree, so the typing field is not
        // rebuilt while the user is entering a site.
        Assert.Contains(site, rules.GetVisualDescendants());
        Click(Find<Button>(rules, b => b.Content as string == "Add"));
        Assert.Equal(["example.com"], model.TrafficRules.Only.Sites);

        busy = Busy(model, out done);
        var picker = new TrafficAppsWindow(model, TrafficMode.Only);
        picker.Show();
        await Stand.Until(() => { Dispatch(); return picker.GetVisualDescendants().OfType<ToggleSwitch>().Any(); });
        done.SetResult();
        await busy;
        Dispatch();
        var notes = Find<ToggleSwitch>(picker, t => Avalonia.Automation.AutomationProperties.GetName(t) == "Notes");
        Assert.True(notes.IsEnabled && Find<Button>(picker, b => b.Content as string == "Add").IsEnabled);
        notes.IsChecked = true;
        // A value containing a slash is refused with the message below and is not added.
        Find<TextBox>(picker, t => t.PlaceholderText?.StartsWith("Type a program") == true).Text = "my/tool";
        Click(Find<Button>(picker, b => b.Content as string == "Add"));
        Assert.Contains(picker.GetVisualDescendants().OfType<TextBlock>(), t => t.Text == "Type the program's file name, without a folder.");
        Find<TextBox>(picker, t => t.PlaceholderText?.StartsWith("Type a program") == true).Text = "curl";
        Click(Find<Button>(picker, b => b.Content as string == "Add"));
        // An app picked from a desktop entry is saved by the Exec file name without the %U
        // argument, and a typed program goes to a separate Programs list.
        Assert.Equal(["gnotes"], model.TrafficRules.Only.Apps);
        Assert.Equal(["curl"], model.TrafficRules.Only.Programs);
        Assert.Equal("VPN only for: Social networks, Video +3", model.TrafficSummary);
        // The connect request merges both lists, with picked apps ahead of typed programs.
        Assert.Equal(["gnotes", "curl"], model.TrafficRules.BuildRequest(model.TrafficCatalog)!.Apps);
    }

    /// <summary>Keeps the model busy, so rules can't change, until done is set.</summary>
    private static Task Busy(AppModel model, out TaskCompletionSource done)
    {
        // The task source is copied into a local because a lambda cannot capture an out parameter.
        var gate = done = new TaskCompletionSource();
        return model.Run(() => gate.Task);
    }

    /// <summary>
    /// Runs all pending UI-thread jobs synchronously, letting the tests step through dispatcher
    /// work without waiting.
    /// </summary>
    private static void Dispatch() => Avalonia.Threading.Dispatcher.UIThread.RunJobs();
}
