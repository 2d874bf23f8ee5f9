/*
 * Drives the login screen. When shown, it restores the saved account and keychain password, then
 * sends the credentials and machine identifiers to the login service. The result leads to one of
 * three outcomes: a success alert followed by navigation to LoadPage, an error alert, or the VIP
 * popup when membership has expired. The VIP popup is overlaid by wrapping the current Content in
 * a Grid with the popup on top and making the old view tree input-transparent; closing it restores
 * input and pushes a fresh MainPage. Each underline animation (register and modify) owns a token
 * source so that a later show can stop an earlier hide from finishing. On each appearance the
 * window is locked to 360x640 and the tray service is rebuilt with handlers that toggle the main
 * window or quit.
 */
using UIKit;
using MauiApp1.Services;
using RestSharp;
using MauiApp1.Services.Interfaces;


namespace MauiApp1;

#pragma warning disable WMK008

public partial class MainPage : ContentPage
{
    /// <summary>
    /// Pan position recorded at the previous gesture update; the window moves by the difference to
    /// the current totals, then this value is replaced.
    /// </summary>
    private Point startPoint;
    /// <summary>
    /// Each show or hide of the register underline cancels this source and installs a new one,
    /// which lets a hide detect that a show started after it.
    /// </summary>
    private CancellationTokenSource _registerBtnTokenSource;
    private CancellationTokenSource _modifyBtnTokenSource;
    /// <summary>
    /// Content saved when the VIP popup is layered over the page; a non-null value is what
    /// OnVipPopupClosed checks before restoring input.
    /// </summary>
    private View _originalContent;

    /// <summary>
    /// Created on first use and reused; after a close its Closed subscription is removed and the
    /// field is cleared.
    /// </summary>
    VipPopup _vipPopup = null;

    readonly IAppServices _services;
    public MainPage(IAppServices services)
    {
        InitializeComponent();
        // Reads only Preferences, so it can run before _services is assigned; shows an empty
        // string when no version message is stored.
        GetVersion();

        _services = services;
        _modifyBtnTokenSource = new CancellationTokenSource();
        _registerBtnTokenSource = new CancellationTokenSource();
        // Initial label colour follows the checkbox, the same rule onCheckBoxPressed applies on
        // each change.
        AutoLabel.TextColor = checkbox.IsChecked ? Colors.Blue : Colors.White;
        InitializeLayout();
    }

    protected override async void OnAppearing()
    {
        base.OnAppearing();
        // Focus is queued on the dispatcher so it runs after the current appearing work instead of
        // inside it.
        Dispatcher.Dispatch(() => myEntry1.Focus());

        // 锁定窗口大小 
        if (Window != null)
        {
            WindowSizeHelper.LockSize(Window, 360, 640);
        }

        var cachedAccount = Preferences.Get("cached_account", string.Empty);
        // A missing keychain entry comes back as null and becomes an empty string, so the entry is
        // cleared rather than set to null.
        var cachedPassword = await SecureStorage.Default.GetAsync("cached_password") ?? string.Empty;

        myEntry2.Text = cachedPassword;
        myEntry1.Text = cachedAccount;

        // Runs on every appearance, so returning to this page tears down and rebuilds the tray.
        InitializeOrRefreshTray();
    }

    protected override void OnDisappearing()
    {
        base.OnDisappearing();
        // 解锁窗口大小 
        if (Window != null)
        {
            WindowSizeHelper.UnlockSize(Window);
        }
    }

    private void GetVersion()
    {
        versionText.Text = Preferences.Get("VersionCheckMessage", "");
    }

    private void ContentPage_Loaded(object sender, EventArgs e)
    {
        // 在 Window Loaded 事件触发时，将输入焦点设置到第一个输入框
        myEntry1.Focus();
    }

    private void onCloseBtnPressed(object sender, EventArgs e)
    {
        Application.Current?.CloseWindow(this.Window);
    }

    private async void onclickedbtnnewpage(object sender, EventArgs e)
    {
        await Navigation.PushAsync(new RegistrationPage(_services.UserRegistration), false);
    }

    private async void onRepsbtn(object sender, EventArgs e)
    {
        await Navigation.PushAsync(new ModifyPassword(_services.PasswordReset), false);
    }

    private void OnPanUpdated2(object sender, PanUpdatedEventArgs e)
    {
        switch (e.StatusType)
        {
            case GestureStatus.Started:
                startPoint = new Point(e.TotalX, e.TotalY);
                break;

            case GestureStatus.Running:
                // Moves the application's first window; with no current application the update is
                // skipped.
                var window = Application.Current?.Windows[0];
                if (window != null)
                {
                    // 计算新的窗口位置
                    double newX = window.X + (e.TotalX - startPoint.X);
                    double newY = window.Y + (e.TotalY - startPoint.Y);

                    // 更新窗口位置 
                    window.X = newX;
                    window.Y = newY;

                    // 更新起始点 
                    startPoint = new Point(e.TotalX, e.TotalY);
                }
                break;

            case GestureStatus.Completed:
                break;

            case GestureStatus.Canceled:
                break;
        }
    }

    private void Entry_HandlerChanged(object sender, EventArgs e)
    {

    }

    private void InitializeLayout()
    {
        checkbox.Margin = new Thickness(20, 3, 0, 0);
        closeButton.IsVisible = false;
    }

    private void OnAccountCenterClicked(object sender, EventArgs e)
    {
        LoginVipPopup();
    }

    private async void OnVipPopupClosed(object sender, EventArgs e)
    {
        // Acts only when the popup was opened through LoginVipPopup, so a repeated Closed event
        // does nothing.
        if (_originalContent != null)
        {
            SetAllInputTransparent(_originalContent, false);
            _originalContent = null;

            // A new MainPage goes onto the navigation stack instead of unwrapping the Grid built
            // in LoginVipPopup.
            await Navigation.PushAsync(new MainPage(_services));

            if (_vipPopup != null) // 防止取消订阅空引用异常 
            {
                _vipPopup.Closed -= OnVipPopupClosed; // 取消订阅事件
                _vipPopup = null; // 清空弹窗引用
            }
        }
    }

    /// <summary>
    /// 递归遍历视图树，设置所有 View 的 InputTransparent 为指定值。
    /// </summary>
    /// <param name="view">起始视图</param>
    /// <param name="isTransparent">InputTransparent 值，true 禁用输入，false 启用输入</param>
    private void SetAllInputTransparent(IView view, bool isTransparent)
    {
        //输入视图透明状态
        if (view is View v)
        {
            v.InputTransparent = isTransparent;
        }

        // 如果是布局控件，遍历其子控件
        if (view is Layout layout)
        {
            // Only Layout subclasses are descended into; a view holding a single Content is set
            // itself but its content is not walked.
            foreach (var child in layout.Children)
            {
                SetAllInputTransparent(child, isTransparent);
            }
        }
    }

    protected override void OnHandlerChanged()
    {
        base.OnHandlerChanged();
        // Removes the native UITextField border on both entries once their platform handlers
        // exist; an entry without a handler yet is skipped.
        if (myEntry1.Handler?.PlatformView is UITextField uiTextField1)
        {
            uiTextField1.BorderStyle = UITextBorderStyle.None;
        }

        if (myEntry2.Handler?.PlatformView is UITextField uiTextField2)
        {
            uiTextField2.BorderStyle = UITextBorderStyle.None;
        }
    }

    private async void ShowRegisterUnderline()
    {
        // Cancels a pending hide so that its check after the shrink sees the cancellation and
        // leaves the underline visible.
        _registerBtnTokenSource?.Cancel();
        _registerBtnTokenSource = new CancellationTokenSource();

        try
        {
            // Width is 40% of the button's laid-out width, so a 100-wide button gives a 40-wide
            // underline.
            rebtnUnderline.WidthRequest = rebtn.Width * 0.4;
            rebtnUnderline.IsVisible = true;
            rebtnUnderline.AnchorX = 0; // 从左侧开始显示
            // Starting from ScaleX 0 with the anchor on the left makes the line grow left to right
            // over 150 ms.
            rebtnUnderline.ScaleX = 0;
            await rebtnUnderline.ScaleXTo(1, 150, Easing.SinOut);
        }
        catch (OperationCanceledException)
        {
            // 如果任务被取消，我们只需捕获异常并忽略即可。
        }
    }

    private async void HideRegisterUnderline()
    {
        _registerBtnTokenSource?.Cancel();
        // Keeps its own reference: a show during the 100 ms shrink cancels exactly this source,
        // and the check after the await then returns without hiding.
        var hideTokenSource = _registerBtnTokenSource = new CancellationTokenSource();

        try
        {
            // 动画直到结束
            rebtnUnderline.AnchorX = 1; // 从右侧收缩
            await rebtnUnderline.ScaleXTo(0, 100, Easing.SinIn);
            if (hideTokenSource.IsCancellationRequested)
            {
                // 说明动画被新取消了，说明 ShowUnderline 刚刚被调用
                // 此时我们不应该执行隐藏操作
                return;
            }
            rebtnUnderline.IsVisible = false;
            rebtnUnderline.AnchorX = 0; // 恢复动画前的状态，以便下次 ShowUnderline 时能从左侧开始
                                        // AnchorX 默认是0.5，即从中间开始。设置为0则从左侧开始。
        }
        catch (OperationCanceledException)
        {
            // 如果任务被取消，我们捕获异常并忽略。
        }
    }

    private async void ShowModifyUnderline()
    {
        // Same sequence as ShowRegisterUnderline, applied to the modify button's underline and its
        // own token source.
        _modifyBtnTokenSource?.Cancel();
        _modifyBtnTokenSource = new CancellationTokenSource();

        try
        {
            rebtnUnderline2.WidthRequest = modifbtn.Width * 0.4;
            rebtnUnderline2.IsVisible = true;
            rebtnUnderline2.AnchorX = 0; // 从左侧开始显示
            rebtnUnderline2.ScaleX = 0;
            await rebtnUnderline2.ScaleXTo(1, 150, Easing.SinOut);
        }
        catch (OperationCanceledException)
        {
            // 如果任务被取消，我们只需捕获异常并忽略即可。
        }
    }

    private async void HideModifyUnderline()
    {
        _modifyBtnTokenSource?.Cancel();
        // Same local-token check as HideRegisterUnderline, independent of the register underline's
        // state.
        var hideTokenSource = _modifyBtnTokenSource = new CancellationTokenSource();

        try
        {
            // 动画直到结束
            rebtnUnderline2.AnchorX = 1; // 从右侧收缩
            await rebtnUnderline2.ScaleXTo(0, 100, Easing.SinIn);
            if (hideTokenSource.IsCancellationRequested)
            {
                // 说明动画被新取消了，说明 ShowUnderline 刚刚被调用
                // 此时我们不应该执行隐藏操作
                return;
            }
            rebtnUnderline2.IsVisible = false;
            rebtnUnderline2.AnchorX = 0; // 恢复动画前的状态，以便下次 ShowUnderline 时能从左侧开始
                                         // AnchorX 默认是0.5，即从中间开始。设置为0则从左侧开始。
        }
        catch (OperationCanceledException)
        {
            // 如果任务被取消，我们捕获异常并忽略。
        }
    }

    private void onCheckBoxPressed(object sender, CheckedChangedEventArgs e)
    {
        myEntry1.Focus();

        AutoLabel.TextColor = checkbox.IsChecked ? Colors.Blue : Colors.White;
    }

    private async void OnLoginButtonClicked(object sender, EventArgs e)
    {
        await LoginAsync();
    }

    private async Task LoginAsync()
    {
        var account = myEntry1.Text;
        var password = myEntry2.Text;
        // The machine identifiers are computed and stored before the empty-input check, so they
        // are saved even when the login is refused.
        var machineCode = MachineCodeGenerator.GetMachineCode();
        var machineInfo = MachineCodeGenerator.GetCpuIdParameter();
        Preferences.Set("machine_code", machineCode);
        Preferences.Set("machine_info", machineInfo);

        // Whitespace-only input counts as empty; nothing is cached and the service is not called.
        if (string.IsNullOrWhiteSpace(account) || string.IsNullOrWhiteSpace(password))
        {
            await DisplayAlert("错误", "账号和密码不能为空", "确定");
            return;
        }
        try
        {
            // 密码存入钥匙串，不以明文留在偏好设置里
            Preferences.Set("cached_account", account);
            await SecureStorage.Default.SetAsync("cached_password", password);
            Preferences.Remove("cached_password");
            // The overlay and the disabled button block a second submit while the request is in
            // flight; the finally block restores both.
            LoginOverlay.IsVisible = true;
            loginbtn.IsEnabled = false;

            await _services.Login.LoginAsync(
                account,
                password,
                machineCode,
                machineInfo,

                // 成功
                successCallback: async (successResult) =>
                {
                    await MainThread.InvokeOnMainThreadAsync(async () =>
                    {

                        // 判断是否是永久会员
                        bool isPermanent = successResult.UserInfo != null && successResult.UserInfo.is_forever_vip == 1;

                        // 安全地访问VIP过期时间
                        string expireDate = successResult.VipExpireTimeStr ?? "0000-00-00 00:00:00";
                        // 根据会员类型设置提示信息
                        string vipStatusMessage = isPermanent ? "您是永久会员" : $"您的会员到期时间为: {expireDate}";

                        await DisplayAlert("登录成功", vipStatusMessage, "确定");


                        // LoadPage receives the whole service bundle and is pushed without
                        // animation.
                        await Navigation.PushAsync(new LoadPage(_services), false);
                    });
                },

                // 失败
                errorCallback: async (errorResult) =>
                {
                    await MainThread.InvokeOnMainThreadAsync(async () =>
                    {
                        // Only this exact message text opens the VIP popup; every other failure
                        // message appears verbatim in an alert.
                        if (errorResult.Message == "会员时长已到期")
                        {
                            LoginVipPopup();
                        }
                        else
                        {
                            await DisplayAlert("登录失败", errorResult.Message, "确定");
                        }
                    });
                },

                // 已登录
                finishCallback: () =>
                {
                    return Task.CompletedTask;
                }
            );
        }
        catch (Exception ex)
        {
            // Restores the controls before the error alert is awaited, because finally runs only
            // after that alert is dismissed.
            LoginOverlay.IsVisible = false;
            loginbtn.IsEnabled = true;
            await DisplayAlert("异常", $"登录过程出错: {ex.Message}", "确定");
        }
        finally
        {
            LoginOverlay.IsVisible = false;
            loginbtn.IsEnabled = true;
        }
    }

    private void LoginVipPopup()
    {
        // 初始化弹窗
        if (_vipPopup == null)
        {
            // The popup and its Closed handler are created once; later calls reuse both.
            _vipPopup = new VipPopup(_services);
            _vipPopup.Closed += OnVipPopupClosed;
        }

        // 保存原始内容并替换成弹窗
        _originalContent = this.Content;
        // Input is disabled on the existing tree before it moves into the Grid, so only the popup,
        // added last and drawn on top, receives touches.
        SetAllInputTransparent(this.Content, true);
        this.BackgroundColor = Colors.Transparent; // 确保背景透明

        var grid = new Grid();
        // The old Content becomes the first Grid child, so it and the popup share one cell with
        // the popup above.
        grid.Children.Add(this.Content);
        grid.Children.Add(_vipPopup);
        this.Content = grid;


        // 弹窗淡入动画
        _vipPopup.FadeTo(1, 250, Easing.CubicIn);
    }

    private void InitializeOrRefreshTray()
    {
        // 先清理再初始化
        try
        {
            // If either tray reports being initialized, both are disposed before the app tray is
            // set up again; the account tray is not re-initialized here.
            if (_services.AppTray.IsInitialized || _services.AccountTray.IsInitialized)
            {
                // 先释放
                _services.AppTray.Dispose();
                _services.AccountTray.Dispose();
            }
            // 然后初始化
            _services.AppTray.Initialize();
        }
        catch (Exception)
        {
            // 出异常也强制清理
            try
            {
                // On any failure the app tray is disposed and initialized once more; a second
                // failure is swallowed.
                _services.AppTray.Dispose();
                _services.AppTray.Initialize();
            }
            catch { }
        }

        // 绑定事件
        _services.AppTray.ToggleWindowHandler = (isStarting) =>
        {
            // Window state is queried on each click. A hidden window is shown and raised; a
            // visible one is hidden unless isStarting asks for it to be raised again.
            var isHidden = MauiApp1.Platforms.MacCatalyst.MacOSInterop.IsLSUIElementWindowHidden();
            if (isHidden)
            {
                // 当前是隐藏的，用户点击图标 → 显示窗口
                MauiApp1.Platforms.MacCatalyst.MacOSInterop.RestoreMainWindow();
                MauiApp1.Platforms.MacCatalyst.MacOSInterop.BringWindowToFront();
            }
            else
            {
                if (isStarting)
                {
                    // 当前是显示的，但强制刷新一次，确保激活
                    MauiApp1.Platforms.MacCatalyst.MacOSInterop.RestoreMainWindow(); 
                    MauiApp1.Platforms.MacCatalyst.MacOSInterop.BringWindowToFront(); 
                }
                else
                {
                    // 当前是显示的，用户点击 → 隐藏窗口
                    MauiApp1.Platforms.MacCatalyst.MacOSInterop.HideMainWindow();
                }
            }
        };

        _services.AppTray.ExitHandler = () =>
        {
            Application.Current?.Quit(); // 真正退出app 
        };
    }
}
