/*
 * A fixed-size modal dialog that offers to run a bundled Flash Player installer. When Install is
 * clicked, it first copies the installer from the program's Redistributables folder into a temp
 * folder, restoring the main file or its backup from the other where it can. It then launches the
 * first installer found in a fixed list, asking for elevation. After a one-second pause it closes
 * with DialogResult.OK; failures show message boxes and leave the dialog open. The static
 * ShowDialog builds, shows and disposes the form in one call.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using System.IO;
using System.Diagnostics;
using System.Threading.Tasks;

namespace SXDWeiDuan
{
    /// <summary>
    /// Flash Player 自动安装提示窗口
    /// </summary>
    public class FlashPlayerInstallForm : Form
    {
        private Button installButton;
        private Button cancelButton;
        private Label titleLabel;
        private Label messageLabel;
        private PictureBox iconPictureBox;
        private ProgressBar progressBar;
        private Label progressLabel;

        public FlashPlayerInstallForm()
        {
            // InitializeComponent sets up the window itself, and SetupUI then adds the controls at
            // fixed positions within the 450 by 220 client area.
            InitializeComponent();
            SetupUI();
        }

        private void InitializeComponent()
        {
            this.SuspendLayout();
            // 
            // FlashPlayerInstallForm
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 12F);
            this.AutoScaleMode = AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(450, 220);
            this.FormBorderStyle = FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.StartPosition = FormStartPosition.CenterParent;
            this.Text = "Flash Player 安装向导";
            this.ShowInTaskbar = false;
            this.BackColor = Color.White;
            this.ResumeLayout(false);
        }

        private void SetupUI()
        {
            // 标题标签
            titleLabel = new Label()
            {
                Text = "需要安装 Flash Player",
                Font = new Font("Microsoft YaHei", 14, FontStyle.Bold),
                ForeColor = Color.FromArgb(51, 51, 51),
                Size = new Size(400, 30),
                Location = new Point(70, 20),
                TextAlign = ContentAlignment.MiddleLeft
            };

            // 图标
            iconPictureBox = new PictureBox()
            {
                Size = new Size(48, 48),
                Location = new Point(16, 16),
                SizeMode = PictureBoxSizeMode.StretchImage,
                Image = SystemIcons.Information.ToBitmap()
            };

            // 消息标签
            messageLabel = new Label()
            {
                Text = "检测到您的系统中未安装 Flash Player ActiveX 控件。\n\n" +
                       "神仙道微端 需要 Flash Player 才能正常运行 SWF 文件。\n\n" +
                       "点击\"立即安装\"将自动运行 Flash Player 官方安装程序。",
                Font = new Font("Microsoft YaHei", 9),
                ForeColor = Color.FromArgb(68, 68, 68),
                Size = new Size(410, 90),
                Location = new Point(20, 60),
                TextAlign = ContentAlignment.TopLeft
            };

            // 进度条（默认隐藏）
            progressBar = new ProgressBar()
            {
                Size = new Size(410, 20),
                Location = new Point(20, 155),
                Style = ProgressBarStyle.Marquee,
                MarqueeAnimationSpeed = 30,
                Visible = false
            };

            // 进度标签
            progressLabel = new Label()
            {
                Text = "正在启动 Flash Player 安装程序...",
                Font = new Font("Microsoft YaHei", 8.25f),
                ForeColor = Color.FromArgb(68, 68, 68),
                Size = new Size(410, 16),
                Location = new Point(20, 180),
                TextAlign = ContentAlignment.MiddleLeft,
                Visible = false
            };

            // 安装按钮
            installButton = new Button()
            {
                Text = "立即安装",
                Font = new Font("Microsoft YaHei", 9),
                Size = new Size(100, 32),
                Location = new Point(240, 185),
                UseVisualStyleBackColor = true,
                FlatStyle = FlatStyle.System
            };
            // This handler is the only code that runs the installer; the cancel button needs no
            // handler because its DialogResult closes the dialog.
            installButton.Click += InstallButton_Click;

            // 取消按钮
            cancelButton = new Button()
            {
                Text = "取消",
                Font = new Font("Microsoft YaHei", 9),
                Size = new Size(80, 32),
                Location = new Point(350, 185),
                UseVisualStyleBackColor = true,
                DialogResult = DialogResult.Cancel,
                FlatStyle = FlatStyle.System
            };

            // 添加控件到窗体
            this.Controls.AddRange(new Control[] { 
                iconPictureBox, titleLabel, messageLabel, 
                progressBar, progressLabel, installButton, cancelButton 
            });

            // 设置接受和取消按钮
            this.CancelButton = cancelButton;
            // Esc triggers the cancel button, which closes the dialog with DialogResult.Cancel,
            // and Enter triggers the install handler.
            this.AcceptButton = installButton;
        }

        /// <summary>
        /// Declared async void so it can pause without blocking the UI. Every exception inside is
        /// caught by its own try, because one escaping an async void handler would not return to
        /// any caller.
        /// </summary>
        private async void InstallButton_Click(object sender, EventArgs e)
        {
            try
            {
                // 显示进度
                ShowProgress(true);

                // 准备安装程序
                EnsureInstallerExists();

                // 查找安装程序（优先级顺序）
                var tempPath = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "SXDWeiDuan");
                // Candidates in priority order. The temp copy made by EnsureInstallerExists comes
                // first, so it is normally the one launched.
                string[] possiblePaths = {
                    System.IO.Path.Combine(tempPath, "flashplayerax_install_cn_web.exe"), // 临时目录中的已提取文件（优先）
                    System.IO.Path.Combine(Application.StartupPath, "Redistributables", "flashplayerax_install_cn_web.exe"), // 主位置
                    System.IO.Path.Combine(Application.StartupPath, "Redistributables", "flashplayerax_install_cn_web_backup.exe"), // 备份位置
                    System.IO.Path.Combine(Application.StartupPath, "FlashPlayer", "flashplayerax_install_cn_web.exe") // 备用位置
                };
                
                string installerPath = null;
                // The first path that exists is used; later entries are checked only if the
                // earlier ones are missing.
                foreach (var path in possiblePaths)
                {
                    if (System.IO.File.Exists(path))
                    {
                        installerPath = path;
                        break;
                    }
                }

                if (installerPath != null)
                {
                    // 启动安装程序
                    progressLabel.Text = "正在启动 Flash Player 安装程序...";
                    
                    // The runas verb with shell execute asks Windows for elevation. If the user
                    // declines, Process.Start throws and the catch below reports it.
                    var processInfo = new ProcessStartInfo
                    {
                        FileName = installerPath,
                        UseShellExecute = true,
                        Verb = "runas" // 请求管理员权限
                    };

                    // The installer is started and not waited on, so the dialog confirms only the
                    // launch, not that installation finished.
                    Process.Start(processInfo);
                    
                    progressLabel.Text = "Flash Player 安装程序已启动，请按照向导完成安装...";
                    
                    // 等待一小段时间让用户看到反馈
                    await Task.Delay(1000);
                    
                    // 关闭对话框并返回成功
                    this.DialogResult = DialogResult.OK;
                    // The OK set just before closing is what ShowDialog returns to the caller.
                    this.Close();
                }
                else
                {
                    // Hiding the progress re-enables both buttons so the user can retry or cancel.
                    ShowProgress(false);
                    MessageBox.Show(
                        "未找到 Flash Player 安装程序文件。\n\n" +
                        "请手动下载并安装 Flash Player：\n" +
                        "https://www.adobe.com/go/getflashplayer",
                        "找不到安装程序",
                        MessageBoxButtons.OK,
                        MessageBoxIcon.Warning);
                }
            }
            catch (Exception ex)
            {
                // When EnsureInstallerExists fails, it has already shown its own box and rethrown,
                // so the user sees this second box as well.
                ShowProgress(false);
                MessageBox.Show(
                    $"启动 Flash Player 安装程序时出错：\n\n{ex.Message}\n\n" +
                    "请尝试手动安装 Flash Player。",
                    "启动失败",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// Shows or hides the marquee and status line together and disables both buttons while they
        /// are shown.
        /// </summary>
        private void ShowProgress(bool show)
        {
            progressBar.Visible = show;
            progressLabel.Visible = show;
            installButton.Enabled = !show;
            cancelButton.Enabled = !show;
        }

        /// <summary>
        /// 确保安装程序文件存在，包括检查备份
        /// </summary>
        private void EnsureInstallerExists()
        {
            try
            {
                // Paths are built from the executable folder and from a SXDWeiDuan folder under
                // the user temp directory, matching the candidate list in InstallButton_Click.
                var redistDir = System.IO.Path.Combine(Application.StartupPath, "Redistributables");
                var mainInstaller = System.IO.Path.Combine(redistDir, "flashplayerax_install_cn_web.exe");
                var backupInstaller = System.IO.Path.Combine(redistDir, "flashplayerax_install_cn_web_backup.exe");
                var tempPath = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "SXDWeiDuan");
                var tempInstaller = System.IO.Path.Combine(tempPath, "flashplayerax_install_cn_web.exe");

                // 确保临时目录存在
                System.IO.Directory.CreateDirectory(tempPath);

                // 检查主安装程序是否存在
                if (System.IO.File.Exists(mainInstaller))
                {
                    // 复制到临时目录
                    System.IO.File.Copy(mainInstaller, tempInstaller, true);
                    // The copy above overwrites any older temp file, so the launched installer
                    // matches the current main file.
                    progressLabel.Text = "已准备Flash Player安装程序...";
                    
                    // 创建备份
                    if (!System.IO.File.Exists(backupInstaller))
                    {
                        try
                        {
                            // Only UnauthorizedAccessException is tolerated here. Any other I/O
                            // error reaches the outer catch and aborts the install.
                            System.IO.File.Copy(mainInstaller, backupInstaller, true);
                            progressLabel.Text = "已创建Flash Player安装程序备份...";
                        }
                        catch (UnauthorizedAccessException)
                        {
                            // 无权限创建备份，但继续使用已提取的文件
                            progressLabel.Text = "已准备Flash Player安装程序（无权限创建备份）...";
                        }
                    }
                }
                else if (System.IO.File.Exists(backupInstaller))
                {
                    // 从备份恢复
                    System.IO.File.Copy(backupInstaller, tempInstaller, true);
                    progressLabel.Text = "已从备份准备Flash Player安装程序...";
                    
                    // 同时恢复主文件
                    try
                    {
                        // This restores the main file from the backup. A missing permission only
                        // changes the status text, and the temp copy made above is still used.
                        System.IO.File.Copy(backupInstaller, mainInstaller, true);
                        progressLabel.Text = "已从备份恢复Flash Player安装程序...";
                    }
                    catch (UnauthorizedAccessException)
                    {
                        // 无权限恢复主文件，但继续使用备份文件
                        progressLabel.Text = "已从备份准备Flash Player安装程序（无权限恢复原文件）...";
                    }
                }
                else
                {
                    // With neither file present the method throws, so the install handler never
                    // reaches its search.
                    throw new FileNotFoundException("Flash Player安装程序文件丢失！请重新安装神仙道微端。");
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show(
                    $"准备Flash Player安装程序时出错：\n\n{ex.Message}\n\n" +
                    "请尝试以管理员身份运行神仙道微端，或重新安装程序。",
                    "文件准备失败",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Error);
                // throw; keeps the original exception and stack and passes it to
                // InstallButton_Click's catch after this box is dismissed.
                throw;
            }
        }

        /// <summary>
        /// 显示安装提示窗口
        /// </summary>
        /// <param name="owner">父窗口</param>
        /// <returns>用户选择结果</returns>
        public static DialogResult ShowDialog(IWin32Window owner = null)
        {
            using (var form = new FlashPlayerInstallForm())
            {
                // The cast to Form calls the instance ShowDialog rather than this static method of
                // the same name. The using block disposes the form once the modal loop ends.
                return owner != null ? ((Form)form).ShowDialog(owner) : ((Form)form).ShowDialog();
            }
        }
    }
}
