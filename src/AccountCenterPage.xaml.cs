using MauiApp1.Services;
using MauiApp1.Utilities;

namespace MauiApp1
{
    public partial class AccountCenterPage : ContentPage
    {
        private readonly IAppServices _services;
        private SettingsKamiPopup? _kamiPopup;
        private View? _originalContent;
        private bool _heartbeatStarted;

        public AccountCenterPage(IAppServices services)
        {
            InitializeComponent();
            _services = services;
        }

        /// <summary>
        /// Runs every time the page comes back into view, including when the recharge popup closes.
        /// Account fields are re-read each time. The update logs and heartbeat are set up only
        /// once, so the handlers are never attached twice.
        /// </summary>
        protected override async void OnAppearing()
        {
            base.OnAppearing();
            ShowAccount();
            if (_heartbeatStarted) return;
            _heartbeatStarted = true;

            // 更新日志先取完再开始心跳：两者共用同一个网络服务的监听器
            await LoadUpdateLogsAsync();
            _services.Heartbeat.OnSuccess += OnHeartbeatSuccess;
            _services.Heartbeat.OnMaxFailureReached += OnHeartbeatMaxFailure;
            _services.Heartbeat.Start();
        }

        private void ShowAccount()
        {
            accountLabel.Text = $"账号: {Preferences.Get("cached_account", "")}";
            vipStatusLabel.Text = $"会员: {Preferences.Get("vip_status", "普通用户")}";
            vipExpireLabel.Text = $"到期时间: {Preferences.Get("vip_expire", "0000-00-00 00:00:00")}";
        }

        private async Task LoadUpdateLogsAsync()
        {
            // If the success callback never runs, logs stays null and the list is left empty.
            List<Models.UpdateLogItem>? logs = null;
            await _services.DownloadUrl.GetDownloadUrlsAsync(
                "updateLogs",
                result =>
                {
                    logs = result.UpdateLogItems;
                    return Task.CompletedTask;
                },
                null,
                null);

            updateLogsList.Children.Clear();
            foreach (var item in logs ?? [])
            {
                updateLogsList.Children.Add(new Label { Text = $"{item.version}  {item.content}", TextColor = Colors.White });
            }
        }

        private void OnHeartbeatSuccess(object? sender, UserInfoResult result)
        {
            MainThread.BeginInvokeOnMainThread(() => vipExpireLabel.Text = $"到期时间: {result.ExpireDate}");
        }

        /// <summary>
        /// Unsubscribes before switching threads so that no later heartbeat result reaches this
        /// page. The alert and the return to the first page run on the main thread.
        /// </summary>
        private void OnHeartbeatMaxFailure(object? sender, EventArgs e)
        {
            _services.Heartbeat.OnSuccess -= OnHeartbeatSuccess;
            _services.Heartbeat.OnMaxFailureReached -= OnHeartbeatMaxFailure;
            MainThread.BeginInvokeOnMainThread(async () =>
            {
                _services.ColorMonitor?.StopMonitoring();
                await DisplayAlert("提示", "登录状态已失效，请重新登录", "确定");
                await Navigation.PopToRootAsync();
            });
        }

        private void OnRechargeClicked(object sender, EventArgs e)
        {
            // While _originalContent is set, a popup is already open.
            if (_originalContent != null) return;

            // 与 MainPage 打开 VipPopup 的方式相同：弹窗盖在原内容之上
            _kamiPopup = new SettingsKamiPopup(_services);
            _kamiPopup.Closed += OnKamiPopupClosed;
            _originalContent = Content;
            // The covered content must not take taps while the popup is over it. Closing the popup
            // restores this.
            _originalContent.InputTransparent = true;

            var grid = new Grid();
            grid.Children.Add(_originalContent);
            grid.Children.Add(_kamiPopup);
            Content = grid;

            _kamiPopup.FadeTo(1, 250, Easing.CubicIn);
        }

        private void OnKamiPopupClosed(object? sender, EventArgs e)
        {
            MainThread.BeginInvokeOnMainThread(() =>
            {
                // If a second Closed is queued before this runs, it finds _originalContent null
                // and returns.
                if (_originalContent == null) return;
                _kamiPopup!.Closed -= OnKamiPopupClosed;
                ((Grid)Content).Children.Clear();
                _originalContent.InputTransparent = false;
                Content = _originalContent;
                _originalContent = null;
                _kamiPopup = null;
                ShowAccount();
            });
        }

        private async void OnCleanClicked(object sender, EventArgs e)
        {
            // Disabled for the whole cleanup, so a second click cannot start another run.
            cleanbtn.IsEnabled = false;
            await new GameFileCleaner().FullCleanupAsync(Preferences.Get("GameDirectory", ""));
            cleanbtn.IsEnabled = true;
            await DisplayAlert("提示", "清理完成", "确定");
        }
    }
}
