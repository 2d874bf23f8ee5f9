/*
 * Registers a new account using a registration code and machine details, and reports the outcome
 * as a RegistrationResult. RegisterAsync uses the same sequence as the other member services on
 * the shared BaseNetworkingService: clear listeners, tag the call with a new GUID, attach
 * completion and finish handlers, await the request and detach them in finally. Any non-null
 * parsed body counts as a successful registration. The account name returned by the server is
 * echoed in both the message and ResponseData.
 */
using System;
using System.Threading.Tasks;
using MauiApp1.Models;
using MauiApp1; // 添加对App命名空间的引用

namespace MauiApp1.Services
{
    /// <summary>
    /// 用户注册服务 - 处理用户注册相关功能
    /// </summary>
    public class UserRegistrationService
    {
        private readonly BaseNetworkingService _networkingService;
        
        // 实际注册接口端点
        private const string RegisterEndpoint = "api/member_app/register?account&password&register_code&machine_code&machine_info";
        /// <summary>
        /// RegisterEndpoint above, including its query string, is passed unchanged to
        /// BaseNetworkingAsync together with requestParams. This field holds the GUID of the latest
        /// call for the ID check in the handler.
        /// </summary>
        private string? _currentRequestId;

        public UserRegistrationService(BaseNetworkingService networkingService)
        {
            _networkingService = networkingService ?? throw new ArgumentNullException(nameof(networkingService));
        }

        /// <summary>
        /// 提交用户注册请求
        /// </summary>
        /// <param name="account">新用户名</param>
        /// <param name="password">密码</param>
        /// <param name="registerCode">注册码</param>
        /// <param name="machineCode">机器码</param>
        /// <param name="machineId">机器信息</param>
        /// <param name="successCallback">注册成功回调</param>
        /// <param name="errorCallback">注册失败回调</param>
        /// <param name="finishCallback">请求完成回调</param>
        /// <returns>异步任务</returns>
        public async Task RegisterAsync(
            string account, 
            string password, 
            string registerCode, 
            string machineCode,
            string machineId,
            Func<RegistrationResult, Task>? successCallback = null, 
            Func<RegistrationResult, Task>? errorCallback = null,
            Func<Task>? finishCallback = null)
        {
            // Declared outside try so catch and finally can detach them.
            Action<bool, string, string>? requestCompletedHandler = null;
            Action? requestFinishHandler = null;

            // The machineId argument is sent under the machine_info key.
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
                    ["register_code"] = registerCode,
                    ["machine_code"] = machineCode,
                    ["machine_info"] = machineId
                };
                
                // 定义请求成功回调
                requestCompletedHandler = (success, res, err) =>
                {
                    // Ignores any completion whose request ID is not this call's GUID.
                    if (_networkingService.CurrentRequestId != _currentRequestId) return;

                    if (success)
                    {
                        // 解析响应数据
                        var response = System.Text.Json.JsonSerializer.Deserialize<RegistrationData>(res);
                        
                        // Only a body of JSON null reaches the error branch here. An object
                        // without account still succeeds, with account null in ResponseData and
                        // blank in the message.
                        if (response != null)
                        {
                            // 请求成功，调用成功回调
                            var successResult = new RegistrationResult(true, $"注册成功,用户名为: {response.account}", response.account);
                            successCallback?.Invoke(successResult);
                        }
                        else
                        {
                            // 响应解析失败
                            errorCallback?.Invoke(new RegistrationResult(false, "解析响应数据失败"));
                        }
                    }
                    else
                    {
                        // 请求失败，调用失败回调
                        errorCallback?.Invoke(new RegistrationResult(false, err));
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
                await _networkingService.BaseNetworkingAsync(RegisterEndpoint, requestParams, _currentRequestId);
            }
            catch (System.Exception ex)
            {
                // 出错处理
                if (requestCompletedHandler != null) _networkingService.OnRequestCompleted -= requestCompletedHandler;
                if (requestFinishHandler != null) _networkingService.OnRequestFinish -= requestFinishHandler;

                if (errorCallback != null)
                {
                    // The exception message is reported as a failed RegistrationResult.
                    errorCallback(new RegistrationResult(false, ex.Message));
                }
            }
            finally
            {
                // 确保事件监听器被解绑
                if (requestCompletedHandler != null) _networkingService.OnRequestCompleted -= requestCompletedHandler;
                // On the error path this repeats the removal done in catch. Both removals skip
                // handlers that were never assigned.
                if (requestFinishHandler != null) _networkingService.OnRequestFinish -= requestFinishHandler;
            }
        }
    }
    
    /// <summary>
    /// 注册结果类
    /// </summary>
    public class RegistrationResult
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
        /// 创建注册结果实例
        /// </summary>
        public RegistrationResult(bool isSuccess, string message, string? responseData = null)
        {
            // Values are set once. ResponseData holds the account name on success and null on
            // every error path.
            IsSuccess = isSuccess;
            Message = message;
            ResponseData = responseData;
        }
    }
}
