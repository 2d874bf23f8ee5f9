/*
 * Exposes two key strings built from SecurityConfigReader values. The arrays are filled during
 * static initialization, and each property joins its array's parts on every read.
 */
using System.Text;

namespace MauiApp1.Services
{
    /// <summary>
    /// 敏感数据管理类 - 使用传统C#方法隐藏API Key，防止反编译
    /// </summary>
    internal static class SensitiveDataManager
    {
        // 从加密配置管理器读取的敏感数据
        private static readonly string[] AppKeyParts = 
        {
            SecurityConfigReader.GetValue("AppKeyPart1")
        };
        
        /// <summary>
        /// Like AppKeyParts, filled at type initialization. If SecurityConfigReader throws for a
        /// missing key or resource, the first access to this class fails with
        /// TypeInitializationException.
        /// </summary>
        private static readonly string[] AesKeyParts = 
        {
            SecurityConfigReader.GetValue("AppKeyPart2")
        };
        
        /// <summary>
        /// 获取完整的AppKey - 从混淆的数组中组合
        /// </summary>
        public static string AppKey 
        { 
            get => CombineParts(AppKeyParts);
        }
        
        /// <summary>
        /// 获取AES密钥 - 从混淆的数组中组合
        /// </summary>
        public static string AesKey 
        { 
            get => CombineParts(AesKeyParts);
        }
        
        /// <summary>
        /// 组合数组元素为完整字符串
        /// </summary>
        private static string CombineParts(string[] parts)
        {
            var result = new StringBuilder();
            foreach (var part in parts)
            {
                // Null or empty parts are skipped, so a single empty part yields an empty string.
                if (!string.IsNullOrEmpty(part))
                {
                    result.Append(part);
                }
            }
            return result.ToString();
        }
    }
}
