/*
 * Code-behind for a registration page. On load it focuses the account entry, and a pan gesture
 * drags the application's first window. The register button reads four entries plus two machine
 * identifiers from MachineCodeGenerator, validates them, and passes them to the injected
 * UserRegistrationService together with a success callback and a failure callback. RegisterOverlay
 * is shown when an attempt starts, and each exit path hides it again: a failed check, either
 * callback, or a caught exception.
 */
using System;

using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Graphics;
using MauiApp1.Services;
using MauiApp1.Models;

namespace MauiApp1
{
    public partial class RegistrationPage : ContentPage
    {
        /// <summary>
        /// Gesture totals recorded at the last window move. The Started and Running cases share
        /// this value so that each Running event applies only the change since the previous one.
        /// </summary>
        private Microsoft.Maui.Graphics.Point startPoint;
        

        private readonly UserRegistrationService _userRegistrationService;

        public RegistrationPage(UserRegistrationService userRegistrationService)
        {
            InitializeComponent();
            _userRegistrationService = userRegistrationService;

        }
        /// <summary>
        /// Puts focus on myentry1, which the register handler reads as the account field.
        /// </summary>
        private void ContentPage_Loaded(object sender, EventArgs e)
        {
            myentry1.Focus();

        }
        private void OnPanUpdated2(object sender, PanUpdatedEventArgs e)
        {
            switch (e.StatusType)
            {
                case GestureStatus.Started:
                    // 记录拖拽起始点（相对于窗口）
                    startPoint = new Microsoft.Maui.Graphics.Point(e.TotalX, e.TotalY);
                    break;

                // TotalX and TotalY add up from the start of the gesture, so the start point is
                // reset after every move. With a start of (0,0) and totals of 10 and then 15, the
                // window moves by 10 and then by 5. Without the reset it would move by 25 in all.
                case GestureStatus.Running:
                    // Only Windows[0] is moved. If there is no current Application, nothing
                    // happens.
                    if (Microsoft.Maui.Controls.Application.Current?.Windows[0] is Window window)
                    {
                        // 计算新窗口位置
                        double newX = window.X + (e.TotalX - startPoint.X);
                        double newY = window.Y + (e.TotalY - startPoint.Y);

                        // 更新窗口位置
                        window.X = newX;
                        window.Y = newY;

                        // 重置起始点（基于新位置）
                        startPoint = new Microsoft.Maui.Graphics.Point(e.TotalX, e.TotalY);
                    }
                    break;

                case GestureStatus.Completed:
                case GestureStatus.Canceled:
                    // 拖拽结束
                    break;
            }
        }
        private void Entry_HandlerChanged(object sender, EventArgs e)
        {
            var entry = sender as Entry;
            if (entry != null)
            {
            }
        }
        private async void BackButton_Clicked(object sender, EventArgs e)
        {

            await Navigation.PopAsync();
        }
        private void onpressbtn(object sender, EventArgs e)
        {
            
            
        }

        private async void OnRegisterButtonClicked(object sender, EventArgs e)
        {


            RegisterOverlay.IsVisible = true;
            var account = myentry1.Text;
            var password = myentry2.Text;
            var password_confirm = myentry3.Text;
            var registerCode = myentry4.Text;
            var machineCode = MachineCodeGenerator.GetMachineCode();
            var machineId = MachineCodeGenerator.GetCpuIdParameter();
            

            // Checks run in this order: a blank account or password, then a blank registration
            // code, then a password mismatch. The first check that fails hides the overlay, shows
            // its alert and stops the method.
            if (string.IsNullOrWhiteSpace(account) || string.IsNullOrWhiteSpace(password))
            {
                RegisterOverlay.IsVisible = false;
                await DisplayAlert("错误", "账号和密码不能为空", "确定");
                return;
            }

            if (string.IsNullOrWhiteSpace(registerCode))
            {
                RegisterOverlay.IsVisible = false;
                await DisplayAlert("错误", "注册码不能为空", "确定");
                return;
            }
            if (password_confirm != password)
            {
                RegisterOverlay.IsVisible = false;
                await DisplayAlert("错误", "两次输入的密码不一致", "确定");
                return;
            }


            // The result of the registration comes back through the callbacks. This catch only
            // handles exceptions thrown out of RegisterAsync.
            try
            {
                await _userRegistrationService.RegisterAsync(
                    account,
                    password,
                    registerCode,
                    machineCode,
                    machineId,
                    async result =>
                    {
                        // The callback may run off the UI thread, so the overlay, the alert and
                        // navigation go through the main thread. Navigation waits until the alert
                        // is dismissed.
                        await MainThread.InvokeOnMainThreadAsync(async () =>
                        {
                            // 显示成功消息
                            RegisterOverlay.IsVisible = false;
                            await DisplayAlert("成功", result.Message, "确定");

                            // 返回到根页面
                            await Navigation.PopToRootAsync();
                        });
                    },
                    async result =>
                    {
                        // The failure path hides the overlay and shows the service's message. It
                        // stays on this page.
                        await MainThread.InvokeOnMainThreadAsync(() =>
                        {
                            RegisterOverlay.IsVisible = false;
                            DisplayAlert("错误", result.Message, "确定");
                        });
                    }
                );
            }
            catch (Exception ex)
            {
                RegisterOverlay.IsVisible = false;
                await DisplayAlert("异常", $"注册过程出错: {ex.Message}", "确定");
            }
        }


    }
}
