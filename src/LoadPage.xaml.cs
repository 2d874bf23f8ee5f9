/*
 * Runs the startup screen. It makes sure a game directory is stored in Preferences, asking for one
 * or quitting if none is picked. It then shows a progress bar while add-on archives for the retail
 * and classic editions are downloaded and extracted into their AddOns folders. AnimateProgressBar
 * starts AutoDownloadIfNeededAsync and awaits it, and the two share state through
 * _downloadErrorMessage, which is null or holds a failure text. Once that work ends, any error is
 * shown, the tray is rebuilt with monitoring, settings and exit handlers, and AccountCenterPage is
 * pushed.
 */
using CommunityToolkit.Maui.Storage;
using MauiApp1.Services;
using MauiApp1.Utilities;
using System.Runtime.InteropServices;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using System.Net.Http;
using System.IO;
using System.Text.Json;
using MauiApp1.Platforms.MacCatalyst;

namespace MauiApp1
{
    public partial class LoadPage : ContentPage
    {
        /// <summary>
        /// Recreated at the start of each download run; only the first TrySetResult call on it
        /// takes effect, so an earlier false outcome is kept.
        /// </summary>
        private TaskCompletionSource<bool> _downloadCompletionSource;
        /// <summary>
        /// Null or empty means no failure; otherwise it is the text shown in the alert after the
        /// progress bar completes. Each failure assigns it anew, so only the latest one is shown.
        /// </summary>
        private string _downloadErrorMessage;

        private const string DownloadTypeRetail = "Retail";
        private const string DownloadTypeClassic = "Classic";
        /// <summary>
        /// Pointer offset (TotalX, TotalY) from the previous pan event, used to move the window by
        /// the change since then.
        /// </summary>
        Point startPoint;
        private readonly IAppServices _services;
        [DllImport("user32.dll", SetLastError = true)]
        private static extern int GetWindowLong(IntPtr hWnd, int nIndex);
        [DllImport("user32.dll", SetLastError = true)]
        private static extern int SetWindowLong(IntPtr hWnd, int nIndex, int dwNewLong);
        [DllImport("user32.dll", SetLastError = true)]
        private static extern bool ShowWindow(IntPtr hWnd, int nCmdShow);
        /// <summary>
        /// Standard Win32 values: GWL_EXSTYLE indexes the extended window style, WS_EX_TOOLWINDOW
        /// is the tool-window style bit, and SW_HIDE and SW_SHOW are ShowWindow commands.
        /// </summary>
        const int GWL_EXSTYLE = -20;
        const int WS_EX_TOOLWINDOW = 0x00000080;
        const int SW_HIDE = 0;
        const int SW_SHOW = 5;
        public LoadPage(IAppServices services)
        {
            InitializeComponent();

            // 保存服务引用
            _services = services;
            // Resolved from the running app's service provider; if the application, handler,
            // context or service is missing, this stays null and every monitor call below is
            // skipped through the null-conditional operator.
            _colorMonitor = Microsoft.Maui.Controls.Application.Current?
    .Handler?.MauiContext?.Services?
    .GetService<IMacColorKeyService>();
        }
        protected override async void OnAppearing()
        {
            base.OnAppearing();


            // Window can be null before the page is attached, in which case the size lock is
            // skipped.
            if (Window != null)
            {
                WindowSizeHelper.LockSize(Window, 360, 640);
            }

  

            string gamePath = Preferences.Get("GameDirectory", "");
            // On first launch or after the setting is cleared, the user must pick a folder before
            // anything else runs.
            if (string.IsNullOrEmpty(gamePath))
            {
                await DisplayAlert("请选择游戏目录","请选择魔兽世界根目录（一般是 D:\\World of Warcraft）","确定");
                string selectedFolder = await PickFolderAsync();
                if (string.IsNullOrEmpty(selectedFolder))
                {
                    await DisplayAlert("提示", "未选择游戏目录，即将退出应用。", "确定");
                    // Exit ends the process at once, so nothing after it runs.
                    Environment.Exit(0);
                    return;
                }
                Preferences.Set("GameDirectory", selectedFolder);
                gamePath = selectedFolder;
                // Both branches end in AnimateProgressBar, which drives the download and then
                // leaves the page.
                await AnimateProgressBar();
                return;
            }
            await AnimateProgressBar();
        }
        protected override void OnDisappearing()
        {
            base.OnDisappearing();
            

            if (Window != null)
            {
                WindowSizeHelper.UnlockSize(Window);
            }

            progressBar.CancelAnimations();
            percentageLabel.CancelAnimations();
        }
        private async Task AutoDownloadIfNeededAsync()
        {
            // Resets shared state so a previous run's message or result does not carry into this
            // one.
            _downloadErrorMessage = null;
            _downloadCompletionSource = new TaskCompletionSource<bool>();

            string gamePath = Preferences.Get("GameDirectory", "");
            // With no stored directory nothing is downloaded and _downloadErrorMessage stays null,
            // so no alert follows.
            if (string.IsNullOrEmpty(gamePath)) return;

            string retailPath = Path.Combine(gamePath, "_retail_", "Interface", "AddOns");
            string classicPath = Path.Combine(gamePath, "_classic_", "Interface", "AddOns");
            bool retailExists = Directory.Exists(retailPath);
            bool classicExists = Directory.Exists(classicPath);

            try
            {
                await GetColorsAsync();
                // Both URLs are fetched before the folder checks; either may be null, since
                // GetDownloadUrlAsync returns null on any failure.
                string retailUrl = await GetDownloadUrlAsync("retail_addons_new2");
                string classicUrl = await GetDownloadUrlAsync("wlk_addons_new2");

                DownLoadUrl downloader = new DownLoadUrl();
                DecompressUrl extractor = new DecompressUrl();
                // 解压失败与下载失败一样记下原因
                Action<bool, string> RecordExtractFailure(string edition) => (ok, extractMessage) =>
                {
                    // Success leaves state alone, so the final TrySetResult(true) can still mark
                    // the run as succeeded.
                    if (!ok)
                    {
                        _downloadErrorMessage = edition + extractMessage;
                        _downloadCompletionSource.TrySetResult(false);
                    }
                };
                // Without a retail AddOns folder the whole update, classic included, is skipped
                // and reported as a failure.
                if (!retailExists)
                {
                    _downloadErrorMessage = "未找到正式服路径，跳过自动下载";
                    _downloadCompletionSource.TrySetResult(false);
                    return;
                }
                // Extraction only runs after a successful download; the archive path given by the
                // downloader is unpacked into the retail AddOns folder.
                await downloader.DownloadFileAsync(retailUrl, async (success, message, zipPath) =>
                {
                    if (!success)
                    {
                        _downloadErrorMessage = "正式服下载失败: " + message;
                        _downloadCompletionSource.TrySetResult(false);
                        return;
                    }
                    await extractor.ExtractFileAsync(zipPath, retailPath, RecordExtractFailure("正式服"));
                });

                // A missing classic folder is not an error: the run ends successfully after the
                // retail step.
                if (!classicExists)
                {
                    _downloadCompletionSource.TrySetResult(true);
                    return;
                }

                // Runs even if the retail step failed; a classic failure then replaces the retail
                // message.
                await downloader.DownloadFileAsync(classicUrl, async (success, message, zipPath) =>
                {
                    if (!success)
                    {
                        _downloadErrorMessage = "怀旧服下载失败: " + message;
                        _downloadCompletionSource.TrySetResult(false);
                        return;
                    }
                    await extractor.ExtractFileAsync(zipPath, classicPath, RecordExtractFailure("怀旧服"));
                });

                // This cannot overwrite a false already set by a failed download or extraction
                // callback.
                _downloadCompletionSource.TrySetResult(true);
            }
            catch (Exception ex)
            {
                // Any exception, including one from the URL or download calls, ends the run with
                // false and its message.
                _downloadErrorMessage = "插件更新出错: " + ex.Message;
                _downloadCompletionSource.TrySetResult(false);
            }
        }
        public async Task<string> PickFolderAsync()
        {
            try
            {
                FolderPickerResult folderResult = await FolderPicker.Default.PickAsync(CancellationToken.None);
                // Returns the chosen folder's path, or null when the picker yields no folder.
                if (folderResult?.Folder != null)
                {
                    return folderResult.Folder.Path;
                }
                return null;
            }
            catch (Exception)
            {
                // Picker exceptions are reported and mapped to null, which OnAppearing treats like
                // a cancelled pick and exits.
                await DisplayAlert("错误", "无法访问文件夹，请检查权限", "确定");
                return null;
            }
        }
        private async Task AnimateProgressBar()
        {
            progressBar.Progress = 0;
            percentageLabel.Text = "0%";

            // Started without awaiting so the bar can advance while the download runs.
            Task downloadTask = AutoDownloadIfNeededAsync();

            // Adds 0.005 every 40 ms, so reaching the 0.9 cap takes about 180 steps, or 7.2
            // seconds. The loop ends early once the download task completes, and the last 10% is
            // filled only after that.
            while (progressBar.Progress < 0.9 && !downloadTask.IsCompleted)
            {
                progressBar.Progress += 0.005;

                // Floating-point sums can pass 0.9 slightly; the clamp keeps the label from
                // showing more than 90% before completion.
                if (progressBar.Progress > 0.9)
                    progressBar.Progress = 0.9;

                // The cast truncates, e.g. a progress of 0.895 displays as 89%.
                percentageLabel.Text = $"{(int)(progressBar.Progress * 100)}%";
                await Task.Delay(40);
            }
            await downloadTask;
            progressBar.Progress = 1.0;
            percentageLabel.Text = "100%";
      

            // A recorded failure is shown, but navigation continues regardless.
            if (!string.IsNullOrEmpty(_downloadErrorMessage))
            {
                await DisplayAlert("下载失败", _downloadErrorMessage, "确定");
            }
            await Task.Delay(200);
            // The tray is rebuilt before leaving, so its handlers can reach AccountCenterPage and
            // the color monitor.
            InitializeOrRefreshTray();
            await Navigation.PushAsync(new AccountCenterPage(_services));
        }
        private void OnPanUpdated2(object sender, PanUpdatedEventArgs e)
        {
            switch (e.StatusType)
            {
                case GestureStatus.Started:
                    // Records where the drag began so Running events can compute deltas.
                    startPoint = new Microsoft.Maui.Graphics.Point(e.TotalX, e.TotalY); 
                    break;
                case GestureStatus.Running:
                    var window = Microsoft.Maui.Controls.Application.Current?.Windows[0];
                    if (window != null)
                    {
                        // TotalX and TotalY are cumulative from gesture start, so the step since
                        // the last event is their change from startPoint; e.g. TotalX going from
                        // 10 to 25 moves the window 15 units right.
                        double newX = window.X + (e.TotalX - startPoint.X);
                        double newY = window.Y + (e.TotalY - startPoint.Y);

                        window.X = newX;
                        window.Y = newY;

                        // Stores the current totals so the next event adds only its own increment.
                        startPoint = new Microsoft.Maui.Graphics.Point(e.TotalX, e.TotalY); 
                    }
                    break;
                case GestureStatus.Completed:
                break;
                case GestureStatus.Canceled:
                    break;
            }
        }
        private async Task<string> GetDownloadUrlAsync(string variableName)
        {
            try
            {
                // Stays null unless the success callback delivers a non-empty URL before the
                // awaited call returns.
                string url = null;

                await _services.DownloadUrl.GetDownloadUrlsAsync(
                    variableName,
                    result =>
                    {
                        if (result.IsSuccess && !string.IsNullOrEmpty(result.Url))
                        {
                            url = result.Url;
                        }
                        return Task.CompletedTask;
                    },
                    errorResult =>
                    {
                        // Error and completion callbacks are ignored, leaving the URL null.
                        return Task.CompletedTask;
                    },
                    () =>
                    {
                        return Task.CompletedTask;
                    }
                );

                return url;
            }
            catch
            {
                // Exceptions also map to null, so callers must handle a missing URL.
                return null;
            }
        }
        private async Task GetColorsAsync()
        {
   
            try
            {
                // Requests the "colors" entry with callbacks that do nothing; exceptions are
                // swallowed so the download run continues.
                await _services.DownloadUrl.GetDownloadUrlsAsync(
                    "colors",
                    result =>
                    {
                        return Task.CompletedTask;
                    },
                    errorResult =>
                    {
                        return Task.CompletedTask;
                    },
                    () =>
                    {
                        return Task.CompletedTask;
                    });
            }
            catch
            {
            }
        }
        private void InitializeOrRefreshTray()
        {
            try
            {
                // If either tray was set up before, e.g. when the page is shown again, both are
                // disposed; only AccountTray is initialized again afterwards.
                if (_services.AccountTray.IsInitialized || _services.AppTray.IsInitialized)
                {
                    _services.AccountTray.Dispose();
                    _services.AppTray.Dispose();
                }

                _services.AccountTray.Initialize();
                // Color monitoring starts with the tray, if the service was resolved.
                _colorMonitor?.StartMonitoring();

            }
            catch (Exception)
            {
                // A failed setup gets one more dispose-and-initialize of AccountTray; a second
                // failure is ignored.
                try
                {
                    _services.AccountTray.Dispose();
                    _services.AccountTray.Initialize();
                }
                catch
                {
                }
            }
            // Handlers are assigned even if initialization failed; the flag chooses whether color
            // monitoring starts or stops.
            _services.AccountTray.MonitorToggleHandler = (isStarting) =>
            {
                if (isStarting)
                {
                    _colorMonitor?.StartMonitoring();
                }
                else
                {
                    _colorMonitor?.StopMonitoring();
                }
            };
            _services.AccountTray.SettingsHandler = async () =>
            {
                // Brings the macOS window back and to the front before navigating.
                MacOSInterop.RestoreMainWindow();
                MacOSInterop.BringWindowToFront();
                var mainPage = Microsoft.Maui.Controls.Application.Current?.Windows[0].Page;
                if (mainPage is NavigationPage navPage)
                {
                    var currentPage = navPage.CurrentPage;
                    // Pushes a new AccountCenterPage only when one is not already on top, so
                    // repeated clicks do not stack duplicates.
                    if (currentPage?.GetType() != typeof(AccountCenterPage))
                    {
                        await navPage.PushAsync(new AccountCenterPage(_services));
                    }
                }
            };
            _services.AccountTray.ExitHandler = () =>
            {
                // Quit is called only when an application instance exists.
                if (Microsoft.Maui.Controls.Application.Current != null)
                {
                    Microsoft.Maui.Controls.Application.Current.Quit();
                }
            };
        }
        private readonly IMacColorKeyService _colorMonitor;
    }
}
