/*
 * Streams a file from a URL into the TempDownloads folder of the app cache, the same folder
 * GameFileCleaner deletes, and passes the saved path to the callback.
 */
namespace MauiApp1.Utilities
{
    public class DownLoadUrl
    {
        private readonly HttpClient _httpClient;
        private string _tempZipPath; // 临时文件路径，用于下载后解压

        public DownLoadUrl()
        {
            var handler = new HttpClientHandler();
            _httpClient = new HttpClient(handler);
        }

        /// <summary>
        /// 从URL下载文件，保存到临时目录
        /// </summary>
        /// <param name="url">文件下载链接（ZIP格式）</param>
        public async Task DownloadFileAsync(string url, Action<bool, string, string> callback)
        {
            try
            {
                // 创建临时下载目录（使用应用缓存目录，避免权限问题）
                string tempDir = Path.Combine(FileSystem.Current.CacheDirectory, "TempDownloads");
                Directory.CreateDirectory(tempDir);
                // Only the last segment of the URL path names the file: /files/pkg.zip?v=2 saves
                // as pkg.zip. FileMode.Create below overwrites any earlier file with that name.
                string fileName = Path.GetFileName(new Uri(url).LocalPath);
                _tempZipPath = Path.Combine(tempDir, fileName);

                // 下载文件
                using var response = await _httpClient.GetAsync(url, HttpCompletionOption.ResponseHeadersRead);
                // A non-success status throws here, so the callback reports failure with a null
                // path.
                response.EnsureSuccessStatusCode();

                using (var fileStream = new FileStream(_tempZipPath, FileMode.Create))
                {
                    await response.Content.CopyToAsync(fileStream);
                }

                callback(true, "下载完成", _tempZipPath);
            }
            catch (Exception ex)
            {
                callback(false, "下载失败: " + ex.Message, null);
            }
        }

    }

}
