/*
 * Drives sign-in, password reset and the account page through a shown MainWindow instead of
 * calling the model alone. Each test first creates an account with Stand.SignUp, either on a
 * separate AppModel or on the window's own model, and then builds a window on a fresh store so
 * that it starts signed out. Controls are found in the visual tree by placeholder, label, mask
 * character or automation name. Clicks are raised as routed events, and Stand.Until waits for the
 * model to reach the expected state. Every test ends by disposing the window's model.
 */
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.Interactivity;
using Avalonia.VisualTree;
using Galvanor.Models;
using Galvanor.Views;

namespace Galvanor.Tests;

public class SignInTests
{
    [AvaloniaFact]
    public async Task Signs_in_from_the_window_after_checking_the_fields()
    {
        // The account is made through its own AppModel, so the window below starts at the sign-in
        // form with nothing remembered.
        var email = await Stand.SignUp(new AppModel(Stand.Config, Stand.Fresh()));
        var window = new MainWindow(Stand.Config, Stand.Fresh(), false);
        window.Show();
        var boxes = window.GetVisualDescendants().OfType<TextBox>().ToList();
        var emailBox = boxes.First(b => b.PlaceholderText == "Email");
        // The password box is the only text box told apart by its mask character.
        var passwordBox = boxes.First(b => b.PasswordChar == '•');
        // Two buttons say "Sign in"; the one with the authTab class switches the form, so it is
        // left out to get the submit button.
        var signIn = window.GetVisualDescendants().OfType<Button>().First(b => b.Content as string == "Sign in" && !b.Classes.Contains("authTab"));

        emailBox.Text = email;
        // With the email typed and the password still empty, a click raises a password error and
        // keeps the auth view up rather than signing in.
        signIn.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
        await Stand.Until(() => window.Model.HasPasswordError);
        Assert.True(window.Model.ShowAuth);

        passwordBox.Text = Stand.Password;
        signIn.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
        // Signing in counts as finished only once the home view, the account's email and all four
        // locations are in.
        await Stand.Until(() => window.Model.ShowHome && window.Model.Account?.Email == email && window.Model.Locations.Count == 4);
        // The location list is rebuilt on every refresh while its rows are on screen.
        await window.Model.Refresh();
        Assert.Equal(4, window.Model.Locations.Count);
        await window.Model.DisposeAsync();
    }

    // The first control that fits and shows on screen, once the layout has placed it.
    private static async Task<T> Shown<T>(Window window, Func<T, bool> fits) where T : Control
    {
        T? found = null;
        // Until keeps calling this predicate, and it returns true only after found has been given
        // a control, which is why found! is not null on return.
        await Stand.Until(() =>
        {
            // Layout is run on every poll so IsEffectivelyVisible reflects where the control has
            // just been placed.
            window.UpdateLayout();
            return (found = window.GetVisualDescendants().OfType<T>().FirstOrDefault(c => c.IsEffectivelyVisible && fits(c))) is not null;
        });
        return found!;
    }

    /// <summary>
    /// Waits for a visible button whose text content equals the label, then clicks it.
    /// </summary>
    private static async Task Click(Window window, string label) =>
        (await Shown<Button>(window, b => b.Content as string == label)).RaiseEvent(new RoutedEventArgs(Button.ClickEvent));

    [AvaloniaFact]
    public async Task The_reset_view_sends_a_new_code()
    {
        var email = await Stand.SignUp(new AppModel(Stand.Config, Stand.Fresh()));
        var window = new MainWindow(Stand.Config, Stand.Fresh(), false);
        window.Show();
        window.Model.SwitchAuth("reset");
        window.Model.Email = email;
        // Runs the reset step once for this email before the outbox is counted, so the baseline
        // already includes whatever that step sends.
        await window.Model.Authenticate("");
        var outbox = Environment.GetEnvironmentVariable("GALVANOR_OUTBOX")!;
        // Counts the lines in the outbox file that name this email as a recipient; the test
        // expects exactly one more after the click.
        int Sent() => File.ReadLines(outbox).Count(line => line.Contains(" to " + email + ":"));
        var sent = Sent();
        await Click(window, "Send a new code");
        await Stand.Until(() => Sent() == sent + 1);
        await window.Model.DisposeAsync();
    }

    [AvaloniaFact]
    public async Task The_account_page_shows_the_link_wait_and_forgets_the_account_on_sign_out()
    {
        var window = new MainWindow(Stand.Config, Stand.Fresh(), false);
        window.Show();
        await Stand.SignUp(window.Model);
        // The account page is opened by checking the navigation radio button whose automation name
        // is "Account".
        window.GetVisualDescendants().OfType<RadioButton>().First(r => AutomationProperties.GetName(r) == "Account").IsChecked = true;
        // Returns the earlier PATH, which the finally block puts back even when an assertion
        // fails.
        var path = Stand.QuietBrowser();
        try
        {
            await Click(window, "Link Google");
            await Shown<TextBlock>(window, t => t.Text == "Finish linking Google in your browser.");
            await Click(window, "Cancel");
            // Cancel must end the browser wait started by "Link Google".
            Assert.False(window.Model.WaitingForBrowser);
        }
        finally { Environment.SetEnvironmentVariable("PATH", path); }

        await Click(window, "Delete account");
        var confirmation = await Shown<TextBlock>(window, t => t.Text?.StartsWith("This deletes your Galvanor account") == true);
        var current = await Shown<TextBox>(window, b => b.PlaceholderText == "Current password");
        current.Text = Stand.Password;
        await Click(window, "Sign out");
        // Signing out must leave the auth view, hide the delete confirmation's container and clear
        // the typed current password.
        await Stand.Until(() => window.Model.ShowAuth && confirmation.Parent is Control { IsVisible: false } && current.Text == "");
        await window.Model.DisposeAsync();
    }
}
