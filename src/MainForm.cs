/*
 * Main game window. On first show, and again on each refresh click, it loads the game SWF from the
 * per-user application data folder into a Flash host that fills the area below the title bar. The
 * host is created once and reused for later loads. If creating the host or loading the movie
 * throws, the error is logged, the host is removed and dropped, and the Flash Player install
 * dialog is shown modally over this window.
 */
using System;
using System.Drawing;
using System.IO;
using System.Windows.Forms;

namespace SXDWeiDuan
{
    /// <summary>
    /// 游戏主窗口：自定义标题栏 + Flash ActiveX 控件
    /// </summary>
    public class MainForm : CustomTitleBarForm
    {
        private FlashAxHost? flashHost;

        public MainForm()
        {
            this.Text = Lang.Get("app_title");
            this.Size = new Size(1280, 800);
            this.StartPosition = FormStartPosition.CenterScreen;
            this.BackColor = Color.Black;
        }

        protected override void OnShown(EventArgs e)
        {
            base.OnShown(e);
            // This runs after the base OnShown, so the window is already visible when a failed
            // load opens the installer dialog with it as owner.
            LoadGame();
        }

        protected override void RefreshButton_Click(object sender, EventArgs e)
        {
            LoadGame();
        }

        /// <summary>
        /// 创建 Flash 控件并加载游戏（SWF 位置与 VersionManager 保存的一致）
        /// </summary>
        private void LoadGame()
        {
            // The path is rebuilt on every load, and nothing here checks that the file exists
            // before it is handed to the host.
            var swfPath = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                "ShenXianDaoWeiDuan", "SWF", "game.swf");
            try
            {
                if (flashHost == null)
                {
                    flashHost = new FlashAxHost { Dock = DockStyle.Fill };
                    this.Controls.Add(flashHost);
                    flashHost.BringToFront(); // 填充标题栏以下的区域
                }
                Logger.Info($"{Lang.Get("log_swf_loading")}: {swfPath}", "FLASH");
                flashHost.LoadMovie(swfPath);
                Logger.Info(Lang.Get("log_swf_loaded"), "FLASH");
            }
            catch (Exception ex)
            {
                Logger.Error(Lang.Get("flash_init_failed"), ex, "FLASH");
                // Removing and clearing the failed host makes the next LoadGame build a new one
                // instead of reusing it.
                if (flashHost != null)
                {
                    this.Controls.Remove(flashHost);
                    flashHost = null;
                }
                FlashPlayerInstallForm.ShowDialog(this);
            }
        }
    }
}
