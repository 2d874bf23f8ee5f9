/*
 * Extension methods that pin a window to one size by setting equal minimum and maximum bounds, or
 * release it by restoring zero and infinity.
 */
using Microsoft.Maui.Controls;


namespace MauiApp1
{
    public static class WindowSizeHelper
    {
        public static void LockSize(this Window window, double width, double height)
        {
            window.MinimumWidth = width;
            window.MaximumWidth = width;
            window.MinimumHeight = height;
            window.MaximumHeight = height;
        }

        public static void UnlockSize(this Window window)
        {
            window.MinimumWidth = 0;
            window.MaximumWidth = double.PositiveInfinity;
            window.MinimumHeight = 0;
            window.MaximumHeight = double.PositiveInfinity;
        }
    }

}
