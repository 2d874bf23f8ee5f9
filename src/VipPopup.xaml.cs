/*
 * Runs the VIP card-key recharge popup. The charge handler checks the key and the cached account,
 * calls CardRecharge.RechargeAsync, and reports the result in alerts on the hosting Page while the
 * popup stays open. CloseAsync fades the view, removes it from its parent Layout and raises
 * Closed. The cancel button does the same without fading. _isPopupClosed lets the success callback
 * skip its UI work once the popup has closed.
 */
using MauiApp1.Services;
using Microsoft.Maui.Controls;

namespace MauiApp1
{
    public partial class VipPopup : ContentView
    {
        // 添加事件用于通知父页面弹窗被关闭
        public event EventHandler Closed;

        private bool _isPopupClosed = false;
        private readonly IAppServices _services;
        public VipPopup(IAppServices services)
        {
            InitializeComponent();
            _services = services;
        }

        public async void OnChargeBtnClicked(object sender, EventArgs e)
        {
            // The typed text is saved and then read back, so cached_kami holds the last submitted
            // text, blank text included.
            Preferences.Set("cached_kami", inputkami.Text);
            string card = Preferences.Get("cached_kami", string.Empty);

            // 输入判空校验
            if (string.IsNullOrWhiteSpace(card))
            {
                await GetHostPage()?.DisplayAlert("提示", "请输入卡密", "确定");
                VipOverlay.IsVisible = false;
                return;
            }

            string savedAccount = Preferences.Get("cached_account", string.Empty);
            // Both checks run before the button is disabled, so a rejected attempt leaves the
            // button usable.
            if (string.IsNullOrWhiteSpace(savedAccount))
            {
                await GetHostPage()?.DisplayAlert("错误", "未获取到当前账号", "确定");
                VipOverlay.IsVisible = false;
                return;
            }
            chargebtn.IsEnabled = false;
            VipOverlay.IsVisible = true;
            chargebtn.Text = "充值中...";
            try
            {

                await _services.CardRecharge.RechargeAsync(
                    savedAccount,
                    card,
                      async (result) =>
                      {
                          // 成功 - 仍需更新UI状态
                          if (_isPopupClosed) return;  // 额外保险
                          VipOverlay.IsVisible = false;

                          // 提示充值成功
                          await GetHostPage()?.DisplayAlert("成功", "卡密充值成功", "确定");
                          // The cached key is cleared only on success, so a key that failed stays
                          // available in Preferences.
                          Preferences.Set("cached_kami", "");
                      },
                    async (result) =>
                    {
                        // 失败 - 仅弹出原因
                        await GetHostPage()?.DisplayAlert("失败", result.Message ?? "", "确定");
                    },
                    () =>
                    {
                        // Re-enables the button after either outcome, provided the service calls
                        // this callback.
                        Dispatcher.Dispatch(() =>
                        {
                            chargebtn.IsEnabled = true;
                            chargebtn.Text = "充值";
                        });
                        VipOverlay.IsVisible = false; // 在完成时也确保隐藏遮罩
                        return Task.CompletedTask;
                    }
                );
            }
            catch (Exception ex)
            {
                await GetHostPage()?.DisplayAlert("错误", $"发生异常: {ex.Message}", "确定");
                chargebtn.IsEnabled = true;
                chargebtn.Text = "充值";
            }
            finally
            {
                // Hides the overlay even if RechargeAsync throws or never invokes its callbacks.
                VipOverlay.IsVisible = false; // 最终确保隐藏遮罩
             }
        }

        /// <summary>
        /// The fade lasts 100 ms. The removal and the Closed event run on the main thread after it,
        /// and any exception is swallowed.
        /// </summary>
        public async Task CloseAsync()
        {
            try
            {
                _isPopupClosed = true; // 标记已关闭

                // 淡出弹窗
                await this.FadeTo(0, 100, Easing.CubicOut);

                // 确保在主线程执行UI操作和容器清理
                await MainThread.InvokeOnMainThreadAsync(() =>
                {
                    // 如果视图仍在父容器中，则将其移除
                    if (this.Parent is Layout parentLayout)
                    {
                        parentLayout.Children.Remove(this);
                    }

                    // 触发关闭事件，通知父页面
                    Closed?.Invoke(this, EventArgs.Empty);
                });
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Unlike CloseAsync, this handler neither fades nor sets _isPopupClosed, so a recharge
        /// that completes later still runs its success callback.
        /// </summary>
        private async void oncancelbtn(object sender, EventArgs e)
        {
            // 检查 Parent 是否为 Layout（容器类型）
            var parent = this.Parent;
            if (parent is Layout parentLayout)
            {
                // 关键：清理控件与父容器的绑定关系
                parentLayout.Children.Remove(this);
            }
            Closed?.Invoke(this, EventArgs.Empty);

        }

        /// <summary>
        /// Walks up the Parent chain to the nearest Page. It throws InvalidOperationException when
        /// the popup does not sit under a Page.
        /// </summary>
        private Page GetHostPage()
        {
            // 1. 尝试直接获取（如果弹窗在 Page 下）
            if (this.Parent is Page directPage) return directPage;

            // 2. 向上遍历查找父 Page
            var current = this.Parent;
            while (current != null)
            {
                if (current is Page pageInParent) return pageInParent;
                current = current.Parent;
            }

            // 3. 所有方法失败时抛出异常
            throw new InvalidOperationException("No active window found.");

        }
    }
}
