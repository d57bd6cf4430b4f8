/*
 * Drives AppModel through whole account flows: registering with emailed codes, password reset,
 * Google and Apple sign-in and linking, staying signed in across launches, device limits, buying
 * and managing a plan, changing the password, and signing out and deleting the account. Each test
 * builds AppModel over Stand.Config and a store from Stand.Fresh. Stand helpers read emailed
 * codes, add devices, pay and poll until a condition holds. Environment variables set the person
 * that browser sign-in returns and the PATH that is used for checkout.
 */
using Galvanor.Models;
using Avalonia.Headless.XUnit;
using Galvanor.Services;

namespace Galvanor.Tests;

// Jobs 3 to 9, 14 and 15: AppModel with ApiClient and BrowserSignIn against the stand-ins.
public class AccountTests
{
    [AvaloniaFact]
    public async Task Creates_an_account_with_a_resent_code_and_cancels_a_verification()
    {
        // Registers a new email, checks the code screen and cancel, then finishes with a second
        // code after a resend.
        var model = new AppModel(Stand.Config, Stand.Fresh());
        var email = Stand.NewEmail();
        model.SwitchAuth("register");
        model.Email = email;
        await model.Authenticate(Stand.Password);
        Assert.True(model.ShowEmailVerification);
        var first = Stand.CodeFor(email);
        // Cancelling goes back to the form, and the next Authenticate with the same details asks
        // for a code again.
        model.CancelEmailVerification();
        Assert.True(model.ShowAuthForm);

        await model.Authenticate(Stand.Password);
        await model.Resend();
        // Chooses a code that is wrong after the resend: the first code if the resend replaced it,
        // otherwise 000000. Authenticate gets an empty password at this step, and the later
        // success shows that the code alone completes it.
        model.Code = first == Stand.CodeFor(email) ? "000000" : first;
        await model.Authenticate("");
        Assert.True(model.HasCodeError);
        model.Code = Stand.CodeFor(email);
        await model.Authenticate("");
        // Polls until the model reaches home with the new account's email.
        await Stand.Until(() => model.ShowHome && model.Account?.Email == email);
    }

    [AvaloniaFact]
    public async Task Resets_a_forgotten_password_with_the_emailed_code()
    {
        // Signs up through one model, then resets the password from a second model that has its
        // own fresh store.
        var email = await Stand.SignUp(new AppModel(Stand.Config, Stand.Fresh()));
        var model = new AppModel(Stand.Config, Stand.Fresh());
        model.SwitchAuth("reset");
        model.Email = email;
        // In reset mode the first step takes only the email, then asks for the code and a new
        // password together.
        await model.Authenticate("");
        Assert.True(model.HasCode && model.ShowPassword);
        model.Code = Stand.CodeFor(email);
        await model.Authenticate("a new password 2");
        Assert.Equal("Password updated. Sign in with your new password.", model.Message);
        // After the reset the model switches to the sign-in tab and drops the code, so the next
        // Authenticate signs in with the new password.
        Assert.True(model.IsSignInTab && !model.HasCode);
        await model.Authenticate("a new password 2");
        await Stand.Until(() => model.ShowHome);
    }

    [AvaloniaFact]
    public async Task Signs_in_with_Google_and_links_Google()
    {
        var person = Stand.NewEmail();
        // This variable sets the email that the sign-in ends with, as the check on Account.Email
        // below confirms.
        Environment.SetEnvironmentVariable("GALVANOR_STUB_PERSON", person);
        var model = new AppModel(Stand.Config, Stand.Fresh());
        await model.Run(model.SignInWithGoogle);
        await Stand.Until(() => model.ShowHome && model.Account is not null);
        Assert.True(model.GoogleLinked);
        Assert.Equal(person, model.Account!.Email);

        // Linking is tried from a separate email account, with a different person set for the
        // link.
        var other = new AppModel(Stand.Config, Stand.Fresh());
        await Stand.SignUp(other);
        Environment.SetEnvironmentVariable("GALVANOR_STUB_PERSON", Stand.NewEmail());
        await other.Run(other.LinkGoogle);
        await Stand.Until(() => other.GoogleLinked && other.Message == "Google is linked to your Galvanor account.");
    }

    [AvaloniaFact]
    public async Task Signs_in_with_Apple_and_links_Apple()
    {
        var person = Stand.NewEmail();
        Environment.SetEnvironmentVariable("GALVANOR_STUB_PERSON", person);
        var model = new AppModel(Stand.Config, Stand.Fresh());
        await model.Run(model.SignInWithApple);
        await Stand.Until(() => model.ShowHome && model.Account is not null);
        Assert.True(model.AppleLinked);

        var other = new AppModel(Stand.Config, Stand.Fresh());
        await Stand.SignUp(other);
        Environment.SetEnvironmentVariable("GALVANOR_STUB_PERSON", Stand.NewEmail());
        await other.Run(other.LinkApple);
        await Stand.Until(() => other.AppleLinked && other.Message == "Apple is linked to your Galvanor account.");
    }

    [AvaloniaFact]
    public async Task Stays_signed_in_across_launches_and_resets_an_unreadable_sign_in()
    {
        var email = await Stand.SignUp(new AppModel(Stand.Config, Stand.Fresh()));
        // A new SecureStore reads what the earlier model saved, so the relaunched model starts on
        // home even before Initialize loads the account.
        var relaunched = new AppModel(Stand.Config, new SecureStore());
        Assert.True(relaunched.ShowHome);
        await relaunched.Initialize();
        Assert.Equal(email, relaunched.Account?.Email);

        // Flipping every bit of the file's last byte makes it unreadable. The next model then
        // starts on the storage screen, and ResetSavedSignIn deletes the file and goes back to
        // sign-in.
        var file = Path.Combine(Environment.GetEnvironmentVariable("XDG_DATA_HOME")!, "galvanor-vpn", "account.dat");
        var bytes = File.ReadAllBytes(file);
        bytes[^1] ^= 0xff;
        File.WriteAllBytes(file, bytes);
        var broken = new AppModel(Stand.Config, new SecureStore());
        Assert.True(broken.ShowStorage);
        await broken.ResetSavedSignIn();
        Assert.True(broken.ShowAuth && !File.Exists(file));
    }

    [AvaloniaFact]
    public async Task Lists_and_removes_devices_and_refuses_a_fourth()
    {
        var model = new AppModel(Stand.Config, Stand.Fresh());
        var email = await Stand.SignUp(model);
        // Stand.Bearer and Stand.AddDevice add a device to the account from outside this model,
        // and Refresh then counts it.
        var bearer = await Stand.Bearer(email);
        await Stand.AddDevice(bearer);
        await model.Refresh();
        Assert.Equal("2 of 3 devices", model.DeviceCount);
        await model.RemoveDevice(model.Devices.First(d => d.Name == "Other PC"));
        Assert.Equal("1 of 3 devices", model.DeviceCount);

        // This computer's own slot goes too, so three other devices fill the account.
        await model.RemoveDevice(model.Devices.Single());
        await model.SignOut();
        // Three other devices are added while signed out, so signing in again is refused.
        // TakeDeviceLimitRefusal returns true and the model stays on sign-in with no account.
        for (var i = 0; i < 3; i++) await Stand.AddDevice(bearer);
        model.Email = email;
        await model.Run(() => model.Authenticate(Stand.Password));
        Assert.True(model.TakeDeviceLimitRefusal());
        Assert.True(model.ShowAuth && model.Account is null);
    }

    [AvaloniaFact]
    public async Task Buys_a_plan_through_checkout_and_manages_it()
    {
        var model = new AppModel(Stand.Config, Stand.Fresh());
        var email = await Stand.SignUp(model);
        // A new account is offered plans and shows the trial notice.
        Assert.True(model.OffersPlans && model.HasTrialNotice);
        // BuyPlan returns before the payment is confirmed. Access stays unverified until Stand.Pay
        // and a forced PollAccount.
        await model.BuyPlan(model.Plans[0]);
        Assert.Equal("Stripe is confirming your payment. Your plan will appear here once it’s verified.", model.Message);
        Assert.False(model.HasVerifiedAccess);

        await Stand.Pay(email);
        await model.PollAccount(force: true);
        Assert.True(model.HasVerifiedAccess && model.ManagedByStripe);
        Assert.Equal("Your plan is active.", model.Message);
        await model.Run(model.ManageSubscription);
        Assert.Equal("Manage your subscription in your browser. Any changes appear here by themselves.", model.Message);
    }

    [AvaloniaFact]
    public async Task Cancels_the_wait_for_a_checkout()
    {
        var model = new AppModel(Stand.Config, Stand.Fresh());
        await Stand.SignUp(model);
        // The person never comes back from the checkout page.
        var path = Stand.QuietBrowser();
        try
        {
            // BuyPlan is started but not awaited yet, so the test can wait for the cancel option,
            // check that the app is blocked meanwhile, cancel, and then await it.
            var buying = model.BuyPlan(model.Plans[0]);
            await Stand.Until(() => model.CanCancelCheckout);
            Assert.False(model.CanUseApp);
            model.CancelCheckout();
            await buying;
        }
        finally { Environment.SetEnvironmentVariable("PATH", path); }
        // After the cancel, the app is usable again, with no message and with plans still offered.
        Assert.True(model.CanUseApp && !model.HasMessage && model.OffersPlans);
    }

    [AvaloniaFact]
    public async Task Changes_the_password_and_refuses_a_wrong_current_one()
    {
        var model = new AppModel(Stand.Config, Stand.Fresh());
        var email = await Stand.SignUp(model);
        await model.Run(() => model.ChangePassword("not the password", "another password 3"));
        // Building the expected text from ServiceException keeps the test tied to the
        // invalid_credentials message without copying it.
        Assert.Equal(new ServiceException("invalid_credentials").Message, model.Message);
        await model.Run(() => model.ChangePassword(Stand.Password, "another password 3"));
        Assert.Equal("Your password has been updated.", model.Message);

        // A fresh model confirms that the new password signs in.
        var again = new AppModel(Stand.Config, Stand.Fresh());
        again.Email = email;
        await again.Authenticate("another password 3");
        await Stand.Until(() => again.ShowHome);
    }

    [AvaloniaFact]
    public async Task Signs_out_and_deletes_the_account()
    {
        var model = new AppModel(Stand.Config, Stand.Fresh());
        var email = await Stand.SignUp(model);
        await model.SignOut();
        // Signing out also empties the locations.
        Assert.True(model.ShowAuth && model.Locations.Count == 0);
        Assert.Equal("Signed out.", model.Message);

        model.Email = email;
        await model.Authenticate(Stand.Password);
        await Stand.Until(() => model.ShowHome);
        await model.DeleteAccount();
        Assert.True(model.ShowAuth);
        // After deletion the same password fails, and the message appears on the password field.
        await model.Authenticate(Stand.Password);
        Assert.Equal(new ServiceException("invalid_credentials").Message, model.PasswordError);
    }
}
