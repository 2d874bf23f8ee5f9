/*
 * Puts an icon in the macOS menu bar with a three-entry menu (monitor toggle, settings, quit) and
 * passes clicks to Action delegates the caller sets. It builds the AppKit objects through raw
 * Objective-C messages. Initialize creates the status item and loads an embedded PNG as its
 * template image. It then points the button at this object and has CreateMenu build the menu and
 * attach it. The button and every menu item target this object's Handle, so the runtime reaches
 * the [Export] methods by selector name. Dispose detaches the menu, removes the status item,
 * disposes the wrappers and clears the initialized flag, and a failed Initialize calls it before
 * rethrowing.
 */
using AppKit;
using CoreGraphics;
using Foundation;
using ObjCRuntime;
using System.Reflection;
// ReSharper disable InvalidXmlDocComment

// ReSharper disable ExceptionNotDocumentedOptional

namespace MauiApp1.Platforms.MacCatalyst
{
    /// <summary>
    /// Subclasses NSObject so its Handle can serve as the Objective-C target of the button and menu
    /// items, and so its exported methods can be found by selector.
    /// </summary>
    public class AccountTrayService : NSObject, Services.IAccountTrayService
    {
        private NSObject? _systemStatusBarObj; // 系统状态栏对象
        private NSObject? _statusBarObj; // 状态栏对象
        private NSObject? _statusBarItem; // 状态栏项
        private NSObject? _statusBarButton; // 状态栏按钮
        private NSObject? _statusBarImage; // 状态栏图片
        private NSObject? _menu; // 菜单
        /// <summary>
        /// Set only after the whole Initialize sequence succeeds, and cleared in Dispose's finally
        /// block, so Initialize after disposal builds everything again.
        /// </summary>
        private bool _isInitialized; // 初始化标记
        /// <summary>
        /// Kept so HandleMonitorToggle can change this item's title later.
        /// </summary>
        private NSObject? _monitorItem;

     

        // 外部事件处理器
        public Action<bool>? MonitorToggleHandler { get; set; }

        public bool IsInitialized => _isInitialized; // 公开状态

        public Action? ClickHandler { get; set; }

        public Action? SettingsHandler { get; set; }

        public Action? ExitHandler { get; set; }


        public void Initialize()
        {
            
            // Repeated calls do nothing once the flag is set, so only one status item is created.
            if (_isInitialized) return;

            try
            {
            // systemStatusBar is a class method, so it is sent to the NSStatusBar class object
            // obtained from its class handle.
            _statusBarObj = Runtime.GetNSObject(Class.GetHandle("NSStatusBar"))!;
            _systemStatusBarObj = _statusBarObj.PerformSelector(new Selector("systemStatusBar"));
            _statusBarItem = Runtime.GetNSObject(MacOSInterop.IntPtr_objc_msgSend_nfloat(_systemStatusBarObj.Handle, Selector.GetHandle("statusItemWithLength:"), -1))!;
            _statusBarButton = Runtime.GetNSObject(MacOSInterop.IntPtr_objc_msgSend(_statusBarItem.Handle, Selector.GetHandle("button")))!;

            // 加载资源文件（确保路径正确）
            var assembly = Assembly.GetExecutingAssembly();
            // Must match the manifest name of the embedded resource exactly, or
            // GetManifestResourceStream returns null and the FileNotFoundException below is
            // thrown.
            const string resourceName = "MauiApp1.Res.trayicon.png";
            using var stream = assembly.GetManifestResourceStream(resourceName);
            if (stream != null)
            {
                var data = NSData.FromStream(stream);
                _statusBarImage = new NSImage(data!);
                MacOSInterop.void_objc_msgSend_IntPtr(_statusBarButton.Handle, Selector.GetHandle("setImage:"),_statusBarImage.Handle);
                // AppKit draws a template image from its alpha channel only, so the icon follows
                // the menu bar's light or dark appearance.
                MacOSInterop.void_objc_msgSend_bool(_statusBarImage.Handle, Selector.GetHandle("setTemplate:"), true); // 支持暗黑模式
            }
            else
            {
                // Thrown inside the try, so the catch block releases the objects already created
                // and then rethrows.
                throw new FileNotFoundException($"找不到嵌入资源: {resourceName}");
            }

            // 绑定菜单动作
            MacOSInterop.void_objc_msgSend_IntPtr(_statusBarButton.Handle, Selector.GetHandle("setTarget:"), Handle);
            // The selector string must match the Export attribute on HandleButtonClick, or the
            // runtime finds no method to call.
            MacOSInterop.void_objc_msgSend_IntPtr(_statusBarButton.Handle, Selector.GetHandle("setAction:"), new Selector("handleButtonClick:").Handle);


            // Runs after the status item exists, because CreateMenu attaches the menu to
            // _statusBarItem.
            CreateMenu();
            _isInitialized = true;
          
            }
            catch (Exception ex)
            {
                // 添加异常处理和清理
                System.Diagnostics.Debug.WriteLine($"托盘初始化失败: {ex}");
                // Releases whatever was created before the failure; the bare throw then rethrows
                // the original exception with its stack trace.
                Dispose();
                throw;
            }
        }
        // 创建菜单
        private void CreateMenu()
        {
            // The menu is allocated here and initialised by a second message below, whose return
            // value is discarded.
            _menu = Runtime.GetNSObject(MacOSInterop.IntPtr_objc_msgSend(Class.GetHandle("NSMenu"), Selector.GetHandle("alloc")))!;
            MacOSInterop.IntPtr_objc_msgSend_IntPtr(_menu.Handle, Selector.GetHandle("initWithTitle:"), NSString.CreateNative("Context Menu"));
            

            // 添加暂停/开始菜单项
            _monitorItem = CreateMenuItem("暂停", "handleMonitorToggle:");
            // Added first so it sits at the top; its title starts as the pause label, matching
            // _isMonitoring's initial value of true.
            MacOSInterop.void_objc_msgSend_IntPtr(_menu.Handle, Selector.GetHandle("addItem:"), _monitorItem.Handle);

            // 分隔线
            var separator = Runtime.GetNSObject(MacOSInterop.IntPtr_objc_msgSend(Class.GetHandle("NSMenuItem"), Selector.GetHandle("separatorItem")))!;
            MacOSInterop.void_objc_msgSend_IntPtr(_menu.Handle, Selector.GetHandle("addItem:"), separator.Handle);
            
            // 添加常规菜单项
            var actionItem = CreateMenuItem("设置", "handleSettings:");
            MacOSInterop.void_objc_msgSend_IntPtr(_menu.Handle, Selector.GetHandle("addItem:"), actionItem.Handle);
            
            // 分隔线
             separator = Runtime.GetNSObject(MacOSInterop.IntPtr_objc_msgSend(Class.GetHandle("NSMenuItem"), Selector.GetHandle("separatorItem")))!;
            MacOSInterop.void_objc_msgSend_IntPtr(_menu.Handle, Selector.GetHandle("addItem:"), separator.Handle);
            
            // 添加常规菜单项
            var quitItem = CreateMenuItem("退出", "handleQuit:");
            MacOSInterop.void_objc_msgSend_IntPtr(_menu.Handle, Selector.GetHandle("addItem:"), quitItem.Handle);
         
            // 将菜单绑定到状态栏项
            MacOSInterop.void_objc_msgSend_IntPtr(_statusBarItem.Handle, Selector.GetHandle("setMenu:"), _menu.Handle);
        }

        // 创建菜单项
        private NSObject CreateMenuItem(string title, string selector)
        {
            // NSMenuItem receives alloc and then init, and the object returned by init is wrapped.
            var menuItem = Runtime.GetNSObject(MacOSInterop.IntPtr_objc_msgSend(MacOSInterop.IntPtr_objc_msgSend(Class.GetHandle("NSMenuItem"), Selector.GetHandle("alloc")), Selector.GetHandle("init")))!;
            MacOSInterop.void_objc_msgSend_IntPtr(menuItem.Handle, Selector.GetHandle("setTitle:"), NSString.CreateNative(title));
            MacOSInterop.void_objc_msgSend_IntPtr(menuItem.Handle, Selector.GetHandle("setAction:"), new Selector(selector).Handle);
            // Each item targets this object, so the selector passed in must name an [Export]
            // method of this class.
            MacOSInterop.void_objc_msgSend_IntPtr(menuItem.Handle, Selector.GetHandle("setTarget:"), Handle); // 设置菜单项目标
            return menuItem;
        }
        
        [Export("handleButtonClick:")]
        private void HandleButtonClick(NSObject sender)
        {
            // 触发点击事件
            ClickHandler?.Invoke();
        }
    
        [Export("handleMonitorToggle:")]
        private void HandleMonitorToggle(NSObject sender)
        {
            // Example: the state starts true, so the first click sets it to false, changes the
            // title to "开始" and passes false to MonitorToggleHandler. The next click restores "暂停"
            // and passes true.
            _isMonitoring = !_isMonitoring;
            
            // 更新菜单项标题
            var title = NSString.CreateNative(_isMonitoring ? "暂停" : "开始");
            MacOSInterop.void_objc_msgSend_IntPtr(_monitorItem.Handle, Selector.GetHandle("setTitle:"), title);
            NSString.ReleaseNative(title); // setTitle: 已复制标题
            
            // 触发监控状态变更事件
            MonitorToggleHandler?.Invoke(_isMonitoring);
        }
        [Export("handleSettings:")]
        private void HandleSettings(NSObject sender)
        {
            // 触发菜单项点击事件
            SettingsHandler?.Invoke();
        }

        [Export("handleQuit:")]
        private void HandleQuit(NSObject sender)
        {
            // 触发菜单项点击事件
            ExitHandler?.Invoke();
        }

        // 实现 IDisposable 接口
        public void Dispose()
        {
            Dispose(disposing: true);
            GC.SuppressFinalize(this);
        }
        /// <summary>
        /// Starts true so that the toggle item's initial title "暂停" matches it.
        /// </summary>
        private bool _isMonitoring = true; // 监控状态标记
        // 释放资源
        protected override void Dispose(bool disposing)
        {
            // The release steps run inside a try, so an interop failure is only logged and never
            // reaches the caller.
            try
            {
                // 主动解除菜单绑定
                if (_statusBarItem != null && _menu != null)
                {
                    // Detaches the menu from the status item before the menu wrapper is disposed.
                    MacOSInterop.void_objc_msgSend_IntPtr(_statusBarItem.Handle, Selector.GetHandle("setMenu:"), IntPtr.Zero);
                }

                // 按依赖顺序释放资源
                _menu?.Dispose();
                _menu = null;
                
                if (_statusBarItem != null)
                {
                    // 从状态栏移除菜单项
                    MacOSInterop.void_objc_msgSend_IntPtr(_systemStatusBarObj.Handle, Selector.GetHandle("removeStatusItem:"), _statusBarItem.Handle);
                    _statusBarItem.Dispose();
                    _statusBarItem = null;
                }

                _statusBarButton?.Dispose();
                _statusBarButton = null;
                
                _statusBarImage?.Dispose();
                _statusBarImage = null;
                
                _systemStatusBarObj?.Dispose();
                _systemStatusBarObj = null;
                
                _statusBarObj?.Dispose();
                _statusBarObj = null;
            
            }
            catch (Exception ex)
            {
                System.Diagnostics.Debug.WriteLine($"托盘释放错误: {ex.Message}");
            }
            finally
            {
                // Cleared even when a release step threw, so IsInitialized reports false
                // afterwards.
                _isInitialized = false;
            }
        }
        // ReSharper disable once ExceptionNotDocumentedOptional
        ~AccountTrayService()
        {
            // Passes disposing false, but the override does not check the flag and runs the same
            // release steps.
            Dispose(disposing: false);
        }
    }
}
