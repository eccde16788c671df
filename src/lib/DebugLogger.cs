/*
 * Appends timestamped blocks to debug.log in the settings folder, creating the folder if needed. A
 * lock stops concurrent callers in this process from interleaving their blocks. Each block is a
 * header line with time, category and title, then the content, then a blank line.
 */
using System;
using System.IO;

namespace WordOllama.lib
{
    /// <summary>
    /// 调试日志：把信息块追加到 %LocalAppData%\WordOllama\debug.log
    /// </summary>
    public static class DebugLogger
    {
                private static readonly object _lock = new object();

        /// <summary>追加一个带时间、类别和标题的日志块</summary>
        public static void LogBlock(string category, string title, string content)
        {
            try
            {
                lock (_lock)
                {
                    Directory.CreateDirectory(AppConfig.ConfigDir);
                    File.AppendAllText(Path.Combine(AppConfig.ConfigDir, "debug.log"),
                        $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss}] [{category}] {title}\n{content}\n\n");
                }
            }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
            {
                // A log that cannot be written must not stop the agent.
            }
        }
    }
}
