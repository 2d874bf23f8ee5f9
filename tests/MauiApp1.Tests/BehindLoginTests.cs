/*
 * Covers the app once a session exists. LoadPage asks for the game folder, caches the colour list
 * and unpacks the retail and classic add-on packs before AccountCenterPage; the tests also cover
 * the account page's labels, recharge and cleanup, and the heartbeat's refusals. Each test hooks
 * the heartbeat's first failure before it pushes a page, and pages are built on the host's runner
 * and pushed onto the window's navigation.
 */
using MauiApp1.Services;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Maui.Controls.Internals;

namespace MauiApp1.Tests;

/// <summary>
/// The jobs past the licence check. The membership server always refuses a login, so each test
/// saves what a login would have saved and pushes the page itself.
/// </summary>
public class BehindLoginTests : AppTest, IDisposable
{
    /// <summary>
    /// xUnit builds a new instance for each test, so each test gets its own empty game folder,
    /// which Dispose deletes after the test.
    /// </summary>
    private readonly string _game = Directory.CreateTempSubdirectory("game").FullName;

    /// <summary>
    /// user_id is an int, so StartAsync saves it with the int overload and the rest as strings;
    /// without GameDirectory, LoadPage has to ask for the folder.
    /// </summary>
    private (string, object)[] LoggedIn(bool withGameDirectory = true) =>
        withGameDirectory
            ? [("cached_account", "demo"), ("user_id", 7), ("user_token", "token-7"), ("GameDirectory", _game)]
            : [("cached_account", "demo"), ("user_id", 7), ("user_token", "token-7")];

    /// <summary>
    /// Resolved from the current app's container on each use, since StartAsync replaces Host.
    /// </summary>
    private HeartbeatService Heartbeat => Host.MauiApp.Services.GetRequiredService<HeartbeatService>();

    /// <summary>
    /// The page is built inside RunAsync so its constructor runs on the host's runner, then pushed
    /// onto the navigation of the window's root page.
    /// </summary>
    private Task PushAsync(Func<Page> page) => MacPlatform.RunAsync(() => Host.Window.Page!.Navigation.PushAsync(page()));

    /// <summary>Waits for the heartbeat's first refusal and stops it, so no check outlives the test.</summary>
    private async Task StopHeartbeatAfterFirstRefusal(Task<string> firstFailure)
    {
        Assert.Equal("登录已失效，请重新登录", await firstFailure.WaitAsync(Wait));
        Heartbeat.Stop();
    }

    private Task<string> FirstHeartbeatFailure()
    {
        // Continuations run asynchronously, so the awaiting test does not resume inside the
        // heartbeat's event call; TrySetResult keeps the first message and ignores later failures.
        var failed = new TaskCompletionSource<string>(TaskCreationOptions.RunContinuationsAsynchronously);
        Heartbeat.OnFailure += (_, message) => failed.TrySetResult(message);
        return failed.Task;
    }

    [Fact]
    public async Task AddOnDownload_AsksForTheFolder_FetchesColours_UnzipsBothPacks_ThenAccountPage()
    {
        Directory.CreateDirectory(Path.Combine(_game, "_retail_", "Interface", "AddOns"));
        Directory.CreateDirectory(Path.Combine(_game, "_classic_", "Interface", "AddOns"));
        await StartAsync(LoggedIn(withGameDirectory: false));
        var heartbeatFailure = FirstHeartbeatFailure();
        Console.SetIn(new StringReader(_game + "\n"));

        await PushAsync(() => new LoadPage(Services));
        // Alert 0 is the prompt to choose the folder, shown before the picker reads the path.
        Assert.Equal("请选择游戏目录", (await AlertAsync(0)).Title);
        await WaitUntilAsync(() => Host.CurrentPage is AccountCenterPage);

        Assert.Equal(_game, Preferences.Get("GameDirectory", ""));
        // The list is cached flat, four numbers per entry: three colour values, then the number
        // FindKeyCode returns for them.
        Assert.Equal([255, 0, 0, 18, 0, 255, 0, 19, 0, 0, 255, 20], GlobalCache.Get<List<int>>("colorlist"));
        Assert.True(File.Exists(Path.Combine(_game, "_retail_", "Interface", "AddOns", "Troublemaker", "Troublemaker.toc")));
        Assert.Contains("30403", File.ReadAllText(Path.Combine(_game, "_classic_", "Interface", "AddOns", "Troublemaker", "Troublemaker.toc")));
        // The folder prompt is the only alert, so neither pack reported a failure.
        Assert.Single(Host.Alerts);
        await StopHeartbeatAfterFirstRefusal(heartbeatFailure);
    }

    /// <summary>Logged in with the game folder, runs LoadPage through to AccountCenterPage; gives its first alert.</summary>
    private async Task<AlertArguments> RunLoadPageForAlertAsync()
    {
        await StartAsync(LoggedIn());
        var heartbeatFailure = FirstHeartbeatFailure();

        await PushAsync(() => new LoadPage(Services));
        var alert = await AlertAsync(0);
        await WaitUntilAsync(() => Host.CurrentPage is AccountCenterPage);
        await StopHeartbeatAfterFirstRefusal(heartbeatFailure);
        return alert;
    }

    [Fact]
    public async Task AddOnDownload_WithoutRetailFolder_ShowsDownloadFailed()
    {
        // The game folder has no _retail_ subfolder here, and the run still ends at
        // AccountCenterPage.
        var alert = await RunLoadPageForAlertAsync();
        Assert.Equal(("下载失败", "未找到正式服路径，跳过自动下载"), (alert.Title, alert.Message));
    }

    [Fact]
    public async Task AddOnDownload_ExtractionFailure_ShowsDownloadFailed()
    {
        var addOns = Directory.CreateDirectory(Path.Combine(_game, "_retail_", "Interface", "AddOns")).FullName;
        // A file named Troublemaker sits where the extracted add-on folder must go, so the retail
        // extraction fails.
        File.WriteAllText(Path.Combine(addOns, "Troublemaker"), "a file where the add-on folder goes");

        var alert = await RunLoadPageForAlertAsync();
        Assert.Equal("下载失败", alert.Title);
        Assert.StartsWith("正式服解压失败", alert.Message);
    }

    [Fact]
    public async Task AccountPage_ShowsAccountAndLogs_RefusedRecharge_AndCleanup()
    {
        // The cache's TempDownloads folder and the two add-on folders in the game folder are what
        // the cleanup must delete; the last three assertions check this.
        var temp = Path.Combine(FileSystem.CacheDirectory, "TempDownloads");
        Directory.CreateDirectory(temp);
        Directory.CreateDirectory(Path.Combine(_game, "Troublemaker"));
        Directory.CreateDirectory(Path.Combine(_game, "ThirkOnekey"));
        await StartAsync([.. LoggedIn(), ("vip_expire", "2026-01-01 00:00:00")]);
        var heartbeatFailure = FirstHeartbeatFailure();

        await PushAsync(() => new AccountCenterPage(Services));
        // The 1.0.1 changelog line shows that the version list has loaded, so the label checks
        // below see the full page.
        await WaitUntilAsync(() => Commands.VisibleViews(Host.CurrentPage).Any(v => v.View is Label { Text: "1.0.1  首个版本" }));
        await StopHeartbeatAfterFirstRefusal(heartbeatFailure);
        var labels = await Ui(() => Commands.VisibleViews(Host.CurrentPage).Select(v => (v.View as Label)?.Text).ToList());
        Assert.Contains("账号: demo", labels);
        Assert.Contains("到期时间: 2026-01-01 00:00:00", labels);
        Assert.Contains("1.0.2  修复下载进度显示", labels);

        await Click("rechargebtn");
        await Type("inputkami", "CARD-0000");
        // The recharge page gives its own alert title for the refused card, and its card entry
        // closes afterwards.
        Assert.Equal(("充值失败", "卡密无效"), await ClickForAlertAsync("chargebtn"));
        await WaitUntilAsync(() => Commands.Find<Entry>(Host.CurrentPage, "inputkami") == null);

        Assert.Equal(("提示", "清理完成"), await ClickForAlertAsync("清理"));
        Assert.False(Directory.Exists(temp));
        Assert.False(Directory.Exists(Path.Combine(_game, "Troublemaker")));
        Assert.False(Directory.Exists(Path.Combine(_game, "ThirkOnekey")));
    }

    [Fact]
    public async Task AccountPage_HeartbeatRefusals_ReturnToLogin()
    {
        await StartAsync(LoggedIn());
        // Set before the page is pushed, so a single refusal already reaches the limit.
        Heartbeat.MaxFailureCount = 1;

        await PushAsync(() => new AccountCenterPage(Services));
        var alert = await AlertAsync(0);
        Assert.Equal("提示", alert.Title);
        await WaitUntilAsync(() => Host.CurrentPage is MainPage);
    }

    public void Dispose() => Directory.Delete(_game, true);
}
