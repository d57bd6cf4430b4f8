using System.Diagnostics;
using Avalonia.Headless.XUnit;
using Galvanor.Models;

namespace Galvanor.Tests;

// Job 16: check, download, verify and install an update, then the relaunch.
public class UpdateTests
{
    [AvaloniaFact]
    public async Task Installs_a_signed_update_and_starts_again_after_it()
    {
        var model = new AppModel(Stand.Config, Stand.Fresh());
        await model.CheckForUpdates(true);
        Assert.True(model.UpdateAvailable && model.ShowUpdateBanner);
        Assert.Equal("Galvanor VPN 1.1.0 is available.", model.UpdateBannerText);
        model.DismissUpdateBanner();
        Assert.False(model.ShowUpdateBanner);

        var launched = false;
        model.UpdateInstallerLaunched += () => launched = true;
        await model.InstallAvailableUpdate();
        Assert.True(launched, model.Message);
        // The new copy waits for this one to end; it is ended here instead.
        var relaunch = Process.GetProcessesByName("Galvanor").FirstOrDefault(p =>
            File.ReadAllText($"/proc/{p.Id}/cmdline").Contains($"--after-update\0{Environment.ProcessId}"));
        Assert.NotNull(relaunch);
        relaunch.Kill();
    }
}
