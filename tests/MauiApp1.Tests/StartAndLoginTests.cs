/*
 * Checks the start-up version check and the login form's rules on MainPage.
 */
namespace MauiApp1.Tests;

public class StartAndLoginTests : AppTest
{
    [Fact]
    public async Task Start_ShowsMainPageInNavigationPage_AndTheNextMainPageShowsTheVersionCheck()
    {
        await StartAsync();
        Assert.IsType<NavigationPage>(Host.Window.Page);
        // The version check at start saves its message in preferences, and a MainPage built
        // afterwards shows it in versionText.
        await WaitUntilAsync(() => Preferences.Get("VersionCheckMessage", "") != "");
        Assert.Contains("1.0.2", Preferences.Get("VersionCheckMessage", ""));

        var next = await Ui(() => new MainPage(Services));
        Assert.Equal(Preferences.Get("VersionCheckMessage", ""), await Ui(() => next.FindByName<Label>("versionText").Text));
    }

    [Fact]
    public async Task Login_BlankWrongAndExpiredMembership()
    {
        await StartAsync(("cached_account", "demo"));
        // Clearing the account entry triggers the blank check, and the cached account stays as it
        // was.
        await Type("myEntry1", "");
        Assert.Equal(("错误", "账号和密码不能为空"), await ClickForAlertAsync("登录"));
        Assert.Equal("demo", Preferences.Get("cached_account", ""));

        await Type("myEntry1", "demo");
        await Type("myEntry2", "wrong");
        Assert.Equal(("登录失败", "密码错误"), await ClickForAlertAsync("登录"));

        await Type("myEntry2", "demo123");
        // The right password brings no new alert, opens the card entry, and keeps the password in
        // SecureStorage rather than in Preferences.
        int alerts = Host.Alerts.Count;
        await Click("登录");
        await WaitUntilAsync(() => Commands.Find<Entry>(Host.CurrentPage, "inputkami") != null);
        Assert.Equal(alerts, Host.Alerts.Count);
        Assert.False(Preferences.ContainsKey("cached_password"));
        Assert.Equal("demo123", await SecureStorage.Default.GetAsync("cached_password"));
    }
}
