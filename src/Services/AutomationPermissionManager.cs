/*
 * Checks and requests the macOS screen-recording and accessibility grants that a Mac Catalyst app
 * needs, and treats automation as the accessibility grant. Each public check or request is moved
 * onto the main thread through ExecuteOnMainThreadAsync and runs inside an autorelease pool. A
 * switch then sends it to a private native call made through P/Invoke into CoreGraphics or
 * ApplicationServices. RequestPermissionAsync first calls CheckPermissionAsync, so a system prompt
 * is raised only when the grant is missing. Failures, unknown enum values and main-thread work
 * that exceeds the timeout all come back as false rather than as exceptions.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace MauiApp1.Services
{
    /// <summary>
    /// AutomationPermissionManager.cs
    /// 负责请求和检查 macOS 上的自动化 / 辅助功能 / 录屏权限
    /// </summary>
    public static class AutomationPermissionManager
    {
        /// <summary>
        /// Selects which grant to check, request or open settings for; every switch in the class
        /// maps a value outside these three to false or to the general security pane.
        /// </summary>
        public enum PermissionType
        {
            ScreenRecording,
            Accessibility,
            Automation
        }

        // 检查权限（公开接口）
        public static async Task<bool> CheckPermissionAsync(PermissionType type)
        {
            try
            {
                // Runs the native check on the main thread; the pool releases Objective-C objects
                // created in the block, such as the NSDictionary built for the accessibility
                // check, when the block ends.
                return await ExecuteOnMainThreadAsync(() =>
                {
                    using (var pool = new Foundation.NSAutoreleasePool())
                    {
                        return type switch
                        {
                            PermissionType.ScreenRecording => CheckScreenRecordingPermission(),
                            PermissionType.Accessibility => CheckAccessibilityPermission(),
                            PermissionType.Automation => CheckAutomationPermission(),
                            _ => false
                        };
                    }
                });
            }
            catch (Exception ex)
            {
                // 如果主线程操作失败，退回到 false
                return false;
            }
        }

        // 请求权限（公开接口）
        public static async Task<bool> RequestPermissionAsync(PermissionType type)
        {
            try
            {
                // 先检查现有权限
                var hasPermission = await CheckPermissionAsync(type);
                // Returning early avoids calling the request APIs, which may show a system dialog,
                // when the grant already exists.
                if (hasPermission)
                    return true;

                // 请求权限
                return await ExecuteOnMainThreadAsync(() =>
                {
                    using (var pool = new Foundation.NSAutoreleasePool())
                    {
                        return type switch
                        {
                            PermissionType.ScreenRecording => RequestScreenRecordingPermission(),
                            PermissionType.Accessibility => RequestAccessibilityPermission(),
                            PermissionType.Automation => RequestAutomationPermission(),
                            _ => false
                        };
                    }
                });
            }
            catch (Exception ex)
            {
                // A TimeoutException from ExecuteOnMainThreadAsync, or any other failure, also
                // ends here, so callers cannot tell a denied grant from an error.
                return false;
            }
        }

        // 检查所有必需权限
        public static async Task<bool> CheckAllRequiredPermissionsAsync()
        {
            // All three checks are started before any is awaited; each one still makes its native
            // call on the main thread.
            var tasks = new[]
            {
                CheckPermissionAsync(PermissionType.ScreenRecording),
                CheckPermissionAsync(PermissionType.Accessibility),
                CheckPermissionAsync(PermissionType.Automation)
            };

            var results = await Task.WhenAll(tasks);
            // True only when every result is true; because automation reuses the accessibility
            // check, this in effect means screen recording plus accessibility.
            return results.All(r => r);
        }

        // 打开系统偏好设置
        public static void OpenSystemPreferences(PermissionType type)
        {
            try
            {
                // Only building the URL and scheduling the dispatch are inside the try; OpenUrl
                // runs later on the main queue, so an exception thrown there is not caught by this
                // handler.
                var url = GetPreferenceUrl(type);
                // 必须在主线程调用 UIApplication.OpenUrl (Catalyst 下有时需要)
                CoreFoundation.DispatchQueue.MainQueue.DispatchAsync(() =>
                {
                    UIKit.UIApplication.SharedApplication.OpenUrl(new Foundation.NSUrl(url));
                });
            }
            catch (Exception ex)
            {
                // 静默失败
            }
        }

        // CoreGraphics / ApplicationServices imports
        [System.Runtime.InteropServices.DllImport("/System/Library/Frameworks/CoreGraphics.framework/CoreGraphics", EntryPoint = "CGPreflightScreenCaptureAccess")]
        private static extern bool CGPreflightScreenCaptureAccess();

        [System.Runtime.InteropServices.DllImport("/System/Library/Frameworks/CoreGraphics.framework/CoreGraphics", EntryPoint = "CGRequestScreenCaptureAccess")]
        private static extern bool CGRequestScreenCaptureAccess();

        [System.Runtime.InteropServices.DllImport("/System/Library/Frameworks/ApplicationServices.framework/ApplicationServices", EntryPoint = "AXIsProcessTrusted")]
        private static extern bool AXIsProcessTrusted();

        [System.Runtime.InteropServices.DllImport("/System/Library/Frameworks/ApplicationServices.framework/ApplicationServices", EntryPoint = "AXIsProcessTrustedWithOptions")]
        private static extern bool AXIsProcessTrustedWithOptions(IntPtr options);

        private const uint UTF8Encoding = 0x08000100;
        /// <summary>
        /// Limit used by ExecuteOnMainThreadAsync while it waits for the main queue; once it
        /// passes, the public methods return false.
        /// </summary>
        private const int PermissionRequestTimeoutMs = 5000; // 5秒超时
        
        private static bool CheckScreenRecordingPermission()
        {
            try
            {
                // Preflight reports the current screen-capture grant without showing a prompt.
                return CGPreflightScreenCaptureAccess();
            }
            catch (Exception ex)
            {
                return false;
            }
        }

        private static bool RequestScreenRecordingPermission()
        {
            try
            {
                // 向系统请求权限（可能会弹对话）
                return CGRequestScreenCaptureAccess();
            }
            catch (Exception ex)
            {
                return false;
            }
        }

        private static bool CheckAccessibilityPermission()
        {
            try
            {
                // Setting the prompt option to false only asks whether the process is trusted and
                // does not open the system dialog.
                var dict = new Foundation.NSDictionary("AXTrustedCheckOptionPrompt", Foundation.NSNumber.FromBoolean(false));
                return AXIsProcessTrustedWithOptions(dict.Handle);
            }
            catch (Exception ex)
            {
                // 如果 AXIsProcessTrustedWithOptions 不可用则退回到 AXIsProcessTrusted
                return AXIsProcessTrusted();
            }
        }

        private static bool RequestAccessibilityPermission()
        {
            try
            {
                // Same call as the check, but with the prompt option set to true, so an untrusted
                // process gets the system dialog.
                var dict = new Foundation.NSDictionary("AXTrustedCheckOptionPrompt", Foundation.NSNumber.FromBoolean(true));
                return AXIsProcessTrustedWithOptions(dict.Handle);
            }
            catch (Exception ex)
            {
                return false;
            }
        }

        private static bool CheckAutomationPermission()
        {
            // Automation 权限（Apple Events）无法直接通过单一 API 查询，可以通过发送 Apple Event 或查看受保护数据库来判断。
            // 实用方案：在需要发送 Apple Events（例如 osascript）时，系统会自动弹出"Automation"授权对话。
            // 这里用辅助权限作为近似判断（开发中常见做法）。
            return CheckAccessibilityPermission();
        }

        private static bool RequestAutomationPermission()
        {
            // 同样尝试请求辅助权限作为触发方式
            return RequestAccessibilityPermission();
        }

        // 简单的 URL 组装
        private static string GetPreferenceUrl(PermissionType type)
        {
            return type switch
            {
                PermissionType.ScreenRecording => "x-apple.systempreferences:com.apple.preference.security?Privacy_ScreenRecording",
                PermissionType.Accessibility => "x-apple.systempreferences:com.apple.preference.security?Privacy_Accessibility",
                PermissionType.Automation => "x-apple.systempreferences:com.apple.preference.security?Privacy_Automation",
                _ => "x-apple.systempreferences:com.apple.preference.security"
            };
        }

        // 在主线程执行操作的工具方法（增加超时机制）
        private static async Task<T> ExecuteOnMainThreadAsync<T>(Func<T> func)
        {
            // When the caller is already on the main thread, the function runs inline and no
            // timeout applies.
            if (Foundation.NSThread.Current.IsMainThread)
            {
                return func();
            }

            var tcs = new TaskCompletionSource<T>();
            
            // 添加超时机制
            using var cts = new CancellationTokenSource(PermissionRequestTimeoutMs);
            // If the timer fires first, the task faults with TimeoutException; the dispatched
            // function may still run afterwards, and its TrySetResult is then ignored because the
            // task is already complete.
            using var registration = cts.Token.Register(() =>
            {
                if (!tcs.Task.IsCompleted)
                {
                    tcs.TrySetException(new TimeoutException("权限操作超时"));
                }
            });
            
            // Any exception from func is stored in the task, so it reaches the awaiting caller
            // instead of escaping on the main queue.
            CoreFoundation.DispatchQueue.MainQueue.DispatchAsync(() =>
            {
                try
                {
                    var result = func();
                    tcs.TrySetResult(result);
                }
                catch (Exception ex)
                {
                    tcs.TrySetException(ex);
                }
            });
            
            // The registration and the token source are disposed only after this await, so the
            // timeout stays armed for the whole wait.
            return await tcs.Task;
        }
    }
}
