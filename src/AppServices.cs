/*
 * Bundles the app's services behind IAppServices so a page, such as either recharge popup, can
 * reach them all through one constructor argument. The constructor takes fourteen services and
 * stores each one in a get-only property, so the set is fixed once the object is built. Nothing
 * here creates, checks or disposes the services, and a null argument is stored as it is.
 */
using MauiApp1.Services;
using MauiApp1.Services.Interfaces;
using Microsoft.Maui.Controls;

namespace MauiApp1
{
    public class AppServices : IAppServices
    {

        public VersionService Version { get; }
        public LoginService Login { get; }


        public UserRegistrationService UserRegistration { get; }
        public PasswordResetService PasswordReset { get; }
        public CardRechargeService CardRecharge { get; }
        public UserInfoService UserInfo { get; }
        public IAppTrayService AppTray { get; }
        public IAccountTrayService AccountTray { get; }
        public BaseNetworkingService Networking { get; }

        public DownLoadUrlService DownloadUrl { get; }
        public IAutoStartService AutoStart { get; }
        public IWindowCaptureService WindowCapture { get; }

        public IMacColorKeyService ColorMonitor { get; }
        public HeartbeatService Heartbeat { get; }


        /// <summary>
        /// The parameter order differs from the order of the property declarations, so positional
        /// callers must follow this list. Each argument fills exactly one property.
        /// </summary>
        public AppServices(
            LoginService loginService,
            UserRegistrationService userRegistration,
            PasswordResetService passwordReset,
            CardRechargeService cardRecharge,
            UserInfoService userInfo,
            IAppTrayService appTrayService,
            IAccountTrayService accountTrayService,
            BaseNetworkingService networking,     
            VersionService versionService,
            DownLoadUrlService downloadUrl,
            IAutoStartService autoStartService,
            IWindowCaptureService windowCaptureService,
            IMacColorKeyService macColorKeyService,
            HeartbeatService heartbeatService)
        {
            // 赋值所有服务
            Login = loginService;
            UserRegistration = userRegistration;
            PasswordReset = passwordReset;
            CardRecharge = cardRecharge;
            UserInfo = userInfo;
            AppTray = appTrayService;
            AccountTray = accountTrayService;
            Networking = networking;
            Version = versionService;
            DownloadUrl = downloadUrl;
            AutoStart = autoStartService;
            WindowCapture = windowCaptureService;
            // The IMacColorKeyService argument is exposed under the name ColorMonitor.
            ColorMonitor = macColorKeyService;
            Heartbeat = heartbeatService;
        }
    }
}
