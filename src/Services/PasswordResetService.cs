/*
 * Changes an account password by sending the account, the old password and the new password to the
 * reset endpoint. ResetPasswordAsync uses the same sequence as the other member services: clear
 * the shared transport's listeners, tag the call with a new GUID, attach handlers, await the
 * request and detach them in finally. The completion handler counts a transport success as a real
 * success only when the parsed body carries moreOtherData.request_safe_code. The outcome is
 * reported to the callbacks as a PasswordResetResult.
 */
using System;
using System.Threading.Tasks;
using MauiApp1.Models;

namespace MauiApp1.Services
{
    /// <summary>
    /// 密码修改服务 - 处理用户密码修改相关功能
    /// </summary>
    public class PasswordResetService
    {
        private readonly BaseNetworkingService _networkingService;

        // 密码修改接口端点
        private const string ResetPasswordEndpoint = "api/member_app/reset_account_password";
        /// <summary>
        /// GUID of the latest call, checked against the transport's CurrentRequestId so responses
        /// for other requests are ignored.
        /// </summary>
        private string? _currentRequestId;

        public PasswordResetService(BaseNetworkingService networkingService)
        {
            _networkingService = networkingService ?? throw new ArgumentNullException(nameof(networkingService));
        }

        /// <summary>
        /// 执行密码修改请求
        /// </summary>
        /// <param name="account">账户名</param>
        /// <param name="originalPassword">原密码</param>
        /// <param name="newPassword">新密码</param>
        /// <param name="successCallback">修改成功回调</param>
        /// <param name="errorCallback">修改失败回调</param>
        /// <param name="finishCallback">请求完成回调</param>
        /// <returns>异步任务</returns>
        public async Task ResetPasswordAsync(string account, string originalPassword,string newPassword, 
            Func<PasswordResetResult, Task>? successCallback = null, 
            Func<PasswordResetResult, Task>? errorCallback = null,
            Func<Task>? finishCallback = null)
        {
            // Declared outside try so catch and finally can detach them.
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
                    ["original_password"] = originalPassword,
                    ["new_password"] = newPassword,
                };
                
                // 定义请求成功回调
                requestCompletedHandler = (success, res, err) =>
                {
                    // Ignores any completion whose request ID is not this call's GUID.
                    if (_networkingService.CurrentRequestId != _currentRequestId) return;

                    if (success)
                    {
                        var response = System.Text.Json.JsonSerializer.Deserialize<PasswordResetData>(res);

                        // Success requires both moreOtherData and its request_safe_code to be
                        // non-null. Otherwise the error callback runs.
                        if (response?.moreOtherData != null)
                        {
                            var requestSafeCode = response.moreOtherData.request_safe_code;

                            if (requestSafeCode != null)
                            {
                                // 请求成功，调用成功回调
                                var successResult = new PasswordResetResult(true, "密码修改成功");

                                // If successCallback is null, control falls through to the check
                                // below. That check is false because the code is present, so no
                                // callback runs at all.
                                if (successCallback != null)
                                {
                                    successCallback?.Invoke(successResult);
                                    return;
                                }
                            }
                        }
                        // Runs when the body deserializes to null, lacks moreOtherData or has a
                        // null request_safe_code. For example, a body of {} leaves moreOtherData
                        // null and reaches errorCallback with the invalid-data message.
                        if (response?.moreOtherData?.request_safe_code == null)
                            errorCallback?.Invoke(new PasswordResetResult(false, "无效的响应数据"));
                    }
                    else
                    {
                        // 请求失败，调用失败回调
                        errorCallback?.Invoke(new PasswordResetResult(false, err));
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
                await _networkingService.BaseNetworkingAsync(ResetPasswordEndpoint, requestParams, _currentRequestId);
            }
            catch (System.Exception ex)
            {
                // 出错时解绑事件并调用失败回调
                if (_networkingService != null)
                {
                    _networkingService.OnRequestCompleted -= requestCompletedHandler;
                    _networkingService.OnRequestFinish -= requestFinishHandler;
                }
                
                // 调用失败回调
                if (errorCallback != null)
                {
                    // On the exception path errorCallback is awaited with the exception message.
                    await errorCallback(new PasswordResetResult(false, ex.Message));
                }
            }
            finally
            {
                // 确保事件监听器被解绑
                if (_networkingService != null)
                {
                    // Runs on both paths, so the handlers are detached before ResetPasswordAsync
                    // returns.
                    _networkingService.OnRequestCompleted -= requestCompletedHandler;
                    _networkingService.OnRequestFinish -= requestFinishHandler;
                }
            }
        }
    }
    
    /// <summary>
    /// 密码修改结果类
    /// </summary>
    public class PasswordResetResult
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
        /// 响应数据
        /// </summary>
        public string? ResponseData { get; }
        
        /// <summary>
        /// 创建密码修改结果实例
        /// </summary>
        public PasswordResetResult(bool isSuccess, string message, string? responseData = null)
        {
            // ResetPasswordAsync never passes responseData, so ResponseData stays null in every
            // result it creates.
            IsSuccess = isSuccess;
            Message = message;
            ResponseData = responseData;
        }
    }
}
