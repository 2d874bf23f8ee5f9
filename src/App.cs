using MauiApp1.Services;

namespace MauiApp1
{
    public class App : Application
    {
        private readonly IServiceProvider _services;

        public App(IServiceProvider services)
        {
            _services = services;
        }

        protected override Window CreateWindow(IActivationState? activationState)
        {
            // 页面之间通过 Navigation 推入/弹出，所以根页面放在 NavigationPage 中
            return new Window(new NavigationPage(_services.GetRequiredService<MainPage>()));
        }

        /// <summary>
        /// Nothing awaits this method, so the window may already be showing before the version
        /// message is saved.
        /// </summary>
        protected override async void OnStart()
        {
            base.OnStart();
            // 版本检查的结果（成功或失败）保存下来，MainPage 创建时显示
            Func<VersionCheckResult, Task> saveMessage = result =>
            {
                Preferences.Set("VersionCheckMessage", result.Message);
                return Task.CompletedTask;
            };
            await _services.GetRequiredService<VersionService>().CheckVersionAsync(saveMessage, saveMessage, null);
        }
    }
}
