/*
 * Turns a Windows Forms window into a borderless form that draws its own dark title bar. The
 * constructor first strips the native frame, then builds a 40-pixel docked panel holding an icon,
 * a title label and four flat buttons. Pressing the mouse on the panel or label hands the drag to
 * Windows as if the native caption were pressed. Double-click and the maximize button share one
 * toggle, while the other buttons minimize, close or call an overridable refresh. The hiding Text
 * and Icon properties keep the label and picture box in step with the form's own values, and
 * OnLoad resyncs the label once more.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using System.Runtime.InteropServices;

namespace SXDWeiDuan
{
    /// <summary>
    /// 带自定义标题栏的无边框窗体基类
    /// </summary>
    public class CustomTitleBarForm : Form
    {
        #region Windows API
        [DllImport("user32.dll")]
        private static extern int ReleaseCapture();

        [DllImport("user32.dll")]
        private static extern int SendMessage(IntPtr hWnd, int wMsg, int wParam, int lParam);

        private const int WM_NCLBUTTONDOWN = 0xA1;
        private const int HT_CAPTION = 0x2;
        #endregion

        #region 控件定义
        private Panel titleBarPanel;
        private Label titleLabel;
        private Button minimizeButton;
        private Button maximizeButton;
        private Button closeButton;
        private Button refreshButton;
        private PictureBox iconPictureBox;
        #endregion

        public CustomTitleBarForm()
        {
            InitializeCustomForm();
            // Builds the title bar after the native frame is removed; the label takes whatever
            // Text holds at this moment, and OnLoad refreshes it later.
            CreateTitleBar();
        }

        private void InitializeCustomForm()
        {
            // 设置无边框窗体
            this.FormBorderStyle = FormBorderStyle.None;
            this.DoubleBuffered = true;

            // 添加窗口边框
            this.Padding = new Padding(1);

            // 设置窗体最小尺寸
            this.MinimumSize = new Size(400, 300);
        }

        private void CreateTitleBar()
        {
            // 创建标题栏面板
            titleBarPanel = new Panel();
            titleBarPanel.Height = 40;
            titleBarPanel.Dock = DockStyle.Top;
            titleBarPanel.BackColor = Color.FromArgb(45, 45, 48); // 深灰色
            titleBarPanel.Padding = new Padding(0);
            titleBarPanel.Margin = new Padding(0);

            // 创建图标
            iconPictureBox = new PictureBox();
            iconPictureBox.Size = new Size(20, 20);
            iconPictureBox.SizeMode = PictureBoxSizeMode.Zoom;
            iconPictureBox.BackColor = Color.Transparent;
            // The 40-pixel panel height is what vertically centres this 20-pixel icon placed at y
            // = 10 (10 + 20 + 10 = 40).
            iconPictureBox.Location = new Point(8, 10);
            iconPictureBox.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left;

            // 创建标题文本
            titleLabel = new Label();
            // Copies the form's text at construction time; the Text setter and OnLoad keep it
            // current afterwards.
            titleLabel.Text = this.Text;
            titleLabel.Dock = DockStyle.Fill;
            titleLabel.ForeColor = Color.White;
            titleLabel.BackColor = Color.Transparent;
            titleLabel.Font = new Font("Microsoft YaHei", 9F, FontStyle.Regular);
            titleLabel.TextAlign = ContentAlignment.MiddleLeft;
            // The 35-pixel left padding pushes the text past the icon, which spans x = 8 to 28.
            titleLabel.Padding = new Padding(35, 0, 0, 0); // 为图标留出空间

            // 创建窗口控制按钮
            refreshButton = CreateSystemButton("🔄", Color.FromArgb(60, 60, 60), "刷新游戏");
            minimizeButton = CreateSystemButton("➖", Color.FromArgb(60, 60, 60), "最小化");
            maximizeButton = CreateSystemButton("⬜", Color.FromArgb(60, 60, 60), "最大化");
            // The second argument is the hover colour, so the close button turns red on hover
            // while the other three turn mid-grey.
            closeButton = CreateSystemButton("❌", Color.FromArgb(232, 17, 35), "关闭");

            // 设置按钮到最右侧，不重叠
            refreshButton.Dock = DockStyle.Right;
            minimizeButton.Dock = DockStyle.Right;
            maximizeButton.Dock = DockStyle.Right;
            closeButton.Dock = DockStyle.Right;
            refreshButton.Width = 46;
            minimizeButton.Width = 46;
            maximizeButton.Width = 46;
            closeButton.Width = 46;

            // 添加鼠标事件用于拖动窗体
            BindTitleBarEvents();

            // 将控件添加到标题栏
            titleBarPanel.Controls.Add(iconPictureBox);
            // Dock layout is processed from the last control in the collection to the first, so
            // closeButton, added last, takes the right edge, then maximize, minimize and refresh
            // stack leftwards, and the Fill label, added second, gets the space that remains.
            titleBarPanel.Controls.Add(titleLabel);
            titleBarPanel.Controls.Add(refreshButton);
            titleBarPanel.Controls.Add(minimizeButton);
            titleBarPanel.Controls.Add(maximizeButton);
            titleBarPanel.Controls.Add(closeButton);

            // 将标题栏添加到窗体
            this.Controls.Add(titleBarPanel);

            // 确保标题栏在最顶层
            titleBarPanel.BringToFront();
        }

        /// <summary>
        /// Builds a flat, borderless button in the title bar's base colour and wires its own hover
        /// and press feedback, all derived from hoverColor, so callers choose only that one colour.
        /// </summary>
        private Button CreateSystemButton(string text, Color hoverColor, string tooltipText = "")
        {
            var button = new Button();
            button.Text = text;
            button.FlatStyle = FlatStyle.Flat;
            button.FlatAppearance.BorderSize = 0;
            button.BackColor = Color.FromArgb(45, 45, 48);
            button.ForeColor = Color.White;
            button.Font = new Font("Segoe UI Symbol", 12F, FontStyle.Regular);
            button.Cursor = Cursors.Hand;
            button.Margin = new Padding(0);
            button.Padding = new Padding(0);
            button.TextAlign = ContentAlignment.MiddleCenter;
            button.UseVisualStyleBackColor = false;

            // 添加工具提示
            if (!string.IsNullOrEmpty(tooltipText))
            {
                // Each button gets its own ToolTip instance; an empty or null tooltipText skips it
                // entirely.
                var tooltip = new ToolTip();
                tooltip.SetToolTip(button, tooltipText);
            }

            // 添加悬停效果
            button.MouseEnter += (s, e) =>
            {
                button.BackColor = hoverColor;
                button.ForeColor = Color.White;
                button.FlatAppearance.BorderSize = 1;
                button.FlatAppearance.BorderColor = Color.FromArgb(100, 100, 100);
            };

            button.MouseLeave += (s, e) =>
            {
                // Restores the title bar's base colour (45, 45, 48) and drops the one-pixel border
                // shown on hover.
                button.BackColor = Color.FromArgb(45, 45, 48);
                button.ForeColor = Color.White;
                button.FlatAppearance.BorderSize = 0;
            };

            // 添加点击效果
            button.MouseDown += (s, e) =>
            {
                if (e.Button == MouseButtons.Left)
                {
                    // Darkens each channel by 30 and clamps at 0: the grey (60, 60, 60) becomes
                    // (30, 30, 30), and the red (232, 17, 35) becomes (202, 0, 5).
                    var pressedColor = Color.FromArgb(
                        Math.Max(0, hoverColor.R - 30),
                        Math.Max(0, hoverColor.G - 30),
                        Math.Max(0, hoverColor.B - 30)
                    );
                    button.BackColor = pressedColor;
                }
            };

            button.MouseUp += (s, e) =>
            {
                // Returns to the hover colour rather than the base colour, since the pointer is
                // normally still over the button on release; MouseLeave restores the base.
                button.BackColor = hoverColor;
            };

            return button;
        }

        /// <summary>
        /// Drag and double-click are bound to both the panel and the label, because the Fill label
        /// covers most of the panel and receives those mouse events itself.
        /// </summary>
        private void BindTitleBarEvents()
        {
            // 鼠标事件 - 拖动窗体
            titleBarPanel.MouseDown += TitleBar_MouseDown;
            titleLabel.MouseDown += TitleBar_MouseDown;

            // 双击最大化/还原
            titleBarPanel.MouseDoubleClick += TitleBar_MouseDoubleClick;
            titleLabel.MouseDoubleClick += TitleBar_MouseDoubleClick;

            // 窗口控制按钮事件
            minimizeButton.Click += MinimizeButton_Click;
            maximizeButton.Click += MaximizeButton_Click;
            closeButton.Click += CloseButton_Click;
            refreshButton.Click += RefreshButton_Click;
        }

        private void TitleBar_MouseDown(object sender, MouseEventArgs e)
        {
            if (e.Button == MouseButtons.Left)
            {
                // Releasing the capture the control took on mouse-down, then posting a non-client
                // left-button-down with HT_CAPTION, lets Windows run its usual caption drag loop,
                // so the borderless form moves as if its native title bar were dragged.
                ReleaseCapture();
                SendMessage(this.Handle, WM_NCLBUTTONDOWN, HT_CAPTION, 0);
            }
        }

        private void TitleBar_MouseDoubleClick(object sender, MouseEventArgs e)
        {
            if (e.Button == MouseButtons.Left)
            {
                ToggleMaximize();
            }
        }

        private void MinimizeButton_Click(object sender, EventArgs e)
        {
            this.WindowState = FormWindowState.Minimized;
        }

        private void MaximizeButton_Click(object sender, EventArgs e)
        {
            ToggleMaximize();
        }

        private void CloseButton_Click(object sender, EventArgs e)
        {
            this.Close();
        }

        /// <summary>
        /// Protected and virtual so a derived form can replace what the refresh button does; this
        /// default only repaints the form.
        /// </summary>
        protected virtual void RefreshButton_Click(object sender, EventArgs e)
        {
            // 默认实现：刷新窗体
            this.Refresh();
        }

        /// <summary>
        /// Flips between Maximized and Normal and swaps the maximize button's glyph to match the
        /// new state.
        /// </summary>
        private void ToggleMaximize()
        {
            if (this.WindowState == FormWindowState.Maximized)
            {
                this.WindowState = FormWindowState.Normal;
                maximizeButton.Text = "□";
            }
            else
            {
                this.WindowState = FormWindowState.Maximized;
                maximizeButton.Text = "❐";
            }
        }

        // 设置标题文本
        public new string Text
        {
            // Hides Form.Text with new, so only assignments made through this type or a subclass
            // reach the label; the null check covers any call before CreateTitleBar has built it.
            get => base.Text;
            set
            {
                base.Text = value;
                if (titleLabel != null)
                {
                    titleLabel.Text = value;
                }
            }
        }

        // 设置窗体图标
        public new Icon Icon
        {
            get => base.Icon;
            set
            {
                // A null value still goes to the base property, but the picture box is updated
                // only for non-null icons, using ToBitmap for display.
                base.Icon = value;
                if (iconPictureBox != null && value != null)
                {
                    iconPictureBox.Image = value.ToBitmap();
                }
            }
        }

        /// <summary>
        /// 从文件加载图标
        /// </summary>
        /// <param name="iconPath">图标文件路径</param>
        public void SetIconFromFile(string iconPath)
        {
            try
            {
                // A missing file does nothing, and an unreadable one is swallowed by the catch, so
                // the current icon stays in both cases.
                if (System.IO.File.Exists(iconPath))
                {
                    var icon = new Icon(iconPath);
                    // Assigns through the hiding Icon property so the title bar's picture box is
                    // updated as well.
                    this.Icon = icon;
                }
            }
            catch (Exception)
            {
                // 图标文件格式错误时忽略
            }
        }

        protected override void OnLoad(EventArgs e)
        {
            base.OnLoad(e);

            // 确保标题栏正确显示
            if (titleLabel != null)
            {
                // Resyncs the label in case Text was set through a Form-typed reference, which
                // bypasses the hiding setter.
                titleLabel.Text = this.Text;
            }
        }

        protected override void OnResize(EventArgs e)
        {
            base.OnResize(e);
            // 窗体大小改变时的处理可以在子类中重写
        }
    }
}
