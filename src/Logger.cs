/*
 * Writes timestamped log lines to per-day files under the user's application data folder, and
 * falls back to a temp folder when that folder cannot be created. Debug, Info and Warning share
 * the debug file and obey the enable flag, while Error writes to its own file whatever the flag
 * says. Every entry is formatted with local time, category and managed thread id, then appended
 * under one lock. InitializeLogging sets the flag; when it enables logging, it deletes every
 * existing log and writes a startup line.
 */
using System;
using System.IO;
using System.Windows.Forms;
using System.Threading;

namespace SXDWeiDuan
{
    /// <summary>
    /// 调试日志系统
    /// </summary>
    public static class Logger
    {
        /// <summary>
        /// Serialises appends from all threads in this process; it does not coordinate with other
        /// processes writing the same files.
        /// </summary>
        private static readonly object lockObject = new object();
        private static readonly string logDirectory;
        /// <summary>
        /// The date in both file names is fixed when the type initializes, so a process that runs
        /// past midnight keeps appending to the file of its start day.
        /// </summary>
        private static readonly string debugLogPath;
        private static readonly string errorLogPath;
        private static bool enableLogging = true; // 控制是否启用日志记录

        static Logger()
        {
            // 创建日志目录
            logDirectory = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                "ShenXianDaoWeiDuan",
                "logs"
            );

            // logDirectory is assigned before the try, so even when the fallback is taken it still
            // names the AppData folder, and the cleanup methods scan that folder rather than the
            // temp folder where the files are.
            try
            {
                if (!Directory.Exists(logDirectory))
                {
                    Directory.CreateDirectory(logDirectory);
                }

                // 日志文件名包含日期
                string dateStr = DateTime.Now.ToString("yyyy-MM-dd");
                debugLogPath = Path.Combine(logDirectory, $"debug_{dateStr}.log");
                errorLogPath = Path.Combine(logDirectory, $"error_{dateStr}.log");
            }
            catch
            {
                // 如果无法创建在AppData，回退到临时目录
                string tempDir = Path.Combine(Path.GetTempPath(), "ShenXianDaoWeiDuan");
                Directory.CreateDirectory(tempDir);
                // The fallback names carry no date, so each day's output accumulates in the same
                // two files.
                debugLogPath = Path.Combine(tempDir, "debug.log");
                errorLogPath = Path.Combine(tempDir, "error.log");
            }
        }

        /// <summary>
        /// 记录调试信息
        /// </summary>
        public static void Debug(string message, string category = "DEBUG")
        {
            string logMessage = FormatMessage(message, category);
            if (enableLogging)
            {
                WriteToFile(debugLogPath, logMessage);
            }
        }

        /// <summary>
        /// 记录错误信息
        /// </summary>
        public static void Error(string message, Exception exception = null, string category = "ERROR")
        {
            var errorDetails = new System.Text.StringBuilder();
            errorDetails.Append(FormatMessage(message, category));

            // Without an exception the entry is the single formatted line; with one, three
            // labelled lines follow, and the stack trace may be empty for an exception that was
            // never thrown.
            if (exception != null)
            {
                errorDetails.AppendLine();
                errorDetails.AppendLine($"Exception: {exception.GetType().Name}");
                errorDetails.AppendLine($"Message: {exception.Message}");
                errorDetails.AppendLine($"StackTrace: {exception.StackTrace}");
            }

            string logMessage = errorDetails.ToString();
            WriteToFile(errorLogPath, logMessage);
        }

        /// <summary>
        /// 记录信息日志
        /// </summary>
        public static void Info(string message, string category = "INFO")
        {
            string logMessage = FormatMessage(message, category);
            if (enableLogging)
            {
                WriteToFile(debugLogPath, logMessage);
            }
        }

        /// <summary>
        /// 记录警告信息
        /// </summary>
        public static void Warning(string message, string category = "WARN")
        {
            string logMessage = FormatMessage(message, category);
            if (enableLogging)
            {
                WriteToFile(debugLogPath, logMessage);
            }
        }

        /// <summary>
        /// 格式化日志消息
        /// </summary>
        private static string FormatMessage(string message, string category)
        {
            // Produces a line such as "[yyyy-MM-dd HH:mm:ss.fff] [WARN] [Thread-5] text", using
            // local time to the millisecond.
            return $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff}] [{category}] [Thread-{Thread.CurrentThread.ManagedThreadId}] {message}";
        }

        /// <summary>
        /// 写入日志文件
        /// </summary>
        private static void WriteToFile(string filePath, string message)
        {
            try
            {
                lock (lockObject)
                {
                    // Each message gets a trailing newline and is written in UTF-8; any failure,
                    // such as a locked file or a missing folder, is swallowed and the line is
                    // lost.
                    File.AppendAllText(filePath, message + Environment.NewLine, System.Text.Encoding.UTF8);
                }
            }
            catch
            {
                // 如果写入失败，不影响程序运行
            }
        }

        /// <summary>
        /// 清理旧的日志文件（保留最近7天）
        /// </summary>
        public static void CleanupOldLogs(int daysToKeep = 7)
        {
            try
            {
                if (!Directory.Exists(logDirectory))
                {
                    return;
                }

                // With daysToKeep 7 and a current time of day 10 at noon, the cutoff is day 3 at
                // noon; the file's CreationTime decides, not the date in its name.
                DateTime cutoffDate = DateTime.Now.AddDays(-daysToKeep);

                string[] logFiles = Directory.GetFiles(logDirectory, "*.log");
                foreach (string file in logFiles)
                {
                    FileInfo fileInfo = new FileInfo(file);
                    if (fileInfo.CreationTime < cutoffDate)
                    {
                        // A failure here ends the loop, so later files stay until the next call.
                        fileInfo.Delete();
                        // This writes to the current debug file, whose recent creation time keeps
                        // it out of this cleanup.
                        Debug($"已清理过期日志文件: {fileInfo.Name}", "CLEANUP");
                    }
                }
            }
            catch (Exception ex)
            {
                // The failure goes to the error file, which is written even when logging is
                // disabled.
                Error("清理日志文件失败", ex, "CLEANUP");
            }
        }

        /// <summary>
        /// 获取日志文件路径
        /// </summary>
        public static string GetLogDirectory()
        {
            return logDirectory;
        }

        /// <summary>
        /// 设置日志记录开关
        /// </summary>
        public static void SetLoggingEnabled(bool enabled)
        {
            enableLogging = enabled;
        }

        /// <summary>
        /// 清空所有日志文件
        /// </summary>
        public static void ClearOldLogs()
        {
            try
            {
                if (Directory.Exists(logDirectory))
                {
                    string[] logFiles = Directory.GetFiles(logDirectory, "*.log");
                    foreach (string file in logFiles)
                    {
                        // Deletes every .log file, including today's debug and error files; the
                        // first failure stops the loop silently and the remaining files stay.
                        File.Delete(file);
                    }
                }
            }
            catch
            {
                // 忽略清理失败的错误
            }
        }

        /// <summary>
        /// 初始化日志系统为RELEASE环境
        /// </summary>
        public static void InitializeLogging(bool shouldEnableLogging = true)
        {
            try
            {
                // Disabling only silences Debug, Info and Warning; nothing is deleted and Error
                // keeps writing.
                enableLogging = shouldEnableLogging;

                if (enableLogging)
                {
                    // 清空之前的日志
                    ClearOldLogs();

                    // 重新创建日志目录确保存在
                    if (!Directory.Exists(logDirectory))
                    {
                        // ClearOldLogs removes only files, so the folder normally still exists;
                        // this recreates it if it was removed.
                        Directory.CreateDirectory(logDirectory);
                    }

                    // This recreates the debug file that was just cleared, so this line becomes
                    // the run's first entry.
                    Info("RELEASE环境启动 - 日志已启用", "SYSTEM");
                }
            }
            catch
            {
                // 静默处理错误
            }
        }
    }
}
