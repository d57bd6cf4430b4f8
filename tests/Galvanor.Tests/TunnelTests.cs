/*
 * Tests locations and the tunnel on AppModel against a signed-up account. Connecting needs a
 * bought and paid plan, then a forced account poll. The Marker file stands for blocked internet:
 * it exists while a tunnel is up or was left blocked, and is gone after a clean disconnect or a
 * restore. The last test kills the tunnel engine process and then starts a window with the restore
 * flag to clear the block.
 */
using System.Diagnostics;
using Avalonia.Headless.XUnit;
using Galvanor.Models;
using Galvanor.Services;
using Galvanor.Views;

namespace Galvanor.Tests;

// Jobs 10 to 12: locations, the tunnel through pkexec and the engine stand-in, restoring internet.
public class TunnelTests
{
    private const string Marker = "/run/galvanor-vpn/blocked";

    [AvaloniaFact]
    public async Task Chooses_a_location_that_stays_chosen_across_launches()
    {
        var model = new AppModel(Stand.Config, Stand.Fresh());
        await Stand.SignUp(model);
        Assert.Equal(["de", "nl", "fi", "us"], model.Locations.Select(l => l.CountryCode));
        Assert.Equal("Frankfurt", model.Locations[0].Name);
        // Index 2 is the Finnish location, which the relaunched model below must read back from
        // storage.
        model.SelectedLocation = model.Locations[2];

        // A new SecureStore reads what the first model saved, so this stands for a later launch.
        var relaunched = new AppModel(Stand.Config, new SecureStore());
        Assert.Equal("fi1.vpn.galvanor.test:443", relaunched.SelectedLocation?.Id);
    }

    [AvaloniaFact]
    public async Task Connects_once_paid_switches_location_and_disconnects()
    {
        var model = new AppModel(Stand.Config, Stand.Fresh());
        var email = await Stand.SignUp(model);
        // Before any purchase, connecting fails with the entitlement_required message and no
        // tunnel starts.
        await model.ToggleTunnel();
        Assert.Equal(new ServiceException("entitlement_required").Message, model.Message);
        Assert.False(model.TunnelActive);

        await model.BuyPlan(model.Plans[0]);
        await Stand.Pay(email);
        // The account is polled with force after paying, so the model sees the entitlement without
        // waiting for its next poll.
        await model.PollAccount(force: true);
        model.ConnectAutomatically = false;
        await model.ToggleTunnel();
        await Stand.Until(() => model.Connected);
        Assert.True(File.Exists(Marker));
        Assert.Matches(@"^\d\d:\d\d:\d\d$", model.ConnectionCaption);
        model.ConnectAutomatically = true;
        // While connected, turning on automatic connect has no effect and the setting stays false.
        Assert.False(model.ConnectAutomatically);
        model.SaveTrafficRules(model.TrafficRules with { Mode = TrafficMode.Only });
        // Rules saved while connected are held as pending and not applied to the running tunnel.
        Assert.True(model.TrafficChangesPending);

        var next = model.Locations[1];
        model.SelectedLocation = next;
        await Stand.Until(() => model.Connected && model.CanSwitchLocation && model.SelectedLocation == next);
        // Switching location reconnects, and the pending rules are applied as part of that
        // reconnect.
        Assert.False(model.TrafficChangesPending);

        await model.ToggleTunnel();
        await Stand.Until(() => !model.TunnelActive);
        Assert.False(File.Exists(Marker));
        Assert.Equal("Disconnected. Normal internet access is restored.", model.Message);
        await model.DisposeAsync();
    }

    [AvaloniaFact]
    public async Task Restores_internet_that_a_killed_engine_left_blocked()
    {
        var model = new AppModel(Stand.Config, Stand.Fresh());
        var email = await Stand.SignUp(model);
        await model.BuyPlan(model.Plans[0]);
        await Stand.Pay(email);
        await model.PollAccount(force: true);
        await model.ToggleTunnel();
        await Stand.Until(() => model.Connected);
        // Only the engine beside this test's build ends, not one that another program started.
        var engine = Path.Combine(AppContext.BaseDirectory, "galvanor-tunnel");
        // pkill -f matches the full command line, so only an engine run from this build's path is
        // killed.
        using (var kill = Process.Start("pkill", ["-KILL", "-f", engine])) await kill.WaitForExitAsync();
        await Stand.Until(() => model.Blocked);
        Assert.Equal("Internet blocked", model.Status);
        Assert.True(File.Exists(Marker));

        // A later start with the restore argument, as the applications menu's entry does it.
        await model.DisposeAsync();
        // The true argument is the restore start: the window first reports the block, then clears
        // the marker and settles on Disconnected.
        var window = new MainWindow(Stand.Config, new SecureStore(), true);
        Assert.Equal("Internet blocked", window.Model.Status);
        await Stand.Until(() => !File.Exists(Marker) && window.Model.Status == "Disconnected");
        Assert.Equal("Disconnected. Normal internet access is restored.", window.Model.Message);
        await window.Model.DisposeAsync();
    }
}
