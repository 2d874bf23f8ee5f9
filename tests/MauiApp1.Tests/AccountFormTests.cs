namespace MauiApp1.Tests;

public class AccountFormTests : AppTest
{
    [Fact]
    public async Task Register_ChecksItsFields_AndShowsTheServersRefusal()
    {
        await StartAsync();
        await Click("注册");
        await WaitUntilAsync(() => Host.CurrentPage is RegistrationPage);

        // With every field blank, the first check covers account and password together; each later
        // step fills just enough to pass the check before it.
        Assert.Equal(("错误", "账号和密码不能为空"), await ClickForAlertAsync("注册账号"));
        await Type("myentry1", "newuser");
        await Type("myentry2", "pw1");
        Assert.Equal(("错误", "注册码不能为空"), await ClickForAlertAsync("注册账号"));
        await Type("myentry4", "CODE-1");
        await Type("myentry3", "pw2");
        Assert.Equal(("错误", "两次输入的密码不一致"), await ClickForAlertAsync("注册账号"));
        await Type("myentry3", "pw1");
        // Every local check passes here, so this refusal is the backend's answer to the code
        // CODE-1.
        Assert.Equal(("错误", "注册码无效"), await ClickForAlertAsync("注册账号"));
    }

    [Fact]
    public async Task ChangePassword_ChecksItsFields_ChangesIt_AndShowsTheServersRefusal()
    {
        await StartAsync();
        await Click("修改密码");
        await WaitUntilAsync(() => Host.CurrentPage is ModifyPassword);

        Assert.Equal(("错误", "账号不能为空"), await ClickForAlertAsync("修改密码"));
        await Type("myEntry1", "tester");
        Assert.Equal(("错误", "原密码不能为空"), await ClickForAlertAsync("修改密码"));
        await Type("myEntry2", "bad-original");
        Assert.Equal(("错误", "新密码不能为空"), await ClickForAlertAsync("修改密码"));
        await Type("myEntry3", "bad-original");
        // The new password is set equal to the original only to reach this check, then changed so
        // that just the confirmation differs.
        Assert.Equal(("错误", "新密码不能与原密码相同"), await ClickForAlertAsync("修改密码"));
        await Type("myEntry3", "changed789");
        Assert.Equal(("错误", "两次密码输入的不一致"), await ClickForAlertAsync("修改密码"));
        await Type("myEntry4", "changed789");
        Assert.Equal(("错误", "原密码错误"), await ClickForAlertAsync("修改密码"));

        await Type("myEntry2", "test456");
        // The backend is started once for all tests, so tester keeps changed789 after this test
        // ends.
        Assert.Equal(("成功", "密码重置成功"), await ClickForAlertAsync("修改密码"));
        await WaitUntilAsync(() => Host.CurrentPage is MainPage);

        // The old password is now wrong, and the new one reaches the membership answer.
        await Type("myEntry1", "tester");
        await Type("myEntry2", "test456");
        Assert.Equal(("登录失败", "密码错误"), await ClickForAlertAsync("登录"));
        await Type("myEntry2", "changed789");
        await Click("登录");
        await WaitUntilAsync(() => Commands.Find<Entry>(Host.CurrentPage, "inputkami") != null);
    }

    [Fact]
    public async Task VipPopup_BlankCard_RefusedCard_AndCancel()
    {
        await StartAsync(("cached_account", "demo"));
        await Click("会员中心");
        await WaitUntilAsync(() => Commands.Find<Entry>(Host.CurrentPage, "inputkami") != null);
        var loginPage = Host.CurrentPage;

        Assert.Equal(("提示", "请输入卡密"), await ClickForAlertAsync("chargebtn"));
        await Type("inputkami", "CARD-0000");
        Assert.Equal(("失败", "卡密无效"), await ClickForAlertAsync("chargebtn"));

        await Click("取消");
        // Cancel must leave a MainPage other than the page that showed the card entry, and no card
        // entry may stay visible.
        await WaitUntilAsync(() => Host.CurrentPage != loginPage && Host.CurrentPage is MainPage);
        Assert.Null(await Find<Entry>("inputkami"));
    }
}
