/*
 * Hosts the Flash ActiveX control, created from its class id, inside a Windows Forms control and
 * connects it to the rest of the program. Overrides of AxHost's setup steps set the player's
 * properties and subscribe to its FSCommand and FlashCall events through COM connection points.
 * They also retry a hosting-object registration once the window handle exists. Requests to open
 * links reach openURL or FlashExternalInterface.Instance from those events, from a delayed scan of
 * Flash variables after a click inside the player, or from script sent 1.5 seconds after setup.
 * openURL only launches http, https or ftp addresses, and LoadMovie is the public entry point for
 * playing a SWF.
 */
using System;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using System.Reflection;
using System.IO;
using System.Drawing;
using System.Diagnostics;
using System.Text.Json;
using System.Net.Http;
using System.Security.Cryptography;
using System.Threading;

namespace SXDWeiDuan
{
    /// <summary>
    /// 用于承载Flash ActiveX控件的AxHost类
    /// </summary>
    [ComVisible(true)]
    [ClassInterface(ClassInterfaceType.AutoDual)]
    public class FlashAxHost : AxHost
    {
        /// <summary>
        /// The Flash player's COM class id; AxHost's string constructor uses it to create the
        /// control.
        /// </summary>
        private static readonly Guid FLASH_CLSID = new Guid("d27cdb6e-ae6d-11cf-96b8-444553540000");

        /// <summary>
        /// Turns off UserPaint and double buffering so the ActiveX control paints its own window,
        /// with black shown behind it.
        /// </summary>
        public FlashAxHost() : base(FLASH_CLSID.ToString())
        {
            // 设置AxHost样式
            this.SetStyle(ControlStyles.UserPaint, false);
            this.SetStyle(ControlStyles.AllPaintingInWmPaint, true);
            this.SetStyle(ControlStyles.DoubleBuffer, false);
            this.BackColor = Color.Black;
            LogMessage("FlashAxHost 构造函数完成");
        }

        /// <summary>
        /// 重写CreateSink方法来注册Flash事件处理
        /// </summary>
        protected override void CreateSink()
        {
            try
            {
                // Calls the base first so AxHost's own sink is in place before extra handlers are
                // attached to the object returned by GetOcx.
                base.CreateSink();
                LogMessage("FlashAxHost CreateSink 完成");

                // 获取Flash对象并注册事件
                object flashObj = GetOcx();
                // When GetOcx yields null, no extra handlers are registered and the method just
                // returns.
                if (flashObj != null)
                {
                    LogMessage("准备注册Flash事件处理器");
                    RegisterFlashEventHandlers(flashObj);
                }
            }
            catch (Exception ex)
            {
                LogMessage($"FlashAxHost CreateSink 失败: {ex.Message}");
            }
        }

        /// <summary>
        /// 注册Flash对象的事件处理器
        /// </summary>
        private void RegisterFlashEventHandlers(object flashObj)
        {
            try
            {
                LogMessage("开始注册Flash事件处理器");

                // 获取Flash事件接口
                var flashType = flashObj.GetType();
                // Reflection over the object's managed events; FSCommand is hooked this way only
                // if the runtime type exposes it.
                var events = flashType.GetEvents();

                LogMessage($"Flash对象可用事件数量: {events.Length}");

                foreach (var evt in events)
                {
                    LogMessage($"Flash事件: {evt.Name}");

                    // 特别关注FSCommand事件
                    if (evt.Name == "FSCommand")
                    {
                        try
                        {
                            // 尝试注册FSCommand事件处理器
                            if (evt.EventHandlerType != null)
                            {
                                // Binds HandleFSCommand on this instance to whatever delegate type
                                // the event declares; CreateDelegate throws if the signatures do
                                // not match, and that is logged below.
                                var handler = Delegate.CreateDelegate(evt.EventHandlerType, this, "HandleFSCommand");
                                evt.AddEventHandler(flashObj, handler);
                            }
                            LogMessage("成功注册FSCommand事件处理器");
                        }
                        catch (Exception fsEx)
                        {
                            LogMessage($"注册FSCommand事件失败: {fsEx.Message}");
                        }
                    }
                }

                // 原始COM对象没有托管事件：通过连接点注册 _IShockwaveFlashEvents 的 FSCommand(150) 和 ExternalInterface.call 发出的 FlashCall(197)
                var flashEvents = new Guid("d27cdb6d-ae6d-11cf-96b8-444553540000");
                // DISPID 150 carries the command and its argument as two strings, which are passed
                // straight to FlashExternalInterface.Instance.fscommand.
                ComEventsHelper.Combine(flashObj, flashEvents, 150, new Action<string, string>(FlashExternalInterface.Instance.fscommand));
                ComEventsHelper.Combine(flashObj, flashEvents, 197, new Action<string>(request =>
                {
                    // 请求格式: <invoke name="openURL" returntype="xml"><arguments><string>URL</string></arguments></invoke>
                    var invoke = System.Xml.Linq.XElement.Parse(request);
                    // Trace: a request naming openURL with one string argument becomes
                    // call("openURL", that string); with no arguments element the null-conditional
                    // makes the second value null, and a missing name attribute also becomes null
                    // through the explicit string cast.
                    FlashExternalInterface.Instance.call((string)invoke.Attribute("name"), (string)invoke.Element("arguments")?.Element("string"));
                }));
            }
            catch (Exception ex)
            {
                LogMessage($"注册Flash事件处理器失败: {ex.Message}");
            }
        }

        /// <summary>
        /// 处理Flash的FSCommand事件
        /// </summary>
        public void HandleFSCommand(object sender, EventArgs e)
        {
            try
            {
                LogMessage("[FSCommand] 收到FSCommand事件");

                // 尝试获取命令和参数
                var commandProp = e.GetType().GetProperty("command");
                var argsProp = e.GetType().GetProperty("args");

                string command = commandProp?.GetValue(e)?.ToString();
                string args = argsProp?.GetValue(e)?.ToString();

                LogMessage($"[FSCommand] 命令: {command}, 参数: {args}");

                // Only openURL with a non-empty argument is acted on; every other command is
                // logged and dropped.
                if (command == "openURL" && !string.IsNullOrEmpty(args))
                {
                    LogMessage($"[FSCommand] 处理openURL命令: {args}");
                    FlashExternalInterface.Instance.openURL(args);
                }
            }
            catch (Exception ex)
            {
                LogMessage($"[FSCommand] 处理事件时出错: {ex.Message}");
            }
        }

        /// <summary>
        /// 重写WndProc来监听Flash发送的Windows消息
        /// </summary>
        protected override void WndProc(ref Message m)
        {
            const int WM_PARENTNOTIFY = 0x0210;
            const int WM_LBUTTONDOWN = 0x0201;

            // 监听Flash内部的鼠标消息
            if (m.Msg == WM_PARENTNOTIFY)
            {
                // WM_PARENTNOTIFY carries the child's message in the low word of wParam, so
                // masking with 0xFFFF isolates it for comparison with WM_LBUTTONDOWN.
                int wParam = m.WParam.ToInt32();
                int hitTest = wParam & 0xFFFF;

                if (hitTest == WM_LBUTTONDOWN) // Flash内部点击
                {
                    LogMessage("[WndProc] 检测到Flash内部点击");
                    // 延迟检查Flash变量中是否有URL
                    System.Threading.Timer timer = null;
                    // One-shot timer: it fires once after 100 ms on a thread-pool thread, not the
                    // UI thread, then disposes itself through the captured variable.
                    timer = new System.Threading.Timer((state) =>
                    {
                        CheckFlashVariablesForURL();
                        timer?.Dispose();
                    }, null, 100, System.Threading.Timeout.Infinite);
                }
            }

            // Every message, including the ones inspected above, still goes on to the base
            // handler.
            base.WndProc(ref m);
        }

        /// <summary>
        /// 检查Flash变量中是否包含URL
        /// </summary>
        private void CheckFlashVariablesForURL()
        {
            try
            {
                var flashObj = GetFlashObject();
                if (flashObj != null)
                {
                    LogMessage("[CheckFlashVariables] 开始检查Flash变量");

                    // 尝试获取可能包含URL的变量
                    string[] possibleVars = { "_url", "clickURL", "linkURL", "targetURL", "jumpURL", "gotoURL" };

                    // Names are tried in the listed order and the first value passing IsValidURL
                    // is opened; for example, an empty clickURL and a linkURL holding an https
                    // address opens linkURL and stops the scan.
                    foreach (string varName in possibleVars)
                    {
                        try
                        {
                            // GetVariable is called late-bound; a failure for one name is
                            // swallowed so the scan moves on to the next.
                            object value = flashObj.GetType().InvokeMember("GetVariable",
                                BindingFlags.InvokeMethod, null, flashObj, new object[] { varName });
                            if (value != null && !string.IsNullOrEmpty(value.ToString()))
                            {
                                string url = value.ToString();
                                LogMessage($"[CheckFlashVariables] 找到URL变量 {varName}: {url}");
                                if (IsValidURL(url))
                                {
                                    LogMessage($"[CheckFlashVariables] 准备打开URL: {url}");
                                    openURL(url);
                                    return; // 找到第一个有效URL后停止
                                }
                            }
                        }
                        catch
                        {
                            // 忽略单个变量的错误
                        }
                    }

                    LogMessage("[CheckFlashVariables] 未找到有效的URL变量");
                }
            }
            catch (Exception ex)
            {
                LogMessage($"[CheckFlashVariables] 检查Flash变量时出错: {ex.Message}");
            }
        }

        /// <summary>
        /// 检查字符串是否是有效的URL
        /// </summary>
        private bool IsValidURL(string url)
        {
            if (string.IsNullOrEmpty(url)) return false;

            if (!url.StartsWith("http://", StringComparison.OrdinalIgnoreCase) &&
                !url.StartsWith("https://", StringComparison.OrdinalIgnoreCase) &&
                !url.StartsWith("ftp://", StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }

            return Uri.TryCreate(url, UriKind.Absolute, out Uri uri) &&
                   (uri.Scheme == Uri.UriSchemeHttp ||
                    uri.Scheme == Uri.UriSchemeHttps ||
                    uri.Scheme == Uri.UriSchemeFtp);
        }

        protected override void AttachInterfaces()
        {
            try
            {
                // 先进行基类初始化
                base.AttachInterfaces();
                LogMessage("Flash AxHost AttachInterfaces 完成");

                // 设置Flash属性
                object flashObj = GetOcx();
                if (flashObj != null)
                {
                    // Each property is set separately through SetFlashProperty, so one the player
                    // rejects is logged and the rest are still applied.
                    SetFlashProperty(flashObj, "WMode", "window");
                    SetFlashProperty(flashObj, "Scale", "exactfit");
                    SetFlashProperty(flashObj, "BGColor", "#000000");
                    SetFlashProperty(flashObj, "Quality", "high");
                    SetFlashProperty(flashObj, "Menu", false);
                    SetFlashProperty(flashObj, "Loop", true);
                    SetFlashProperty(flashObj, "AllowScriptAccess", "always");
                    SetFlashProperty(flashObj, "AllowFullScreen", true);

                    // 添加一个全局的ExternalInterface处理器到Flash中
                    try
                    {
                        LogMessage("[ExternalInterface] 开始设置全局ExternalInterface处理器");

                        // 延迟设置，确保Flash已经加载完成
                        System.Threading.Timer timer = null;
                        // Same self-disposing one-shot timer pattern, delayed 1500 ms; finally
                        // disposes it even when setup throws, and the callback runs on a
                        // thread-pool thread.
                        timer = new System.Threading.Timer((state) =>
                        {
                            try
                            {
                                SetupGlobalExternalInterface();
                            }
                            catch (Exception timerEx)
                            {
                                LogMessage($"[ExternalInterface] 全局设置失败: {timerEx.Message}");
                            }
                            finally
                            {
                                timer?.Dispose();
                            }
                        }, null, 1500, System.Threading.Timeout.Infinite); // 延迟1.5秒

                        LogMessage("[ExternalInterface] 已安排延迟设置全局ExternalInterface处理器");
                    }
                    catch (Exception ex)
                    {
                        LogMessage($"[ExternalInterface] 设置失败: {ex.Message}");
                    }

                    LogMessage("Flash AxHost 基本属性和 ExternalInterface 回调设置完成");
                }
            }
            catch (Exception ex)
            {
                LogMessage($"Flash AxHost AttachInterfaces 失败: {ex.Message}");
            }
        }

        protected override void OnHandleCreated(EventArgs e)
        {
            base.OnHandleCreated(e);
            LogMessage("Flash AxHost Handle 已创建");

            // 确保ExternalInterface回调被设置
            try
            {
                // Late-bound SetHostingObject on the player with this control as its argument; if
                // the player has no such member the call throws and the catch below takes the
                // fallback path.
                var flashObj = GetFlashObject();
                if (flashObj != null)
                {
                    // 尝试再次设置ExternalInterface回调确保生效
                    flashObj.GetType().InvokeMember("SetHostingObject",
                        BindingFlags.InvokeMethod, null, flashObj, new object[] { this });
                    LogMessage("Flash AxHost 成功设置为宿主对象");
                }
            }
            catch (Exception ex)
            {
                // The fallback asks the interop marshaller for a COM interface on this instance
                // typed as FlashAxHost, which its ComVisible and AutoDual attributes allow.
                LogMessage($"设置Flash宿主对象失败: {ex.Message}");

                // 备用方案：直接注册为COM客户端
                try
                {
                    // 注册当前实例为可以接收Flash调用的COM对象
                    System.Runtime.InteropServices.Marshal.GetComInterfaceForObject(this, typeof(FlashAxHost));
                    LogMessage("成功注册FlashAxHost为COM客户端");
                }
                catch (Exception comEx)
                {
                    LogMessage($"COM客户端注册失败: {comEx.Message}");
                }
            }
        }

        /// <summary>
        /// 获取Flash对象实例
        /// </summary>
        public object GetFlashObject()
        {
            // Turns any exception from GetOcx into null, so callers only need a null check.
            try
            {
                return GetOcx();
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// 加载SWF文件
        /// </summary>
        public void LoadMovie(string swfPath)
        {
            // An empty FlashVars string means the FlashVars property is left as it is.
            LoadMovie(swfPath, "");
        }

        /// <summary>
        /// 加载SWF文件并提供FlashVars参数
        /// </summary>
        public void LoadMovie(string swfPath, string flashVars)
        {
            try
            {
                var flashObj = GetFlashObject();
                if (flashObj != null)
                {
                    // Relative paths resolve against the process's current directory; a null or
                    // malformed path throws here and is caught and logged below.
                    string fullPath = Path.GetFullPath(swfPath);

                    // 设置FlashVars参数（如果提供）
                    if (!string.IsNullOrEmpty(flashVars))
                    {
                        // Skipped when flashVars is empty, so any value set earlier stays on the
                        // player.
                        flashObj.GetType().InvokeMember("FlashVars",
                            BindingFlags.SetProperty, null, flashObj, new object[] { flashVars });
                    }

                    // 加载Flash电影
                    flashObj.GetType().InvokeMember("Movie",
                        BindingFlags.SetProperty, null, flashObj, new object[] { fullPath });

                    // 开始播放
                    flashObj.GetType().InvokeMember("Playing",
                        BindingFlags.SetProperty, null, flashObj, new object[] { true });

                    LogMessage($"Flash AxHost 加载 SWF: {fullPath}, FlashVars: {flashVars}");
                }
            }
            catch (Exception ex)
            {
                LogMessage($"Flash AxHost 加载失败: {ex.Message}");
            }
        }

        /// <summary>
        /// 设置Flash属性的辅助方法
        /// </summary>
        private static void SetFlashProperty(object flashObj, string propertyName, object value)
        {
            try
            {
                // Late-bound property set by name; being static, it works only on the object
                // passed in, not on this instance.
                flashObj.GetType().InvokeMember(propertyName,
                    BindingFlags.SetProperty, null, flashObj, new object[] { value });
                LogMessage($"设置属性 {propertyName} = {value}");
            }
            catch (Exception ex)
            {
                LogMessage($"设置属性 {propertyName} 失败: {ex.Message}");
            }
        }

        /// <summary>
        /// Flash可调用的openURL方法
        /// </summary>
        [ComVisible(true)]
        public void openURL(string url)
        {
            try
            {
                LogMessage($"[FlashAxHost.openURL] 收到URL请求: {url}");
                // Validation runs here too because this public ComVisible method can be called
                // directly, not only through CheckFlashVariablesForURL.
                if (!IsValidURL(url))
                {
                    LogMessage($"[FlashAxHost.openURL] 不支持的URL: {url}");
                    return;
                }
                // AbsoluteUri gives the normalised form of the address, and UseShellExecute hands
                // it to the shell, which opens it with the default handler for that scheme.
                var processInfo = new ProcessStartInfo(new Uri(url).AbsoluteUri)
                {
                    UseShellExecute = true
                };
                Process.Start(processInfo);
                LogMessage($"[FlashAxHost.openURL] 成功打开URL: {url}");
            }
            catch (Exception ex)
            {
                LogMessage($"[FlashAxHost.openURL] 打开URL失败: {ex.Message}");
            }
        }

        /// <summary>
        /// 设置全局ExternalInterface处理器
        /// </summary>
        private void SetupGlobalExternalInterface()
        {
            try
            {
                var flashObj = GetFlashObject();
                if (flashObj == null)
                {
                    LogMessage("[SetupGlobalExternalInterface] Flash对象为null");
                    return;
                }

                LogMessage("[SetupGlobalExternalInterface] 开始设置全局ExternalInterface");

                // 在Flash中添加一个全局的处理器来处理ExternalInterface.call
                string flashScript = @"
                    try {
                        if (typeof ExternalInterface !== 'undefined') {
                            // 尝试直接在Flash中处理ExternalInterface.call
                            var originalCall = ExternalInterface.call;
                            ExternalInterface.call = function(methodName) {
                                try {
                                    trace('[Flash] ExternalInterface.call调用: ' + methodName);
                                    if (methodName === 'openURL' && arguments.length > 1) {
                                        var url = arguments[1];
                                        trace('[Flash] 准备打开URL: ' + url);
                                        // 使用fscommand作为备用方案
                                        fscommand('openURL', url);
                                        return true;
                                    }
                                    return originalCall.apply(this, arguments);
                                } catch (e) {
                                    trace('[Flash] ExternalInterface.call处理出错: ' + e.message);
                                    return false;
                                }
                            };
                            trace('[Flash] ExternalInterface.call重写完成');
                        } else {
                            trace('[Flash] ExternalInterface未定义');
                        }
                    } catch (e) {
                        trace('[Flash] 设置ExternalInterface出错: ' + e.message);
                    }
                ";

                // 通过CallFunction方法来执行Flash脚本
                try
                {
                    // The whole script text is passed as the single argument to the player's
                    // late-bound CallFunction; its exception is caught here so the
                    // external-variable step below still runs.
                    flashObj.GetType().InvokeMember("CallFunction",
                        BindingFlags.InvokeMethod, null, flashObj, new object[] { flashScript });
                    LogMessage("[SetupGlobalExternalInterface] 成功执行Flash代码设置");
                }
                catch (Exception ex)
                {
                    LogMessage($"[SetupGlobalExternalInterface] 执行Flash代码失败: {ex.Message}");
                }

                // 设置一个external变量，指向当前实例
                try
                {
                    // Requests a COM interface for FlashExternalInterface.Instance, then hands
                    // that instance to the player as a variable named external through late-bound
                    // SetVariable, in its own try block.
                    var external = FlashExternalInterface.Instance;
                    Marshal.GetComInterfaceForObject(external, typeof(FlashExternalInterface));
                    flashObj.GetType().InvokeMember("SetVariable",
                        BindingFlags.InvokeMethod, null, flashObj, new object[] { "external", external });
                    LogMessage("[SetupGlobalExternalInterface] 成功设置external变量");
                }
                catch (Exception ex)
                {
                    LogMessage($"[SetupGlobalExternalInterface] 设置external变量失败: {ex.Message}");
                }

                LogMessage("[SetupGlobalExternalInterface] 全局ExternalInterface设置完成");
            }
            catch (Exception ex)
            {
                LogMessage($"[SetupGlobalExternalInterface] 设置过程中出错: {ex.Message}");
            }
        }

        /// <summary>
        /// 调用Flash的JavaScript函数
        /// </summary>
        private void CallFunction(string script)
        {
            try
            {
                // Private late-bound wrapper around the player's CallFunction that also logs the
                // script text it sent.
                var flashObj = GetFlashObject();
                if (flashObj != null)
                {
                    flashObj.GetType().InvokeMember("CallFunction",
                        BindingFlags.InvokeMethod, null, flashObj, new object[] { script });
                    LogMessage($"执行 JavaScript: {script}");
                }
            }
            catch (Exception ex)
            {
                LogMessage($"执行 JavaScript 失败: {ex.Message}");
            }
        }

        /// <summary>
        /// The body is empty, so every message built at the call sites is discarded.
        /// </summary>
        private static void LogMessage(string message)
        {
            // 调试消息已禁用，保持界面清洁
        }
    }
}
