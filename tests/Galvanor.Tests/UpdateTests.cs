using System.Diagnostics;
using System.Security.Cryptography;
using System.Text;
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
        // The helper prints what it does, as a package manager does, more than a pipe holds.
        var helper = Path.Combine(AppContext.BaseDirectory, "galvanor-update");
        var manifest = Path.Combine(AppContext.BaseDirectory, "native-manifest.json");
        var (script, hashes) = (File.ReadAllText(helper), File.ReadAllText(manifest));
        try
        {
            File.WriteAllText(helper, script.Replace("args = parser.parse_args()\n",
                "args = parser.parse_args()\nprint('Unpacking galvanor-vpn ...\\n' * 20000, flush=True)\n"));
            File.WriteAllText(manifest, hashes.Replace(Hash(script), Hash(File.ReadAllText(helper))));
            await model.InstallAvailableUpdate();
        }
        finally
        {
            File.WriteAllText(helper, script);
            File.WriteAllText(manifest, hashes);
        }
        Assert.True(launched, model.Message);
        // The new copy waits for this one to end; it is ended here instead.
        var relaunch = Process.GetProcessesByName("Galvanor").FirstOrDefault(p =>
            File.ReadAllText($"/proc/{p.Id}/cmdline").Contains($"--after-update\0{Environment.ProcessId}"));
        Assert.NotNull(relaunch);
        relaunch.Kill();
    }

    private static string Hash(string text) => Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(text)));
}
