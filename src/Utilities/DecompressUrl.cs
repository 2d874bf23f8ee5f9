/*
 * Extracts every file entry of a ZIP archive into a target directory and reports the outcome
 * through a callback instead of exceptions. The resolved path of each entry must stay under the
 * target directory. Missing directories are created, and existing files are overwritten.
 */
using System.IO;
using System.IO.Compression;



namespace MauiApp1.Utilities
{
    class DecompressUrl
    {
        /// <summary>
        /// 解压ZIP文件并保存文件到目标目录
        /// </summary>
        /// <param name="zipPath">ZIP文件路径</param>
        /// <param name="targetDir">解压目标目录</param>
        public async Task ExtractFileAsync(string zipPath, string targetDir, Action<bool, string> callback)
        {
            try
            {
                // 确保目标目录存在
                if (!Directory.Exists(targetDir))
                {
                    Directory.CreateDirectory(targetDir);
                }

                // The trailing separator keeps the prefix check exact. For example, a base of
                // /out/ rejects /out2/x.txt, which a bare /out would accept.
                string baseDir = Path.GetFullPath(targetDir);
                if (!baseDir.EndsWith(Path.DirectorySeparatorChar))
                {
                    baseDir += Path.DirectorySeparatorChar;
                }

                using (var archive = ZipFile.OpenRead(zipPath))
                {
                    foreach (var entry in archive.Entries)
                    {
                        // 跳过目录条目
                        if (string.IsNullOrEmpty(entry.Name)) continue;

                        string destinationPath = Path.GetFullPath(Path.Combine(baseDir, entry.FullName));
                        if (!destinationPath.StartsWith(baseDir, StringComparison.Ordinal))
                        {
                            // Aborts the whole extraction, but files already written for earlier
                            // entries stay on disk.
                            throw new IOException("压缩包条目路径超出目标目录: " + entry.FullName);
                        }

                        // 确保目标文件所在目录存在
                        Directory.CreateDirectory(Path.GetDirectoryName(destinationPath));

                        // 解压文件到目标路径（覆盖同名文件）
                        entry.ExtractToFile(destinationPath, overwrite: true);
                    }
                }
                callback?.Invoke(true, "解压成功");
            }
            catch (Exception ex)
            {
                callback?.Invoke(false, "解压失败: " + ex.Message);
            }

        }
    }
}
