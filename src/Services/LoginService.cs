/*
 * Logs a user in against the member login endpoint and saves the returned session to Preferences.
 * LoginAsync clears leftover listeners on the shared BaseNetworkingService, tags the call with a
 * new GUID, attaches completion and finish handlers and awaits the request. It detaches the
 * handlers in finally. When a successful response contains user info, CacheLoginData stores the
 * account, user_id, user_token and profile fields that DownLoadUrlService and UserInfoService read
 * later. The VIP expiry is also stored, and a LoginResult is passed to successCallback.
 */
using System;
using System.Threading.Tasks;
using MauiApp1.Models;
using MauiApp1; // 添加对App命名空间的引用

namespace MauiApp1.Services
{
    /// <summary>
    /// 登录服务 - 处理用户登录相关功能
    /// </summary>
    public class LoginService
    {
        private readonly BaseNetworkingService _networkingService;

        // 实际登录接口端点
        private const string LoginEndpoint = "api/member_app/login";
        /// <summary>
        /// GUID of the latest call on this instance, compared with the transport's CurrentRequestId
        /// in the completion handler.
        /// </summary>
        private string? _currentRequestId;

        public LoginService(BaseNetworkingService networkingService)
        {
            _networkingService = networkingService ?? throw new ArgumentNullException(nameof(networkingService));
        }

        /// <summary>
        /// 执行登录请求
        /// </summary>
        /// <param name="account">登录账号</param>
        /// <param name="password">登录密码</param>
        /// <param name="successCallback">登录成功回调</param>
        /// <param name="errorCallback">登录失败回调</param>
        /// <param name="finishCallback">请求完成回调</param>
        /// <returns>异步任务</returns>
        public async Task LoginAsync(string account, string password, string machineCode, string machineInfo,
            Func<LoginResult, Task>? successCallback, 
            Func<LoginResult, Task>? errorCallback,
            Func<Task>? finishCallback)
        {
            // Declared outside try so catch and finally can detach them. They may still be null
            // there if an exception occurs early.
            Action<bool, string, string>? requestCompletedHandler = null;
            Action? requestFinishHandler = null;

            try
            {
                // 清除之前的监听器
                _networkingService.ClearEventListeners();
                
                // 生成新的请求ID
                _currentRequestId = Guid.NewGuid().ToString();
                
                // 准备请求参数
                var requestParams = new System.Collections.Generic.SortedDictionary<string, string>
                {
                    ["account"] = account,
                    ["password"] = password,
                    ["machine_code"] = machineCode,
                    ["machine_info"] = machineInfo
                };
                
                // 定义请求成功回调
                requestCompletedHandler = (success, res, err) =>
                {
                    // Only the response whose ID matches this call's GUID is handled. A later call
                    // on this instance overwrites _currentRequestId, so responses for earlier
                    // calls are then dropped.
                    if (_networkingService.CurrentRequestId != _currentRequestId) return;

                    if (success)
                    {
                        // 解析响应数据
                        var response = System.Text.Json.JsonSerializer.Deserialize<LoginResponse>(res);

                        // A response without userinfo, or one that deserializes to null, triggers
                        // neither callback, and nothing is cached.
                        if (response?.data.userinfo != null)
                        {
                            // 缓存用户数据
                            CacheLoginData(account, response);

                            // 成功结果中包含expireDate字段
                            var successResult = new LoginResult(true, "登录成功", response.user_id, response.data.vipExpireTimeStr, response.data.userinfo);
                            // Stored after the session cache. A missing expiry is saved as
                            // "0000-00-00 00:00:00" rather than null.
                            Preferences.Set("vip_expire", successResult.VipExpireTimeStr ?? "0000-00-00 00:00:00");

                            successCallback?.Invoke(successResult);
                        }


                    }
                    else
                    {
                        // 请求失败，调用失败回调
                        errorCallback?.Invoke(new LoginResult(false, err));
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
                await _networkingService.BaseNetworkingAsync(LoginEndpoint, requestParams, _currentRequestId);
            }
            catch (System.Exception ex)
            {
                // 出错时解绑事件并调用失败回调
                if (_networkingService != null)
                {
                    _networkingService.OnRequestCompleted -= requestCompletedHandler;
                    _networkingService.OnRequestFinish -= requestFinishHandler;
                }
                
                if (errorCallback != null)
                {
                    // The exception message reaches errorCallback, which is awaited on this path.
                    await errorCallback(new LoginResult(false, ex.Message));
                }
            }
            finally
            {
                // 确保事件监听器被解绑
                if (_networkingService != null)
                {
                    // Runs on both paths, so the handlers never outlive the awaited request.
                    _networkingService.OnRequestCompleted -= requestCompletedHandler;
                    _networkingService.OnRequestFinish -= requestFinishHandler;
                }
            }
        }
        
        /// <summary>
        /// 缓存登录数据到Preferences
        /// </summary>
        private void CacheLoginData(string account, LoginResponse response)
        {
            // Any exception from Preferences is swallowed so the success callback still runs.
            // Values written by earlier Set calls in this block remain stored.
            try
            {
                // 缓存账户信息
                Preferences.Set("cached_account", account);
                
                // 缓存用户ID
                Preferences.Set("user_id", response.user_id);
                
                // 缓存用户令牌
                Preferences.Set("user_token", response.user_token ?? "");
                
                // 缓存用户详细信息
                if (response.data.userinfo != null)
                {
                    var userInfo = response.data.userinfo;
                    Preferences.Set("nickname", userInfo.nickname ?? "");
                    Preferences.Set("avatar", userInfo.avatar ?? "");
                    // An is_forever_vip value of 1 maps to the permanent-VIP label. Any other
                    // value, including 0, maps to the ordinary-user label.
                    Preferences.Set("vip_status", userInfo.is_forever_vip == 1 ? "永久VIP" : "普通用户");
                }
            }
            catch (Exception)
            {
                // 缓存失败不影响登录成功
            }
        }
    }
    
    /// <summary>
    /// 登录结果类
    /// </summary>
    public class LoginResult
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
        /// 用户ID
        /// </summary>
        public int UserId { get; }
        
        /// <summary>
        /// 用户详细信息
        /// </summary>
        public LoginUserInfo? UserInfo { get; }

        /// <summary>
        /// VIP标志性到期时间
        /// </summary>
        public string? VipExpireTimeStr { get; }
        
        /// <summary>
        /// 创建登录结果实例
        /// </summary>
        public LoginResult(bool isSuccess, string message, int userId = 0, string? vipExpireTimeStr = null, LoginUserInfo? userInfo = null)
        {
            // Failed results keep UserId 0 and null user info and expiry, because the error paths
            // pass only the flag and message.
            IsSuccess = isSuccess;
            Message = message;
            UserId = userId;
            VipExpireTimeStr = vipExpireTimeStr;
			UserInfo = userInfo;
        }
    }
}
