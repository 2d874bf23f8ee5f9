// Stand-in for the Apple SDK's Foundation namespace (Mac Catalyst), which this machine lacks.
// Only the members the app calls. Like a host with no native runtime: nothing here creates a
// native object, so handles are zero and calls that would return one return null.
using System.Runtime.InteropServices;

namespace Foundation
{
    [AttributeUsage(AttributeTargets.Method | AttributeTargets.Property | AttributeTargets.Class)]
    public sealed class ExportAttribute : Attribute
    {
        public ExportAttribute(string selector) => Selector = selector;
        public string Selector { get; }
    }

    public class NSObject : IDisposable
    {
        public IntPtr Handle { get; protected set; }

        public NSObject? PerformSelector(ObjCRuntime.Selector selector) => null;

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(bool disposing) => Handle = IntPtr.Zero;
    }

    public class NSData : NSObject
    {
        public static NSData? FromStream(Stream stream) => null;
    }

    public class NSString : NSObject
    {
        public static IntPtr CreateNative(string value) => IntPtr.Zero;
        public static void ReleaseNative(IntPtr handle) { }
    }

    public class NSNumber : NSObject
    {
        public static NSNumber FromBoolean(bool value) => new();
    }

    public class NSDictionary : NSObject
    {
        public NSDictionary(object key, object value) { }
    }

    public class NSUrl : NSObject
    {
        public NSUrl(string url) => AbsoluteString = url;
        public string AbsoluteString { get; }
    }

    public class NSAutoreleasePool : NSObject { }

    public class NSThread : NSObject
    {
        public static NSThread Current => new();
        public bool IsMainThread => false;
    }
}

namespace ObjCRuntime
{
    public static class Runtime
    {
        public static Foundation.NSObject? GetNSObject(IntPtr handle) => null;
    }

    public static class Class
    {
        public static IntPtr GetHandle(string name) => IntPtr.Zero;
    }

    public class Selector
    {
        public Selector(string name) => Name = name;
        public string Name { get; }
        public IntPtr Handle => IntPtr.Zero;
        public static IntPtr GetHandle(string name) => IntPtr.Zero;
    }
}

namespace AppKit
{
    public class NSImage : Foundation.NSObject
    {
        public NSImage(Foundation.NSData data) { }
    }
}

namespace UIKit
{
    public enum UITextBorderStyle { None, Line, Bezel, RoundedRect }

    public class UITextField : Foundation.NSObject
    {
        public UITextBorderStyle BorderStyle { get; set; }
    }

    public class UIApplication : Foundation.NSObject
    {
        public static UIApplication SharedApplication { get; } = new();

        /// <summary>No application here handles a URL, so none opens.</summary>
        public bool OpenUrl(Foundation.NSUrl url) => false;
    }
}

namespace CoreFoundation
{
    public class DispatchQueue
    {
        public static DispatchQueue MainQueue { get; } = new();

        /// <summary>Runs the block on the thread pool: this host has no main run loop.</summary>
        public void DispatchAsync(Action action) => Task.Run(action);
    }
}

namespace CoreGraphics
{
    [StructLayout(LayoutKind.Sequential)]
    public struct CGRect
    {
        public double X, Y, Width, Height;

        public static CGRect Null => new() { X = double.PositiveInfinity, Y = double.PositiveInfinity };
    }
}
