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
        var email = await Stand.SignUp(new AppModel(Stand.Config, Stand.Fresh()));
        var window = new MainWindow(Stand.Config, Stand.Fresh(), false);
        window.Show();
        var boxes = window.GetVisualDescendants().OfType<TextBox>().ToList();
        var emailBox = boxes.First(b => b.PlaceholderText == "Email");
        var passwordBox = boxes.First(b => b.PasswordChar == '•');
        var signIn = window.GetVisualDescendants().OfType<Button>().First(b => b.Content as string == "Sign in" && !b.Classes.Contains("authTab"));

        emailBox.Text = email;
        signIn.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
        await Stand.Until(() => window.Model.HasPasswordError);
        Assert.True(window.Model.ShowAuth);

        passwordBox.Text = Stand.Password;
        signIn.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
        await Stand.Until(() => window.Model.ShowHome && window.Model.Account?.Email == email && window.Model.Locations.Count == 4);
        // The location list is rebuilt on every refresh while its rows are on screen.
        await window.Model.Refresh();
        Assert.Equal(4, window.Model.Locations.Count);
        await window.Model.DisposeAsync();
    }
}
