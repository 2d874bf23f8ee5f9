/*
 * Reads key=value settings from an embedded text resource once and serves them by key. The first
 * GetValue call loads the whole resource into a case-insensitive dictionary, which later calls
 * reuse. Entries keyed K1 and K2 are filtered character by character and stored under AppKeyPart1
 * and AppKeyPart2.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;

namespace MauiApp1.Services
{
    internal static class SecurityConfigReader
    {
        /// <summary>
        /// Null until the first GetValue call succeeds in loading, then kept for the lifetime of
        /// the process.
        /// </summary>
        private static Dictionary<string, string>? _configValues;

        public static string GetValue(string key)
        {
            if (_configValues == null)
            {
                _configValues = LoadAndDecodeConfig();
            }

            if (_configValues.TryGetValue(key, out var value))
            {
                return value;
            }

            // A missing key throws instead of returning a default, so callers see
            // KeyNotFoundException.
            throw new KeyNotFoundException($"Security config key '{key}' not found");
        }

        private static Dictionary<string, string> LoadAndDecodeConfig()
        {
            var assembly = Assembly.GetExecutingAssembly();
            using var stream = assembly.GetManifestResourceStream("MauiApp1.Res.haha.txt");
            // A missing resource throws here. Because _configValues then stays null, every later
            // GetValue call retries the load.
            if (stream == null)
            {
                throw new FileNotFoundException("Embedded resource 'MauiApp1.Res.haha.txt' not found");
            }

            using var reader = new StreamReader(stream);
            var config = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

            string? line;
            while ((line = reader.ReadLine()) != null)
            {
                // 跳过空行和注释
                if (string.IsNullOrWhiteSpace(line) || line.StartsWith("#"))
                    continue;

                // Splits on the first '=' only, so "A=b=c" gives key A and value b=c, and lines
                // without '=' are skipped. The '#' test runs before trimming, so a line that
                // starts with spaces and then '#' is not skipped.
                var parts = line.Split('=', 2);
                if (parts.Length == 2)
                {
                    var key = parts[0].Trim();
                    var value = parts[1].Trim();
                    
                    // 特殊处理混淆的值
                    var decodedValue = key switch
                    {
                        "K1" => DeobfuscateValue(value, 1),
                        "K2" => DeobfuscateValue(value, 2),
                        _ => value
                    };
                    
                    // 转换Key名称
                    var configKey = key switch
                    {
                        "K1" => "AppKeyPart1",
                        "K2" => "AppKeyPart2",
                        _ => key
                    };
                    
                    // Keys compare case-insensitively, and a later line with the same key
                    // overwrites the earlier value.
                    config[configKey] = decodedValue;
                }
            }

            return config;
        }

        private static string DeobfuscateValue(string obfuscated, int type)
        {
            try
            {
                // 移除所有混淆字符 'x'、'y'、'z'
                var result = new System.Text.StringBuilder();
                // Drops every lowercase x, y and z and keeps all other characters in order; for
                // example, "axbzc" becomes "abc".
                foreach (var ch in obfuscated)
                {
                    if (ch != 'x' && ch != 'y' && ch != 'z')
                    {
                        result.Append(ch);
                    }
                }
                return result.ToString();
            }
            catch (Exception)
            {
                // 如果处理失败，返回原始值
                return obfuscated;
            }
        }
    }
}
