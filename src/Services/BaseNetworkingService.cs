/*
 * Sends signed, AES-encrypted POST requests to the backend and reports the outcome through events
 * instead of return values. One lazily built instance holds the RestClient and the two keys taken
 * from SensitiveDataManager. BaseNetworkingAsync signs the merged parameters with an MD5 hash of a
 * sorted query string plus the app key, encrypts every name and value except appid, and posts them
 * as JSON. It then decrypts the data field of a successful reply. Because the instance is shared,
 * CurrentRequestId lets only the latest call report its result.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using MauiApp1.Models;
using MauiApp1.Utilities;
using RestSharp;

namespace MauiApp1.Services
{
    /// <summary>
    /// 网络服务 负责API通讯、签名生成及现有业务准备
    /// </summary>
    public class BaseNetworkingService
    {
        private readonly RestClient _client;
        private readonly string _appKey;
        private readonly string _aesKey;

        /// <summary>
        /// Read once when the type initializes. The relative url is appended by plain
        /// concatenation, so it should not start with a slash.
        /// </summary>
        public static readonly string BaseUrl = Environment.GetEnvironmentVariable("BACKEND_BASE_URL") ?? "https://www.backend.example/";

        private static readonly Lazy<BaseNetworkingService> _instance = new Lazy<BaseNetworkingService>(() =>
        {
            var client = new RestClient();
            var appKey = SensitiveDataManager.AppKey; // 合并后的密钥
            var aesKey = SensitiveDataManager.AesKey; // 合并后的密钥
            return new BaseNetworkingService(client, appKey, aesKey);
        });

        // 全局唯一实例
        public static BaseNetworkingService Instance => _instance.Value;

        /// <summary>
        /// The arguments are the success flag, the decrypted payload (empty on failure) and the
        /// error message (empty on success).
        /// </summary>
        public event Action<bool, string, string> OnRequestCompleted;
        public event Action OnRequestFinish;

        /// <summary>
        /// 私有构造函数（通过工厂方法或内部创建）
        /// </summary>
        private BaseNetworkingService(RestClient client, string appKey, string aesKey)
        {
            _client = client ?? throw new ArgumentNullException(nameof(client));
            _appKey = appKey ?? throw new ArgumentNullException(nameof(appKey));
            _aesKey = aesKey ?? throw new ArgumentNullException(nameof(aesKey));
        }

        /// <summary>
        /// 当前网络请求唯一ID
        /// </summary>
        public string CurrentRequestId { get; private set; }


        /// <summary>
        /// 处理网络请求，生成签名、加密参数并发送异步请求
        /// </summary>
        /// <param name="url">相对API地址</param>
        /// <param name="body">请求实体</param>
        public async Task BaseNetworkingAsync(string url, SortedDictionary<string, string> body = null, string requestId = null)
        {
            // Each call overwrites CurrentRequestId, so a call that starts later turns every
            // earlier call still in flight into a stale one.
            var id = requestId ?? Guid.NewGuid().ToString();
            CurrentRequestId = id;
            try
            {
                // 1. 构建请求参数
                long timestamp = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
                // Format N yields exactly 32 hex digits, so the Substring keeps the whole GUID and
                // each request gets a fresh nonce.
                string requestSafeCode = Guid.NewGuid().ToString("N").Substring(0, 32);

                // 2. 将参数按字母排序（用于签名）
                StringBuilder signatureBuilder = new StringBuilder();
                // Ordinal comparison fixes the signing order by character code, so uppercase keys
                // sort before lowercase ones whatever the culture.
                SortedDictionary<string, string> allParams = new SortedDictionary<string, string>(StringComparer.Ordinal);

                // 添加业务参数
                if (body != null)
                {
                    foreach (var item in body)
                    {
                        allParams[item.Key] = item.Value;
                    }
                }

                // 添加系统参数
                allParams["request_safe_code"] = requestSafeCode;
                allParams["timestamp"] = timestamp.ToString();

                // 参数排序并拼接（key=value&key2=value2格式）
                foreach (var item in allParams)
                {
                    // For example, body {b=2, a=1} gives
                    // a=1&b=2&request_safe_code=<code>&timestamp=<seconds>, and the app key is
                    // then appended with no separator before hashing.
                    signatureBuilder.Append($"{(signatureBuilder.Length > 0 ? "&" : "")}{item.Key}={item.Value}");
                }
                // 添加AppKey
                signatureBuilder.Append(_appKey);

                // 3. 计算MD5签名（与后台保持一致）
                string signature = CryptoHelper.GetMd5Hash(signatureBuilder.ToString());

                // 4. 准备请求体
                var requestBody = new SortedDictionary<string, string>
                {
                    ["appid"] = "3",
                    ["timestamp"] = timestamp.ToString(),
                    ["request_safe_code"] = requestSafeCode,
                    ["signature"] = signature
                };

                // 添加业务参数
                if (body != null)
                {
                    foreach (var item in body)
                    {
                        // The business entries are copied after the four system fields, so the
                        // posted body holds those fields plus every body entry.
                        requestBody[item.Key] = item.Value;
                    }
                }

                // 使用AES_KEY加密参数名和值（appid除外）
                Dictionary<string, string> encryptedParams = requestBody.ToDictionary(
               item => item.Key == "appid" ? item.Key : CryptoHelper.Encrypt(item.Key, _aesKey),
               item => item.Key == "appid" ? item.Value : CryptoHelper.Encrypt(item.Value, _aesKey)
               );

                // 5. 创建请求
                var request = new RestRequest(BaseUrl + url, Method.Post)
                    .AddJsonBody(encryptedParams)
                    .AddHeader("Content-Type", "application/json;charset=UTF-8");

                // 6. 设置超时
                request.Timeout = TimeSpan.FromSeconds(30);

                // 7. 执行请求
                var response = await _client.ExecuteAsync<ApiBaseResponse>(request);

                // 期间已发出更新的请求：这份过期的回复不交给监听器
                if (CurrentRequestId != id) return;


                // 8. 处理响应
                if (!response.IsSuccessful || response.Data == null)
                {
                    // HTTP请求失败
                    string errorMessage = response.ErrorMessage ?? $"HTTP 错误: {response.StatusCode}";
                    // Transport failures, non-success statuses and replies that do not deserialize
                    // into ApiBaseResponse all end here with an empty payload. A stale reply has
                    // already returned above.
                    OnRequestCompleted?.Invoke(false, "", errorMessage);
                    return;
                }

                // A code of 1 means success. In that case the data field is Base64 AES ciphertext,
                // and a failed decryption throws into the catch instead of reporting success.
                if (response.Data.code == 1)
                {
                    // 业务成功
                    string decryptedData = CryptoHelper.Decrypt(response.Data.data, _aesKey);
                    OnRequestCompleted?.Invoke(true, decryptedData, "");
                }
                else
                {
                    // 业务失败
                    string errorMessage = response.Data.message ?? "未知错误";
                    OnRequestCompleted?.Invoke(false, "", errorMessage);
                }
            }
            catch (Exception ex)
            {
                OnRequestCompleted?.Invoke(false, "", ex.Message);
            }
            finally
            {
                // Runs on every path, including the stale early return, but fires only while this
                // call is still the latest, so a superseded call never signals finish.
                if (CurrentRequestId == id) OnRequestFinish?.Invoke();
            }
        }

        /// <summary>
        /// Drops every subscriber of both events. Because the instance is shared, this also removes
        /// handlers that other pages added.
        /// </summary>
        public void ClearEventListeners()
        {
            OnRequestCompleted = null;
            OnRequestFinish = null;
        }

    }
}
