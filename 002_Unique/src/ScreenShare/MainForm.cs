using System;
using System.Drawing;
using System.Windows.Forms;
using Unique.Macro.Util.Logger;

namespace ScreenShare
{
    public class MainForm : Form
    {
        // ScreenSource가 읽는 게임 원격 상태
        public bool g_is_GameRemoteMode = false;
        public IntPtr g_game_hwnd = IntPtr.Zero;
        public int g_game_startx = 0;
        public int g_game_starty = 0;
        public int g_game_gameWidth = 0;
        public int g_game_gameHeight = 0;
        // 변화 감지가 이번 주기에 프레임을 보냈는지
        public bool g_sendSuccess = false;
        public ScreenSource g_screenSource;

        RichTextBox rtb_log;
        private System.ComponentModel.IContainer components = null;

        public MainForm(string pipeName)
        {
            InitializeComponent();
            MyLog.SetUITextBinding(rtb_log, this);
            ScreenCapture.InitializeCapture();
            g_screenSource = new ScreenSource();
        }

        // Program.MainWindow는 생성자가 끝난 뒤에 정해지고 캡처 루프가 그것을 읽으므로, 창이 보인 뒤에 연다.
        protected override async void OnShown(EventArgs e)
        {
            base.OnShown(e);
            await g_screenSource.open();
        }

        protected override void OnFormClosed(FormClosedEventArgs e)
        {
            g_screenSource.close();
            base.OnFormClosed(e);
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null)
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            components = new System.ComponentModel.Container();
            rtb_log = new RichTextBox();
            SuspendLayout();
            // 
            // rtb_log
            // 
            rtb_log.Dock = DockStyle.Fill;
            rtb_log.Name = "rtb_log";
            rtb_log.ReadOnly = true;
            rtb_log.TabIndex = 0;
            rtb_log.Text = "";
            // 
            // MainForm
            // 
            AutoScaleDimensions = new SizeF(7F, 12F);
            AutoScaleMode = AutoScaleMode.Font;
            ClientSize = new Size(640, 360);
            Controls.Add(rtb_log);
            Name = "MainForm";
            Text = "RemoteT";
            ResumeLayout(false);
        }
    }
}
