namespace MauiApp1.Services.Interfaces
{
    /// <summary>
    /// 自动开机启动服务接口
    /// </summary>
    public interface IAutoStartService
    {
        /// <summary>
        /// 自动开机启动服务状态
        /// </summary>
        bool IsAutoStartEnabled { get; set; }
        
        /// <summary>
        /// 检查是否支持自动开机启动
        /// </summary>
        bool IsSupported { get; }
    }
}
