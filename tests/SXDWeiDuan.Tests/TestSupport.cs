/*
 * Shared test infrastructure. AppEnvironment is the fixture for the App collection: it points the
 * per-user data folder at a fresh temp root, sends every server URL to a free loopback port, and
 * removes the root at the end. Ui runs code while a timer hands each open form to a callback; it
 * also pumps messages and raises protected control events. VersionServer is a small HTTP server on
 * that port that serves a map of paths to text and records the paths requested.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Xunit;

namespace SXDWeiDuan.Tests
{
    /// <summary>
    /// 所有测试共用的环境：AppData 指向临时目录，服务器地址指向本机端口（在程序读取之前设置）
    /// </summary>
    public sealed class AppEnvironment : IDisposable
    {
        /// <summary>
        /// A GUID-named folder, so separate runs don't share data.
        /// </summary>
        public string Root { get; } = Path.Combine(Path.GetTempPath(), "sxd-tests-" + Guid.NewGuid().ToString("N"));
        public int Port { get; }

        public AppEnvironment()
        {
            // Mono 下 ApplicationData 取自 XDG_CONFIG_HOME
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Root);
            // Binding to port 0 lets the system pick a free port. The listener stops at once, so
            // tests without a VersionServer find the port closed and see a network failure.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            Port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            var url = $"http://127.0.0.1:{Port}/";
            Environment.SetEnvironmentVariable("SXD_VERSION_API_URL", url + "get_version_data.php");
            // {0} stays in the template for the version, so version 2.0 is fetched from
            // /load/2.0/game/app/game.swf.
            Environment.SetEnvironmentVariable("SXD_DOWNLOAD_URL_TEMPLATE", url + "load/{0}/game/app/game.swf");
            Environment.SetEnvironmentVariable("SXD_TEST_SWF_URL", url + "trunk/client/app/game.swf");
        }

        /// <summary>
        /// Resolved from ApplicationData on every access, which with the variable set above lies
        /// inside Root.
        /// </summary>
        public string DataDir => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "ShenXianDaoWeiDuan");

        /// <summary>
        /// Reads today's log, for example "error" followed by an underscore and the date in
        /// yyyy-MM-dd form, with a .log extension.
        /// </summary>
        public string ReadLog(string prefix) =>
            File.ReadAllText(Path.Combine(Logger.GetLogDirectory(), $"{prefix}_{DateTime.Now:yyyy-MM-dd}.log"));

        public void Dispose()
        {
            // Only IOException is swallowed here; any other exception still propagates.
            try { Directory.Delete(Root, true); } catch (IOException) { }
        }
    }

    /// <summary>
    /// Ties the fixture to the App collection: one AppEnvironment is shared by every class marked
    /// with it, and those classes don't run in parallel with each other.
    /// </summary>
    [CollectionDefinition("App")]
    public class AppCollection : ICollectionFixture<AppEnvironment> { }

    /// <summary>
    /// 界面测试辅助：消息循环中定时把打开的窗体交给 onForm（由测试关闭对话框）；超时后关闭全部窗体，测试不会挂起
    /// </summary>
    public static class Ui
    {
        public static void Run(Action action, Action<Form> onForm, int timeoutMs = 20000)
        {
            // The deadline is fixed once. After it passes, each tick aborts and closes the open
            // forms instead of offering them.
            var end = DateTime.Now.AddMilliseconds(timeoutMs);
            using (var timer = new System.Windows.Forms.Timer { Interval = 100 })
            {
                // A Windows Forms timer ticks on the UI thread, including inside modal dialog
                // loops, so dialogs opened by action are still seen.
                timer.Tick += (s, e) =>
                {
                    // Copied to a list because closing forms changes OpenForms, and reversed so
                    // the most recently opened form is handled first.
                    foreach (var form in Application.OpenForms.Cast<Form>().Reverse().ToList())
                    {
                        // BeginInvoke needs a handle, so forms without one, or already disposed,
                        // are skipped.
                        if (form.IsDisposed || !form.IsHandleCreated)
                        {
                            continue;
                        }
                        if (DateTime.Now < end)
                        {
                            // 在消息循环中处理，而不是在 Tick 之内（其中弹出的模态框会阻塞计时器）
                            form.BeginInvoke(onForm, form);
                            continue;
                        }
                        // Setting DialogResult on a modal dialog closes it and ends its
                        // ShowDialog, so a stuck test still finishes.
                        form.DialogResult = DialogResult.Abort;
                        form.Close();
                    }
                };
                timer.Start();
                // action runs synchronously; the timer fires only while a message loop it starts
                // is running, and the timer is disposed when action returns.
                action();
            }
        }

        /// <summary>
        /// Handles pending messages about every 20 ms until the time is up, calling each after
        /// every round; 300 ms gives roughly 15 rounds.
        /// </summary>
        public static void Pump(int ms, Action? each = null)
        {
            var end = DateTime.Now.AddMilliseconds(ms);
            while (DateTime.Now < end)
            {
                Application.DoEvents();
                each?.Invoke();
                Thread.Sleep(20);
            }
        }

        /// <summary>触发控件的受保护事件方法（窗体未显示时 PerformClick 不生效）</summary>
        public static void Raise(Control control, string method, EventArgs e) =>
            typeof(Control).GetMethod(method, BindingFlags.Instance | BindingFlags.NonPublic).Invoke(control, new object[] { e });
    }

    /// <summary>
    /// 测试自己在 127.0.0.1 上运行的版本服务器和 CDN：Files 中的路径返回其内容，其余 404
    /// </summary>
    public sealed class VersionServer : IDisposable
    {
        private readonly HttpListener listener = new HttpListener();
        public Dictionary<string, string> Files { get; } = new Dictionary<string, string>();
        /// <summary>
        /// Paths in arrival order, added under a lock from the background task.
        /// </summary>
        public List<string> Requests { get; } = new List<string>();

        public VersionServer(int port)
        {
            listener.Prefixes.Add($"http://127.0.0.1:{port}/");
            listener.Start();
            // Requests are handled one at a time on a background task. Closing the listener makes
            // GetContext throw, which ends the loop.
            Task.Run(() =>
            {
                while (true)
                {
                    HttpListenerContext context;
                    try { context = listener.GetContext(); } catch (Exception) { return; }
                    var path = context.Request.Url.AbsolutePath;
                    lock (Requests) Requests.Add(path);
                    // Tests fill Files in the object initializer, after the listener has started
                    // but before the code under test sends any request.
                    if (Files.TryGetValue(path, out var body))
                    {
                        var bytes = Encoding.UTF8.GetBytes(body);
                        context.Response.OutputStream.Write(bytes, 0, bytes.Length);
                    }
                    else
                    {
                        // Unknown paths get an empty 404 response, which the failed-download test
                        // relies on.
                        context.Response.StatusCode = 404;
                    }
                    context.Response.Close();
                }
            });
        }

        /// <summary>
        /// Closing the listener frees the port for the next test's server and ends the background
        /// loop.
        /// </summary>
        public void Dispose() => listener.Close();
    }
}
