/*
 * Holds the built-in Simplified Chinese string table, read through Lang, and the application's
 * entry point. Main shows the loading window and runs the version check synchronously, routing
 * progress messages to that window. It then closes the window and runs the main form until it
 * exits.
 */
using System.Windows.Forms;
using System.Text.Json;
using Microsoft.Win32;
using System.Security.Cryptography;

namespace SXDWeiDuan
{
    /// <summary>
    /// 内置语言资源 (简体中文)
    /// 用于替代硬编码字符串
    /// </summary>
    public static class Lang
    {
        private static readonly System.Collections.Generic.Dictionary<string, string> Resources = new()
        {
            // 加载相关
            ["loading_client"] = "加载微端中",
            ["updating_client"] = "更新微端中",
            ["loading_game"] = "正在加载游戏...",
            ["update_checking"] = "正在检查更新...",
            ["update_downloading"] = "正在下载更新...",
            ["update_complete"] = "更新完成",
            ["update_failed"] = "更新失败",
            ["version_latest"] = "当前版本已是最新",
            
            // 错误信息
            ["network_error"] = "网络连接失败",
            ["file_not_found"] = "文件未找到",
            ["flash_not_installed"] = "Flash Player 未安装",
            ["flash_init_failed"] = "Flash Player 初始化失败",
            ["load_failed"] = "加载失败",
            ["update_error"] = "更新过程中发生错误",
            ["app_title"] = "神仙道",
            ["confirm"] = "确定",
            ["cancel"] = "取消",
            ["retry"] = "重试",
            ["close"] = "关闭",
            
            // 日志信息
            ["log_version_check"] = "开始版本检查",
            ["log_version_match"] = "版本一致，直接加载",
            ["log_version_mismatch"] = "版本不一致，开始更新",
            ["log_network_access_failed"] = "网络访问失败，使用本地文件",
            ["log_swf_loading"] = "正在加载SWF文件",
            ["log_swf_loaded"] = "SWF文件加载完成",
            ["log_update_start"] = "开始下载更新",
            ["log_update_success"] = "更新下载成功",
            ["log_update_failed"] = "更新下载失败",
        };

        /// <summary>
        /// 获取语言资源
        /// </summary>
        /// <param name="key">资源键</param>
        /// <param name="defaultValue">默认值</param>
        /// <returns>资源值</returns>
        public static string Get(string key, string? defaultValue = null)
        {
            // A missing key returns defaultValue when one is given, otherwise the key itself, so
            // Get("missing") yields "missing" rather than null.
            if (Resources.TryGetValue(key, out var value))
            {
                return value;
            }
            
            // 返回默认值或key本身
            return defaultValue ?? key;
        }

        /// <summary>
        /// 获取带参数的语言资源
        /// </summary>
        public static string Format(string key, params object[] args)
        {
            var template = Get(key);
            try
            {
                // A template with bad placeholders or too few args throws FormatException, and the
                // raw template is then returned. None of the shown entries contain placeholders,
                // so they come back unchanged.
                return string.Format(template, args);
            }
            catch
            {
                return template;
            }
        }

        /// <summary>
        /// 检查是否存在指定的资源键
        /// </summary>
        public static bool Contains(string key) => Resources.ContainsKey(key);
    }

    /// <summary>
    /// 程序入口
    /// </summary>
    public static class Program
    {
        /// <summary>
        /// STAThread gives the main thread the single-threaded apartment that WinForms and the
        /// hosted ActiveX player require.
        /// </summary>
        [System.STAThread]
        public static void Main()
        {
            Logger.InitializeLogging();
            Application.EnableVisualStyles();

            // 显示加载窗口，检查版本并更新SWF
            var loadingForm = new LoadingForm(Lang.Get("loading_client"));
            loadingForm.Show();
            // No message loop is running yet, so DoEvents is what lets the loading window paint
            // before the blocking version check.
            Application.DoEvents();

            var versionManager = new VersionManager();
            versionManager.OnProgressUpdate = message =>
            {
                loadingForm.UpdateMessage(message);
                // Each progress message pumps messages again so the dot timer and repaints are
                // processed while the check runs on this thread.
                Application.DoEvents();
            };
            // Runs synchronously; the main window starts only after it returns.
            versionManager.CheckVersionAndUpdate();
            loadingForm.Close();

            // 运行主窗口
            Application.Run(new MainForm());
            // Application.Run blocks until the main form closes, so the manager is disposed at
            // shutdown.
            versionManager.Dispose();
        }
    }
}
