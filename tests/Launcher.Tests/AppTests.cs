/*
 * Drives the launcher end to end through TestApp. TestApp pairs the real App and view models with
 * a portal, platform, settings and token store whose answers and recorded calls the tests control,
 * all under t.Dir. Each test acts through commands as a user would. It then checks the current
 * screen, the notice key, the files on disk and the URLs or requests that were recorded. Waits on
 * the game or the periodic refresh go through TestApp.Until.
 */
using System.Text.Json.Nodes;
using Launcher.App.Infrastructure;
using Launcher.App.Services;
using Launcher.App.State;
using Launcher.App.ViewModels;
using Launcher.Core;

namespace Launcher.Tests;

/// <summary>The launcher's jobs, from where the user starts, over the real library.</summary>
public class AppTests
{
    [Fact]
    public async Task A1_second_start_hands_off_to_the_first()
    {
        // A fresh GUID-based name keeps this channel apart from any other launcher or test run.
        var name = SingleInstance.NameFor("Tests-" + Guid.NewGuid().ToString("N"));
        var activated = new TaskCompletionSource();
        using var first = new NamedInstanceChannel(name);
        Assert.True(SingleInstance.Start(first, () => activated.TrySetResult()));

        // A named mutex is re-entrant for its owner thread: the second start runs on its own.
        using var second = new NamedInstanceChannel(name);
        var secondWon = true;
        // secondWon starts true, so the assertion passes only if Start really returned false on
        // the other thread; the first instance's activation callback must then fire within 10
        // seconds.
        var thread = new Thread(() => secondWon = SingleInstance.Start(second, () => { }));
        thread.Start();
        thread.Join();
        Assert.False(secondWon);
        await activated.Task.WaitAsync(TimeSpan.FromSeconds(10));
    }

    [Fact]
    public async Task A1_start_shows_the_gate_without_a_session_and_the_main_screen_with_one()
    {
        // With no stored session, start stops at the sign-in gate while online and shows the
        // portal's site name. The resumed app reaches the main screen as the test account and
        // leaves a bootstrap in the cache.
        using (var fresh = new TestApp())
        {
            await fresh.App.StartAsync();
            Assert.IsType<AuthGateViewModel>(fresh.App.Current);
            Assert.False(fresh.App.IsOffline);
            Assert.Equal("Test Realm", fresh.App.Bootstrap?.SiteName);
        }

        using var resumed = new TestApp();
        var main = await resumed.MainAsync();
        Assert.Equal(FakePortal.Email, main.Email);
        Assert.NotNull(resumed.Services.Cache.Load());
    }

    [Fact]
    public async Task A2_sign_in_maps_a_wrong_password_then_opens_the_main_screen()
    {
        using var t = new TestApp();
        await t.App.StartAsync();
        var gate = Assert.IsType<AuthGateViewModel>(t.App.Current);

        gate.Email = FakePortal.Email;
        gate.Password = "wrong-password";
        // A wrong password keeps the gate current and shows the English text for
        // invalid_credentials. The right password replaces the gate with a signed-in main screen
        // and stores a token.
        await gate.SignInCommand.ExecuteAsync(null);
        Assert.Equal("error.invalid_credentials", gate.Error?.Key);
        Assert.Equal(Localizer.LoadEmbedded("en")["error.invalid_credentials"], gate.ErrorText);
        Assert.Same(gate, t.App.Current);

        gate.Password = FakePortal.Password;
        await gate.SignInCommand.ExecuteAsync(null);
        var main = Assert.IsType<MainViewModel>(t.App.Current);
        Assert.True(main.IsSignedIn);
        Assert.NotNull(t.Tokens.Token);
    }

    [Fact]
    public async Task A3_gate_opens_links_retries_the_portal_and_continues_offline()
    {
        using var t = new TestApp();
        // Caching a bootstrap first lets the gate show the site name even though the portal is
        // down at start.
        t.Services.Cache.Save(await t.Services.Api.GetBootstrapAsync("en"));
        t.Portal.Down = true;
        await t.App.StartAsync();
        var gate = Assert.IsType<AuthGateViewModel>(t.App.Current);
        Assert.True(gate.IsOffline);
        Assert.Equal("Test Realm", gate.SiteName);

        gate.CreateAccountCommand.Execute(null);
        gate.ForgotPasswordCommand.Execute(null);
        Assert.Equal(["https://portal.test/register", "https://portal.test/reset"], t.Platform.Opened);

        // Once a retry succeeds, continuing offline is no longer offered. A failed bootstrap
        // refresh offers it again, and continuing leads to a main screen that is not signed in.
        t.Portal.Down = false;
        Assert.True(gate.RetryCommand.CanExecute(null));
        await gate.RetryCommand.ExecuteAsync(null);
        Assert.False(t.App.IsOffline);
        Assert.False(gate.ContinueOfflineCommand.CanExecute(null));

        t.Portal.Down = true;
        await t.App.RefreshBootstrapAsync();
        Assert.True(gate.ContinueOfflineCommand.CanExecute(null));
        await gate.ContinueOfflineCommand.ExecuteAsync(null);
        var main = Assert.IsType<MainViewModel>(t.App.Current);
        Assert.False(main.IsSignedIn);
    }

    [Fact]
    public async Task A4_language_change_follows_saves_and_refetches()
    {
        using var t = new TestApp();
        await t.App.StartAsync();
        var gate = Assert.IsType<AuthGateViewModel>(t.App.Current);

        // de-AT is reduced to de. The badge, the labels, the saved setting, the refetched
        // bootstrap language and the current item in the language list all follow.
        await gate.SetLanguageCommand.ExecuteAsync("de-AT");
        Assert.Equal("DE", gate.LanguageBadge);
        Assert.Equal(Localizer.LoadEmbedded("de")["gate.sign_in"], gate.SignInLabel);
        Assert.NotEqual(Localizer.LoadEmbedded("en")["gate.sign_in"], gate.SignInLabel);
        Assert.Equal("de", t.Settings.Load().Language);
        Assert.Equal("de", t.App.Bootstrap?.Lang);
        Assert.Single(gate.LanguageItems, l => l.IsCurrent && l.Code == "de");
    }

    [Fact]
    public async Task A5_main_screen_finds_the_client_and_remembers_its_root()
    {
        using var t = new TestApp();
        var root = TestClient.Create(t.Dir);
        // The saved path points at the _retail_ subfolder, yet detection reports and saves the
        // client root, with build 12340 read from the test client.
        t.Settings.Save(new LauncherSettings { ClientPath = Path.Combine(root, "_retail_") });

        var main = await t.MainAsync();
        Assert.Equal(root, main.Install?.Root);
        Assert.Equal(12340, main.Install?.Build);
        Assert.Equal(root, t.Settings.Load().ClientPath);
        Assert.Equal("folder.detected", main.Notice?.Key);
        Assert.Equal(PrimaryAction.Play, main.State.Action);
    }

    [Fact]
    public async Task A6_chosen_folder_is_checked_saved_and_pointed_at_the_realm()
    {
        using var t = new TestApp();
        var main = await t.MainAsync();

        // A folder with no client is refused and leaves no install set.
        t.Platform.PickedFolder = Directory.CreateDirectory(t.Dir["not-a-client"]).FullName;
        await main.ChooseFolderCommand.ExecuteAsync(null);
        Assert.Equal("folder.invalid", main.Notice?.Key);
        Assert.Null(main.Install);

        // the chosen folder is verified at once: its damaged file is offered for update
        var root = TestClient.Create(t.Dir);
        File.WriteAllText(Path.Combine(root, "_retail_", "Data", "patch.dat"), "damaged");
        t.Platform.PickedFolder = root;
        await main.ChooseFolderCommand.ExecuteAsync(null);
        Assert.Equal("folder.set_portal", main.Notice?.Key);
        Assert.Equal(root, t.Settings.Load().ClientPath);
        // Choosing a valid folder rewrites Config.wtf so that it holds exactly this one portal
        // line.
        Assert.Equal("SET portal \"logon.test\"\n", File.ReadAllText(Path.Combine(root, "_retail_", "WTF", "Config.wtf")));
        Assert.Equal(PrimaryAction.Update, main.State.Action);
    }

    [Fact]
    public async Task A7_verify_finds_differences_cancels_and_refuses_a_tampered_manifest()
    {
        using (var t = new TestApp())
        {
            var root = t.WithClient();
            File.WriteAllText(Path.Combine(root, "_retail_", "Data", "patch.dat"), "damaged");
            var main = await t.MainAsync();
            Assert.Equal(PrimaryAction.Update, main.State.Action);

            await main.VerifyCommand.ExecuteAsync(null);
            Assert.Equal("verify.found", main.Notice?.Key);
            Assert.Equal(1, main.Notice?.Arg("count"));

            // Cancel is hooked to the platform's BeforePost so that it fires during the second
            // verify run. That run ends with a cancelled notice and the screen no longer busy.
            t.Platform.BeforePost = () => main.CancelCommand.Execute(null);
            await main.VerifyCommand.ExecuteAsync(null);
            t.Platform.BeforePost = null;
            Assert.Equal("verify.cancelled", main.Notice?.Key);
            Assert.False(main.IsWorking);
        }

        using var tampered = new TestApp();
        tampered.WithClient();
        // Changing one size in the signed text without re-signing breaks the signature. The main
        // screen blocks the manifest, and verify shows an error notice.
        tampered.Portal.Manifest = tampered.Portal.Manifest!.Replace("\"size\":13", "\"size\":14");
        var refused = await tampered.MainAsync();
        Assert.True(refused.IsManifestBlocked);
        await refused.VerifyCommand.ExecuteAsync(null);
        Assert.Equal("manifest.bad_signature", refused.Notice?.Key);
        Assert.True(refused.NoticeIsError);
    }

    [Fact]
    public async Task A8_update_repairs_the_files_that_differ()
    {
        using var t = new TestApp();
        var root = t.WithClient();
        // One missing file and one damaged file make two files to repair.
        File.Delete(Path.Combine(root, "_retail_", "Data", "common.dat"));
        File.WriteAllText(Path.Combine(root, "_retail_", "Data", "patch.dat"), "damaged");
        var main = await t.MainAsync();
        Assert.Equal(PrimaryAction.Update, main.State.Action);

        // a repair that rolls back keeps Update offered
        var patch = t.Portal.Files["_retail_/Data/patch.dat"];
        // Removing patch.dat from the portal's files makes its download fail; the file is restored
        // before the second run.
        t.Portal.Files.Remove("_retail_/Data/patch.dat");
        await main.PrimaryCommand.ExecuteAsync(null);
        Assert.Equal("verify.rolled_back", main.Notice?.Key);
        Assert.Equal(PrimaryAction.Update, main.State.Action);
        t.Portal.Files["_retail_/Data/patch.dat"] = patch;

        // The second run reports both files repaired, every client file then matches the portal's
        // bytes, and Play is offered.
        await main.PrimaryCommand.ExecuteAsync(null);
        Assert.Equal("verify.repaired", main.Notice?.Key);
        Assert.Equal(2, main.Notice?.Arg("count"));
        foreach (var (path, bytes) in t.Portal.Files)
            Assert.Equal(bytes, File.ReadAllBytes(Path.Combine(root, path)));
        Assert.Equal(PrimaryAction.Play, main.State.Action);
    }

    [Fact]
    public async Task A9_play_writes_the_portal_starts_the_game_and_runs_until_it_exits()
    {
        using var t = new TestApp();
        var root = t.WithClient();
        var main = await t.MainAsync();

        // Play writes the portal line and switches to Running. The test client records its
        // arguments in launched.txt, and the action returns to Play afterwards.
        await main.PrimaryCommand.ExecuteAsync(null);
        Assert.Equal("launch.started", main.Notice?.Key);
        Assert.Equal(PrimaryAction.Running, main.State.Action);
        Assert.Contains("SET portal \"logon.test\"", File.ReadAllText(Path.Combine(root, "_retail_", "WTF", "Config.wtf")));
        var launched = Path.Combine(root, "_retail_", "launched.txt");
        await TestApp.Until(() => File.Exists(launched) && File.ReadAllText(launched).Length > 0);
        Assert.Equal("-console", File.ReadAllText(launched).Trim());
        await TestApp.Until(() => main.State.Action == PrimaryAction.Play);
    }

    [Fact]
    public async Task A9_play_says_when_external_has_no_tool_and_when_the_servers_tool_is_skipped()
    {
        using var t = new TestApp();
        var root = t.WithClient();
        t.Settings.Save(new LauncherSettings { ClientPath = root, LaunchMode = LaunchMode.External });
        // The manifest is rebuilt with an external tool entry and signed again, so it still
        // verifies.
        var manifest = TestClient.Manifest(t.Portal.Files, FakePortal.Mirror);
        manifest["launch"]!["external"] = new JsonObject { ["path"] = "tools/patch.exe", ["sha256"] = new string('a', 64) };
        t.Portal.Manifest = TestKeys.Sign(manifest);
        var main = await t.MainAsync();

        // External mode with no path set stops the launch with an error. Auto mode instead starts
        // the game and says the server's tool was skipped.
        await main.PrimaryCommand.ExecuteAsync(null);
        Assert.Equal(("launch.external_not_set", true), (main.Notice?.Key, main.NoticeIsError));

        t.App.Settings.LaunchMode = LaunchMode.Auto;
        await main.PrimaryCommand.ExecuteAsync(null);
        Assert.Equal("launch.server_tool_skipped", main.Notice?.Key);
        await TestApp.Until(() => File.Exists(Path.Combine(root, "_retail_", "launched.txt")));
    }

    [Fact]
    public async Task A9_launch_anyway_on_a_build_mismatch()
    {
        using var t = new TestApp();
        var root = t.WithClient();
        // A server build one above the client's disables Play and shows the override; LaunchAnyway
        // starts the game regardless.
        t.Portal.Bootstrap["client_build_number"] = 12341;
        var main = await t.MainAsync();
        Assert.False(main.State.Enabled);
        Assert.True(main.ShowMismatchOverride);

        await main.LaunchAnywayCommand.ExecuteAsync(null);
        Assert.Equal("launch.started", main.Notice?.Key);
        await TestApp.Until(() => File.Exists(Path.Combine(root, "_retail_", "launched.txt")));
    }

    [Fact]
    public async Task A10_install_opens_the_base_client_download()
    {
        using var t = new TestApp();
        var main = await t.MainAsync();
        Assert.Equal(PrimaryAction.Install, main.State.Action);

        // With no client, Install opens the portal's base-client zip URL through the platform and
        // reports that it did.
        await main.PrimaryCommand.ExecuteAsync(null);
        Assert.Equal([FakePortal.Base + "base-client.zip"], t.Platform.Opened);
        Assert.Equal("install.opened", main.Notice?.Key);
    }

    [Fact]
    public async Task A11_launch_settings_validate_and_save()
    {
        using var t = new TestApp();
        var main = await t.MainAsync();
        var settings = main.LaunchSettings;
        settings.OpenCommand.Execute(null);
        Assert.True(settings.IsOpen);

        // Saving External without a path keeps the panel open with path_required; each refused
        // path below gives path_invalid.
        settings.IsExternal = true;
        settings.SaveCommand.Execute(null);
        Assert.Equal("launch_settings.path_required", settings.Error?.Key);
        Assert.True(settings.IsOpen);
        // a relative path, a program that is not an .exe and a missing one are refused
        foreach (var bad in new[]
        {
            Path.GetRelativePath(Environment.CurrentDirectory, t.Dir.Write("tools/relative.exe", "tool")),
            t.Dir.Write("tools/connect.bat", "tool"), t.Dir["tools/missing.exe"],
        })
        {
            settings.ExternalPath = bad;
            settings.SaveCommand.Execute(null);
            Assert.Equal("launch_settings.path_invalid", settings.Error?.Key);
        }

        // Browsing for a program switches from Direct back to External. On save the arguments are
        // trimmed, the panel closes, and the mode, path and arguments are saved.
        settings.IsDirect = true;
        t.Platform.PickedFile = t.Dir.Write("tools/connect.exe", "tool");
        settings.BrowseCommand.Execute(null);
        Assert.True(settings.IsExternal);
        settings.ExternalArgs = " -realm \"Test Realm\" ";
        settings.SaveCommand.Execute(null);
        Assert.False(settings.IsOpen);
        Assert.Equal("launch_settings.saved", main.Notice?.Key);

        var saved = t.Settings.Load();
        Assert.Equal(LaunchMode.External, saved.LaunchMode);
        Assert.Equal(t.Platform.PickedFile, saved.ExternalPath);
        Assert.Equal("-realm \"Test Realm\"", saved.ExternalArgs);
    }

    [Fact]
    public async Task A12_self_update_reports_a_dev_build_and_a_forced_update_offers_the_download_page()
    {
        using var t = new TestApp();
        // A minimum launcher version of 999.0 forces UpdateLauncher. Because this is a dev build,
        // the notice points to the download page instead, and a manual check reports a dev build
        // with no restart offered.
        t.Portal.Bootstrap["min_launcher_version"] = "999.0";
        var main = await t.MainAsync();
        Assert.Equal(PrimaryAction.UpdateLauncher, main.State.Action);

        await main.PrimaryCommand.ExecuteAsync(null);
        Assert.Equal("update.required_dev", main.Notice?.Key);
        Assert.True(main.ShowDownloadPage);
        main.DownloadPageCommand.Execute(null);
        Assert.Equal(["https://portal.test/download"], t.Platform.Opened);

        await main.CheckUpdatesCommand.ExecuteAsync(null);
        Assert.Equal("update.dev", main.Notice?.Key);
        Assert.False(main.RestartToUpdateCommand.CanExecute(null));
    }

    [Fact]
    public async Task A13_pages_links_and_profile()
    {
        using var t = new TestApp();
        var root = t.WithClient();
        var main = await t.MainAsync();

        // Links open through the platform in the order clicked, navigating with null returns home,
        // and the folder command opens the client root.
        main.NavigateCommand.Execute(MainViewModel.NewsPage);
        Assert.True(main.IsNews);
        main.OpenLinkCommand.Execute(main.News[0].Url);
        main.ShopCommand.Execute(null);
        main.AccountCommand.Execute(null);
        Assert.Equal(["https://portal.test/news/1", "https://portal.test/shop", "https://portal.test/me/account"], t.Platform.Opened);
        main.NavigateCommand.Execute(null);
        Assert.True(main.IsHome);

        main.OpenFolderCommand.Execute(null);
        Assert.Equal([root], t.Platform.Folders);
        main.ToggleWhatsNewCommand.Execute(null);
        Assert.False(main.WhatsNewExpanded);
        // Toggling collapses the what's-new section, and the single entries from the test portal
        // fill what's new, featured items and characters.
        Assert.Equal("Faster downloads", Assert.Single(main.WhatsNew));
        Assert.Equal("Mount", Assert.Single(main.Featured).Title);
        Assert.Equal(new CharacterItem("Aldric", "Level 80 Human Paladin", true), Assert.Single(main.Characters));
    }

    [Fact]
    public async Task A14_sign_out_returns_to_the_gate_and_forgets_the_session()
    {
        using var t = new TestApp();
        var main = await t.MainAsync();

        // Sign-out returns to the gate, clears the stored token and calls the portal's logout
        // exactly once.
        await main.SignOutCommand.ExecuteAsync(null);
        Assert.IsType<AuthGateViewModel>(t.App.Current);
        Assert.Null(t.Tokens.Token);
        Assert.Equal(1, t.Portal.Count("api/launcher/v1/auth/logout"));
    }

    [Fact]
    public async Task A15_status_bar_follows_the_periodic_refresh()
    {
        using var t = new TestApp();
        var main = await t.MainAsync();
        var loc = t.App.Loc;
        // The status bar first shows seven players and the realm name. With auto-refresh every 50
        // ms it picks up nine players, and once the portal is down it shows the offline text.
        Assert.Equal(loc.Get("statusbar.online", ("count", 7)), main.OnlineText);
        Assert.Equal("Testrealm", main.RealmName);
        Assert.Equal(loc.Get("statusbar.version", ("version", t.Services.LauncherVersion)), main.VersionText);

        t.Portal.Bootstrap["server"]!["players_online"] = 9;
        main.StartAutoRefresh(TimeSpan.FromMilliseconds(50));
        await TestApp.Until(() => main.OnlineText == loc.Get("statusbar.online", ("count", 9)));
        t.Portal.Down = true;
        await TestApp.Until(() => main.OnlineText == loc["statusbar.portal_offline"]);
    }
}
