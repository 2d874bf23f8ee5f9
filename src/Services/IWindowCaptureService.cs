/*
 * Contract to capture the active window and read its left and right corner colors as bytes.
 */
namespace MauiApp1.Services
{
    public interface IWindowCaptureService
    {
        void CaptureActiveWindow();
        byte[] LeftCornerColor { get; }
        byte[] RightCornerColor { get; }
    }
}
