using System.Runtime.InteropServices;
using static MauiApp1.Platforms.MacCatalyst.MacOSInterop;
using MauiApp1.Services;
using static MauiApp1.Services.AutomationPermissionManager;

namespace MauiApp1.Platforms.MacCatalyst
{
    /// <summary>
    /// Captures the active window a few times a second and, when a corner colour is one of the
    /// server's colours (GlobalCache "colorlist": red, green, blue, macOS key code, in groups of
    /// four), presses that key.
    /// </summary>
    public class MacColorMonitorService : IMacColorKeyService
    {
        private const int kCGHIDEventTap = 0;
        private const int IntervalMs = 200;

        [DllImport(CoreGraphicsLib)] private static extern IntPtr CGEventCreateKeyboardEvent(IntPtr source, ushort keyCode, [MarshalAs(UnmanagedType.I1)] bool keyDown);
        [DllImport(CoreGraphicsLib)] private static extern void CGEventPost(int tap, IntPtr e);

        private readonly IWindowCaptureService _capture;
        private CancellationTokenSource? _cts;

        public MacColorMonitorService(IWindowCaptureService capture)
        {
            _capture = capture;
        }

        public void StartMonitoring()
        {
            // Only one loop runs at a time. Each loop keeps its own token source so it can tell
            // whether _cts still belongs to it.
            if (_cts != null) return;
            var cts = new CancellationTokenSource();
            _cts = cts;
            _ = MonitorAsync(cts);
        }

        public void StopMonitoring()
        {
            _cts?.Cancel();
            _cts = null;
        }

        private async Task MonitorAsync(CancellationTokenSource cts)
        {
            // 录屏和辅助功能权限缺一不可：缺哪个就打开哪个系统设置面板，并且不开始
            foreach (var permission in new[] { PermissionType.ScreenRecording, PermissionType.Accessibility })
            {
                if (!await RequestPermissionAsync(permission))
                {
                    OpenSystemPreferences(permission);
                    // Clears the field only if no Stop and Start has installed a newer loop in the
                    // meantime.
                    if (_cts == cts) _cts = null;
                    return;
                }
            }

            while (!cts.IsCancellationRequested)
            {
                try
                {
                    _capture.CaptureActiveWindow();
                    var colors = GlobalCache.Get<List<int>>("colorlist");
                    foreach (var corner in new[] { _capture.LeftCornerColor, _capture.RightCornerColor })
                    {
                        // Both corners are checked on each pass, so one pass can press two keys.
                        if (FindKeyCode(colors, corner) is int keyCode)
                            PressKey((ushort)keyCode);
                    }
                    // A Stop lands here as OperationCanceledException, and the while test then
                    // ends the loop.
                    await Task.Delay(IntervalMs, cts.Token);
                }
                catch (OperationCanceledException)
                {
                }
                catch (Exception ex)
                {
                    System.Diagnostics.Debug.WriteLine($"颜色监控失败: {ex.Message}");
                    // This wait takes no token, so a Stop during it takes effect up to 200 ms
                    // later.
                    await Task.Delay(IntervalMs);
                }
            }
        }

        /// <summary>The key code of the first group whose red, green and blue equal the colour, else null.</summary>
        internal static int? FindKeyCode(IReadOnlyList<int>? colors, byte[]? rgb)
        {
            if (colors == null || rgb == null || rgb.Length < 3) return null;
            // i + 3 < Count skips a trailing incomplete group. For example, 7 values give one
            // group, at indices 0 to 3.
            for (int i = 0; i + 3 < colors.Count; i += 4)
            {
                if (colors[i] == rgb[0] && colors[i + 1] == rgb[1] && colors[i + 2] == rgb[2])
                    return colors[i + 3];
            }
            return null;
        }

        private static void PressKey(ushort keyCode)
        {
            // Sends key down, then key up. Each event is released after it is posted.
            foreach (var keyDown in new[] { true, false })
            {
                IntPtr e = CGEventCreateKeyboardEvent(IntPtr.Zero, keyCode, keyDown);
                CGEventPost(kCGHIDEventTap, e);
                CFRelease(e);
            }
        }
    }
}
