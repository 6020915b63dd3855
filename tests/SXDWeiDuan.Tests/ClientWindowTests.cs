/*
 * UI tests for the client's windows, run in the App collection so the temporary data folder and
 * local port settings are in place. They drive real forms through the Ui helpers. They cover the
 * full startup through Program.Main, the main window's fallback to the Flash installer when no
 * Flash is present, the title bar buttons, icon loading, and the loading window's dot animation
 * and key handling. Dialogs are answered from the callback that Ui.Run hands each open form on
 * every tick.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Xunit;

namespace SXDWeiDuan.Tests
{
    [Collection("App")]
    public class ClientWindowTests
    {
        private readonly AppEnvironment env;

        public ClientWindowTests(AppEnvironment env) => this.env = env;

        [Fact]
        public void Main_ChecksVersion_ThenRunsMainWindow_WhichOffersTheInstaller()
        {
            // Dialogs are recorded in the order they are handled. Forms are offered on every tick,
            // so an entry can repeat, and the assertion removes the repeats.
            var seen = new List<string>();
            var aloneTicks = 0; // Mono 下模态对话框刚结束就关闭主窗口，Application.Run 不会返回
            Ui.Run(Program.Main, f =>
            {
                if (f is FlashPlayerInstallForm)
                {
                    seen.Add("installer");
                    // Cancelling the installer lets LoadGame return while the main window stays
                    // open.
                    f.DialogResult = DialogResult.Cancel;
                }
                else if (f is MainForm && Application.OpenForms.Count == 1 && ++aloneTicks > 2) // 加载窗口已关闭
                {
                    // The main window is closed only after it has been the sole open form for more
                    // than two ticks, which is about 300 ms at the 100 ms timer interval.
                    seen.Add(f.Text);
                    f.Close();
                }
            });

            // Distinct collapses repeats from later ticks; the order must still be the installer
            // first, then the main window's title.
            Assert.Equal(new[] { "installer", "神仙道" }, seen.Distinct());
            var log = env.ReadLog("debug");
            // No server listens on the test port, so startup logs the network failure and goes on
            // with the local file.
            Assert.Contains("RELEASE环境启动", log);
            Assert.Contains("网络访问失败，直接加载本地文件", log);
        }

        [Fact]
        public void MainWindow_WithoutFlash_LogsOffersInstallerStaysOpen_AndRefreshTriesAgain()
        {
            var offers = new HashSet<Form>();
            // The form is created outside Ui.Run but shown inside it, so the timer offers both the
            // form and each installer dialog.
            var form = new MainForm();
            Ui.Run(() =>
            {
                form.Show();
                Ui.Pump(300);
                // This presses the first title bar button, refresh, which runs LoadGame again.
                // Without Flash that offers the installer a second time.
                form.Controls.OfType<Panel>().Single().Controls.OfType<Button>().First().PerformClick();
                Ui.Pump(300);
            }, f =>
            {
                // The set answers each installer dialog once even though it is offered on every
                // tick. Two distinct dialogs mean two load attempts.
                if (f is FlashPlayerInstallForm && offers.Add(f))
                {
                    f.DialogResult = DialogResult.Cancel;
                }
            });

            Assert.Equal(2, offers.Count);
            Assert.True(form.Visible);
            // Each failed load removes its Flash host, so none remains after both attempts.
            Assert.Empty(form.Controls.OfType<FlashAxHost>());
            Assert.Contains(Lang.Get("flash_init_failed"), env.ReadLog("error"));
            form.Close();
        }

        [Fact]
        public void TitleBar_ShowsTitle_TogglesMaximize_Minimizes_AndCloses()
        {
            var form = new MainForm();
            var bar = form.Controls.OfType<Panel>().Single();
            var title = bar.Controls.OfType<Label>().Single();
            var buttons = bar.Controls.OfType<Button>().ToList(); // 刷新、最小化、最大化、关闭
            Assert.Equal("神仙道", title.Text);

            // The form is never shown here, so events are raised through reflection.
            Ui.Raise(buttons[2], "OnClick", EventArgs.Empty);
            Assert.Equal(FormWindowState.Maximized, form.WindowState);
            Assert.Equal("❐", buttons[2].Text);
            // A left double click on the title label restores a maximized window and resets the
            // maximize glyph.
            Ui.Raise(title, "OnMouseDoubleClick", new MouseEventArgs(MouseButtons.Left, 2, 0, 0, 0));
            Assert.Equal(FormWindowState.Normal, form.WindowState);
            Assert.Equal("□", buttons[2].Text);

            Ui.Raise(buttons[1], "OnClick", EventArgs.Empty);
            Assert.Equal(FormWindowState.Minimized, form.WindowState);
            Ui.Raise(buttons[3], "OnClick", EventArgs.Empty);
            Assert.True(form.IsDisposed);
        }

        [Fact]
        public void SetIconFromFile_SetsIcon_AndLeavesItForMissingOrBadFile()
        {
            var form = new MainForm();
            var before = form.Icon;
            Directory.CreateDirectory(env.Root);
            var bad = Path.Combine(env.Root, "bad.ico");
            File.WriteAllText(bad, "不是图标");
            // A missing path and a text file that is not an icon must both leave the existing Icon
            // object in place.
            form.SetIconFromFile(Path.Combine(env.Root, "missing.ico"));
            form.SetIconFromFile(bad);
            Assert.Same(before, form.Icon);

            var good = Path.Combine(env.Root, "good.ico");
            using (var stream = File.Create(good))
            {
                // A real icon from the system set gives the success path valid data.
                SystemIcons.Information.Save(stream);
            }
            form.SetIconFromFile(good);
            Assert.NotSame(before, form.Icon);
            // A valid icon is also shown in the title bar's picture box.
            Assert.NotNull(form.Controls.OfType<Panel>().Single().Controls.OfType<PictureBox>().Single().Image);
            form.Dispose();
        }

        /// <summary>
        /// The subclass exists only to reach the protected ProcessCmdKey. An empty Message is
        /// enough because the key combination travels in the keys argument.
        /// </summary>
        private class KeyProbeForm : LoadingForm
        {
            public bool Press(Keys keys)
            {
                var message = new Message();
                return ProcessCmdKey(ref message, keys);
            }
        }

        [Fact]
        public void LoadingForm_AnimatesDots_TakesNewMessage_AndSwallowsAltF4()
        {
            var form = new KeyProbeForm();
            var label = form.Controls.OfType<Label>().Single();
            Assert.Equal("加载微端中", label.Text);

            var texts = new HashSet<string>();
            form.Show();
            // The label is sampled on every pump round for 2.3 s. Superset then requires every
            // sampled text to be one of the four dot stages; it does not require each stage to
            // have been seen.
            Ui.Pump(2300, () => texts.Add(label.Text));
            Assert.Superset(new HashSet<string> { "加载微端中.", "加载微端中..", "加载微端中...", "加载微端中" }, texts);

            form.UpdateMessage("正在检查版本...");
            Ui.Pump(700);
            // StartsWith allows for dots the animation may already have appended to the new
            // message.
            Assert.StartsWith("正在检查版本...", label.Text);

            // True means the form consumed Alt+F4 and stays open; Alt+F5 is not consumed.
            Assert.True(form.Press(Keys.Alt | Keys.F4));
            Assert.False(form.Press(Keys.Alt | Keys.F5));
            Assert.True(form.Visible);
            form.Close();
        }
    }
}
