/*
 * Fetches the logged-in user's profile and VIP expiry using the session that LoginService stored
 * in Preferences. GetUserInfoAsync resets the shared transport's listeners, tags the call with a
 * new GUID, attaches handlers, awaits the request and detaches them in finally. A response
 * containing user info becomes a UserInfoResult for successCallback. HeartbeatService calls this
 * method on every tick and judges the session from that result.
 */
using System;
using System.Threading.Tasks;
using MauiApp1.Models;
using MauiApp1; // 添加对App命名空间的引用

namespace MauiApp1.Services
{
    /// <summary>
    /// 用户信息服务 - 获取登录用户的详细信息
    /// </summary>
    public class UserInfoService
    {
        private readonly BaseNetworkingService _networkingService;
        private const string UserInfoEndpoint = "api/member_app/get_user_info";
        /// <summary>
        /// GUID of the latest call, compared with the transport's CurrentRequestId so responses for
        /// other requests are ignored.
        /// </summary>
        private string? _currentRequestId;

        public UserInfoService(BaseNetworkingService networkingService)
        {
            _networkingService = networkingService ?? throw new ArgumentNullException(nameof(networkingService));
        }

        /// <summary>
        /// 获取用户详细信息
        /// </summary>
        /// <param name="successCallback">获取成功回调</param>
        /// <param name="errorCallback">获取失败回调</param>
        /// <param name="finishCallback">请求完成回调</param>
        /// <returns>异步任务</returns>
        public async Task GetUserInfoAsync(
            Func<UserInfoResult, Task>? successCallback, 
            Func<UserInfoResult, Task>? errorCallback,
            Func<Task>? finishCallback)
        {
            // Declared outside try so catch and finally can detach them.
            Action<bool, string, string>? requestCompletedHandler = null;
            Action? requestFinishHandler = null;

            // The stored user id is read as an int, so a missing id is sent as "0". The id and
            // token are sent under the literal keys shown, alongside machine_code and one fixed
            // literal value.
            try
            {
                // 清除之前的监听器
                _networkingService.ClearEventListeners();
                
                // 生成新的请求ID
                _currentRequestId = Guid.NewGuid().ToString();
                
                // 准备请求参数
                var requestParams = new System.Collections.Generic.SortedDictionary<string, string>
                {
                    ["607IP8Voii559Q6y"] = Preferences.Get("user_id", 0).ToString(),
                    ["RLOBnQFZU0pVW7iH"] = Preferences.Get("user_token", ""),
                    ["machine_code"] = Preferences.Get("machine_code", ""),
                    ["v57bHy06g7fMBYUH"] = "fuckyou"
                };
                
                // 定义请求成功回调
                requestCompletedHandler = (success, res, err) =>
                {
                    // Ignores any completion whose request ID is not this call's GUID.
                    if (_networkingService.CurrentRequestId != _currentRequestId) return;

                    if (success)
                    {
                        // 解析响应数据
                        var response = System.Text.Json.JsonSerializer.Deserialize<UserInfoResponse>(res);

                        // Unlike in LoginService, a body that deserializes to null or lacks
                        // userInfo goes to errorCallback with the invalid-data message.
                        if (response?.userInfo != null)
                        {
                            // 成功结果中包含expireDate字段
                            var successResult = new UserInfoResult(true, "获取用户信息成功", response.userInfo, response.vipExpireTimeStr ?? "未获取到期时间");

                            // A missing vipExpireTimeStr is replaced by placeholder text, so
                            // ExpireDate is never null on success. HeartbeatService relies on the
                            // length of this value.
                            if (successCallback != null)
                                successCallback?.Invoke(successResult);
                        }
                        else
                        {
                            errorCallback?.Invoke(new UserInfoResult(false, "无效的用户数据"));
                        }
                    }
                    else
                    {
                        // 请求失败，调用失败回调
                        errorCallback?.Invoke(new UserInfoResult(false, err));
                    }
                };
                
                // 定义请求完成回调
                requestFinishHandler = () =>
                {
                    // Forwards the transport's OnRequestFinish event to finishCallback. The catch
                    // block does not call finishCallback itself.
                    finishCallback?.Invoke();
                };
                
                // 注册事件监听器
                _networkingService.OnRequestCompleted += requestCompletedHandler;
                _networkingService.OnRequestFinish += requestFinishHandler;
                
                // 执行网络请求
                await _networkingService.BaseNetworkingAsync(UserInfoEndpoint, requestParams, _currentRequestId);
            }
            catch (System.Exception ex)
            {
                // 解绑事件监听器
                if (requestCompletedHandler != null) _networkingService.OnRequestCompleted -= requestCompletedHandler;
                // Each handler is removed only if it was assigned before the exception.
                if (requestFinishHandler != null) _networkingService.OnRequestFinish -= requestFinishHandler;

                // 调用失败回调
                if (errorCallback != null)
                {
                    // On the exception path errorCallback is awaited with the exception message.
                    await errorCallback(new UserInfoResult(false, ex.Message));
                }
            }
            finally
            {
                // 确保事件监听器被解绑
                if (_networkingService != null)
                {
                    _networkingService.OnRequestCompleted -= requestCompletedHandler;
                    // Runs on both paths, so the handlers never outlive the awaited request.
                    _networkingService.OnRequestFinish -= requestFinishHandler;
                }
            }
        }
    }
    
    /// <summary>
    /// 用户信息结果类
    /// </summary>
    public class UserInfoResult
    {
        /// <summary>
        /// 是否成功
        /// </summary>
        public bool IsSuccess { get; }
        
        /// <summary>
        /// 结果消息
        /// </summary>
        public string? Message { get; }
        
        /// <summary>
        /// 用户信息
        /// </summary>
        public UserInfoData? User { get; }
        
        /// <summary>
        /// 用户到期时间
        /// </summary>
        public string? ExpireDate { get; }
        
        /// <summary>
        /// 创建用户信息结果实例
        /// </summary>
        public UserInfoResult(bool isSuccess, string message, UserInfoData? user = null, string? expireDate = null)
        {
            // Error results carry only the flag and message, so User and ExpireDate stay null for
            // them.
            IsSuccess = isSuccess;
            Message = message;
            User = user;
            ExpireDate = expireDate;
        }
    }
}
