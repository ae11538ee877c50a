using System;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows.Forms;
using Relywisdom;
using ScreenShare;
using Unique.Macro.Util.Logger;
using WebrtcSharp;
using Xunit;

// RemoteT를 Program.Main처럼 띄운다: MainForm을 Program.MainWindow에 두고 UI 스레드에서 실행한다.
// 그 옆에 알려진 색의 창을 띄워 화면에 보이게 한다.
sealed class RemoteTApp : IDisposable
{
    /// <summary>
    /// The tests sample the screen at Patch plus 80 on each axis, the centre pixel (840, 540), so
    /// the primary screen must be larger than that point.
    /// </summary>
    public static readonly Rectangle Patch = new Rectangle(760, 460, 160, 160);
    public MainForm Form;
    public Form ColourPatch;
    readonly Thread ui;

    public RemoteTApp(string pipeName, Color colour, Action<MainForm> beforeRun = null)
    {
        // This is set only after the colour window is up, so the constructor returns with both
        // windows on screen.
        var shown = new ManualResetEventSlim();
        ui = new Thread(() =>
        {
            Form = new MainForm(pipeName);
            // This runs before Application.Run, as Program.Main does, so code that reaches
            // Program.MainWindow finds this form.
            Program.MainWindow = Form;
            // This runs on the UI thread before the message loop starts, so handlers and flags set
            // here are in place before Shown fires.
            beforeRun?.Invoke(Form);
            Form.Shown += (s, e) =>
            {
                // The patch is created after MainForm is shown and is TopMost, so it stays above
                // MainForm in the captured picture.
                ColourPatch = new Form { FormBorderStyle = FormBorderStyle.None, StartPosition = FormStartPosition.Manual, Bounds = Patch, BackColor = colour, TopMost = true };
                ColourPatch.Show();
                shown.Set();
            };
            Application.Run(Form);
        });
        // WinForms needs a single-threaded apartment.
        ui.SetApartmentState(ApartmentState.STA);
        // A UI thread that never ends cannot keep the test process alive.
        ui.IsBackground = true;
        ui.Start();
        Assert.True(shown.Wait(20000), "RemoteT window not shown");
    }

    /// <summary>
    /// This reads the private field by reflection and is null while no track exists, which the
    /// next-engine test relies on.
    /// </summary>
    public VideoTrack Track => (VideoTrack)typeof(ILocalMediaSource).GetField("_track", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(Form.g_screenSource);

    public void Close()
    {
        // A second Close, for example Dispose after an explicit Close, does nothing once the UI
        // thread has ended.
        if (!ui.IsAlive) return;
        // Closing the main form ends Application.Run, which lets the thread finish.
        Form.Invoke(new Action(Form.Close));
        Assert.True(ui.Join(10000));
    }

    public void Dispose() => Close();
}

[Collection("screen")]
public class RemoteTJobTests
{
    static readonly Color Red = Color.FromArgb(200, 40, 90), Green = Color.FromArgb(30, 180, 60);

    // 프로그램 자신의 변환으로 구한 색의 Y, U, V
    static byte[] YuvOf(Color colour)
    {
        using (var bitmap = new Bitmap(2, 2, PixelFormat.Format32bppRgb))
        {
            using (var g = Graphics.FromImage(bitmap)) g.Clear(colour);
            byte[] yuv = ScreenSource.ConvertToYuv(bitmap);
            return new[] { yuv[0], yuv[4], yuv[5] };
        }
    }

    static byte[] YuvAt(byte[] i420, int width, int height, int x, int y)
    {
        // Chroma is subsampled 2x2. With width 1920 and pixel (840, 540) the index is 270 * 960 +
        // 420. U starts at w*h and V at w*h*5/4, which assumes an even width and height.
        int chroma = (y / 2) * (width / 2) + x / 2;
        return new[] { i420[y * width + x], i420[width * height + chroma], i420[width * height * 5 / 4 + chroma] };
    }

    [Fact]
    public void Start_OpensTheWindowAndLogsTheScreenSourceStagesInsideTheLogFolder()
    {
        string dir = Util.Install();
        Process remoteT = Util.Mono(Path.Combine(dir, "RemoteT.exe"), "");
        try
        {
            Func<string> log = () => Directory.Exists(Path.Combine(dir, "로그"))
                ? string.Concat(Directory.GetFiles(Path.Combine(dir, "로그"), "[에러로그_*.txt").Select(File.ReadAllText)) : "";
            // RemoteT keeps running, so the test polls its log for up to 40 seconds instead of
            // waiting for it to exit.
            Assert.True(Util.WaitFor(() => log().Contains("Idle frame boost enabled"), 40), log());
            foreach (string line in new[] { "[ScreenSource] ctor", "compatible capture thread started", "#14797", "#14966", "[DXGIManager]" })
                Assert.Contains(line, log());
            Assert.False(remoteT.HasExited);
        }
        finally
        {
            // The process never exits by itself and would outlive the test.
            remoteT.Kill();
        }
    }

    [Fact]
    public void Start_UnhandledExceptionsAreWrittenThroughMyLog()
    {
        // The private handler is called directly, because a real unhandled exception would end the
        // test host.
        typeof(Program).GetMethod("CurrentDomain_UnhandledException", BindingFlags.NonPublic | BindingFlags.Static)
            .Invoke(null, new object[] { null, new UnhandledExceptionEventArgs(new Exception("boom"), false) });
        Assert.EndsWith("#9854", File.ReadAllLines(MyLog.LastfilePath).Last());
    }

    [Fact]
    public void ScreenShare_TheTrackReceivesI420FramesThatFollowTheScreen()
    {
        using (var app = new RemoteTApp("", Red))
        {
            Rectangle screen = Screen.PrimaryScreen.Bounds;
            Func<Color, bool> showing = colour =>
            {
                VideoTrack track = app.Track;
                return track != null && track.I420 != null
                    && YuvAt(track.I420, track.Width, track.Height, RemoteTApp.Patch.X + 80, RemoteTApp.Patch.Y + 80).SequenceEqual(YuvOf(colour));
            };
            Assert.True(Util.WaitFor(() => showing(Red), 20));
            // Frames have the full primary-screen size, with no scaling.
            Assert.Equal(new[] { screen.Width, screen.Height }, new[] { app.Track.Width, app.Track.Height });

            // BackColor is changed on the patch's own thread. A later frame must then show green,
            // which proves capture follows the screen.
            app.ColourPatch.Invoke(new Action(() => app.ColourPatch.BackColor = Green));
            Assert.True(Util.WaitFor(() => showing(Green), 20));
        }
    }

    [Fact]
    public void ScreenShare_TheNextEngineGetsTheFramesInsteadOfTheTrack()
    {
        int pointerFrames = 0, arrayFrames = 0;
        using (var app = new RemoteTApp("", Red, form =>
        {
            form.g_screenSource.UseNextEngine = true;
            form.g_screenSource.I420PointerFrame += (y, yPitch, u, uPitch, v, vPitch, width, height) =>
            {
                // Rows can be longer than the width, so yPitch is used. Only frames whose centre
                // luma matches red are counted.
                if (Marshal.ReadByte(y + (RemoteTApp.Patch.Y + 80) * yPitch + RemoteTApp.Patch.X + 80) == YuvOf(Red)[0]) pointerFrames++;
            };
            form.g_screenSource.I420Frame += (i420, width, height) => arrayFrames++;
        }))
        {
            // Frames may arrive through either event. What counts is that they arrive while no
            // track exists.
            Assert.True(Util.WaitFor(() => pointerFrames + arrayFrames >= 3, 20));
            Assert.Null(app.Track);
        }
    }

    [Fact]
    public void Close_StopsCaptureDisposesTheConverterClosesTheTrackAndReportsIt()
    {
        var changes = new System.Collections.Generic.List<bool>();
        var app = new RemoteTApp("", Red, form => form.g_screenSource.Changed += changes.Add);
        // A frame must reach the track first, so that Close has a running capture to stop.
        Assert.True(Util.WaitFor(() => app.Track != null && app.Track.FrameCount > 0, 20));
        VideoTrack track = app.Track;
        app.Close();

        Assert.Contains("alive=False", app.Form.g_screenSource.GetOpenDiagnosticSnapshot());
        Assert.True(track.Closed);
        Assert.Equal(new[] { true, false }, changes);
        object converter = typeof(ScreenSource).GetField("_i420Converter", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(app.Form.g_screenSource);
        Assert.Null(typeof(YuvConverter).GetField("_i420", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(converter));
    }
}

[Collection("screen")]
public class ScreenCaptureTests
{
    public ScreenCaptureTests() => Util.WinFormsBeforeOpenCv();

    [Fact]
    public void CaptureScreen_TakesTheWholeScreenAndCropKeepsTheRectangle()
    {
        Bitmap screen = ScreenCapture.CaptureScreen(PixelFormat.Format32bppRgb);
        Assert.Equal(Screen.PrimaryScreen.Bounds.Size, screen.Size);
        Assert.Equal(PixelFormat.Format32bppRgb, screen.PixelFormat);

        Bitmap cropped = ScreenCapture.CropBitmap(screen, new Rectangle(10, 20, 30, 40));
        Assert.Equal(new Size(30, 40), cropped.Size);
        // CropBitmap disposes its source, and reading the size of a disposed Bitmap throws
        // ArgumentException.
        Assert.Throws<ArgumentException>(() => screen.Width);
        Assert.Null(ScreenCapture.CropBitmap(null, new Rectangle(0, 0, 1, 1)));
    }

    [Fact]
    public void WithoutDesktopDuplication_CapturesGiveNothingAndMonitorsOutOfRangeAreRefused()
    {
        Assert.Null(ScreenCapture.CaptureBitmap(100, 100, 0));
        Assert.Null(ScreenCapture.CaptureI420(100, 100));
        Assert.False(ScreenCapture.Capture(0));
        Assert.False(ScreenCapture.SwitchMonitor(-1));
        // MonitorCount itself is refused, so the valid range is 0 to MonitorCount - 1.
        Assert.False(ScreenCapture.SwitchMonitor(ScreenCapture.MonitorCount));
        Assert.Equal(0, ScreenCapture.MonitorIndex);
    }
}

public class YuvConversionTests
{
    public YuvConversionTests() => Util.WinFormsBeforeOpenCv();

    // (200, 40, 90) in BT.601: the managed path gives full range (93, 125, 203) exactly, OpenCV
    // limited range (97, 126, 194).
    static void AssertColour(byte[] yuv, int width, int height, bool managedPath)
    {
        // Odd sizes round chroma up. For 5x3, luma is 15, chroma is 3 * 2 = 6, and the length is
        // 27.
        int luma = width * height, chroma = ((width + 1) / 2) * ((height + 1) / 2);
        Assert.Equal(luma + 2 * chroma, yuv.Length);
        for (int i = 0; i < yuv.Length; i++)
        {
            int plane = i < luma ? 0 : i < luma + chroma ? 1 : 2;
            if (managedPath) Assert.Equal(new byte[] { 93, 125, 203 }[plane], yuv[i]);
            else Assert.InRange(yuv[i], new byte[] { 91, 122, 190 }[plane], new byte[] { 99, 129, 207 }[plane]);
        }
    }

    [Theory]
    [InlineData(PixelFormat.Format32bppArgb, 8, 6)]
    [InlineData(PixelFormat.Format24bppRgb, 8, 6)]
    [InlineData(PixelFormat.Format8bppIndexed, 8, 6)]
    [InlineData(PixelFormat.Format24bppRgb, 5, 3)]
    [InlineData(PixelFormat.Format32bppRgb, 6, 3)]
    public void ConvertToYuv_GivesTheColourForEachPixelFormatAndOddSizes(PixelFormat format, int width, int height)
    {
        using (var bitmap = new Bitmap(width, height, format))
        {
            // Graphics cannot draw on an indexed bitmap. The test relies on every pixel of a new
            // bitmap using entry 0, and Palette returns a copy, so it has to be assigned back.
            if (format == PixelFormat.Format8bppIndexed)
            {
                ColorPalette palette = bitmap.Palette;
                palette.Entries[0] = Color.FromArgb(200, 40, 90);
                bitmap.Palette = palette;
            }
            else
                using (var g = Graphics.FromImage(bitmap)) g.Clear(Color.FromArgb(200, 40, 90));
            // An odd width or height expects the exact managed result, and even sizes expect the
            // OpenCV range.
            AssertColour(ScreenSource.ConvertToYuv(bitmap), width, height, (width & 1) != 0 || (height & 1) != 0);
        }
    }

    [Theory]
    [InlineData(4, 2, 20)]
    [InlineData(3, 3, 16)]
    public void ConvertToYuvPtr_FollowsTheRowPitch(int width, int height, int rowPitch)
    {
        // The pitch is longer than width * 4, which leaves zero padding that would spoil the
        // colour if it were read.
        byte[] bgra = new byte[rowPitch * height];
        for (int y = 0; y < height; y++)
            for (int x = 0; x < width; x++)
                Array.Copy(new byte[] { 90, 40, 200, 255 }, 0, bgra, y * rowPitch + x * 4, 4);
        GCHandle handle = GCHandle.Alloc(bgra, GCHandleType.Pinned);
        try
        {
            // Only an odd width selects the managed path here.
            AssertColour(ScreenSource.ConvertToYuvPtr(handle.AddrOfPinnedObject(), width, height, rowPitch), width, height, (width & 1) != 0);
        }
        finally
        {
            handle.Free();
        }
    }

    [Fact]
    public void IncreaseSharpnessInYuv_ShiftsOnlyLumaAndClamps()
    {
        // For a 2x2 frame only the first 4 bytes (luma) shift. 250 + 10 clamps to 255, 5 - 10
        // clamps to 0, and U and V are unchanged.
        Assert.Equal(new byte[] { 255, 15, 110, 110, 7, 9 }, ScreenSource.IncreaseSharpnessInYuv(new byte[] { 250, 5, 100, 100, 7, 9 }, 2, 2, 10));
        Assert.Equal(new byte[] { 240, 0, 90, 90, 7, 9 }, ScreenSource.IncreaseSharpnessInYuv(new byte[] { 250, 5, 100, 100, 7, 9 }, 2, 2, -10));
    }
}

[Collection("screen")]
public class PipeCommandTests
{
    /// <summary>
    /// A fresh name per test instance keeps tests from reaching each other's servers.
    /// </summary>
    readonly string pipe = "rt" + Guid.NewGuid().ToString("N").Substring(0, 8);

    // Mono는 파이프를 유닉스 소켓으로 흉내 낸다: 서버가 이전 연결을 닫는 사이에 붙은 클라이언트는 끊기므로 다시 붙는다.
    string Ask(string line)
    {
        for (int attempt = 0; ; attempt++)
        {
            try
            {
                using (var client = new System.IO.Pipes.NamedPipeClientStream(".", pipe, System.IO.Pipes.PipeDirection.InOut))
                {
                    client.Connect(5000);
                    // UTF8Encoding(false) writes no BOM in front of the command. The writer is not
                    // disposed, because that would close the pipe before the answer is read.
                    new StreamWriter(client, new System.Text.UTF8Encoding(false)) { AutoFlush = true }.WriteLine(line);
                    string answer = new StreamReader(client).ReadLine();
                    // A null answer means the server dropped the connection. After 20 attempts,
                    // null is returned and exceptions propagate.
                    if (answer != null || attempt == 20) return answer;
                }
            }
            catch (IOException) when (attempt < 20)
            {
            }
            Thread.Sleep(50);
        }
    }

    [Fact]
    public void Commands_AreAnsweredForOneClientAfterAnother()
    {
        using (var app = new RemoteTApp(pipe, Color.Black))
        {
            Assert.Equal("FAIL", Ask("monitor 0"));
            Assert.Equal("FAIL", Ask("monitor 7"));
            Assert.Equal("OK", Ask("game 4660 10 20 300 200"));
            MainForm form = app.Form;
            Assert.True(form.g_is_GameRemoteMode);
            Assert.Equal(new IntPtr(4660), form.g_game_hwnd);
            Assert.Equal(new[] { 10, 20, 300, 200 }, new[] { form.g_game_startx, form.g_game_starty, form.g_game_gameWidth, form.g_game_gameHeight });
            Assert.Equal("OK", Ask("game off"));
            Assert.False(form.g_is_GameRemoteMode);
            Assert.Equal("Unknown command", Ask("reboot"));
            Assert.Equal("Invalid request", Ask(""));
            Assert.Equal("ERR", Ask("monitor one"));
            Assert.StartsWith("stage=", Ask("diag"));
        }
    }

    // 다른 서버가 이름을 쥐고 있으면 만들기가 매번 실패한다: 쉬어 가며 다시 해 보고, 이름이 풀리면 답한다.
    [Fact]
    public void Commands_WaitWithoutSpinningWhileAnotherServerHoldsThePipeName()
    {
        string logs = Path.Combine(Util.Here, "로그");
        Func<int> errors = () => Directory.Exists(logs) ? Directory.GetFiles(logs).Sum(f => System.Text.RegularExpressions.Regex.Matches(File.ReadAllText(f), "IO init error").Count) : 0;
        // A single-instance server holds the name until it is disposed below.
        var holder = new System.IO.Pipes.NamedPipeServerStream(pipe, System.IO.Pipes.PipeDirection.InOut, 1);
        int before = errors();
        using (var app = new RemoteTApp(pipe, Color.Black))
        {
            Thread.Sleep(2000);
            // Two seconds should give only a few failed attempts. More than five would mean a
            // tight retry loop.
            Assert.InRange(errors() - before, 1, 5);
            holder.Dispose();
            Assert.StartsWith("stage=", Ask("diag"));
        }
    }

    [Fact]
    public void Diag_ShowsUseFlagAndChangedFlagBeforeAndAfterOpen()
    {
        string before = null;
        // Ask blocks the UI thread here, so the pipe already answers before the message loop runs.
        using (var app = new RemoteTApp(pipe, Color.Black, form => before = Ask("diag")))
        {
            Assert.Contains("useFlag=True changedFlag=False track=True", before);
            Assert.True(Util.WaitFor(() => Ask("diag").Contains("useFlag=True changedFlag=True track=False"), 10));
        }
    }
}
