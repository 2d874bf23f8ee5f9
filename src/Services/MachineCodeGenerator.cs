/*
 * Builds a 16-character uppercase hex machine code by hashing platform-specific hardware
 * identifiers with SHA-256, and supplies a separate identifier for the verid parameter.
 * GetMachineCode chooses a branch from the MAUI device platform. On Mac Catalyst it joins the
 * serial number and hardware UUID read from system_profiler output with the MAC address of the
 * first active non-loopback interface. On Windows it joins CPU, motherboard, disk and MAC values,
 * and on other platforms it hashes the machine and user names. Each identifier getter returns a
 * fixed "...-UNKNOWN" string when it fails, so a failure changes the hashed input instead of
 * throwing.
 */
using System;
using System.Linq;
using System.Runtime.InteropServices;

namespace MauiApp1.Services
{
    public static class MachineCodeGenerator
    {
        /// <summary>
        /// 获取机器码
        /// </summary>
        public static string GetMachineCode()
        {
            if (Microsoft.Maui.Devices.DeviceInfo.Platform == Microsoft.Maui.Devices.DevicePlatform.WinUI)
            {
                return GetWindowsMachineCode();
            }
            else if (Microsoft.Maui.Devices.DeviceInfo.Platform == Microsoft.Maui.Devices.DevicePlatform.MacCatalyst)
            {
                return GetMacOSMachineCode();
            }
            else
            {
                // Any platform other than Windows or Mac Catalyst uses the hash of the machine and
                // user names.
                return GetFallbackMachineCode();
            }
        }

        /// <summary>
        /// 获取CPU ID 作为 verid 参数
        /// </summary>
        public static string GetCpuIdParameter()
        {
            if (Microsoft.Maui.Devices.DeviceInfo.Platform == Microsoft.Maui.Devices.DevicePlatform.WinUI)
            {
                return GetCpuId();
            }
            else if (Microsoft.Maui.Devices.DeviceInfo.Platform == Microsoft.Maui.Devices.DevicePlatform.MacCatalyst)
            {
                // On Mac Catalyst, verid is the raw hardware UUID, not a hash, and is
                // "UUID-UNKNOWN" when the UUID cannot be read.
                return GetMacUuid(); // 在 macOS 上使用系统UUID替代CPU ID
            }
            else
            {
                return "CPU-UNKNOWN";
            }
        }

        // ========== Windows 平台 ==========
        private static string GetWindowsMachineCode()
        {
            try
            {
                // Windows: 使用多个系统信息组合生成
                string cpuId = GetCpuId();
                string motherboardId = GetMotherboardId();
                string diskId = GetDiskId();
                string macAddress = GetMacAddress();

                // 组合多个硬件信息确保唯一性
                string combined = $"{cpuId}|{motherboardId}|{diskId}|{macAddress}";
                return GenerateStableHash(combined);
            }
            catch
            {
                return GetFallbackMachineCode();
            }
        }

        private static string GetCpuId()
        {
            try
            {
                return "CPU-UNKNOWN";
            }
            catch
            {
                return "CPU-UNKNOWN";
            }
        }

        private static string GetMotherboardId()
        {
            try
            {
                return "MB-UNKNOWN";
            }
            catch
            {
                return "MB-UNKNOWN";
            }
        }

        private static string GetDiskId()
        {
            try
            {
                return "DISK-UNKNOWN";
            }
            catch
            {
                return "DISK-UNKNOWN";
            }
        }

        // ========== macOS 平台 ==========
        private static string GetMacOSMachineCode()
        {
            try
            {
                string serial = GetMacSerialNumber();
                string hardwareUuid = GetMacUuid();
                string macAddress = GetMacAddress();

                // Each getter runs system_profiler on its own, so this code comes from two
                // separate command runs plus the network lookup.
                string combined = $"{serial}|{hardwareUuid}|{macAddress}";
                return GenerateStableHash(combined);
            }
            catch
            {
                return GetFallbackMachineCode();
            }
        }

        private static string GetMacSerialNumber()
        {
            try
            {
                // 使用系统命令获取序列号 (system_profiler SPHardwareDataType)
                string output = ExecuteBashCommand("system_profiler SPHardwareDataType");
                // The pattern allows text such as a label in parentheses between "Serial Number"
                // and the colon, and captures only to the end of that line because . does not
                // match a newline; for "Serial Number (system): ABC123" the result is "ABC123".
                var match = System.Text.RegularExpressions.Regex.Match(output, @"Serial Number\s*[^:]*:\s*(.+)");
                if (match.Success)
                {
                    return match.Groups[1].Value.Trim();
                }
                return "SERIAL-UNKNOWN";
            }
            catch
            {
                return "SERIAL-UNKNOWN";
            }
        }

        private static string GetMacUuid()
        {
            try
            {
                string output = ExecuteBashCommand("system_profiler SPHardwareDataType");
                // Unlike the serial pattern, this one needs the exact text "Hardware UUID: " and
                // takes the first match; Trim removes a trailing carriage return or spaces.
                var match = System.Text.RegularExpressions.Regex.Match(output, @"Hardware UUID: (.+)");
                if (match.Success)
                {
                    return match.Groups[1].Value.Trim();
                }
                return "UUID-UNKNOWN";
            }
            catch
            {
                return "UUID-UNKNOWN";
            }
        }

        private static string ExecuteBashCommand(string command)
        {
            // 转义双引号
            string escapedCommand = command.Replace("\"", "\\\"");

            var processInfo = new System.Diagnostics.ProcessStartInfo
            {
                FileName = "/bin/bash",
                Arguments = $"-c \"{escapedCommand}\"",
                RedirectStandardOutput = true,
                UseShellExecute = false,
                CreateNoWindow = true
            };

            var process = new System.Diagnostics.Process { StartInfo = processInfo };
            process.Start();

            // Reading all of the output before WaitForExit keeps the child process from blocking
            // on a full output pipe; an exception from Start goes up to the calling getter, which
            // catches it.
            string output = process.StandardOutput.ReadToEnd();
            process.WaitForExit();

            return output;
        }

        // ========== 通用方法 ==========

        private static string GetMacAddress()
        {
            try
            {
                // Takes the first interface, in the order the system lists them, that is up and
                // not loopback, so the value can differ if that order or an interface's state
                // changes between runs.
                var networkInterface = System.Net.NetworkInformation.NetworkInterface
                    .GetAllNetworkInterfaces()
                    .FirstOrDefault(n => n.NetworkInterfaceType != System.Net.NetworkInformation.NetworkInterfaceType.Loopback
                                      && n.OperationalStatus == System.Net.NetworkInformation.OperationalStatus.Up);

                // PhysicalAddress.ToString writes the address bytes as hex digits with no
                // separators.
                return networkInterface?.GetPhysicalAddress()?.ToString() ?? "MAC-UNKNOWN";
            }
            catch
            {
                return "MAC-UNKNOWN";
            }
        }

        private static string GetFallbackMachineCode()
        {
            try
            {
                // 通用回退方案
                string machineName = Environment.MachineName;
                string userName = Environment.UserName;
                string combined = $"{machineName}|{userName}";

                return GenerateStableHash(combined);
            }
            catch
            {
                // A random GUID is used only if reading the names throws; its first 16 of 32 hex
                // digits differ on every call, unlike the hashed paths.
                return Guid.NewGuid().ToString("N").Substring(0, 16);
            }
        }

        private static string GenerateStableHash(string input)
        {
            using (var sha256 = System.Security.Cryptography.SHA256.Create())
            {
                // The UTF-8 bytes of the joined string are hashed, which gives 32 bytes, or 64 hex
                // digits.
                byte[] bytes = sha256.ComputeHash(System.Text.Encoding.UTF8.GetBytes(input));

                // 转换为大写十六进制，取前16位
                var sb = new System.Text.StringBuilder();
                foreach (byte b in bytes)
                {
                    sb.Append(b.ToString("X2"));
                }

                // Keeping the first 16 characters means the code is made from only the first 8
                // hash bytes.
                return sb.ToString().Substring(0, 16);
            }
        }
    }
}
