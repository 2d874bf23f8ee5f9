using System.Runtime.InteropServices;
using static MauiApp1.Platforms.MacCatalyst.MacOSInterop;
using CoreGraphics;

namespace MauiApp1.Platforms.MacCatalyst
{
    /// <summary>
    /// Takes an image of the frontmost normal window through CoreGraphics and keeps the R, G, B of
    /// its top-left and top-right pixels.
    /// </summary>
    public class MacWindowCaptureService : Services.IWindowCaptureService
    {

        private const uint kCGWindowListOptionOnScreenOnly = 1;
        private const uint kCGWindowListExcludeDesktopElements = 16;
        private const uint kCGWindowListOptionIncludingWindow = 8;
        private const uint kCGWindowImageBoundsIgnoreFraming = 1;
        private const int kCFNumberSInt32Type = 3;
        private const uint kCFStringEncodingUTF8 = 0x08000100;
        private const uint kCGBitmapByteOrderMask = 0x7000;
        private const uint kCGBitmapByteOrder32Little = 0x2000;

        [DllImport(CoreGraphicsLib)] private static extern IntPtr CGWindowListCopyWindowInfo(uint option, uint relativeToWindow);
        [DllImport(CoreGraphicsLib)] private static extern IntPtr CGWindowListCreateImage(CGRect screenBounds, uint listOption, uint windowId, uint imageOption);
        [DllImport(CoreGraphicsLib)] private static extern nuint CGImageGetWidth(IntPtr image);
        [DllImport(CoreGraphicsLib)] private static extern nuint CGImageGetBitsPerPixel(IntPtr image);
        [DllImport(CoreGraphicsLib)] private static extern uint CGImageGetBitmapInfo(IntPtr image);
        [DllImport(CoreGraphicsLib)] private static extern IntPtr CGImageGetDataProvider(IntPtr image);
        [DllImport(CoreGraphicsLib)] private static extern IntPtr CGDataProviderCopyData(IntPtr provider);
        [DllImport(CoreFoundationLib)] private static extern nint CFArrayGetCount(IntPtr array);
        [DllImport(CoreFoundationLib)] private static extern IntPtr CFArrayGetValueAtIndex(IntPtr array, nint index);
        [DllImport(CoreFoundationLib)] private static extern IntPtr CFDictionaryGetValue(IntPtr dictionary, IntPtr key);
        [DllImport(CoreFoundationLib)] [return: MarshalAs(UnmanagedType.I1)] private static extern bool CFNumberGetValue(IntPtr number, int type, out int value);
        [DllImport(CoreFoundationLib)] private static extern IntPtr CFStringCreateWithCString(IntPtr allocator, string value, uint encoding);
        [DllImport(CoreFoundationLib)] private static extern IntPtr CFDataGetBytePtr(IntPtr data);

        public byte[] LeftCornerColor { get; private set; } = new byte[3];
        public byte[] RightCornerColor { get; private set; } = new byte[3];

        public void CaptureActiveWindow()
        {
            uint windowId = FrontmostWindowId();
            // With no layer-0 window, the corner colours from the previous capture stay as they
            // were.
            if (windowId == 0) return;

            // CGRectNull: the bounds of the window itself
            IntPtr image = CGWindowListCreateImage(CGRect.Null, kCGWindowListOptionIncludingWindow, windowId, kCGWindowImageBoundsIgnoreFraming);
            if (image == IntPtr.Zero) return;
            IntPtr data = IntPtr.Zero;
            try
            {
                data = CGDataProviderCopyData(CGImageGetDataProvider(image));
                IntPtr pixels = CFDataGetBytePtr(data);
                // For example, 32 bits per pixel gives 4 bytes, so in a window 800 pixels wide the
                // top-right pixel starts at byte 3196.
                int bytesPerPixel = (int)CGImageGetBitsPerPixel(image) / 8;
                bool littleEndian = (CGImageGetBitmapInfo(image) & kCGBitmapByteOrderMask) == kCGBitmapByteOrder32Little;
                LeftCornerColor = ReadRgb(pixels, 0, littleEndian);
                // The offset ignores bytes per row, which is correct only because both pixels are
                // in the first row.
                RightCornerColor = ReadRgb(pixels, ((int)CGImageGetWidth(image) - 1) * bytesPerPixel, littleEndian);
            }
            finally
            {
                // CopyData and CreateImage return owned objects, so both are released here. The
                // provider obtained with Get is not released.
                if (data != IntPtr.Zero) CFRelease(data);
                CFRelease(image);
            }
        }

        /// <summary>32-bit little-endian pixels are B, G, R, A in memory; otherwise A, R, G, B.</summary>
        private static byte[] ReadRgb(IntPtr pixels, int offset, bool littleEndian)
        {
            var p = new byte[4];
            Marshal.Copy(pixels + offset, p, 0, 4);
            // For example, little-endian bytes 10, 20, 30, 255 give R 30, G 20, B 10.
            return littleEndian ? [p[2], p[1], p[0]] : [p[1], p[2], p[3]];
        }

        /// <summary>The on-screen window list runs front to back; normal windows are on layer 0.</summary>
        private static uint FrontmostWindowId()
        {
            // Desktop elements are left out so that the wallpaper and desktop icons are never
            // taken as the frontmost window.
            IntPtr list = CGWindowListCopyWindowInfo(kCGWindowListOptionOnScreenOnly | kCGWindowListExcludeDesktopElements, 0);
            if (list == IntPtr.Zero) return 0;
            // The key strings are created and released on each call. CFDictionaryGetValue compares
            // keys by value, so a fresh string still finds the entry.
            IntPtr layerKey = CFStringCreateWithCString(IntPtr.Zero, "kCGWindowLayer", kCFStringEncodingUTF8);
            IntPtr numberKey = CFStringCreateWithCString(IntPtr.Zero, "kCGWindowNumber", kCFStringEncodingUTF8);
            try
            {
                for (nint i = 0; i < CFArrayGetCount(list); i++)
                {
                    IntPtr info = CFArrayGetValueAtIndex(list, i);
                    // Windows on other layers, such as the menu bar, are skipped. The first
                    // layer-0 window in front-to-back order wins.
                    if (CFNumberGetValue(CFDictionaryGetValue(info, layerKey), kCFNumberSInt32Type, out int layer) && layer == 0
                        && CFNumberGetValue(CFDictionaryGetValue(info, numberKey), kCFNumberSInt32Type, out int number))
                    {
                        return (uint)number;
                    }
                }
                return 0;
            }
            finally
            {
                CFRelease(layerKey);
                CFRelease(numberKey);
                CFRelease(list);
            }
        }
    }
}
