/*
 * Tests the Logger and Lang helpers against the shared temporary data folder. Logging goes to
 * day-named debug and error files, which are read back through AppEnvironment.ReadLog. The tests
 * cover category tags, exception details, disabled logging and age-based cleanup. The Lang tests
 * cover lookup with fallback, and formatting that keeps the template when the arguments don't fit.
 */
using System;
using System.IO;
using Xunit;

namespace SXDWeiDuan.Tests
{
    [Collection("App")]
    public class LoggerAndLangTests
    {
        private readonly AppEnvironment env;

        public LoggerAndLangTests(AppEnvironment env)
        {
            this.env = env;
            // xUnit runs this constructor before each test method, so every test logs after a
            // fresh initialization.
            Logger.InitializeLogging();
        }

        [Fact]
        public void Logger_WritesDayFiles_WithCategories_AndExceptionDetails()
        {
            Logger.Info("信息一", "NET");
            // Without a category, the warning is expected to carry its level tag.
            Logger.Warning("警告二");
            Logger.Debug("调试三");
            Logger.Error("错误四", new InvalidOperationException("坏了"), "VERSION");

            var debug = env.ReadLog("debug");
            Assert.Contains("[NET]", debug);
            Assert.Contains("[WARN]", debug);
            Assert.Contains("[DEBUG]", debug);
            Assert.Contains("调试三", debug);
            // Errors go to the error file and not to the debug file.
            Assert.DoesNotContain("错误四", debug);
            var error = env.ReadLog("error");
            Assert.Contains("[VERSION]", error);
            Assert.Contains("Exception: InvalidOperationException", error);
            Assert.Contains("Message: 坏了", error);
        }

        [Fact]
        public void Logger_Disabled_WritesOnlyErrors()
        {
            Logger.SetLoggingEnabled(false);
            try
            {
                Logger.Info("不该写入");
                Logger.Error("仍然写入");
            }
            finally
            {
                // Restored in finally so a failing call cannot leave logging off for later tests
                // in the shared collection.
                Logger.SetLoggingEnabled(true);
            }
            Assert.DoesNotContain("不该写入", env.ReadLog("debug"));
            Assert.Contains("仍然写入", env.ReadLog("error"));
        }

        [Fact]
        public void CleanupOldLogs_RemovesOldFiles_ClearOldLogs_RemovesAll()
        {
            var dir = Logger.GetLogDirectory();
            var old = Path.Combine(dir, "old.log");
            File.WriteAllText(old, "");
            File.SetLastWriteTime(old, DateTime.Now.AddDays(-10)); // Mono 下创建时间取修改时间与状态时间中较早者
            // Both timestamps are set ten days back, so the file is past the seven-day cutoff
            // whichever one cleanup reads.
            File.SetCreationTime(old, DateTime.Now.AddDays(-10));

            Logger.CleanupOldLogs(7);
            Assert.False(File.Exists(old));
            // Cleanup writes each removed file name to the debug log.
            Assert.Contains("已清理过期日志文件: old.log", env.ReadLog("debug"));

            Logger.ClearOldLogs();
            // ClearOldLogs removes every .log file, including today's.
            Assert.Empty(Directory.GetFiles(dir, "*.log"));
        }

        [Fact]
        public void Lang_GetsKnownKeys_FallsBackForUnknownOnes()
        {
            Assert.Equal("神仙道", Lang.Get("app_title"));
            Assert.Equal("默认", Lang.Get("no_such_key", "默认"));
            // With no default given, an unknown key comes back as itself.
            Assert.Equal("no_such_key", Lang.Get("no_such_key"));
            Assert.True(Lang.Contains("flash_init_failed"));
            Assert.False(Lang.Contains("no_such_key"));
        }

        [Fact]
        public void Lang_Format_FillsArguments_AndKeepsTemplateThatDoesNotFit()
        {
            Assert.Equal("神仙道 1.0", Lang.Format("{0} {1}", Lang.Get("app_title"), "1.0"));
            // One argument for a two-placeholder template: the template is returned unchanged
            // instead of failing.
            Assert.Equal("{0} {1}", Lang.Format("{0} {1}", "只有一个"));
        }
    }
}
