/*
 * Checks App rules without a UI: the priority PrimaryActionMachine uses to pick the main button,
 * how AuthErrorMapper turns errors into localized keys, size text, AppConfig parsing and URL
 * checks, and Localizer fallbacks. Most cases vary one record with a with-expression, so each
 * assertion isolates one rule.
 */
using System.Net.Http;
using Launcher.App.Infrastructure;
using Launcher.App.Services;
using Launcher.App.State;
using Launcher.App.ViewModels;
using Launcher.Core;

namespace Launcher.Tests;

/// <summary>The rules the launcher's jobs rest on.</summary>
public class AppRulesTests
{
    [Fact]
    public void Primary_action_rules_apply_in_order()
    {
        var mismatch = new PlayDecision(PlayStatus.Mismatch, 1, 2);
        // Every input here would trigger some action. The assertions below switch rules off one at
        // a time, which shows the order: running or launching, then a busy phase, then an outdated
        // launcher, then install or locate, then update, then play.
        var all = new ActionInputs(ClientFound: false, BaseClientAvailable: true, Phase: OperationPhase.Downloading,
            FilesToRepair: 2, Decision: mismatch, MismatchOverride: false, GameRunning: true, Launching: false,
            LauncherOutdated: true);

        var running = PrimaryActionMachine.Decide(all);
        Assert.Equal((PrimaryAction.Running, false), (running.Action, running.Enabled));
        var launching = PrimaryActionMachine.Decide(all with { GameRunning = false, Launching = true });
        Assert.Equal((PrimaryAction.Running, false), (launching.Action, launching.Enabled));
        var busy = PrimaryActionMachine.Decide(all with { GameRunning = false });
        Assert.Equal((PrimaryAction.Working, "action.downloading"), (busy.Action, busy.LabelKey));
        var outdated = all with { GameRunning = false, Phase = OperationPhase.Idle };
        Assert.Equal(PrimaryAction.UpdateLauncher, PrimaryActionMachine.Decide(outdated).Action);
        var noClient = outdated with { LauncherOutdated = false };
        Assert.Equal(PrimaryAction.Install, PrimaryActionMachine.Decide(noClient).Action);
        Assert.Equal(PrimaryAction.LocateFolder, PrimaryActionMachine.Decide(noClient with { BaseClientAvailable = false }).Action);
        var repair = noClient with { ClientFound = true };
        Assert.Equal(PrimaryAction.Update, PrimaryActionMachine.Decide(repair).Action);

        // With nothing to repair but a build mismatch, Play is shown disabled and the override is
        // offered. Turning the override on enables Play while the status stays Mismatch. A null
        // decision enables Play with a build-unknown warning.
        var blocked = PrimaryActionMachine.Decide(repair with { FilesToRepair = 0 });
        Assert.Equal((PrimaryAction.Play, false, true), (blocked.Action, blocked.Enabled, blocked.ShowMismatchOverride));
        var overridden = PrimaryActionMachine.Decide(repair with { FilesToRepair = 0, MismatchOverride = true });
        Assert.Equal((true, ClientStatus.Mismatch), (overridden.Enabled, overridden.Status));
        var unknown = PrimaryActionMachine.Decide(repair with { FilesToRepair = 0, Decision = null });
        Assert.Equal((true, true), (unknown.Enabled, unknown.BuildUnknownWarning));
    }

    [Fact]
    public void Errors_map_by_code_wait_and_type()
    {
        static LocText Api(string code, TimeSpan? retry = null) =>
            AuthErrorMapper.Map(new PortalApiException(code, 400, "portal text", retry));

        Assert.Equal("error.account_locked", Api("account_locked").Key);
        Assert.Equal("error.network", Api("offline").Key);
        Assert.Equal("error.not_configured", Api("not_configured").Key);
        var unknown = Api("teapot");
        Assert.Equal(("error.unknown", "teapot"), (unknown.Key, unknown.Arg("code")));

        // The wait is rounded up: 90.2 seconds shows as 91 seconds, and 125 seconds as 3 minutes.
        // A zero wait switches to the "later" wording.
        var seconds = Assert.IsType<LocText>(Api("rate_limited", TimeSpan.FromSeconds(90.2)).Arg("time"));
        Assert.Equal(("time.seconds", 91), (seconds.Key, seconds.Arg("n")));
        var minutes = Assert.IsType<LocText>(Api("rate_limited", TimeSpan.FromSeconds(125)).Arg("time"));
        Assert.Equal(("time.minutes", 3), (minutes.Key, minutes.Arg("n")));
        Assert.Equal("error.rate_limited_later", Api("rate_limited", TimeSpan.Zero).Key);

        // Other exceptions map by type: an HTTP failure gives the network key, and an unrecognised
        // exception carries its type name as the code argument.
        Assert.Equal("error.network", AuthErrorMapper.Map(new HttpRequestException("down")).Key);
        Assert.Equal("InvalidOperationException", AuthErrorMapper.Map(new InvalidOperationException()).Arg("code"));
    }

    [Fact]
    public void Sizes_are_shown_in_megabytes_or_gigabytes()
    {
        var loc = new Localizer("en");
        // 1,572,864 bytes shows as 1.5 MB and 2,147,483,648 as 2 GB. A tiny size such as 500 bytes
        // still shows 0.1 MB, and an unknown size shows "?".
        Assert.Equal("1.5 MB", loc.Render(MainViewModel.SizeText(1_572_864)));
        Assert.Equal("2 GB", loc.Render(MainViewModel.SizeText(2_147_483_648)));
        Assert.Equal("0.1 MB", loc.Render(MainViewModel.SizeText(500)));
        Assert.Equal("? MB", loc.Render(MainViewModel.SizeText(null)));
    }

    [Fact]
    public void Config_takes_a_checked_portal_url_and_key()
    {
        // Comments are allowed in the config. The URL gains a trailing slash and the pack id is
        // trimmed. The string "true" does not count as a boolean, so the verifier stays strict.
        var ok = AppConfig.Parse($$"""
            { // comments are allowed
              "portal_base_url": "https://portal.test/site", "pack_id": " Pack ",
              "manifest_public_key": "{{TestKeys.PublicKeyBase64}}", "manifest_allow_unsigned": "true" }
            """);
        Assert.Equal((new Uri("https://portal.test/site/"), "Pack", null), (ok.PortalBaseUrl, ok.PackId, ok.Error));
        Assert.Equal(TestKeys.PublicKeyBase64, ok.ManifestPublicKey);
        Assert.False(ok.ManifestAllowUnsigned);
        Assert.Equal(ManifestTrustMode.Strict, ok.CreateManifestVerifier().Mode);

        Assert.True(AppConfig.Parse("""{"portal_base_url":"http://127.0.0.1:8080","manifest_allow_unsigned":true}""").ManifestAllowUnsigned);
        Assert.Null(AppConfig.NormalizePortalUrl("http://portal.test/"));
        Assert.Null(AppConfig.NormalizePortalUrl("https://portal.test/?x=1"));
        Assert.Null(AppConfig.NormalizePortalUrl("https://user@portal.test/"));

        // A malformed key leaves the config unconfigured, with an error that starts with the field
        // name; a JSON array is not accepted as a config at all.
        var badKey = AppConfig.Parse("""{"portal_base_url":"https://portal.test/","manifest_public_key":"AB=="}""");
        Assert.False(badKey.IsConfigured);
        Assert.StartsWith("manifest_public_key", badKey.Error);
        Assert.False(AppConfig.Parse("[]").IsConfigured);
    }

    [Fact]
    public void Localizer_normalizes_codes_and_fills_fields()
    {
        // An unknown language falls back to en, a missing key renders as the key itself, and a
        // nested LocText argument is rendered into its field.
        var loc = new Localizer("xx");
        Assert.Equal("en", loc.Language);
        Assert.Equal("no.such.key", loc.Get("no.such.key"));
        Assert.Equal("Too many attempts. Try again in 5 seconds.",
            loc.Get("error.rate_limited", ("time", new LocText("time.seconds", ("n", 5)))));
        // A field without its argument stays visible rather than failing.
        Assert.Equal("Client build 1 does not match the server build {server}", loc.Get("status.mismatch", ("client", 1)));
    }
}
