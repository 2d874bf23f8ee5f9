using Backend;
using MacHost;
using MauiApp1;
using MauiApp1.Services;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting.Server;
using Microsoft.AspNetCore.Hosting.Server.Features;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Maui.Controls.Internals;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace MauiApp1.Tests;

/// <summary>
/// The backend stand-in on a free loopback port, the app pointed at it, and the host stand-in's
/// platform: started once for all tests.
/// </summary>
public sealed class AppFixture : IDisposable
{
    private static readonly WebApplication Backend = StartBackend();

    public static string BackendUrl { get; } = Backend.Services.GetRequiredService<IServer>()
        .Features.Get<IServerAddressesFeature>()!.Addresses.First() + "/";

    /// <summary>While set, the backend holds every request until it is completed.</summary>
    public static TaskCompletionSource? HoldRequests;

    private static WebApplication StartBackend()
    {
        var app = BackendServer.Create(["--urls", "http://127.0.0.1:0"]);
        app.Use(async (context, next) =>
        {
            if (HoldRequests is { } hold) await hold.Task;
            await next();
        });
        app.StartAsync().GetAwaiter().GetResult();
        return app;
    }

    static AppFixture()
    {
        Environment.SetEnvironmentVariable("BACKEND_BASE_URL", BackendUrl);
        MacPlatform.Initialize(Path.Combine(Path.GetTempPath(), "MauiApp1.Tests." + Environment.ProcessId));
    }

    public void Dispose() => Directory.Delete(MacPlatform.DataFolder, true);
}

[CollectionDefinition("App")]
public sealed class AppCollection : ICollectionFixture<AppFixture>;

/// <summary>Base of the tests that run the app: a fresh app at its login page for each test.</summary>
[Collection("App")]
public abstract class AppTest
{
    protected static readonly TimeSpan Wait = TimeSpan.FromSeconds(30);

    protected MacPlatform Host { get; private set; } = null!;
    protected IAppServices Services => Host.MauiApp.Services.GetRequiredService<IAppServices>();

    /// <summary>Starts the app with empty preferences; what is given is saved first, as login would have saved it.</summary>
    protected async Task StartAsync(params (string Key, object Value)[] saved)
    {
        MacPlatform.Preferences.Clear();
        SecureStorage.Default.RemoveAll();
        GlobalCache.Clear();
        foreach (var (key, value) in saved)
        {
            if (value is int number) MacPlatform.Preferences.Set(key, number);
            else MacPlatform.Preferences.Set(key, value.ToString());
        }
        Host = await MacPlatform.RunAsync(() => new MacPlatform());
        await WaitUntilAsync(() => Host.CurrentPage is MainPage);
    }

    protected Task<T> Ui<T>(Func<T> func) => MacPlatform.RunAsync(func);

    protected Task Click(string name) => Ui(() => Commands.Click(Host.CurrentPage, name));

    protected Task Type(string name, string text) => Ui(() => Commands.Type(Host.CurrentPage, name, text));

    protected Task<T?> Find<T>(string name) where T : Element => Ui(() => Commands.Find<T>(Host.CurrentPage, name));

    /// <summary>Waits for the next alert after the given count of alerts shown so far.</summary>
    protected async Task<AlertArguments> AlertAsync(int index)
    {
        await WaitUntilAsync(() => Host.Alerts.Count > index);
        lock (Host.Alerts) return Host.Alerts[index];
    }

    /// <summary>Clicks and returns the alert that the click brings.</summary>
    protected async Task<(string? Title, string? Message)> ClickForAlertAsync(string name)
    {
        int count = Host.Alerts.Count;
        await Click(name);
        var alert = await AlertAsync(count);
        return (alert.Title, alert.Message);
    }

    protected async Task WaitUntilAsync(Func<bool> condition)
    {
        var end = DateTime.UtcNow + Wait;
        while (!await Ui(condition))
        {
            if (DateTime.UtcNow > end) throw new TimeoutException("condition not reached");
            await Task.Delay(50);
        }
    }
}
