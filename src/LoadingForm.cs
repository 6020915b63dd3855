/*
 * Shows a borderless, topmost black splash window with a centred status line whose trailing dots
 * cycle every half second. Its message can be changed from any thread.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace SXDWeiDuan
{
    /// <summary>
    /// 微端加载窗口
    /// </summary>
    public class LoadingForm : Form
    {
        private Label statusLabel;
        private Timer animationTimer;
        private int dotCount = 0;
        private string baseText;

        public LoadingForm(string message = "")
        {
            baseText = string.IsNullOrEmpty(message) ? Lang.Get("loading_client") : message;
            InitializeComponent();
            SetupAnimation();
        }

        private void InitializeComponent()
        {
            this.SuspendLayout();
            
            // Form Settings
            this.Text = Lang.Get("app_title");
            this.Size = new System.Drawing.Size(400, 200);
            this.StartPosition = FormStartPosition.CenterScreen;
            this.FormBorderStyle = FormBorderStyle.None; // No border/titlebar
            this.BackColor = Color.Black;
            this.ShowInTaskbar = false;
            this.TopMost = true; // Keep on top during load

            // Status Label
            statusLabel = new Label
            {
                Text = baseText,
                ForeColor = Color.White,
                BackColor = Color.Transparent,
                Font = new Font("Microsoft YaHei", 14F, FontStyle.Regular),
                TextAlign = ContentAlignment.MiddleCenter,
                Dock = DockStyle.Fill,
                AutoSize = false
            };
            
            this.Controls.Add(statusLabel);
            
            this.ResumeLayout(false);
        }

        private void SetupAnimation()
        {
            animationTimer = new Timer();
            animationTimer.Interval = 500;
            animationTimer.Tick += AnimationTimer_Tick;
            animationTimer.Start();
        }

        private void AnimationTimer_Tick(object sender, EventArgs e)
        {
            // dotCount goes 1, 2, 3, 0, so the label shows the base text with one, two, three and
            // then no dots.
            dotCount = (dotCount + 1) % 4; // 0, 1, 2, 3
            string dots = new string('.', dotCount);
            statusLabel.Text = baseText + dots;
        }

        public void UpdateMessage(string message)
        {
            if (this.InvokeRequired)
            {
                // Calls from other threads are re-sent to the UI thread with Invoke, which blocks
                // until the update is done.
                this.Invoke(new Action<string>(UpdateMessage), message);
                return;
            }
            
            // 当主消息更改时，重置基础文本
            this.baseText = message;
            // The label is not set here. The new text appears at the next tick, up to 500 ms
            // later, starting with one dot.
            dotCount = 0;
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                animationTimer?.Stop();
                animationTimer?.Dispose();
            }
            base.Dispose(disposing);
        }

        protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
        {
            // Prevent Alt+F4 closing this loading window manually
            if (keyData == (Keys.Alt | Keys.F4))
            {
               // Returning true marks Alt+F4 as handled, so it never reaches the form's close
               // handling.
               return true;
            }
            return base.ProcessCmdKey(ref msg, keyData);
        }
    }
}
