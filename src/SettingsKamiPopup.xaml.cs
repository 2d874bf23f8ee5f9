/*
 * Runs the card-key recharge popup. It validates and caches the typed key, calls
 * CardRecharge.RechargeAsync for the cached account, and closes once the attempt ends. On success
 * it first refreshes the VIP fields in Preferences through UserInfo. On an error or an exception
 * it shows an alert first, and the finish callback restores the charge button. All these paths
 * share _isPopupClosed, so only the first one to finish closes the popup. CloseAsync fades the
 * view and raises Closed, leaving it to the subscribers to detach the view.
 */
using MauiApp1.Services;
using Microsoft.Maui.Controls;
using Microsoft.Maui;
using System;
using System.Threading.Tasks;

namespace MauiApp1
{
    public partial class SettingsKamiPopup : ContentView
    {
        private readonly IAppServices _services;
        public event EventHandler Closed;
        /// <summary>
        /// Set by whichever comes first: success, error, exception or CloseAsync. Later paths see
        /// the flag and skip their own alert and close.
        /// </summary>
        private bool _isPopupClosed = false;

        public SettingsKamiPopup(IAppServices services)
        {
            _services = services;
            InitializeComponent();
        }

        /// <summary>
        /// 取消按钮点击事件
        /// </summary>
        private async void oncancelbtn(object sender, EventArgs e)
        {
            await CloseAsync();
        }

        private async void onCardRechargebtn(object sender, EventArgs e)
        {
            // Returns false for blank input or when no window exists, and in that case the button
            // and overlay are left untouched.
            if (!await ValidateAndCacheCardInput(inputkami.Text)) return;

            chargebtn.IsEnabled = false;
            KamiOverlay.IsVisible = true;
            chargebtn.Text = "充值中...";

            // Empty when no account has been cached. The value goes to the service without a
            // check.
            string account = Preferences.Get("cached_account", "");
            string card = inputkami.Text;

            try
            {
                var rechargeService = _services.CardRecharge;

                await rechargeService.RechargeAsync(
                       account,
                      card,
                      successCallback: async (result) =>
                      {
                          // 成功时隐藏遮罩（即使会关闭弹窗）
                          KamiOverlay.IsVisible = false;
                          // The overlay is hidden before this check, so it disappears even if
                          // another path has already closed the popup.
                          if (_isPopupClosed) return;
                         _isPopupClosed = true;

                         // The refresh runs before CloseAsync, so the VIP values in Preferences
                         // are current by the time Closed is raised.
                         await MainThread.InvokeOnMainThreadAsync(async () =>
                       {
                           // 1. 调用接口刷新VIP信息（确保最新）
                           await RefreshUserVipInfoAsync();
                           // 2. 关闭当前充值弹窗
                           await CloseAsync();
                      });
                       },
                       errorCallback: async (result) =>
                       {
                           if (_isPopupClosed) return;
                           _isPopupClosed = true;

                           await MainThread.InvokeOnMainThreadAsync(async () =>
                           {
                               var window = GetCurrentWindow();
                               if (window?.Page != null)
                                   await window.Page.DisplayAlert("充值失败", result.Message, "确定");
                           });

                           // Runs only after the user dismisses the alert, because the
                           // DisplayAlert task completes on confirmation.
                           await CloseAsync();
                       },
                       finishCallback: async () =>
                       {
                           // Marshalling onto the main thread keeps the button update on the UI
                           // thread, whichever thread invokes this callback.
                           await MainThread.InvokeOnMainThreadAsync(() =>
                           {
                               chargebtn.IsEnabled = true;
                               chargebtn.Text = "充值";
                           });
                       }
                   );
            }
            catch (Exception ex)
            {
                // Only exceptions thrown out of RechargeAsync itself reach this block. The flag
                // check prevents a second close if a callback has already closed the popup.
                if (_isPopupClosed) return;
                _isPopupClosed = true;

                await MainThread.InvokeOnMainThreadAsync(async () =>
                {
                    var window = GetCurrentWindow();
                    if (window?.Page != null)
                        await window.Page.DisplayAlert("错误", $"充值异常: {ex.Message}", "确定");

                    chargebtn.IsEnabled = true;
                    chargebtn.Text = "充值";
                });

                await CloseAsync();
            }
        }

        /// <summary>
        /// 充值成功后刷新用户VIP信息
        /// </summary>
        private async Task RefreshUserVipInfoAsync()
        {
            try
            {
                await _services.UserInfo.GetUserInfoAsync(
                    successCallback: async (result) =>
                    {
                        if (result.User != null)
                        {
                            // 更新本地缓存的VIP信息
                            Preferences.Set("is_forever_vip", result.User.is_forever_vip);
                            // A missing expiry date is stored as a zero-filled placeholder string
                            // instead of null.
                            Preferences.Set("vip_expire", result.ExpireDate ?? "0000-00-00 00:00:00");

                        }
                    },
                    errorCallback: async (result) =>
                    {
                    },
                    finishCallback: async () => await Task.CompletedTask
                );
            }
            catch (Exception)
            {
                // 刷新失败不中断充值流程
            }
        }


        /// <summary>
        /// Marks the popup closed, fades it over 250 ms and raises Closed. It does not detach the
        /// view, and it swallows any exception, in which case Closed is not raised.
        /// </summary>
        public async Task CloseAsync()
        {
            try
            {
                // 停止任何进行中的操作
                _isPopupClosed = true;
                // 获取当前窗口
                var window = GetCurrentWindow();

                await this.FadeTo(0, 250, Easing.CubicOut);
                Closed?.Invoke(this, EventArgs.Empty);



            }
            catch (Exception)
            {
            }
        }
        /// <summary>
        /// 获取当前窗口
        /// </summary>
        private Window GetCurrentWindow()
        {
            // Returns the application's first window and throws InvalidOperationException when
            // there is none. ValidateAndCacheCardInput turns that exception into a false result.
            if (Application.Current?.Windows.Count > 0)
            {
                return Application.Current.Windows.FirstOrDefault() ?? Application.Current.Windows[0];
            }
            throw new InvalidOperationException("No active window found.");
        }

        private async Task<bool> ValidateAndCacheCardInput(string inputText)
        {
            try
            {
                string account = Preferences.Get("cached_account", "");
                // The text is cached before validation, so even blank input overwrites
                // cached_kami.
                Preferences.Set("cached_kami", inputText);


                if (string.IsNullOrWhiteSpace(inputText))
                {
                    var window = GetCurrentWindow();
                    if (window?.Page != null)
                    {
                        await window.Page.DisplayAlert("提示", "请输入卡密", "确定");
                    }
                    return false;
                }

                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }
    }
}
