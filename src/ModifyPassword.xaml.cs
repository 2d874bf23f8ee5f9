/*
 * Lets a user change a password and lets a pan gesture drag the app window. When the page loads,
 * the account entry gets focus. On submit, the code shows an overlay, checks the four entries, and
 * then calls the injected reset service with success and error callbacks. Each validation failure,
 * both callbacks and the exception handler hide the overlay again. The callbacks run their UI work
 * on the main thread.
 */
using Microsoft.Maui.ApplicationModel;
using System;
using Microsoft.Maui.Controls;
using MauiApp1.Services;

namespace MauiApp1;

public partial class ModifyPassword : ContentPage
{
    /// <summary>
    /// Holds the pan's total offset at the last update, so each Running event moves the window only
    /// by the change since then.
    /// </summary>
    Point startPoint;
    private readonly PasswordResetService _passwordResetService;
    public ModifyPassword(PasswordResetService passwordResetService)
    {
        InitializeComponent();
        _passwordResetService = passwordResetService;
    }

    private void ContentPage_Loaded(object sender, EventArgs e)
    {
        myEntry1.Focus(); 
    }

    void OnPanUpdated2(object sender, PanUpdatedEventArgs e)
    {
        switch (e.StatusType)
        {
            case GestureStatus.Started:
                // Record the touch position.
                startPoint = new Point(e.TotalX, e.TotalY);
                break;

            case GestureStatus.Running:
                // Only the application's first window is moved, and nothing moves when the
                // application or window is null.
                Window? window = Application.Current?.Windows[0];
                if (window != null)
                {
                    // Example: window.X is 100, startPoint.X is 10 and TotalX is 25, so newX is
                    // 115.
                    double newX = window.X + (e.TotalX - startPoint.X);
                    double newY = window.Y + (e.TotalY - startPoint.Y);
                    window.X = newX;
                    window.Y = newY;
                    // Resetting the start point makes the next update incremental and stops
                    // earlier movement from being added again.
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
        if (sender is Entry entry)
        {
        }
    }

    private async void ModifyBackButton_Clicked(object sender, EventArgs e)
    {
        await Navigation.PopAsync();
    }
    /// <summary>
    /// Returns focus to the account entry when the button is pressed.
    /// </summary>
    private void onpressbtn(object sender, EventArgs e)
    {
        myEntry1.Focus();
    }

    private async void OnResetPasswordButtonClicked(object? sender, EventArgs e)
    {
        // The overlay is shown before validation, so each early return below must hide it again.
        ModifyOverlay.IsVisible =true ;
        // 1. 获取输入框内容并进行基础校验
         string account = myEntry1.Text;
        string originalPassword = myEntry2.Text;
        string newPassword = myEntry3.Text;
        string newPassword_confirm = myEntry4.Text;

         if (string.IsNullOrWhiteSpace(account))
        {
            ModifyOverlay.IsVisible = false;
            await DisplayAlert("错误", "账号不能为空", "确定");
            return;
        }
        if (string.IsNullOrWhiteSpace(originalPassword))
        {
            ModifyOverlay.IsVisible = false;
            await DisplayAlert("错误", "原密码不能为空", "确定");
            return;
        }
        if (string.IsNullOrWhiteSpace(newPassword))
        {
            ModifyOverlay.IsVisible = false;
            await DisplayAlert("错误", "新密码不能为空", "确定");
            return;
        }
        // This is an ordinal, case-sensitive comparison, so "Abc" and "abc" count as different
        // passwords.
        if(originalPassword == newPassword)
        {
            ModifyOverlay.IsVisible = false;
            await DisplayAlert("错误", "新密码不能与原密码相同", "确定");
            return;
        }
        // The confirmation gets no blank check of its own, but it must equal a new password that
        // is already known to be non-blank.
        if(newPassword_confirm != newPassword)
        {
            ModifyOverlay.IsVisible = false;
            await DisplayAlert("错误", "两次密码输入的不一致", "确定");
            return;
        }
        try
        {
            // On success, the original and new password fields are cleared, but the account and
            // confirmation fields are not, and the app then pops to the navigation root.
            await _passwordResetService.ResetPasswordAsync(
                account,
                originalPassword,
                newPassword,
                successCallback: async (result) =>
                {
                    // 密码重置成功回调（在主线程执行UI操作）
                    await MainThread.InvokeOnMainThreadAsync(async () =>
                    {
                        ModifyOverlay.IsVisible = false;
                        await DisplayAlert("成功", "密码重置成功", "确定");
                        // 清空输入框
                        myEntry2.Text = string.Empty;
                        myEntry3.Text = string.Empty;
                        
                        await Navigation.PopToRootAsync();
                    });
                },
                errorCallback: async (result) =>
                 {
                     // 密码重置失败回调
                     await MainThread.InvokeOnMainThreadAsync(() =>
                     {
                         // Hides the overlay and shows the message the service returned.
                         ModifyOverlay.IsVisible = false;
                         // 显示服务返回的错误信息
                         DisplayAlert("错误", result.Message, "确定");
                     });
                 }
            );
        }
        catch (Exception ex)
        {
             // 捕获服务调用过程中的异常（如网络异常、依赖未注入等）
            ModifyOverlay.IsVisible = false;
            // Exceptions from the awaited service call end here and show their message.
            await DisplayAlert("异常", $"密码重置过程出错: {ex.Message}", "确定");
        }
    }
}
