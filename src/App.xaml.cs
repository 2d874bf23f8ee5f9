/*
 * Defines one contract that exposes the application's services as get-only properties: version,
 * account, recharge, user info, tray, networking, download URL, auto-start, window capture, color
 * monitoring and heartbeat. Consumers reach all of them through a single object.
 */
namespace MauiApp1
{
    public interface IAppServices
    {
        Services.VersionService Version { get; }
        Services.LoginService Login { get; }
        Services.UserRegistrationService UserRegistration { get; }
        Services.PasswordResetService PasswordReset { get; }
        Services.CardRechargeService CardRecharge { get; }
        Services.UserInfoService UserInfo { get; }
        /// <summary>
        /// The tray, auto-start and window-capture members are typed as interfaces, while most
        /// other members expose concrete service classes.
        /// </summary>
        Services.IAppTrayService AppTray { get; }
        Services.IAccountTrayService AccountTray { get; }
        Services.BaseNetworkingService Networking { get; }
        Services.DownLoadUrlService DownloadUrl { get; }
        Services.Interfaces.IAutoStartService AutoStart { get; }
        Services.IWindowCaptureService WindowCapture { get; }
        IMacColorKeyService ColorMonitor { get; }
        Services.HeartbeatService Heartbeat { get; }
    }
}
