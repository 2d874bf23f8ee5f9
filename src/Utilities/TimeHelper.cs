/*
 * Returns whole seconds since the Unix epoch in UTC, dropping the fractional part.
 */
using System;


namespace MauiApp1.Utilities
{
    public static class TimeHelper
    {
        /// <summary>
        /// 获取当前时间戳（秒级）
        /// </summary>
        public static long GetTimestamp()
        {
            return (long)(DateTime.UtcNow - new DateTime(1970, 1, 1)).TotalSeconds;
        }
    }
}
