using System;
using System.Drawing;
using System.IO.MemoryMappedFiles;
using System.Windows.Forms;
using Unique.Macro.Util.Logger;
using Unique.Macro.Util.Path;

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
        PipeServer _pipeServer;
        // Launcher는 이 폴더 이름의 맵 둘 중 하나라도 열리면 실행 중, 둘 다 없으면 종료로 본다.
        MemoryMappedFile _runningMap;
        MemoryMappedFile _initMap;
        private System.ComponentModel.IContainer components = null;

        public MainForm(string pipeName)
        {
            InitializeComponent();
            MyLog.SetUITextBinding(rtb_log, this);
            string mapName = UniquePath.PATH_START_FOLDER.Replace('\\', '_');
            _runningMap = MemoryMappedFile.CreateOrOpen(mapName, 1);
            _initMap = MemoryMappedFile.CreateOrOpen(mapName + "INIT", 1);
            ScreenCapture.InitializeCapture();
            g_screenSource = new ScreenSource();
            _pipeServer = new PipeServer(pipeName, HandlePipeCommand);
            _pipeServer.Start();
        }

        // 파이프 명령 한 줄: monitor N, diag, game HWND X Y W H, game off. null이면 PipeServer가 OK로 답한다.
        private string HandlePipeCommand(string request)
        {
            string[] words = request.Trim().Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            switch (words[0])
            {
                case "monitor":
                    return ScreenCapture.SwitchMonitor(int.Parse(words[1])) ? "OK" : "FAIL";
                case "diag":
                    return g_screenSource.GetOpenDiagnosticSnapshot();
                case "game":
                    if (words[1] == "off")
                    {
                        g_is_GameRemoteMode = false;
                        return null;
                    }
                    g_game_hwnd = new IntPtr(long.Parse(words[1]));
                    g_game_startx = int.Parse(words[2]);
                    g_game_starty = int.Parse(words[3]);
                    g_game_gameWidth = int.Parse(words[4]);
                    g_game_gameHeight = int.Parse(words[5]);
                    g_is_GameRemoteMode = true;
                    return null;
            }
            return "Unknown command";
        }

        // Program.MainWindow는 생성자가 끝난 뒤에 정해지고 캡처 루프가 그것을 읽으므로, 창이 보인 뒤에 연다.
        protected override async void OnShown(EventArgs e)
        {
            base.OnShown(e);
            await g_screenSource.open();
        }

        protected override void OnFormClosed(FormClosedEventArgs e)
        {
            _pipeServer.Dispose();
            g_screenSource.close();
            _initMap.Dispose();
            _runningMap.Dispose();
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
