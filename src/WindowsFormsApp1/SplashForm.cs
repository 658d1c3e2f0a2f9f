using System;
using System.Diagnostics;
using System.Drawing;
using System.Windows.Forms;

namespace WindowsFormsApp1
{
    public class SplashForm : Form
    {
        private readonly int minimumDisplayMilliseconds;
        private readonly Stopwatch shownWatch = new Stopwatch();
        private ProgressBar progressBar;
        private Label statusLabel;

        public event EventHandler SplashCompleted;

        public SplashForm(int minimumDisplayMilliseconds)
        {
            this.minimumDisplayMilliseconds = minimumDisplayMilliseconds;
            InitializeComponent();
        }

        private void InitializeComponent()
        {
            // 窗体设置
            this.Text = "MAC数据管理";
            this.Size = new Size(460, 180);
            this.StartPosition = FormStartPosition.CenterScreen;
            this.FormBorderStyle = FormBorderStyle.None;
            this.BackColor = Color.White;
            this.ShowInTaskbar = false;
            this.TopMost = true;
            this.Font = new Font("微软雅黑", 9F);

            Label titleLabel = new Label();
            titleLabel.Text = "MAC数据管理";
            titleLabel.Font = new Font("微软雅黑", 16F, FontStyle.Bold);
            titleLabel.Location = new Point(30, 25);
            titleLabel.Size = new Size(400, 40);

            // 进度条
            progressBar = new ProgressBar();
            progressBar.Location = new Point(30, 85);
            progressBar.Size = new Size(400, 22);
            progressBar.Minimum = 0;
            progressBar.Maximum = 100;

            // 状态文字
            statusLabel = new Label();
            statusLabel.Text = "正在启动...";
            statusLabel.Location = new Point(30, 120);
            statusLabel.Size = new Size(400, 25);

            this.Controls.AddRange(new Control[] { titleLabel, progressBar, statusLabel });
        }

        protected override void OnShown(EventArgs e)
        {
            shownWatch.Start();
            base.OnShown(e);
        }

        public void SetProgress(int percent, string status)
        {
            if (InvokeRequired)
            {
                BeginInvoke(new Action(() => SetProgress(percent, status)));
                return;
            }

            if (IsDisposed)
            {
                return;
            }

            progressBar.Value = Math.Max(progressBar.Minimum, Math.Min(progressBar.Maximum, percent));
            statusLabel.Text = $"{status} {progressBar.Value}%";
            // 保持启动画面在主窗口之前
            BringToFront();
            Refresh();
        }

        public void Complete()
        {
            long remaining = minimumDisplayMilliseconds - shownWatch.ElapsedMilliseconds;
            if (remaining <= 0)
            {
                SplashCompleted?.Invoke(this, EventArgs.Empty);
                return;
            }

            // 至少显示指定时间后再关闭启动画面
            Timer timer = new Timer();
            timer.Interval = (int)remaining;
            timer.Tick += (s, e) =>
            {
                timer.Stop();
                timer.Dispose();
                SplashCompleted?.Invoke(this, EventArgs.Empty);
            };
            timer.Start();
        }
    }
}
