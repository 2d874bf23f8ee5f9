using System;
using System.Text.Json;

namespace MauiApp1.Services
{
    /// <summary>
    /// 账户托盘服务接口
    /// </summary>
    public interface IAccountTrayService
    {
        /// <summary>
        /// 释放托盘资源
        /// </summary>
        void Dispose();

        /// <summary>
        /// 初始化托盘
        /// </summary>
        void Initialize() { }
        
        /// <summary>
        /// 托盘是否已初始化
        /// </summary>
        bool IsInitialized { get; }
        
        /// <summary>
        /// 托盘点击回调
        /// </summary>
        Action? ClickHandler { get; set; }
        
        /// <summary>
        /// 设置回调
        /// </summary>
        Action? SettingsHandler { get; set; }
        
        /// <summary>
        /// 退出回调
        /// </summary>
        Action? ExitHandler { get; set; }

        /// <summary>
        /// 启动/停止监控回调（params 可为空，UI 层接收 bool）
        /// </summary>
        Action<bool>? MonitorToggleHandler { get; set; }

    }
}
