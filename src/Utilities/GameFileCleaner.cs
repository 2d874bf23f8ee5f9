/*
 * Deletes leftover download files and game files, logging each failure to the console instead of
 * throwing. FullCleanupAsync first removes the TempDownloads cache folder that DownLoadUrl fills.
 * Then, only if a game path is given, it removes two named subfolders under that path. The
 * deletions run on the thread pool through Task.Run.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using Microsoft.Maui.Devices;

namespace MauiApp1.Utilities
{
    public class GameFileCleaner
    {
        // 临时下载目录（使用 CacheDirectory 避免权限问题）
        private const string TempDownloadDir = "TempDownloads";

        /// <summary>
        /// 清理临时下载的更新包文件
        /// </summary>
        public async Task CleanTempDownloadsAsync()
        {
            try
            {
                // 获取临时下载路径
                string tempDir = Path.Combine(FileSystem.Current.CacheDirectory, TempDownloadDir);

                if (Directory.Exists(tempDir))
                {
                    // The delete is recursive, so every downloaded package goes. A file that
                    // cannot be deleted makes the call log and stop, which may leave part of the
                    // folder behind.
                    await Task.Run(() => Directory.Delete(tempDir, true));
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine($"清理临时下载文件失败: {ex.Message}");
            }
        }

        /// <summary>
        /// 清理指定游戏目录下的特定文件和文件夹
        /// </summary>
        public async Task CleanGameFilesAsync(string gamePath)
        {
            // A missing or empty path makes this call do nothing, silently.
            if (string.IsNullOrEmpty(gamePath) || !Directory.Exists(gamePath)) return;

            try
            {
                await Task.Run(() =>
                {
                    // 要清理的目录列表
                    var targetDirs = new[]
                    {
                    "ThirkOnekey",
                    "Troublemaker",
                
                };
                    foreach (var dirName in targetDirs)
                    {
                        string dirPath = Path.Combine(gamePath, dirName);
                        if (Directory.Exists(dirPath))
                        {
                            try
                            {
                                // Each folder is deleted separately, so a failure on the first one
                                // still lets the second be tried.
                                Directory.Delete(dirPath, true);
                                Console.WriteLine($"成功删除文件夹: {dirPath}");
                            }
                            catch (Exception ex)
                            {
                                Console.WriteLine($"删除文件夹失败 {dirPath}: {ex.Message}");
                            }
                        }
                    }
  
                });
            }
            catch (Exception ex)
            {
                Console.WriteLine($"清理游戏文件失败: {ex.Message}");
            }
        }

        /// <summary>
        /// 执行完整的清理操作
        /// </summary>
        public async Task FullCleanupAsync(string gamePath = null)
        {
            // 清理临时下载文件
            await CleanTempDownloadsAsync();

            // 清理指定游戏目录下的文件
            if (!string.IsNullOrEmpty(gamePath))
            {
                // Temp files are cleared first. A failure there is only logged, so this step still
                // runs.
                await CleanGameFilesAsync(gamePath);
            }
        }
    }
}
