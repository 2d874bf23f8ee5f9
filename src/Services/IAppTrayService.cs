/*
 * Tray-icon contract with assignable click, window-toggle and exit callbacks, plus Initialize,
 * IsInitialized and Dispose for its lifecycle.
 */
using System;

namespace MauiApp1.Services
{
    public interface IAppTrayService : IDisposable
    {
        bool IsInitialized { get; }
        void Dispose();
        void Initialize();
        Action ClickHandler { get; set; }
        Action<bool> ToggleWindowHandler { get; set; }
        Action ExitHandler { get; set; }
    }
}
