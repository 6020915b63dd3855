/*
 * Tests the Flash Player install wizard end to end, using a shell script named like the installer.
 * Each test clicks the install button inside Ui.Run and answers any message boxes. It then checks
 * the dialog result, the backup copy beside the installer, the copy in the temp folder and a
 * marker file the script touches. The constructor deletes the marker, the temp copy and the whole
 * Redistributables folder, so each test starts with no installer.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using Xunit;

namespace SXDWeiDuan.Tests
{
    /// <summary>
    /// 安装向导在程序目录的 Redistributables 中找安装程序；测试在那里放一个只写标记文件的脚本，结束时删除
    /// </summary>
    [Collection("App")]
    public class FlashPlayerInstallFormTests : IDisposable
    {
        private readonly string redistDir = Path.Combine(Application.StartupPath, "Redistributables");
        /// <summary>
        /// The wizard is expected to copy the installer here before starting it; AssertInstallerRan
        /// checks that the copy exists.
        /// </summary>
        private readonly string tempInstaller = Path.Combine(Path.GetTempPath(), "SXDWeiDuan", "flashplayerax_install_cn_web.exe");
        private readonly string marker;
        private readonly string mainInstaller;
        private readonly string backupInstaller;

        public FlashPlayerInstallFormTests(AppEnvironment env)
        {
            marker = Path.Combine(env.Root, "installer-ran");
            mainInstaller = Path.Combine(redistDir, "flashplayerax_install_cn_web.exe");
            backupInstaller = Path.Combine(redistDir, "flashplayerax_install_cn_web_backup.exe");
            Directory.CreateDirectory(env.Root);
            File.Delete(marker);
            File.Delete(tempInstaller);
            if (Directory.Exists(redistDir))
            {
                Directory.Delete(redistDir, true);
            }
        }

        /// <summary>
        /// Every test creates the folder, so there is one to delete after each test.
        /// </summary>
        public void Dispose() => Directory.Delete(redistDir, true);

        private void WriteInstaller(string path)
        {
            Directory.CreateDirectory(redistDir);
            // The script's only effect is touching the marker, and the single quotes keep the path
            // as one shell word.
            File.WriteAllText(path, $"#!/bin/sh\ntouch '{marker}'\n");
            // The script is marked executable so it can be started directly as a process.
            // WaitForExit makes sure the mode is set before install is clicked.
            Process.Start("chmod", $"+x \"{path}\"").WaitForExit();
        }

        /// <summary>点击"立即安装"，关闭途中的消息框并记下其标题；向导在消息框之后仍打开时取消它</summary>
        private DialogResult ClickInstall(List<string> messageBoxes)
        {
            var result = DialogResult.None;
            // The first time the wizard is offered, the install button is clicked. Later offers
            // cancel it only when it is the sole open form and two message boxes have been
            // recorded.
            var clicked = false;
            var seen = new HashSet<Form>();
            Ui.Run(() => result = FlashPlayerInstallForm.ShowDialog(), f =>
            {
                if (f is FlashPlayerInstallForm wizard)
                {
                    if (!clicked)
                    {
                        clicked = true;
                        wizard.Controls.OfType<Button>().Single(b => b.Text == "立即安装").PerformClick();
                    }
                    else if (Application.OpenForms.Count == 1 && messageBoxes.Count == 2)
                    {
                        // This is reached only in the failure case: with both error boxes closed
                        // and the wizard still open, Cancel ends ShowDialog so Ui.Run can return.
                        wizard.DialogResult = DialogResult.Cancel;
                    }
                }
                else
                {
                    if (seen.Add(f))
                    {
                        messageBoxes.Add(f.Text);
                    }
                    // Any other form is treated as a message box: its title is recorded once and
                    // it is accepted with OK.
                    f.DialogResult = DialogResult.OK;
                }
            });
            return result;
        }

        private void AssertInstallerRan()
        {
            // Polls up to 50 times at 100 ms, about 5 s, because the script runs as a separate
            // process and may finish after the dialog has closed.
            for (var i = 0; i < 50 && !File.Exists(marker); i++)
            {
                Thread.Sleep(100);
            }
            Assert.True(File.Exists(marker));
            Assert.True(File.Exists(tempInstaller));
        }

        [Fact]
        public void Install_CopiesToTemp_MakesBackup_StartsInstaller_AndClosesWithOk()
        {
            WriteInstaller(mainInstaller);
            Assert.Equal(DialogResult.OK, ClickInstall(new List<string>()));
            // A successful install leaves a backup copy next to the main installer.
            Assert.True(File.Exists(backupInstaller));
            AssertInstallerRan();
        }

        [Fact]
        public void Install_WithOnlyTheBackup_RestoresTheMainFile()
        {
            WriteInstaller(backupInstaller);
            Assert.Equal(DialogResult.OK, ClickInstall(new List<string>()));
            // With only the backup present, the main file is recreated with the backup's contents.
            Assert.Equal(File.ReadAllText(backupInstaller), File.ReadAllText(mainInstaller));
            AssertInstallerRan();
        }

        [Fact]
        public void Install_WithoutInstaller_ShowsErrors_AndStaysOpen()
        {
            // The folder exists but is empty, so both preparing the file and starting it fail.
            Directory.CreateDirectory(redistDir);
            var messageBoxes = new List<string>();
            Assert.Equal(DialogResult.Cancel, ClickInstall(messageBoxes));
            // Both error boxes must appear, in order: the preparation failure first, then the
            // start failure.
            Assert.Equal(new[] { "文件准备失败", "启动失败" }, messageBoxes);
            Assert.False(File.Exists(marker));
        }
    }
}
