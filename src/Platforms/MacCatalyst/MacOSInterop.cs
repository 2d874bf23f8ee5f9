using System.Runtime.InteropServices;
using ObjCRuntime;

namespace MauiApp1.Platforms.MacCatalyst
{
    /// <summary>
    /// Raw Objective-C messages for the AppKit objects that Mac Catalyst does not expose: the
    /// status bar items and the app's main NSWindow, reached through NSApplication.
    /// </summary>
    public static class MacOSInterop
    {
        private const string LibObjC = "/usr/lib/libobjc.dylib";
        internal const string CoreGraphicsLib = "/System/Library/Frameworks/CoreGraphics.framework/CoreGraphics";
        internal const string CoreFoundationLib = "/System/Library/Frameworks/CoreFoundation.framework/CoreFoundation";

        [DllImport(CoreFoundationLib)]
        internal static extern void CFRelease(IntPtr cf);

        /// <summary>
        /// Every binding below calls the same objc_msgSend. Each signature must match the argument
        /// and return types of the selector sent through it, or values are passed wrongly.
        /// </summary>
        [DllImport(LibObjC, EntryPoint = "objc_msgSend")]
        public static extern IntPtr IntPtr_objc_msgSend(IntPtr receiver, IntPtr selector);

        [DllImport(LibObjC, EntryPoint = "objc_msgSend")]
        public static extern IntPtr IntPtr_objc_msgSend_IntPtr(IntPtr receiver, IntPtr selector, IntPtr arg1);

        /// <summary>
        /// NFloat stands in for CGFloat arguments such as the one statusItemWithLength: takes.
        /// </summary>
        [DllImport(LibObjC, EntryPoint = "objc_msgSend")]
        public static extern IntPtr IntPtr_objc_msgSend_nfloat(IntPtr receiver, IntPtr selector, NFloat arg1);

        [DllImport(LibObjC, EntryPoint = "objc_msgSend")]
        public static extern void void_objc_msgSend_IntPtr(IntPtr receiver, IntPtr selector, IntPtr arg1);

        [DllImport(LibObjC, EntryPoint = "objc_msgSend")]
        public static extern void void_objc_msgSend_bool(IntPtr receiver, IntPtr selector, [MarshalAs(UnmanagedType.I1)] bool arg1);

        [DllImport(LibObjC, EntryPoint = "objc_msgSend")]
        [return: MarshalAs(UnmanagedType.I1)]
        private static extern bool bool_objc_msgSend(IntPtr receiver, IntPtr selector);

        private static IntPtr SharedApplication() =>
            IntPtr_objc_msgSend(Class.GetHandle("NSApplication"), Selector.GetHandle("sharedApplication"));

        /// <summary>The app's first NSWindow; it stays in NSApp.windows while ordered out.</summary>
        private static IntPtr MainWindow()
        {
            // With no windows, firstObject gives nil, which is IntPtr.Zero. The helpers below then
            // message nil, and that does nothing.
            var windows = IntPtr_objc_msgSend(SharedApplication(), Selector.GetHandle("windows"));
            return IntPtr_objc_msgSend(windows, Selector.GetHandle("firstObject"));
        }

        /// <summary>True while the main window is not on screen (ordered out, or no window).</summary>
        public static bool IsLSUIElementWindowHidden()
        {
            var window = MainWindow();
            return window == IntPtr.Zero || !bool_objc_msgSend(window, Selector.GetHandle("isVisible"));
        }

        public static void HideMainWindow() =>
            void_objc_msgSend_IntPtr(MainWindow(), Selector.GetHandle("orderOut:"), IntPtr.Zero);

        public static void RestoreMainWindow() =>
            void_objc_msgSend_IntPtr(MainWindow(), Selector.GetHandle("makeKeyAndOrderFront:"), IntPtr.Zero);

        /// <summary>
        /// Brings the whole app forward. It does not by itself show a window that has been ordered
        /// out.
        /// </summary>
        public static void BringWindowToFront() =>
            void_objc_msgSend_bool(SharedApplication(), Selector.GetHandle("activateIgnoringOtherApps:"), true);
    }
}
