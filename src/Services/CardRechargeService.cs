/*
 * Submits a recharge card for an account to the shared BaseNetworkingService and reports the
 * outcome through optional callbacks. RechargeAsync first clears any listeners left on the
 * networking service and tags the request with a fresh GUID. It then subscribes a completion
 * handler and a finish handler and awaits the request. The handlers only react while that await is
 * pending, because finally detaches them. RechargeResult is the immutable value passed to the
 * success and error callbacks.
 */
using System;
using System.Threading.Tasks;
using MauiApp1; // 添加对App命名空间的引用

namespace MauiApp1.Services
{
    /// <summary>
    /// 卡密充值服务 - 处理卡密充值功能
    /// </summary>
    public class CardRechargeService
    {
        /// <summary>
        /// Transport whose events, listener list and CurrentRequestId this service uses. The
        /// constructor rejects null, so the later null checks on this field always pass.
        /// </summary>
        private readonly BaseNetworkingService _networkingService;

        private const string RechargeEndpoint = "/api/member_app/use_card";
        /// <summary>
        /// GUID of the most recent call. The completion handler compares it with the transport's
        /// CurrentRequestId, so a response tagged for another request is ignored.
        /// </summary>
        private string? _currentRequestId;

        public CardRechargeService(BaseNetworkingService networkingService)
        {
            _networkingService = networkingService ?? throw new ArgumentNullException(nameof(networkingService));
        }

        /// <summary>
        /// 提交卡密充值请求
        /// </summary>
        /// <param name="account">账户名</param>
        /// <param name="card">卡密字符串</param>
        /// <param name="successCallback">充值成功回调</param>
        /// <param name="errorCallback">充值失败回调</param>
        /// <param name="finishCallback">请求完成回调</param>
        /// <returns>异步任务</returns>
        public async Task RechargeAsync(string account, string card, 
            Func<RechargeResult, Task>? successCallback = null, 
            Func<RechargeResult, Task>? errorCallback = null,
            Func<Task>? finishCallback = null)
        {
            // 定义局部事件处理器，用于后续解绑
            Action<bool, string, string>? requestCompletedHandler = null;
            Action? requestFinishHandler = null;

            // Listeners are cleared and the ID is assigned before this call's handlers are
            // attached. The ID check inside the handler therefore always has this call's value to
            // compare against.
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
                    ["card"] = card
                };
                
                // 定义请求成功回调
                requestCompletedHandler = (success, res, err) =>
                {
                    if (_networkingService.CurrentRequestId != _currentRequestId) return;

                    if (success)
                    {
                        // 请求成功，调用成功回调
                        var successResult = new RechargeResult(true, "充值成功", res);
                        // On success the raw response text is passed through unchanged as
                        // ResponseData, with a fixed message.
                        successCallback?.Invoke(successResult);
                    }
                    else
                    {
                        // 请求失败，调用失败回调
                        errorCallback?.Invoke(new RechargeResult(false, err));
                    }
                };
                
                // 定义请求完成回调
                requestFinishHandler = () =>
                {
                    finishCallback?.Invoke();
                };
                
                // 注册事件监听器
                _networkingService.OnRequestCompleted += requestCompletedHandler;
                _networkingService.OnRequestFinish += requestFinishHandler;
                
                // 执行网络请求
                await _networkingService.BaseNetworkingAsync(RechargeEndpoint, requestParams, _currentRequestId);
            }
            catch (System.Exception ex)
            {
                // 出错时解绑事件并调用失败回调
                if (_networkingService != null)
                {
                    _networkingService.OnRequestCompleted -= requestCompletedHandler;
                    _networkingService.OnRequestFinish -= requestFinishHandler;
                }
                
                // An exception from clearing listeners, building parameters or the request itself
                // is reported as a failed RechargeResult carrying the exception message.
                errorCallback?.Invoke(new RechargeResult(false, ex.Message));
            }
            finally
            {
                // 确保事件监听器被解绑
                if (_networkingService != null)
                {
                    // Runs on both paths, so once RechargeAsync returns neither handler stays
                    // attached. On the error path this repeats the removal already done in catch.
                    _networkingService.OnRequestCompleted -= requestCompletedHandler;
                    _networkingService.OnRequestFinish -= requestFinishHandler;
                }
            }
        }
    }
    
    /// <summary>
    /// 充值结果类
    /// </summary>
    public class RechargeResult
    {
        /// <summary>
        /// 是否成功
        /// </summary>
        public bool IsSuccess { get; }
        
        /// <summary>
        /// 结果消息
        /// </summary>
        public string Message { get; }
        
        /// <summary>
        /// 响应数据
        /// </summary>
        public string? ResponseData { get; }
        
        /// <summary>
        /// 创建充值结果实例
        /// </summary>
        public RechargeResult(bool isSuccess, string message, string? responseData = null)
        {
            // Values are set once here and all three properties are get-only, so a result cannot
            // change after it reaches a callback.
            IsSuccess = isSuccess;
            Message = message;
            ResponseData = responseData;
        }
    }
}
