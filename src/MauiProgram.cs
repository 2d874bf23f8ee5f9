/*
 * Builds the MAUI application: it registers the app class, the community toolkit and three fonts,
 * then the dependency-injection services, and adds an iOS scene-disconnect lifecycle hook.
 * RegisterServices wires a shared RestClient, the networking singleton, the window-capture and
 * colour-monitor pair, and the page, account and tray services.
 */
using MauiApp1.Platforms.MacCatalyst;
using MauiApp1.Services;
using Microsoft.Extensions.Options;
using RestSharp;
using Microsoft.Maui.LifecycleEvents;
using UIKit;
using MauiApp1.Services.Interfaces;


namespace MauiApp1;

public static class MauiProgram
{
    public static MauiApp CreateMauiApp()
    {
        var builder = MauiApp.CreateBuilder();
        builder
            .UseMauiApp<App>()
            .UseMauiCommunityToolkit()
            .ConfigureFonts(fonts =>
            {
                fonts.AddFont("AlShuHeiTi.ttf", "AlShuHeiTi");
                fonts.AddFont("OpenSans-Regular.ttf", "OpenSansRegular");
                fonts.AddFont("OpenSans-Semibold.ttf", "OpenSansSemibold");
            });

        // Services must be registered after the builder chain and before Build, which fixes the
        // container.
        RegisterServices(builder);

        //MacOS特殊处理：使用Action<T>方法中的回调来实现 SceneDidDisconnect的逻辑
        builder.ConfigureLifecycleEvents(events =>
        {
            // Registers a scene-disconnect callback whose body is empty, so disconnecting a scene
            // runs no extra code.
            events.AddiOS(iOSEvents =>
            {
                // 使用Action<T>方法
                iOSEvents.SceneDidDisconnect((app) =>
                {
                    
                });

            });
        });

        return builder.Build();
    }

    static void RegisterServices(MauiAppBuilder builder)
    {
        // 创建一个默认的 URL
        string baseUrl = "http://203.0.113.10/";
        // 创建通用 RestClientOptions（运行时再动态构造）
        builder.Services.AddSingleton(sp =>
        {
            // One RestClient is built on first resolve and then shared; ThrowOnAnyError turns
            // failed responses into exceptions for callers.
            var options = new RestClientOptions(baseUrl)
            {
                Timeout = TimeSpan.FromMilliseconds(-1), // 默认永不超时
                ThrowOnAnyError = true
            };
            return new RestClient(options);
        });

        // 注册 BaseNetworkingService 为单例实例
        builder.Services.AddSingleton<BaseNetworkingService>(provider =>
        {
            // The container returns the existing static instance instead of constructing one.
            return BaseNetworkingService.Instance;
        });


        builder.Services.AddSingleton<IAutoStartService>(_ => null);
        builder.Services.AddSingleton<IWindowCaptureService>(_ => new MacWindowCaptureService());
        // The colour monitor receives the same capture-service singleton resolved from the
        // container.
        builder.Services.AddSingleton<IMacColorKeyService>(sp => new MacColorMonitorService(sp.GetRequiredService<IWindowCaptureService>()));

        builder.Services.AddSingleton<MainPage>();
        builder.Services.AddSingleton<VersionService>();
        builder.Services.AddSingleton<UserRegistrationService>();
        builder.Services.AddSingleton<LoginService>();
        builder.Services.AddSingleton<PasswordResetService>();
        builder.Services.AddSingleton<CardRechargeService>();
        // Transient registrations: each resolve of UserInfoService or DownLoadUrlService creates a
        // new instance.
        builder.Services.AddTransient<UserInfoService>();
        builder.Services.AddTransient<DownLoadUrlService>();
        // MainPage is registered again here as transient; when one service is resolved, the
        // container uses its last registration, so each request creates a new page.
        builder.Services.AddTransient<MainPage>();
        builder.Services.AddSingleton<IAppServices, AppServices>();
        builder.Services.AddSingleton<HeartbeatService>();
        // Tray services are singletons, so MainPage's dispose-and-initialize cycle works on the
        // same instances across page instances.
        builder.Services.AddSingleton<IAppTrayService, AppTrayService>();
        builder.Services.AddSingleton<IAccountTrayService, AccountTrayService>();
    }
}
