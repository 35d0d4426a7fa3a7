using Launcher.App.Services;
using Launcher.App.ViewModels;

namespace Launcher.Tests;

/// <summary>The launcher's jobs, from where the user starts, over the real library.</summary>
public class AppTests
{
    [Fact]
    public async Task A1_second_start_hands_off_to_the_first()
    {
        var name = SingleInstance.NameFor("Tests-" + Guid.NewGuid().ToString("N"));
        var activated = new TaskCompletionSource();
        using var first = new NamedInstanceChannel(name);
        Assert.True(SingleInstance.Start(first, () => activated.TrySetResult()));

        // A named mutex is re-entrant for its owner thread: the second start runs on its own.
        using var second = new NamedInstanceChannel(name);
        var secondWon = true;
        var thread = new Thread(() => secondWon = SingleInstance.Start(second, () => { }));
        thread.Start();
        thread.Join();
        Assert.False(secondWon);
        await activated.Task.WaitAsync(TimeSpan.FromSeconds(10));
    }

    [Fact]
    public async Task A1_start_shows_the_gate_without_a_session_and_the_main_screen_with_one()
    {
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
}
