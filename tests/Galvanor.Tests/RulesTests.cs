/*
 * Checks the rules that the app builds on, with one class per area. The areas are share-link and
 * subscription parsing with flag lookup; traffic settings validation, requests, summaries,
 * migration and site names; credential form rules and autofill detection; signed update manifests
 * and versions; browser callback parsing; desktop-entry scanning; the encrypted saved sign-in;
 * failure codes; and the comet animation. Most tests call static parsers with literal inputs. The
 * update tests sign each manifest with a key made per run, and the desktop test points the XDG
 * variables at a temporary folder and restores them.
 */
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Galvanor.Models;
using Galvanor.Services;

namespace Galvanor.Tests;

// The rules that the jobs rest on, related cases together.
public class SubscriptionRules
{
    /// <summary>
    /// A well-formed UUID lets share links pass the user-id check, so each case can fail on just
    /// one other part.
    /// </summary>
    private const string Uuid = "5b1c1f0e-2d2a-4a8e-9d57-3f0f6a1c2b01";

    [Fact]
    public void Parses_share_links_plain_or_base64_and_refuses_broken_bodies()
    {
        // The text holds one link with an uppercase host, port 0443, a query and a flag-emoji
        // name, then a line that is not a link, then the same host and port in lowercase. The
        // result is a single location: the host is lowercased, the port is read as 443, the emoji
        // leaves the name and gives the flag, and the duplicate is dropped.
        var text = $"vless://{Uuid}@DE1.example.com:0443?x=1#🇩🇪 Frankfurt\nnot a link\nvless://{Uuid}@de1.example.com:443#again\n";
        var plain = Subscription.ParseLocations(text);
        Assert.Equal([new Location("de1.example.com:443", "Frankfurt", "de")], plain);
        // The same text in base64 with its padding trimmed parses to the same list.
        Assert.Equal(plain, Subscription.ParseLocations(Convert.ToBase64String(Encoding.UTF8.GetBytes(text)).TrimEnd('=')));
        Assert.Equal("invalid_response", Assert.Throws<ServiceException>(() => Subscription.ParseLocations("@@not base64@@")).Code);
        // Sixty-five lines that are not share links are refused.
        Assert.Throws<ServiceException>(() => Subscription.ParseLocations(string.Join('\n', Enumerable.Repeat("x://y", 65))));
        // Parse refuses an empty body and this two-byte body.
        Assert.Throws<ServiceException>(() => Subscription.Parse([], null, null));
        Assert.Throws<ServiceException>(() => Subscription.Parse([0xff, 0xfe], null, null));
    }

    [Fact]
    public void Reads_usage_and_intervals_and_bounds_the_refresh()
    {
        // Usage reads upload, download, total and expire from a semicolon list. A missing upload
        // or total counts as 0, and expire=0 gives no expiry. A line with only total, or with a
        // negative number, gives null.
        Assert.Equal(new SubscriptionUsage(1, 2, 3, DateTimeOffset.FromUnixTimeSeconds(1900000000)),
            Subscription.ParseUsage("upload=1; download=2; total=3; expire=1900000000"));
        Assert.Equal(new SubscriptionUsage(0, 5, 0, null), Subscription.ParseUsage("download=5; expire=0"));
        Assert.Null(Subscription.ParseUsage("total=3"));
        Assert.Null(Subscription.ParseUsage("upload=-1; download=2"));
        // An interval of 0 is not read as an interval.
        Assert.Null(Subscription.ParseInterval("0"));
        // The cases are: with an hourly interval, a link value of 7200 gives one hour and 1800
        // gives thirty minutes; with no interval, 120 gives one hour; with a one-minute interval,
        // 600 gives five minutes.
        var hourly = new Subscription("", [], null, TimeSpan.FromHours(1));
        Assert.Equal(TimeSpan.FromHours(1), hourly.RefreshAfter(new SubscriptionLink("u", 7200)));
        Assert.Equal(TimeSpan.FromMinutes(30), hourly.RefreshAfter(new SubscriptionLink("u", 1800)));
        Assert.Equal(TimeSpan.FromHours(1), new Subscription("", [], null, null).RefreshAfter(new SubscriptionLink("u", 120)));
        Assert.Equal(TimeSpan.FromMinutes(5), new Subscription("", [], null, TimeSpan.FromMinutes(1)).RefreshAfter(new SubscriptionLink("u", 600)));
    }

    [Fact]
    public void Share_links_keep_only_valid_endpoints()
    {
        // An IPv6 host in brackets is written in compact form and joined with the port to make the
        // Id. An IPv4 host sets IsAddress.
        Assert.Equal("2001:db8::1:8443", ShareLink.TryParse($"vless://{Uuid}@[2001:0db8:0:0:0:0:0:1]:8443#x")?.Id);
        Assert.True(ShareLink.TryParse($"vless://{Uuid}@10.0.0.1:443")!.IsAddress);
        // These are rejected: a user id that is not a UUID, port 0, a broken percent escape in the
        // name, a zoned IPv6 address, and a scheme other than vless.
        Assert.Null(ShareLink.TryParse("vless://not-a-uuid@host:443"));
        Assert.Null(ShareLink.TryParse($"vless://{Uuid}@host:0"));
        Assert.Null(ShareLink.TryParse($"vless://{Uuid}@host:443#%zz"));
        Assert.Null(ShareLink.TryParse($"vless://{Uuid}@[fe80::1%eth0]:443"));
        Assert.Null(ShareLink.TryParse($"trojan://{Uuid}@host:443"));
    }

    [Fact]
    public void Flags_come_from_emoji_names_words_and_host_prefixes()
    {
        // The flag comes from a flag emoji, a country name or an uppercase short word in the name,
        // or a host prefix. A lowercase us inside the name is not taken, but the same prefix on
        // the host is. An address host with no other clue gives xx.
        Assert.Equal("nl", FlagCatalog.ForLink("🇳🇱 Amsterdam", "x.example.com", false));
        Assert.Equal("cz", FlagCatalog.ForLink("Czech Republic", "x", false));
        Assert.Equal("de", FlagCatalog.ForLink("Server in Germany", "x", false));
        Assert.Equal("gb", FlagCatalog.ForLink("London UK 2", "x", false));
        Assert.Equal("xx", FlagCatalog.ForLink("fast in us", "x", false));
        Assert.Equal("us", FlagCatalog.ForLink("fast", "us-2.example.com", false));
        Assert.Equal("xx", FlagCatalog.ForLink("fast", "10.0.0.1", true));
        // A given code beats the name and is lowercased. Without a code the name decides, and xx
        // has its own image.
        Assert.Equal("avares://Galvanor/Assets/Flags/fr.png", FlagCatalog.Asset("FR", "Germany"));
        Assert.Equal("avares://Galvanor/Assets/Flags/de.png", FlagCatalog.Asset(null, "Germany"));
        Assert.Equal("avares://Galvanor/Assets/Flags/xx.png", FlagCatalog.Asset("xx", null));
    }
}

public class TrafficRules
{
    private static readonly TrafficCatalog Catalog = new("r1", [],
    [
        new TrafficGroup("social", "Social", "", "c", "s", [], ["a.com", "b.com"]),
        new TrafficGroup("video", "Video", "", "c", "s", [], ["b.com", "c.com"]),
    ]);

    [Fact]
    public void Validation_refuses_settings_that_cannot_be_used()
    {
        // Default settings are valid, and Validated returns the same instance.
        var valid = new TrafficSettings();
        Assert.Same(valid, valid.Validated());
        // Each broken copy changes one thing: version 1, an unknown mode, a repeated group id, a
        // badly formed group id, a site with uppercase and www, the same name in Apps and
        // Programs, or 60 apps plus 41 programs. Every one gives the Unreadable message.
        foreach (var broken in new[]
                 {
                     valid with { Version = 1 },
                     valid with { Mode = (TrafficMode)7 },
                     valid with { Except = new() { Groups = ["a", "a"] } },
                     valid with { Except = new() { Groups = ["Bad Id"] } },
                     valid with { Only = new() { Sites = ["WWW.example.com"] } },
                     valid with { Only = new() { Apps = ["x"], Programs = ["x"] } },
                     valid with { Only = new() { Apps = [.. Enumerable.Range(0, 60).Select(i => $"a{i}")], Programs = [.. Enumerable.Range(0, 41).Select(i => $"p{i}")] } },
                 })
            Assert.Equal(TrafficSettings.Unreadable, Assert.Throws<ServiceException>(() => broken.Validated()).Message);
    }

    [Fact]
    public void Requests_carry_the_active_selection_once_each()
    {
        // Default settings build no request.
        Assert.Null(new TrafficSettings().BuildRequest(Catalog));
        var only = new TrafficSettings { Mode = TrafficMode.Only, Only = new() { Groups = ["social", "video"], Sites = ["bücher.de"], Apps = ["firefox"], Programs = ["curl"] } };
        // Group domains are merged in order with b.com kept once. The site becomes punycode. Apps
        // and programs are sent together as Apps. Building fails with no catalog or with a group
        // the catalog lacks.
        var request = only.BuildRequest(Catalog)!;
        Assert.Equal(["a.com", "b.com", "c.com"], request.Domains);
        Assert.Equal(["xn--bcher-kva.de"], request.Sites);
        Assert.Equal(["firefox", "curl"], request.Apps);
        Assert.Throws<ServiceException>(() => only.BuildRequest(null));
        Assert.Throws<ServiceException>(() => (only with { Only = new() { Groups = ["ai"] } }).BuildRequest(Catalog));
    }

    [Fact]
    public void Summaries_name_what_is_picked_and_pruning_keeps_programs()
    {
        // Group names come from the catalog and the rest is counted after a plus: one site and one
        // app give +2. Without a catalog the groups are only counted. Only mode with nothing
        // picked says that nothing uses the VPN.
        Assert.Equal("Off · Everything uses the VPN", new TrafficSettings().Summary(Catalog));
        var except = new TrafficSettings { Mode = TrafficMode.Except, Except = new() { Groups = ["social", "video"], Sites = ["a.org"], Apps = ["x"] } };
        Assert.Equal("VPN except: Social, Video +2", except.Summary(Catalog));
        Assert.Equal("VPN except: 2 bundles, 1 site +1", except.Summary(null));
        Assert.Equal("Nothing uses the VPN", new TrafficSettings { Mode = TrafficMode.Only, Only = new() }.Summary(Catalog));
        // Pruning with a test that refuses every app empties Apps but keeps typed Programs.
        var pruned = (except with { Except = except.Except with { Programs = ["gone"] } }).Pruned(_ => false);
        Assert.Equal([], pruned.Except.Apps);
        Assert.Equal(["gone"], pruned.Except.Programs);
    }

    [Fact]
    public void Version_one_settings_migrate_through_the_converter()
    {
        // Reads through Wire.Json, which converts version 1 files.
        static TrafficSettings Read(string json) => JsonSerializer.Deserialize<TrafficSettings>(json, Wire.Json)!;
        // An enabled custom list with default_vpn and direct entries becomes Except mode. The
        // full: and domain: prefixes are removed, hosts are lowercased with www dropped, and the
        // entry with a space is dropped.
        var migrated = Read("""{"version":1,"enabled":true,"selected_id":"mine","customs":[{"id":"mine","default_vpn":true,"proxy":[],"direct":["full:WWW.Site.ru","domain:x.com","bad site"]}]}""");
        Assert.Equal(TrafficMode.Except, migrated.Mode);
        Assert.Equal(["site.ru", "x.com"], migrated.Except.Sites);
        // A disabled file becomes Everything. An enabled file that names another list still reads
        // but fails validation.
        Assert.Equal(TrafficMode.Everything, Read("""{"version":1,"enabled":false,"selected_id":"russian-bypass"}""").Mode);
        Assert.Throws<ServiceException>(() => Read("""{"version":1,"enabled":true,"selected_id":"other"}""").Validated());
        // A file without a version reads as version 0, and current settings survive a write and
        // read unchanged.
        Assert.Equal(0, Read("""{"mode":1}""").Version);
        var stored = new TrafficSettings { Mode = TrafficMode.Only };
        Assert.Equal(stored, Read(JsonSerializer.Serialize(stored, Wire.Json)));
    }

    [Fact]
    public void Sites_normalize_to_lowercase_ascii_hosts()
    {
        // Normalize trims spaces, removes the scheme, user, www, trailing dot, port, path, query
        // and fragment, and lowercases the rest. A colon with no port, a label that starts or ends
        // with a hyphen, and an all-number name give null. Ascii turns non-ASCII names into
        // punycode.
        Assert.Equal("example.com", TrafficSite.Normalize(" HTTPS://user@www.Example.com.:8080/path?q#f "));
        Assert.Null(TrafficSite.Normalize("example.com:"));
        Assert.Null(TrafficSite.Normalize("-bad-.com"));
        Assert.Null(TrafficSite.Normalize("123.45"));
        Assert.Equal("xn--e1afmkfd.xn--p1ai", TrafficSite.Ascii("пример.рф"));
    }
}

public class CredentialTests
{
    [Fact]
    public void Form_rules_explain_each_field()
    {
        // Email is trimmed before it is checked, and a domain with no dot is refused. Seven
        // letters are too short for a new password, seven letters plus an emoji pass, and 129
        // characters are too long. A code is trimmed, but a space inside it is invalid.
        Assert.Equal("Enter your email address.", CredentialRules.EmailProblem("  "));
        Assert.Null(CredentialRules.EmailProblem(" a@b.co "));
        Assert.Equal(CredentialRules.InvalidEmail, CredentialRules.EmailProblem("a@b"));
        Assert.Null(CredentialRules.NewPasswordProblem("sevenxx😀"));
        Assert.StartsWith("Your password is too short", CredentialRules.NewPasswordProblem("sevenxx"));
        Assert.StartsWith("Your password is too long", CredentialRules.NewPasswordProblem(new string('x', 129)));
        Assert.Null(CredentialRules.PasswordProblem(" "));
        Assert.Equal("Passwords do not match.", CredentialRules.ConfirmPasswordProblem("a", "b"));
        Assert.Null(CredentialRules.CodeProblem(" 123456 "));
        Assert.Equal(CredentialRules.InvalidCode, CredentialRules.CodeProblem("123 456"));
        // While a code is shown, FieldFor puts invalid_request on the code field, and otherwise on
        // email. rate_limited names no field.
        Assert.Equal("code", CredentialRules.FieldFor("invalid_request", true));
        Assert.Equal("email", CredentialRules.FieldFor("invalid_request", false));
        Assert.Null(CredentialRules.FieldFor("rate_limited", false));
    }

    [Fact]
    public void Autofill_is_a_burst_in_both_fields()
    {
        // Email and then password 0.4 seconds later count as a fill. Filling email again at one
        // second, a password alone at three seconds, and typing one more character do not count.
        // The call with its fourth argument true counts even for a single character.
        var fill = new CredentialAutoFill();
        var start = new DateTime(2026, 1, 1);
        Assert.False(fill.Record(CredentialAutoFill.Field.Email, "", "a@b.co", false, "", start));
        Assert.True(fill.Record(CredentialAutoFill.Field.Password, "", "secret12", false, "a@b.co", start.AddSeconds(0.4)));
        Assert.False(fill.Record(CredentialAutoFill.Field.Email, "", "a@b.co", false, "secret12", start.AddSeconds(1)));
        Assert.False(fill.Record(CredentialAutoFill.Field.Password, "", "secret12", false, "a@b.co", start.AddSeconds(3)));
        Assert.False(fill.Record(CredentialAutoFill.Field.Password, "secret12", "secret123", false, "a@b.co", start.AddSeconds(3.1)));
        Assert.True(fill.Record(CredentialAutoFill.Field.Password, "", "x", true, "a@b.co", start.AddSeconds(9)));
        // Inserted counts characters added between the old and new text: abc to abXYc gives 2, and
        // a deletion gives 0.
        Assert.Equal(2, CredentialAutoFill.Inserted("abc", "abXYc"));
        Assert.Equal(0, CredentialAutoFill.Inserted("abc", "ac"));
    }
}

public class UpdateRules
{
    /// <summary>
    /// A P-256 key made for each run signs the manifests, and its public half is passed to
    /// ParseAndVerify.
    /// </summary>
    private static readonly ECDsa Key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
    private static readonly string PublicKey = Convert.ToBase64String(Key.ExportSubjectPublicKeyInfo());
    private static readonly Uri Manifest = new("https://updates.example/releases/latest.json");

    /// <summary>
    /// Wraps the linux part in a schema-1 manifest and signs those exact bytes unless a signature
    /// is given. It then verifies against installed version 1.0.0 on x64, with a path check that
    /// always answers false.
    /// </summary>
    private static AvailableUpdate? Check(string linux, string? signature = null)
    {
        var bytes = Encoding.UTF8.GetBytes($$"""{"schema":1{{linux}}}""");
        signature ??= Convert.ToBase64String(Key.SignData(bytes, HashAlgorithmName.SHA256, DSASignatureFormat.Rfc3279DerSequence));
        return AppUpdater.ParseAndVerify(bytes, signature, PublicKey, Manifest, new SemVer(1, 0, 0), Architecture.X64, _ => false);
    }

    /// <summary>
    /// Builds a linux section for 1.1.0 with one artifact, where the path, size or key can be
    /// changed to break one rule at a time.
    /// </summary>
    private static string Release(string path = "linux/galvanor-vpn-1-1-0_x64.tar.gz", long size = 4096, string key = "tar-x64") =>
        $$""","linux":{"version":"1.1.0","artifacts":{"{{key}}":{"path":"{{path}}","sha256":"{{new string('a', 64)}}","format":"tar.gz","size":{{size}}""" + "}}}";

    [Fact]
    public void Versions_parse_strictly_and_compare_by_number()
    {
        // Surrounding spaces are allowed and parts compare as numbers, so 1.10.0 is above 1.9.9.
        // Leading zeros, a v prefix, a suffix, two parts and empty text all fail.
        Assert.True(SemVer.TryParse(" 1.10.0 ", out var ten));
        Assert.True(ten > new SemVer(1, 9, 9));
        foreach (var bad in new[] { "1.02.3", "v1.2.3", "1.2.3-rc", "1.2", "" })
            Assert.False(SemVer.TryParse(bad, out _));
    }

    [Fact]
    public void Manifests_must_be_signed_safe_and_newer()
    {
        // The artifact path resolves against the manifest's folder.
        var update = Check(Release())!;
        Assert.Equal(new Uri("https://updates.example/releases/linux/galvanor-vpn-1-1-0_x64.tar.gz"), update.Artifact.DownloadUri);
        // A missing linux section, or a version that is not newer than 1.0.0, gives null rather
        // than an error. A bad signature, a path with .., a size of 10 and an artifact key that
        // does not match each throw with their own code.
        Assert.Null(Check(""));
        Assert.Null(Check(Release().Replace("1.1.0", "1.0.0")));
        Assert.Equal("invalid_signature", Assert.Throws<UpdateException>(() => Check(Release(), Convert.ToBase64String(new byte[64]))).Code);
        Assert.Equal("invalid_path", Assert.Throws<UpdateException>(() => Check(Release("linux/../x.tar.gz"))).Code);
        Assert.Equal("invalid_size", Assert.Throws<UpdateException>(() => Check(Release(size: 10))).Code);
        Assert.Equal("missing_artifact", Assert.Throws<UpdateException>(() => Check(Release(key: "deb-amd64"))).Code);
        // With dpkg, apt-get and rpm present, Arm64 prefers the deb package.
        Assert.Equal("deb-arm64", AppUpdater.PreferredArtifactKey(Architecture.Arm64, p => p is "/usr/bin/dpkg" or "/usr/bin/apt-get" or "/usr/bin/rpm"));
    }
}

public class ServiceRules
{
    [Fact]
    public void Browser_answers_are_read_only_from_the_callback_path()
    {
        // Escapes and plus signs are decoded, the first value of a repeated key wins, and a pair
        // with an empty key or no equals sign is dropped. A path with no query, or a different
        // path, gives null.
        Assert.Equal(new Dictionary<string, string> { ["code"] = "a/b c", ["state"] = "x" },
            BrowserSignIn.Answer("/?code=a%2Fb+c&state=x&state=y&=z&flag", "/"));
        Assert.Null(BrowserSignIn.Answer("/", "/"));
        Assert.Null(BrowserSignIn.Answer("/apple?code=x", "/"));
        // The challenge for a new verifier is 43 characters long.
        Assert.Equal(43, BrowserSignIn.Challenge(BrowserSignIn.NewVerifier()).Length);
    }

    [Fact]
    public async Task Desktop_entries_give_the_programs_a_person_opens()
    {
        // Builds desktop entries and empty program files in a temporary folder. XDG_DATA_DIRS
        // points at a missing folder so that only these entries are read.
        var root = Directory.CreateTempSubdirectory().FullName;
        var apps = Path.Combine(root, "applications");
        Directory.CreateDirectory(apps);
        var bin = Path.Combine(root, "bin");
        Directory.CreateDirectory(bin);
        foreach (var name in new[] { "editor", "python3", "My App" }) File.WriteAllText(Path.Combine(bin, name), "");
        void Entry(string file, string body) => File.WriteAllText(Path.Combine(apps, file), "[Desktop Entry]\nType=Application\n" + body);
        Entry("a.desktop", $"Name=Editor\nExec=env LANG=C {bin}/editor %F\n[Desktop Action new]\nName=Other\n");
        Entry("b.desktop", $"Name=Hidden\nNoDisplay=true\nExec={bin}/editor\n");
        Entry("c.desktop", $"Name=Script\nExec={bin}/python3 tool.py\n");
        Entry("d.desktop", $"Name=Spaced\nExec=\"{bin}/My App\" %U\n");
        Entry("e.desktop", "Name=Flat\nExec=flatpak run --command=gimp org.gimp.GIMP\n");
        Entry("g.desktop", "Name=Gone\nExec=/nonexistent/tool\n");
        var data = Environment.GetEnvironmentVariable("XDG_DATA_HOME");
        var dirs = Environment.GetEnvironmentVariable("XDG_DATA_DIRS");
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", root);
        Environment.SetEnvironmentVariable("XDG_DATA_DIRS", Path.Combine(root, "none"));
        try
        {
            var found = await InstalledApps.Load();
            // env and its assignments and field codes are skipped to reach editor, and an action's
            // Name does not replace the entry's name. A NoDisplay entry, an interpreter running a
            // script, and a missing program are left out. A quoted path with a space stays whole,
            // and flatpak --command gives gimp.
            Assert.Equal(["Editor:editor", "Flat:gimp", "Spaced:My App"], found.Select(a => a.Name + ":" + a.File));
        }
        finally
        {
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", data);
            Environment.SetEnvironmentVariable("XDG_DATA_DIRS", dirs);
        }
    }

    [Fact]
    public void The_saved_sign_in_is_encrypted_and_never_overwritten_unread()
    {
        // The saved location never appears in the file's bytes, yet a new SecureStore reads it
        // back.
        var store = Stand.Fresh();
        store.Change(s => s with { LocationId = "secret-location" });
        var file = Path.Combine(Environment.GetEnvironmentVariable("XDG_DATA_HOME")!, "galvanor-vpn", "account.dat");
        Assert.DoesNotContain("secret-location", Encoding.UTF8.GetString(File.ReadAllBytes(file)));
        Assert.Equal("secret-location", new SecureStore().State.LocationId);
        // After the file is overwritten with 20 zero bytes, Change throws storage rather than
        // writing over it, until Reset allows a fresh save.
        File.WriteAllBytes(file, new byte[20]);
        var unread = new SecureStore();
        Assert.True(unread.CannotRead);
        Assert.Equal("storage", Assert.Throws<ServiceException>(() => unread.Change(s => s)).Code);
        unread.Reset();
        unread.Change(s => s with { LocationId = "again" });
        Assert.Equal("again", new SecureStore().State.LocationId);
    }

    [Fact]
    public void Failure_codes_keep_their_code_and_give_their_message()
    {
        // An unknown code keeps its code and gets the general message, and a second argument
        // replaces the message.
        var unknown = new ServiceException("brand_new_code");
        Assert.Equal("brand_new_code", unknown.Code);
        Assert.Equal("We could not complete that action. Please try again or contact support.", unknown.Message);
        Assert.Equal("custom", new ServiceException("x", "custom").Message);
        // signed_out ends the session, while session_device_mismatch ends access but not the
        // session.
        Assert.True(new ServiceException("signed_out").SessionEnded);
        Assert.True(new ServiceException("session_device_mismatch") is { AccessEnded: true, SessionEnded: false });
        // Failure maps null to tunnel_unavailable with the connect message, gives
        // firewall_unavailable its own text, and gives server_unavailable the connect message.
        Assert.Equal(("tunnel_unavailable", TunnelClient.ConnectFailedMessage), (TunnelClient.Failure(null).Code, TunnelClient.Failure(null).Message));
        Assert.StartsWith("Galvanor could not update its traffic protection", TunnelClient.Failure("firewall_unavailable").Message);
        Assert.Equal(TunnelClient.ConnectFailedMessage, TunnelClient.Failure("server_unavailable").Message);
    }
}

public class CometRules
{
    [Fact]
    public void The_comet_starts_at_the_top_and_fades_out()
    {
        // At time 0 the head points to -90 degrees, the top, with no sweep or intro and the
        // shockwave at its start. By time 1 the shockwave is over.
        var start = CometKinematics.Sample(0);
        Assert.Equal((-90, 0, 0, 0.0), (Math.Round(start.HeadDegrees, 6), start.SweepDegrees, start.Intro, start.ShockwaveProgress!.Value));
        Assert.Null(CometKinematics.Sample(1).ShockwaveProgress);
        // A negative time with the second argument false gives a stop pulse scale of 1, and
        // exiting for the whole ExitDuration gives null.
        Assert.Equal(1, CometKinematics.Sample(-5, false).StopPulseScale);
        Assert.Null(CometKinematics.Exiting(start, CometKinematics.ExitDuration));
        // Angles fold into the range from -180 up to but not including 180, so 180 becomes -180.
        // EaseOutCubic caps inputs above 1 at 1.
        Assert.Equal((-90, 170, -180), (CometKinematics.NormalizedDegrees(270), CometKinematics.NormalizedDegrees(-190), CometKinematics.NormalizedDegrees(180)));
        Assert.Equal(1, CometKinematics.EaseOutCubic(3));
    }

    [Fact]
    public void The_animator_hands_the_comet_to_the_ring_and_settles()
    {
        // The second flag starts the comet, and the animator is then still moving.
        var animator = new CometAnimator();
        animator.UpdateTarget(false, true, false, false);
        Assert.False(animator.IsSettled);
        animator.Step(10, false);
        // A long frame counts as 0.05 s, so the comet does not jump ahead.
        Assert.Equal(CometKinematics.Sample(0.05).Intro, animator.CurrentComet(false)!.Value.Intro);
        // Setting the first flag hands over from the comet, so the tail leaves -90. Up to 400
        // frames at 60 per second are enough to settle with ring, mix and halo at 1.
        animator.UpdateTarget(true, false, false, false);
        Assert.NotEqual(-90, animator.HandoffTailDegrees);
        for (var i = 0; i < 400 && !animator.IsSettled; i++) animator.Step(1 / 60.0, false);
        Assert.True(animator.IsSettled);
        Assert.Equal((1.0, 1.0, 1.0), (animator.RingProgress, animator.ConnectedMix, animator.HaloScale));

        var calm = new CometAnimator();
        // With the fourth flag set, the animator settles at once, with the engaged mix at 1 and
        // the tail at the top.
        calm.UpdateTarget(false, true, false, true);
        Assert.Equal((true, 1.0, -90.0), (calm.IsSettled, calm.EngagedMix, calm.CurrentComet(true)!.Value.TailDegrees));
    }
}
