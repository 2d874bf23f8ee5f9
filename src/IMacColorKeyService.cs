namespace MauiApp1
{
    /// <summary>
    /// Watches the active window's corner colours and presses the key each colour stands for.
    /// </summary>
    public interface IMacColorKeyService
    {
        void StartMonitoring();
        void StopMonitoring();
    }
}
