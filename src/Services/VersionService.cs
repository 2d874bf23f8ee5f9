/*
 * Asks the server for the app's version list through a shared BaseNetworkingService and reports
 * the outcome to caller-supplied callbacks. Each call clears the service's listeners, tags the
 * request with a new GUID and subscribes a completion handler and a finish handler before awaiting
 * the request. The completion handler ignores any result whose CurrentRequestId differs from this
 * call's id. The finally block removes both handlers, so they only see events raised before the
 * request call returns or throws. VersionCheckResult carries the success flag, the message and any
 * parsed data.
 */
using RestSharp; //当使用RestSharp子库，通过NuGet添加引用
using System.Text.Json;
using MauiApp1.Models;

namespace MauiApp1.Services;

public class VersionService
{
    /// <summary>
    /// The service and its events are shared, so subscriptions must be removed after every call.
    /// </summary>
    private readonly BaseNetworkingService _networkingService;
    private const string VersionCheckEndpoint = "api/app/get_version_list";
    /// <summary>
    /// Overwritten on every call, so the handler compares against the newest request id.
    /// </summary>
    private string? _currentRequestId;

    public VersionService(BaseNetworkingService networkingService)
    {
        _networkingService = networkingService ?? throw new ArgumentNullException(nameof(networkingService));
    }

    /// <summary>
    /// successCallBack fires only when the response parses and lists a version. errorCallback gets
    /// the server's error text or an exception message. finishCallback runs when the service raises
    /// OnRequestFinish.
    /// </summary>
    public async Task CheckVersionAsync(Func<VersionCheckResult, Task>? successCallBack, Func<VersionCheckResult, Task> errorCallback, Func<Task>? finishCallback)
    {
        Action<bool, string, string>? requestCompletedHandler = null;
        Action? requestFinishHandler = null;
        try
        {
            _networkingService.ClearEventListeners();
            // 生成唯一请求标识
            _currentRequestId = Guid.NewGuid().ToString();
            // 定义事件处理方法（仅监听本次请求结果）
            requestCompletedHandler = (success, res, err) =>
            {
                // 检查是否为本次请求的结果
                if (_networkingService.CurrentRequestId != _currentRequestId) return;
                if (success)
                {

                    var versionData = JsonSerializer.Deserialize<VersionData>(res);

                    // A reply with no list, or an empty one, raises neither callback.
                    if (versionData?.list is { Count: > 0 })
                    {
                        // The message is built from the first list entry's number and
                        // update_package.
                        VersionCheckResult result = new VersionCheckResult(isSuccess: true, message: "请求成功，版本号: " + versionData.list[0].number + ",更新url地址: " + versionData.list[0].update_package, data: versionData);
                               successCallBack?.Invoke(result);
                    }
                }
                else
                {
                    // 处理失败逻辑
                    errorCallback(new VersionCheckResult(isSuccess: false, message: err));
                }

                
            };
            // 定义事件处理方法
            requestFinishHandler = () =>
            {
                finishCallback?.Invoke();
            };

            // 订阅事件
            _networkingService.OnRequestCompleted += requestCompletedHandler;
            _networkingService.OnRequestFinish += requestFinishHandler;

            // 发送请求（传入本次请求的 requestId）
            await _networkingService.BaseNetworkingAsync(VersionCheckEndpoint, null, _currentRequestId);
        }
        catch (Exception ex)
        {
            // 异常处理
            if (requestCompletedHandler != null)
            {
                // Removing the handlers here and again in finally does no harm, because removing a
                // delegate that is not subscribed does nothing.
                _networkingService.OnRequestCompleted -= requestCompletedHandler;
            }
            if (requestFinishHandler != null)
            {
                _networkingService.OnRequestFinish -= requestFinishHandler;
            }
            if (errorCallback != null)
            {
               // Any exception from subscribing or sending is reported to the caller as a failed
               // result that carries the exception message.
               await errorCallback(new VersionCheckResult(false, ex.Message));
            }
        }
        finally
        {
            // 取消订阅
            if (_networkingService != null)
            {
                // Removing a null delegate does nothing, so this also works when the exception
                // came before the handlers were assigned.
                _networkingService.OnRequestCompleted -= requestCompletedHandler;
                _networkingService.OnRequestFinish -= requestFinishHandler;
            }
        }
    }
}

/// <summary>
/// IsSuccess and Message are fixed at construction, while Data stays settable and is null unless a
/// parsed reply was given.
/// </summary>
public class VersionCheckResult
{
    public bool IsSuccess { get; }

    public string Message { get; }

    public VersionData? Data {get;set;}

    public VersionCheckResult(bool isSuccess, string message, VersionData? data = null)
    {
        IsSuccess = isSuccess;
        Message = message;
        Data = data;
    }
}
