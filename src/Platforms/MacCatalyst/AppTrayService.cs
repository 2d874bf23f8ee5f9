using AppKit;
using Foundation;
using ObjCRuntime;
using System.Reflection;

namespace MauiApp1.Platforms.MacCatalyst
{
    /// <summary>
    /// The menu-bar item shown before login: show/hide the window and quit. Built like
    /// AccountTrayService; this object is the target of the button and of every menu item.
    /// </summary>
    public class AppTrayService : NSObject, Services.IAppTrayService
    {
        /// <summary>
        /// These are raw handles. Dispose zeroes them all and clears _isInitialized, so Initialize
        /// can run again.
        /// </summary>
        private IntPtr _systemStatusBar;
        private IntPtr _statusBarItem;
        private NSImage? _statusBarImage;
        private IntPtr _toggleItem;
        private bool _isInitialized;
        // 标题显示下一步操作：窗口显示时为“隐藏”，隐藏时为“显示”
        private bool _isWindowShown = true;

        public bool IsInitialized => _isInitialized;

        public Action ClickHandler { get; set; }

        public Action<bool> ToggleWindowHandler { get; set; }

        public Action ExitHandler { get; set; }

        public void Initialize()
        {
            if (_isInitialized) return;

            try
            {
                _systemStatusBar = MacOSInterop.IntPtr_objc_msgSend(Class.GetHandle("NSStatusBar"), Selector.GetHandle("systemStatusBar"));
                // -1 is NSVariableStatusItemLength, which makes the item as wide as its content.
                _statusBarItem = MacOSInterop.IntPtr_objc_msgSend_nfloat(_systemStatusBar, Selector.GetHandle("statusItemWithLength:"), -1);
                var button = MacOSInterop.IntPtr_objc_msgSend(_statusBarItem, Selector.GetHandle("button"));

                const string resourceName = "MauiApp1.Res.trayicon.png";
                using var stream = Assembly.GetExecutingAssembly().GetManifestResourceStream(resourceName)
                    ?? throw new FileNotFoundException($"找不到嵌入资源: {resourceName}");
                _statusBarImage = new NSImage(NSData.FromStream(stream)!);
                MacOSInterop.void_objc_msgSend_IntPtr(button, Selector.GetHandle("setImage:"), _statusBarImage.Handle);
                // As a template image, the icon is recoloured by the system for light and dark
                // menu bars.
                MacOSInterop.void_objc_msgSend_bool(_statusBarImage.Handle, Selector.GetHandle("setTemplate:"), true);

                // The button and every menu item send their selector to this object. The Export
                // names below must match these strings.
                MacOSInterop.void_objc_msgSend_IntPtr(button, Selector.GetHandle("setTarget:"), Handle);
                MacOSInterop.void_objc_msgSend_IntPtr(button, Selector.GetHandle("setAction:"), Selector.GetHandle("handleButtonClick:"));

                var menu = MacOSInterop.IntPtr_objc_msgSend(Class.GetHandle("NSMenu"), Selector.GetHandle("alloc"));
                MacOSInterop.IntPtr_objc_msgSend_IntPtr(menu, Selector.GetHandle("initWithTitle:"), NSString.CreateNative("Context Menu"));
                // Kept so its title can be swapped later. It starts as 隐藏 because the window
                // starts shown.
                _toggleItem = AddMenuItem(menu, "隐藏", "handleToggleWindow:");
                MacOSInterop.void_objc_msgSend_IntPtr(menu, Selector.GetHandle("addItem:"), MacOSInterop.IntPtr_objc_msgSend(Class.GetHandle("NSMenuItem"), Selector.GetHandle("separatorItem")));
                AddMenuItem(menu, "退出", "handleQuit:");
                MacOSInterop.void_objc_msgSend_IntPtr(_statusBarItem, Selector.GetHandle("setMenu:"), menu);

                _isInitialized = true;
            }
            catch (Exception ex)
            {
                System.Diagnostics.Debug.WriteLine($"托盘初始化失败: {ex}");
                // Removes whatever part of the item was already added, then passes the error on.
                // _isInitialized stays false, so a later Initialize tries again.
                Dispose();
                throw;
            }
        }

        private IntPtr AddMenuItem(IntPtr menu, string title, string selector)
        {
            var item = MacOSInterop.IntPtr_objc_msgSend(MacOSInterop.IntPtr_objc_msgSend(Class.GetHandle("NSMenuItem"), Selector.GetHandle("alloc")), Selector.GetHandle("init"));
            MacOSInterop.void_objc_msgSend_IntPtr(item, Selector.GetHandle("setTitle:"), NSString.CreateNative(title));
            MacOSInterop.void_objc_msgSend_IntPtr(item, Selector.GetHandle("setAction:"), Selector.GetHandle(selector));
            MacOSInterop.void_objc_msgSend_IntPtr(item, Selector.GetHandle("setTarget:"), Handle);
            MacOSInterop.void_objc_msgSend_IntPtr(menu, Selector.GetHandle("addItem:"), item);
            return item;
        }

        [Export("handleButtonClick:")]
        private void HandleButtonClick(NSObject sender) => ClickHandler?.Invoke();

        [Export("handleToggleWindow:")]
        private void HandleToggleWindow(NSObject sender)
        {
            // Flips before the handler runs, so the handler gets the new state: true means the
            // window should be shown.
            _isWindowShown = !_isWindowShown;
            var title = NSString.CreateNative(_isWindowShown ? "隐藏" : "显示");
            MacOSInterop.void_objc_msgSend_IntPtr(_toggleItem, Selector.GetHandle("setTitle:"), title);
            NSString.ReleaseNative(title); // setTitle: 已复制标题
            ToggleWindowHandler?.Invoke(_isWindowShown);
        }

        [Export("handleQuit:")]
        private void HandleQuit(NSObject sender) => ExitHandler?.Invoke();

        /// <summary>
        /// new hides NSObject.Dispose. A call through an NSObject reference goes to the base method
        /// instead, which still reaches the override below.
        /// </summary>
        public new void Dispose()
        {
            Dispose(disposing: true);
            GC.SuppressFinalize(this);
        }

        protected override void Dispose(bool disposing)
        {
            try
            {
                // The menu is detached before the item is removed from the status bar. On a repeat
                // call the handles are zero and only the fields are reset.
                if (_statusBarItem != IntPtr.Zero)
                {
                    MacOSInterop.void_objc_msgSend_IntPtr(_statusBarItem, Selector.GetHandle("setMenu:"), IntPtr.Zero);
                    MacOSInterop.void_objc_msgSend_IntPtr(_systemStatusBar, Selector.GetHandle("removeStatusItem:"), _statusBarItem);
                }
                _statusBarImage?.Dispose();
            }
            catch (Exception ex)
            {
                System.Diagnostics.Debug.WriteLine($"托盘释放错误: {ex.Message}");
            }
            finally
            {
                // Reset in finally, so even a failed removal leaves the object uninitialised.
                _statusBarItem = IntPtr.Zero;
                _systemStatusBar = IntPtr.Zero;
                _statusBarImage = null;
                _toggleItem = IntPtr.Zero;
                _isInitialized = false;
            }
        }

        ~AppTrayService()
        {
            Dispose(disposing: false);
        }
    }
}
