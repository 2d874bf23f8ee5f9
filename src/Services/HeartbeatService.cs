/*
 * Periodically re-fetches user info through UserInfoService and reports each outcome as an event.
 * A System.Timers.Timer runs CheckHeartbeat every Interval milliseconds, and Start also runs one
 * check immediately on the thread pool. A success resets the consecutive-failure count. Reaching
 * MaxFailureCount failures in a row, or receiving an expiry string shorter than four characters,
 * stops the timer and raises OnMaxFailureReached.
 */
using System;
using System.Threading.Tasks;
using System.Timers;
using MauiApp1.Models;
using MauiApp1; // 添加对App命名空间的引用

namespace MauiApp1.Services
{
    public class HeartbeatService : IDisposable
    {
        private readonly UserInfoService _userInfoService;
        private System.Timers.Timer? _timer;
        private int _failureCount = 0;
        
        public int MaxFailureCount { get; set; } = 5;
        /// <summary>
        /// Read only when the constructor builds the timer, so changing it afterwards does not
        /// alter the period. The default of 100000 ms is 100 seconds.
        /// </summary>
        public int Interval { get; set; } = 100000;

        public event EventHandler<UserInfoResult>? OnSuccess;
        public event EventHandler<string>? OnFailure;
        public event EventHandler? OnMaxFailureReached;

        public HeartbeatService(UserInfoService userInfoService)
        {
            _userInfoService = userInfoService;
            InitializeTimer();
        }

        private void InitializeTimer()
        {
            _timer = new System.Timers.Timer(Interval);
            // Elapsed runs on thread-pool threads, so checks and the events they raise are not on
            // the UI thread.
            _timer.Elapsed += async (sender, e) => await CheckHeartbeat();
            _timer.AutoReset = true;
        }

        public void Start()
        {
            _failureCount = 0;
            _timer!.Start();
            // Resets the count and runs a first check right away instead of waiting a full
            // Interval.
            _ = Task.Run(CheckHeartbeat);
        }

        public void Stop()
        {
            _timer!.Stop();
        }

        private async Task CheckHeartbeat()
        {
            await _userInfoService.GetUserInfoAsync(
                async (result) =>
                {
                    // UserInfoService substitutes a seven-character placeholder when the server
                    // sends no expiry. Only an expiry string of 0 to 3 characters, such as an
                    // empty string, ends the heartbeat here.
                    if (result.ExpireDate.Length < 4)
                    {
                        Stop();
                        OnMaxFailureReached?.Invoke(this, EventArgs.Empty);
                        return;
                    }
                    _failureCount = 0;
                    OnSuccess?.Invoke(this, result);
                },
                async (errorResult) =>
                {
                    _failureCount++;
                    OnFailure?.Invoke(this, errorResult.Message!);

                    // With the default of 5, the fifth consecutive failure stops the timer.
                    // OnFailure has already been raised for that failure.
                    if (_failureCount >= MaxFailureCount)
                    {
                        Stop();
                        OnMaxFailureReached?.Invoke(this, EventArgs.Empty);
                    }
                },
                () => Task.CompletedTask);
        }

        // 实现 IDisposable 接口
        public void Dispose()
        {
            _timer?.Dispose();
        }
    }
}
