using System.Collections.Generic;

namespace MauiApp1.Models
{
    // Reply shapes of the server, named as the JSON spells them.

    public class ApiBaseResponse
    {
        public int code { get; set; }
        public string? message { get; set; }
        public string? data { get; set; }
    }

    public class LoginResponse
    {
        /// <summary>
        /// user_id and user_token sit at the top level of the login reply, beside data, not inside
        /// it.
        /// </summary>
        public int user_id { get; set; }
        public string? user_token { get; set; }
        public LoginData? data { get; set; }
    }

    public class LoginData
    {
        /// <summary>
        /// This reply spells it userinfo, but UserInfoResponse spells it userInfo. Each must match
        /// its own JSON.
        /// </summary>
        public LoginUserInfo? userinfo { get; set; }
        public string? vipExpireTimeStr { get; set; }
    }

    public class LoginUserInfo
    {
        public string? nickname { get; set; }
        public string? avatar { get; set; }
        public int is_forever_vip { get; set; }
    }

    public class VersionData
    {
        public List<VersionItem>? list { get; set; }
    }

    public class VersionItem
    {
        public string? number { get; set; }
        public string? update_package { get; set; }
    }

    public class RegistrationData
    {
        public string? account { get; set; }
    }

    public class PasswordResetData
    {
        public MoreOtherData? moreOtherData { get; set; }
    }

    public class MoreOtherData
    {
        public string? request_safe_code { get; set; }
    }

    public class UserInfoResponse
    {
        public UserInfoData? userInfo { get; set; }
        public string? vipExpireTimeStr { get; set; }
    }

    public class UserInfoData
    {
        public int is_forever_vip { get; set; }
    }

    public class UpdateLogsApiResponse
    {
        /// <summary>
        /// Unlike UpdateLogItem, this reply carries the logs as one content string.
        /// </summary>
        public string? content { get; set; }
    }

    public class UpdateLogItem
    {
        public string? version { get; set; }
        public string? content { get; set; }
    }

    public class DownloadUrlResponse
    {
        public string? content { get; set; }
    }
}
