/*
 * Hosts the Flash Player ActiveX control inside a WinForms control and wraps its properties and
 * methods. The constructor creates the COM object from its class ID and configures it in one of
 * two ways: as a docked child Control through reflection, or through the IShockwaveFlash dispatch
 * interface. Only after one of these succeeds is isFlashLoaded set. LoadMovie requires that flag,
 * records the full path for Reload and raises OnMovieLoaded or OnLoadError. Other calls go through
 * CallFlashMethod and SetFlashProperty, which bind by name at run time and swallow errors; Dispose
 * stops the movie and releases the COM object.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using System.Runtime.InteropServices;
using System.IO;

namespace SXDWeiDuan
{
    /// <summary>
    /// Flash控件封装类，用于播放SWF文件
    /// 使用Adobe Flash Player ActiveX控件
    /// </summary>
    public class FlashControl : Control
    {
        // Adobe Flash Player ActiveX控件的CLSID
        private static readonly Guid FLASH_CLSID = new Guid("d27cdb6e-ae6d-11cf-96b8-444553540000");
        
        // COM接口定义
        [ComImport]
        [Guid("D27CDB6C-AE6D-11CF-96B8-444553540000")]
        [InterfaceType(ComInterfaceType.InterfaceIsIDispatch)]
        public interface IShockwaveFlash
        {
            /// <summary>
            /// Members of the player's dispatch interface. Casting the created object to this type
            /// performs a QueryInterface for the GUID in the attribute and yields null if the
            /// object does not answer it.
            /// </summary>
            string Movie { get; set; }
            bool Playing { get; set; }
            int Quality { get; set; }
            string ScaleMode { get; set; }
            int AlignMode { get; set; }
            int BackgroundColor { get; set; }
            bool Loop { get; set; }
            string WMode { get; set; }
            string SAlign { get; set; }
            bool Menu { get; set; }
            string Base { get; set; }
            string Scale { get; set; }
            bool DeviceFont { get; set; }
            bool EmbedMovie { get; set; }
            string BGColor { get; set; }
            string SWRemote { get; set; }
            object FlashVars { get; set; }
            string AllowScriptAccess { get; set; }
            string MovieData { get; set; }
            
            void Play();
            void Stop();
            void Back();
            void Forward();
            void Rewind();
            void StopPlay();
            bool IsPlaying();
            int PercentLoaded();
            bool FrameLoaded(int frameNum);
            int FlashVersion();
            void LoadMovie(int layer, string url);
            void TGotoFrame(string target, int frameNum);
            void TGotoLabel(string target, string label);
            int TCurrentFrame(string target);
            string TCurrentLabel(string target);
            void TPlay(string target);
            void TStopPlay(string target);
            void SetVariable(string name, string value);
            string GetVariable(string name);
            void TSetProperty(string target, int property, string value);
            string TGetProperty(string target, int property);
            void TCallFrame(string target, int frameNum);
            void TCallLabel(string target, string label);
            void TSetPropertyNum(string target, int property, double value);
            double TGetPropertyNum(string target, int property);
            double TGetPropertyAsNumber(string target, int property);
            void Zoom(int factor);
            void Pan(int x, int y, int mode);
            void GotoFrame(int frameNum);
            bool IsLoaded();
        }

        /// <summary>
        /// Holds the created COM object. It is null before creation succeeds and after Dispose, and
        /// every wrapper call checks it for null.
        /// </summary>
        private object? flashObject;
        /// <summary>
        /// Set only when the created object was either a WinForms Control or castable to
        /// IShockwaveFlash. LoadMovie refuses to run while it is false.
        /// </summary>
        private bool isFlashLoaded = false;
        /// <summary>
        /// Full path of the last movie LoadMovie accepted, kept for Reload. It stays empty until a
        /// load gets past both checks.
        /// </summary>
        private string currentMoviePath = "";

        // 事件定义
        public event Action<string>? OnMovieLoaded;
        /// <summary>
        /// Raised from LoadMovie's catch after the error box is dismissed. OnMovieLoaded, by
        /// contrast, receives the path exactly as the caller passed it, not the resolved full path.
        /// </summary>
        public event Action<Exception>? OnLoadError;

        // 属性
        public bool IsFlashAvailable => isFlashLoaded;
        public string CurrentMovie => currentMoviePath;

        /// <summary>
        /// 记录调试日志
        /// </summary>
        private static void LogMessage(string message)
        {
            try
            {
                // Appends a timestamped line to flash_debug.log in a folder under the user's
                // roaming application data. The folder is created on each call if missing, and any
                // I/O failure is swallowed so logging never throws.
                var logDir = Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                    "ShenXianDaoWeiDuan");
                Directory.CreateDirectory(logDir);
                var logPath = Path.Combine(logDir, "flash_debug.log");
                File.AppendAllText(logPath, $"[{DateTime.Now}] FlashControl: {message}\n");
            }
            catch { }
        }

        public FlashControl()
        {
            // With UserPaint off, this control's own OnPaint drawing is not used, and the system
            // paints the window and its hosted child.
            this.SetStyle(ControlStyles.UserPaint, false);
            this.SetStyle(ControlStyles.AllPaintingInWmPaint, true);
            this.SetStyle(ControlStyles.DoubleBuffer, false);
            
            this.BackColor = Color.Black;
            // This is the default size until a parent docks or resizes the control. The player is
            // created right after, so a failure shows its error box during construction.
            this.Size = new Size(800, 600);
            
            // 创建Flash控件
            CreateFlashControl();
        }

        /// <summary>
        /// 创建Flash控件
        /// </summary>
        private void CreateFlashControl()
        {
            try
            {
                // A window handle is forced here because the constructor runs before the control
                // is placed on any form.
                if (!this.IsHandleCreated)
                {
                    this.CreateHandle();
                }

                // 获取Flash控件类型
                Type? flashType = Type.GetTypeFromCLSID(FLASH_CLSID);
                // A null type means the class ID could not be resolved. The throw below lands in
                // this method's catch, which logs the error and shows a message box instead of
                // propagating it.
                if (flashType != null)
                {
                    // Creating the instance starts the COM server. If that throws, control ends in
                    // the same catch.
                    flashObject = Activator.CreateInstance(flashType);

                    if (flashObject != null)
                    {
                        // If the object is a WinForms Control it is docked, added as a child and
                        // configured through reflection. Otherwise the typed interface is tried.
                        if (flashObject is Control flashControl)
                        {
                            // 设置Flash控件大小为父控件大小
                            flashControl.Dock = DockStyle.Fill;

                            // 设置背景色
                            flashControl.BackColor = Color.Black;

                            // 添加到控件集合中
                            this.Controls.Add(flashControl);

                            // 设置Flash属性
                            SetFlashProperty("WMode", "direct");
                            SetFlashProperty("Scale", "showall");
                            SetFlashProperty("SAlign", "middle");
                            SetFlashProperty("BGColor", "#000000");
                            // Quality is passed as an int. Each SetFlashProperty call ignores its
                            // own failure, so a rejected value stops neither the calls after it
                            // nor the isFlashLoaded flag below.
                            SetFlashProperty("Quality", 2);
                            SetFlashProperty("AllowScriptAccess", "always");
                            SetFlashProperty("Menu", false);
                            SetFlashProperty("Loop", false);

                            isFlashLoaded = true;
                            LogMessage("Flash 控件创建成功");
                        }
                        else
                        {
                            // Flash对象可能需要通过IDispatch接口访问
                            IShockwaveFlash? flash = flashObject as IShockwaveFlash;
                            // If the cast yields null, isFlashLoaded stays false and LoadMovie
                            // later refuses with InvalidOperationException.
                            if (flash != null)
                            {
                                // 设置Flash属性
                                flash.BGColor = "#000000";
                                flash.Quality = 2;
                                flash.Scale = "showall";
                                flash.Menu = false;
                                flash.Loop = false;

                                isFlashLoaded = true;
                                LogMessage("Flash COM对象创建成功");
                            }
                            else
                            {
                                LogMessage("Flash 对象类型不匹配");
                            }
                        }
                    }
                }
                else
                {
                    throw new Exception("无法获取 Flash Player 类型，可能未正确安装");
                }
            }
            catch (Exception ex)
            {
                LogMessage($"创建 Flash 控件失败: {ex.Message}");
                // The error is shown here and not rethrown, so callers get a constructed control
                // and must check IsFlashAvailable.
                MessageBox.Show($"创建 Flash 控件失败: {ex.Message}\n\n请确保 Flash Player 已正确安装和注册。", 
                              "Flash 控件错误", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// 加载SWF文件
        /// </summary>
        /// <param name="swfPath">SWF文件路径</param>
        public void LoadMovie(string swfPath)
        {
            try
            {
                // The file check comes before the initialization check, so a missing file is
                // reported even when the player failed to load.
                if (!File.Exists(swfPath))
                {
                    throw new FileNotFoundException($"SWF 文件不存在: {swfPath}");
                }

                if (!isFlashLoaded || flashObject == null)
                {
                    throw new InvalidOperationException("Flash 控件未正确初始化");
                }

                // 设置SWF文件路径
                string fullPath = Path.GetFullPath(swfPath);
                // The full path is stored before the movie is assigned, so Reload has it even if
                // the assignment below throws.
                currentMoviePath = fullPath;

                // 加载SWF文件
                IShockwaveFlash? flash = flashObject as IShockwaveFlash;
                // The typed interface is tried first. The reflection fallback swallows its errors,
                // so on that path OnMovieLoaded fires even when the object rejected the values.
                if (flash != null)
                {
                    flash.Movie = fullPath;
                    flash.Playing = true;
                }
                else
                {
                    SetFlashProperty("Movie", fullPath);
                    SetFlashProperty("Playing", true);
                }

                // 确保Flash控件可见
                this.Visible = true;
                
                // 强制刷新Flash控件
                this.Refresh();
                
                // 确保所有子控件都可见
                foreach (Control child in this.Controls)
                {
                    // Each child, which is the player when it was added as a Control, is made
                    // visible and repainted at once.
                    child.Visible = true;
                    child.Refresh();
                }

                // 触发事件
                OnMovieLoaded?.Invoke(swfPath);
            }
            catch (Exception ex)
            {
                // Every failure, including the two thrown above, first shows a modal box and then
                // raises OnLoadError; nothing is rethrown.
                string errorMsg = $"加载 SWF 文件失败: {ex.Message}";
                MessageBox.Show(errorMsg, "加载错误", MessageBoxButtons.OK, MessageBoxIcon.Error);
                
                // 触发错误事件
                OnLoadError?.Invoke(ex);
            }
        }

        /// <summary>
        /// 播放SWF
        /// </summary>
        public void Play()
        {
            CallFlashMethod("Play");
        }

        /// <summary>
        /// 停止播放
        /// </summary>
        public void Stop()
        {
            CallFlashMethod("Stop");
        }

        /// <summary>
        /// 倒带
        /// </summary>
        public void Rewind()
        {
            CallFlashMethod("Rewind");
        }

        /// <summary>
        /// 重新加载SWF
        /// </summary>
        public void Reload()
        {
            // Does nothing until a movie has been loaded. It then reassigns the stored full path
            // through reflection and calls the player's Play.
            if (!string.IsNullOrEmpty(currentMoviePath))
            {
                SetFlashProperty("Movie", currentMoviePath);
                Play();
            }
        }

        /// <summary>
        /// 是否在播放
        /// </summary>
        /// <returns>播放状态</returns>
        public bool IsPlaying()
        {
            try
            {
                object? result = CallFlashMethod("IsPlaying");
                // CallFlashMethod returns null on any failure, so a missing object, a failed call
                // and a non-bool result all read as not playing.
                return result is bool playing && playing;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// 获取加载进度
        /// </summary>
        /// <returns>加载百分比 (0-100)</returns>
        public int GetPercentLoaded()
        {
            try
            {
                object? result = CallFlashMethod("PercentLoaded");
                // Any non-int result, including the null returned on failure, gives 0.
                return result is int percent ? percent : 0;
            }
            catch
            {
                return 0;
            }
        }

        /// <summary>
        /// 设置Flash属性
        /// </summary>
        /// <param name="propertyName">属性名</param>
        /// <param name="value">属性值</param>
        private void SetFlashProperty(string propertyName, object value)
        {
            try
            {
                if (flashObject != null)
                {
                    // InvokeMember with SetProperty binds to the COM object by name at run time.
                    // Errors, such as a property the object does not expose, are dropped silently.
                    flashObject.GetType().InvokeMember(
                        propertyName,
                        System.Reflection.BindingFlags.SetProperty,
                        null,
                        flashObject,
                        new[] { value }
                    );
                }
            }
            catch (Exception)
            {
                // 忽略属性设置错误
            }
        }

        /// <summary>
        /// 调用Flash方法
        /// </summary>
        /// <param name="methodName">方法名</param>
        /// <param name="parameters">参数</param>
        /// <returns>返回值</returns>
        private object? CallFlashMethod(string methodName, params object[] parameters)
        {
            try
            {
                if (flashObject != null)
                {
                    // Returns the call's result or null. Null also covers a missing object and any
                    // exception, so callers cannot tell a null result from a failure.
                    return flashObject.GetType().InvokeMember(
                        methodName,
                        System.Reflection.BindingFlags.InvokeMethod,
                        null,
                        flashObject,
                        parameters
                    );
                }
            }
            catch (Exception)
            {
                // 忽略方法调用错误
            }
            return null;
        }

        /// <summary>
        /// 重写Dispose方法，确保Flash控件正确释放
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                try
                {
                    // 停止播放并释放Flash资源
                    if (flashObject != null)
                    {
                        // Stop is sent before the release, while the object is still usable.
                        // Errors from either step are swallowed so that base.Dispose always runs.
                        CallFlashMethod("Stop");
                        
                        // 释放COM对象
                        if (Marshal.IsComObject(flashObject))
                        {
                            // ReleaseComObject drops this wrapper's reference to the COM object.
                            // Clearing the field afterwards turns later wrapper calls into no-ops.
                            Marshal.ReleaseComObject(flashObject);
                        }
                        flashObject = null;
                    }
                }
                catch
                {
                    // 忽略释放时的错误
                }
            }
            
            base.Dispose(disposing);
        }

        /// <summary>
        /// 检查Flash Player是否已安装
        /// </summary>
        /// <returns>是否已安装</returns>
        public static bool IsFlashPlayerInstalled()
        {
            try
            {
                Type? flashType = Type.GetTypeFromCLSID(FLASH_CLSID);
                // Checks only that the class ID resolves to a type; no instance is created.
                return flashType != null;
            }
            catch
            {
                return false;
            }
        }
    }
}
