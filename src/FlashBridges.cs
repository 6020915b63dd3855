/*
 * Exposes two COM-visible objects that script or the Flash player can call to open a web address
 * with the system's default handler. Each class keeps one shared instance, created lazily. In
 * FlashExternalInterface, fscommand and call forward only the name "openURL" to openURL. That
 * method parses the string as an absolute URI and accepts http, https and ftp.
 * JavaScriptBridge.openURL instead takes any COM value, turns it into text and accepts only an
 * http or https prefix. Both swallow every exception, and their log calls go to methods with empty
 * bodies, so a failure leaves no visible trace.
 */
using System;
using System.Runtime.InteropServices;

namespace SXDWeiDuan
{
    /// <summary>
    /// Flash外部接口，用于接收Flash的getURL()调用
    /// </summary>
    [ComVisible(true)]
    [ClassInterface(ClassInterfaceType.AutoDual)]
    public class FlashExternalInterface
    {
        /// <summary>
        /// Backing field for Instance; it stays null until Instance is first read.
        /// </summary>
        private static FlashExternalInterface? _instance;
        
        /// <summary>
        /// The instance is created on the first read and returned on every later read; nothing in
        /// this class resets it.
        /// </summary>
        public static FlashExternalInterface Instance
        {
            get
            {
                if (_instance == null)
                {
                    _instance = new FlashExternalInterface();
                }
                return _instance;
            }
        }

        /// <summary>
        /// 打开URL - 供Flash的getURL()调用
        /// </summary>
        [ComVisible(true)]
        public void openURL(string url)
        {
            try
            {
                LogMessage($"[FlashExternalInterface.openURL] 收到URL请求: {url}");
                // Null or empty input stops here, before validation, so Process.Start is never
                // given an empty target.
                if (string.IsNullOrEmpty(url))
                {
                    LogMessage("[FlashExternalInterface.openURL] URL为空，跳过处理");
                    return;
                }

                // 验证URL格式
                if (!IsValidURL(url))
                {
                    LogMessage($"[FlashExternalInterface.openURL] 无效的URL格式: {url}");
                    return;
                }

                // 使用系统默认浏览器打开URL
                var startInfo = new System.Diagnostics.ProcessStartInfo(url)
                {
                    UseShellExecute = true
                };
                // With UseShellExecute the shell opens the string with the handler registered for
                // its scheme. Any failure, such as a missing handler, is caught below and only
                // logged, so the caller never sees an exception.
                System.Diagnostics.Process.Start(startInfo);
                LogMessage($"[FlashExternalInterface.openURL] 成功打开URL: {url}");
            }
            catch (Exception ex)
            {
                LogMessage($"[FlashExternalInterface.openURL] 打开URL失败: {ex.Message}");
            }
        }

        /// <summary>
        /// Flash外部方法调用 - fscommand兼容
        /// </summary>
        [ComVisible(true)]
        public void fscommand(string command, string args)
        {
            try
            {
                LogMessage($"[FlashExternalInterface.fscommand] 收到命令: {command}, 参数: {args}");

                // The command name is compared case-sensitively, so only the exact text "openURL"
                // with non-empty args is forwarded. Every other command is logged and dropped.
                if (command == "openURL" && !string.IsNullOrEmpty(args))
                {
                    openURL(args);
                }
            }
            catch (Exception ex)
            {
                LogMessage($"[FlashExternalInterface.fscommand] 处理命令失败: {ex.Message}");
            }
        }

        /// <summary>
        /// ExternalInterface调用 - call兼容
        /// </summary>
        [ComVisible(true)]
        public void call(string method, string args)
        {
            try
            {
                LogMessage($"[FlashExternalInterface.call] 收到调用: {method}, 参数: {args}");

                // Uses the same forwarding rule as fscommand: only an exact "openURL" with
                // non-empty args reaches openURL.
                if (method == "openURL" && !string.IsNullOrEmpty(args))
                {
                    openURL(args);
                }
            }
            catch (Exception ex)
            {
                LogMessage($"[FlashExternalInterface.call] 处理调用失败: {ex.Message}");
            }
        }

        /// <summary>
        /// 验证URL格式
        /// </summary>
        /// <param name="url">URL字符串</param>
        /// <returns>true表示有效，false表示无效</returns>
        private bool IsValidURL(string url)
        {
            if (string.IsNullOrEmpty(url))
            {
                return false;
            }

            // 检查URL格式（常见网络协议）
            if (!Uri.TryCreate(url, UriKind.Absolute, out var uri))
            {
                // TryCreate with UriKind.Absolute rejects relative text, so a bare host name
                // without a scheme returns false here.
                return false;
            }

            // Only the http, https and ftp schemes pass. For example, a string starting with
            // "mailto:" parses as an absolute URI but is refused by this check.
            return uri.Scheme == Uri.UriSchemeHttp ||
                   uri.Scheme == Uri.UriSchemeHttps ||
                   uri.Scheme == Uri.UriSchemeFtp;
        }

        /// <summary>
        /// 记录调试日志
        /// </summary>
        private static void LogMessage(string message)
        {
            // 调试日志已禁用
        }
    }

    /// <summary>
    /// JavaScript桥接器，用于ActiveX与Flash的通信
    /// </summary>
    [ComVisible(true)]
    [ClassInterface(ClassInterfaceType.AutoDispatch)]
    [ProgId("SXDWeiDuan.JavaScriptBridge")]
    public class JavaScriptBridge
    {
        private static JavaScriptBridge? _instance;

        /// <summary>
        /// Works like FlashExternalInterface.Instance: created on the first read and reused
        /// afterwards.
        /// </summary>
        public static JavaScriptBridge Instance
        {
            get
            {
                if (_instance == null)
                {
                    _instance = new JavaScriptBridge();
                }
                return _instance;
            }
        }

        /// <summary>
        /// 打开URL - 供Flash的getURL()调用
        /// </summary>
        [ComVisible(true)]
        public void openURL(object url)
        {
            try
            {
                // A null argument becomes an empty string, and any other COM value is turned into
                // text through ToString before it is checked.
                var urlStr = url?.ToString() ?? "";
                LogMessage($"[JavaScriptBridge.openURL] 收到URL请求: {urlStr}");
                if (string.IsNullOrEmpty(urlStr))
                {
                    LogMessage("[JavaScriptBridge.openURL] URL为空");
                    return;
                }

                // 只允许网页地址
                if (!urlStr.StartsWith("http://", StringComparison.OrdinalIgnoreCase) &&
                    !urlStr.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
                {
                    LogMessage($"[JavaScriptBridge.openURL] 无效的URL格式: {urlStr}");
                    return;
                }

                // 使用系统默认浏览器打开URL
                var startInfo = new System.Diagnostics.ProcessStartInfo(urlStr)
                {
                    UseShellExecute = true
                };
                System.Diagnostics.Process.Start(startInfo);
                LogMessage($"[JavaScriptBridge.openURL] 成功打开URL: {urlStr}");
            }
            catch (Exception ex)
            {
                LogMessage($"[JavaScriptBridge.openURL] 打开URL失败: {ex.Message}");
            }
        }

        /// <summary>
        /// 记录Flash发来的日志
        /// </summary>
        [ComVisible(true)]
        public void logMessage(object message)
        {
            // Forwards script messages to the same empty logger, turning null into an empty
            // string.
            LogMessage(message?.ToString() ?? "");
        }

        /// <summary>
        /// 测试连接 - 供Flash调用确认通信正常
        /// </summary>
        [ComVisible(true)]
        public string testConnection()
        {
            LogMessage("[JavaScriptBridge.testConnection] 被调用");
            // Returns a fixed string so a script caller can confirm the bridge is reachable.
            return "连接成功";
        }

        /// <summary>
        /// 获取版本号
        /// </summary>
        [ComVisible(true)]
        public string getVersion()
        {
            return "SXDWeiDuan 1.0";
        }

        /// <summary>
        /// 记录调试日志
        /// </summary>
        private static void LogMessage(string message)
        {
            // 调试日志已禁用
        }
    }
}
