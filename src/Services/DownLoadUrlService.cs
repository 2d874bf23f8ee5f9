/*
 * Fetches a named variable from the server for the logged-in user and turns its content into a
 * DownloadUrlResult whose shape depends on the variable name. GetDownloadUrlsAsync reads user_id,
 * user_token and machine_code from Preferences, which LoginService writes at login. It then
 * registers handlers on the shared BaseNetworkingService under a fresh request GUID and awaits the
 * request. The completion handler parses the response: update logs become a list of UpdateLogItem,
 * colors are parsed as integers and cached in GlobalCache under "colorlist", and any other
 * variable is returned as the Url string. The handlers are detached in finally once the request
 * task completes.
 */
using System;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading.Tasks;
using MauiApp1.Models;

namespace MauiApp1.Services
{
     /// <summary>
     /// 下载URL服务 - 获取静态资源常量
     /// </summary>
     public class DownLoadUrlService
     {
        private readonly BaseNetworkingService _networkingService;
        private const string DownloadUrlEndpoint = "api/app/get_variable_info";
        /// <summary>
        /// Request tag compared with the transport's CurrentRequestId inside the handler, so
        /// responses tagged for another request are dropped.
        /// </summary>
        private string? _currentRequestId;

        public DownLoadUrlService(BaseNetworkingService networkingService)
        {
            _networkingService = networkingService ?? throw new ArgumentNullException(nameof(networkingService));
        }

        /// <summary>
        /// 获取指定变量的内容
        /// </summary>
        /// <param name="variableName">变量名</param>
        /// <param name="successCallback">获取成功回调</param>
        /// <param name="errorCallback">获取失败回调</param>
        /// <param name="finishCallback">请求完成回调</param>
        /// <returns>异步任务</returns>
        public async Task GetDownloadUrlsAsync(
            string variableName, 
            Func<DownloadUrlResult, Task>? successCallback,
            Func<DownloadUrlResult, Task>? errorCallback,
            Func<Task>? finishCallback)
        {
            // Declared outside try so that catch and finally can detach them. They stay null if an
            // exception occurs before they are assigned.
            Action<bool, string, string>? requestCompletedHandler = null;
            Action? requestFinishHandler = null;

            // Any exception from clearing listeners, reading Preferences or the request itself is
            // routed to errorCallback. user_id is read as an int, so a missing id is sent as "0";
            // a missing token or machine code is sent as an empty string.
            try
            {
                // 清除之前的监听器
                _networkingService.ClearEventListeners();
                
                // 生成新的请求ID
                _currentRequestId = Guid.NewGuid().ToString();
                
                // 准备请求参数
                var requestParams = new System.Collections.Generic.SortedDictionary<string, string>
                {
                    ["variable_name"] = variableName,
                    ["user_token"] = Preferences.Get("user_token", ""),
                    ["user_id"] = Preferences.Get("user_id", 0).ToString(),
                    ["machine_code"] = Preferences.Get("machine_code", "")
                };
                
                // 定义请求成功回调
                requestCompletedHandler = (success, res, err) =>
                {
                    if (_networkingService.CurrentRequestId != _currentRequestId) return;

                    if (success)
                    {
                        // The variable name selects the parser. For "updateLogs" the outer content
                        // field holds a JSON array encoded as a string, so the data is
                        // deserialized twice.
                        if (variableName == "updateLogs")
                        {
                            var outerResponse = JsonSerializer.Deserialize<UpdateLogsApiResponse>(res);
                            // When content is null, no callback runs at all, neither success nor
                            // error. The same holds for the two branches below.
                            if (outerResponse?.content != null)
                            {
                                // 解码嵌套的JSON数据（已经是明文）
                                var updateLogs = System.Text.Json.JsonSerializer.Deserialize<System.Collections.Generic.List<UpdateLogItem>>(outerResponse.content)
                                                 ?? new System.Collections.Generic.List<UpdateLogItem>();
                                
                                // Content of JSON null yields an empty list. The result carries
                                // the list in UpdateLogItems and leaves Url null.
                                var successResult = new DownloadUrlResult(true, "获取成功", null, updateLogs);
                                successCallback?.Invoke(successResult);
                            }
                        }
                        else if (variableName == "colors")
                        {
                            var response = JsonSerializer.Deserialize<DownloadUrlResponse>(res);
                            if (response?.content != null)
                            {
                                // The parsed list is cached before the success callback runs.
                                // GlobalCache.Add keeps the first value stored under a key, so a
                                // second colors fetch in the same process does not replace the
                                // cached list.
                                System.Collections.Generic.List<int> colorList = new System.Collections.Generic.List<int>();
                                try
                                {
                                    // For example, content "[255,128,0,1]" becomes that four-item
                                    // list. Non-JSON content such as "red" throws JsonException
                                    // and falls back to four zeros.
                                    colorList = System.Text.Json.JsonSerializer.Deserialize<System.Collections.Generic.List<int>>(response.content)
                                                 ?? new System.Collections.Generic.List<int>();
                                }
                                catch (JsonException)
                                {
                                    colorList = [0, 0, 0, 0];
                                }
                                
                                // 缓存颜色列表
                                GlobalCache.Add("colorlist", colorList); 
                                // 成功回调
                                var successResult = new DownloadUrlResult(true, "获取成功", response.content);
                                // The callback still receives the raw content string as Url, not
                                // the parsed list.
                                successCallback?.Invoke(successResult);
                            }
                        }
                        else
                        {
                            // Any other variable name returns the content string unchanged in Url.
                            var response = JsonSerializer.Deserialize<DownloadUrlResponse>(res);
                            if (response?.content != null)
                            {
                                var successResult = new DownloadUrlResult(true, "获取成功", response.content);
                                successCallback?.Invoke(successResult);
                            }
                        }
                    }
                    else
                    {
                        // 请求失败，调用失败回调
                        errorCallback?.Invoke(new DownloadUrlResult(false, err));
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
                await _networkingService.BaseNetworkingAsync(DownloadUrlEndpoint, requestParams, _currentRequestId);
            }
            catch (System.Exception ex)
            {
                // 解绑事件监听器
                if (requestCompletedHandler != null) _networkingService.OnRequestCompleted -= requestCompletedHandler;
                // Each handler is removed only if it was assigned. On this path errorCallback is
                // awaited with the exception message.
                if (requestFinishHandler != null) _networkingService.OnRequestFinish -= requestFinishHandler;

                // 调用失败回调
                if (errorCallback != null)
                {
                    await errorCallback(new DownloadUrlResult(false, ex.Message));
                }
            }
            finally
            {
                // 确保事件监听器被解绑
                if (_networkingService != null)
                {
                    // Runs on both paths, so no handler outlives the awaited request. On the error
                    // path this repeats the removal done in catch.
                    _networkingService.OnRequestCompleted -= requestCompletedHandler;
                    _networkingService.OnRequestFinish -= requestFinishHandler;
                }
            }
        }
    }
    
    /// <summary>
    /// 下载URL结果类
    /// </summary>
    public class DownloadUrlResult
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
        /// 下载URL
        /// </summary>
        public string? Url { get; }
        
        /// <summary>
        /// 更新日志列表
        /// </summary>
        public System.Collections.Generic.List<UpdateLogItem>? UpdateLogItems { get; }
        
        /// <summary>
        /// 创建下载URL结果实例
        /// </summary>
        public DownloadUrlResult(bool isSuccess, string message, string? url = null, System.Collections.Generic.List<UpdateLogItem>? updateLogItems = null)
        {
            // Url is null for updateLogs results, and UpdateLogItems is null for every other
            // outcome, including errors.
            IsSuccess = isSuccess;
            Message = message;
            Url = url;
            UpdateLogItems = updateLogItems;
        }
    }
}
