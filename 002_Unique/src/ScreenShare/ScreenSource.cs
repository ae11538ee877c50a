/*
 * Captures the current monitor on a background thread and converts each image to I420, which is
 * planar Y, U and V. Frames go either to a native video source that backs a WebRTC track or, when
 * UseNextEngine is set, to the I420Frame and I420PointerFrame events. The constructor starts the
 * capture thread at once, but the thread idles until the Changed event sets _changedFlag. It then
 * paces frames at 50 ms, or 33 ms in game remote mode, and keeps a 15 s boost window after each
 * activation. Each bitmap first tries the OpenCV path through the shared YuvConverter under
 * _nativeDispatchLock, and odd sizes, other pixel formats or errors fall back to a managed
 * converter; _justClose stops the loop, waits briefly for the thread and disposes the converter
 * under the same lock.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.Threading;
using WebrtcSharp;
using Relywisdom;
using System.Windows.Forms;
using System.Runtime.InteropServices;
using System.Diagnostics;
using System.Threading.Tasks;
using OpenCvSharp;
using OpenCvSharp.Extensions;
using Unique.Macro.Util.Logger;
using Unique.Macro.Util.APIs;

namespace ScreenShare
{
    public partial class ScreenSource : ILocalMediaSource, II420FrameSource
    {
        [DllImport("user32.dll")]
        private static extern IntPtr GetDC(IntPtr hwnd);

        [DllImport("gdi32.dll")]
        private static extern int GetDeviceCaps(IntPtr hdc, int nIndex);

        [DllImport("user32.dll")] 
        private static extern IntPtr ReleaseDC(IntPtr hwnd, IntPtr hdc);

        /// <summary>
        /// Index values passed to GetDeviceCaps in CaptureScreenByMainDc to read the desktop's
        /// width and height in pixels.
        /// </summary>
        private const int DESKTOPHORZRES = 118;
        private const int DESKTOPVERTRES = 117;

        /// <summary>
        /// Frame pacing is one frame every 50 ms in normal mode and every 33 ms in game remote
        /// mode; RunCaptureLoop sleeps at most one interval per pass.
        /// </summary>
        private const int FramePacingIntervalMs = 50;
        private const int FramePacingIntervalMsForGameRemote = 33;
        private const int GameRemoteForceRefreshIntervalMs = 100;
        /// <summary>
        /// Length in milliseconds of the boost window that OnStreamChanged opens each time the
        /// stream becomes active. During it the loop passes 25 ms instead of 1000 ms to
        /// ScreenCapture.Capture, and it allows boosted bitmap frames at most every 250 ms.
        /// </summary>
        private const int ScreenSourceIdleFrameBoost = 15000;
        private const int ScreenSourceRecentUserInputMs = 25;
        private const int ScreenSourcePostWakeDelayMs = 250;
        /// <summary>
        /// Capture thread created and started in the constructor; _justClose joins it and
        /// GetOpenDiagnosticSnapshot reports its id and liveness.
        /// </summary>
        private Thread _thread;
        /// <summary>
        /// Name of the last step recorded by ResetProcessingStage, with the UTC ticks of when it
        /// was recorded; the 64-bit ticks are read and written through Interlocked so they are
        /// never torn.
        /// </summary>
        volatile string _lastDiagnosticStage = "";
        long _lastDiagnosticStageUtcTicks = DateTime.UtcNow.Ticks;
        /// <summary>
        /// Set by OnStreamChanged on whichever thread raises Changed and read by the capture
        /// thread; while false the loop stays idle and polls every 100 ms.
        /// </summary>
        volatile bool _changedFlag = false;
        /// <summary>
        /// Cleared only by _justClose; both the outer restart loop and the inner capture loop stop
        /// on it.
        /// </summary>
        volatile bool _useflag = true;
        /// <summary>
        /// UTC tick deadline of the boost window; zero, the initial value, or any past time means
        /// no boost.
        /// </summary>
        long _screenSourceIdleFrameBoostUntilUtcTicks;

        [DllImport("user32.dll")]
        [return: MarshalAs(UnmanagedType.Bool)]
        static extern bool GetCursorPos(ref System.Drawing.Point lpPoint);

        /// <summary>
        /// Native video source handed to RtcNavigator.createVideoTrack in open; frames reach it
        /// through SendFrame and DispatchBgraMatAsI420 when UseNextEngine is false.
        /// </summary>
        private FrameVideoSource video_source = new FrameVideoSource();
        /// <summary>
        /// Serializes use of _i420Converter between dispatching threads and its disposal in
        /// _justClose.
        /// </summary>
        private readonly object _nativeDispatchLock = new object();
        private readonly YuvConverter _i420Converter = new YuvConverter();
        /// <summary>
        /// Time of the last logged dispatch failure, used by LogCaptureFailure to log at most once
        /// every 5 seconds.
        /// </summary>
        private DateTime _lastFrameDispatchLogTime = DateTime.MinValue;
        /// <summary>
        /// Alternates on each BlinkCursorPixel call, so every second boosted frame carries a
        /// changed pixel.
        /// </summary>
        private bool _gameRemoteBlinkPixelState;

        /// <summary>
        /// Subscribes to Changed before starting the thread, so activation is seen through
        /// OnStreamChanged. The thread runs from here on but stays idle until _changedFlag is set.
        /// </summary>
        public ScreenSource() : base("desktop")
        {
            MyLog.WriteLine(string.Format("[ScreenSource] ctor thread={0} apartment={1}", Thread.CurrentThread.ManagedThreadId, Thread.CurrentThread.GetApartmentState()), LogType.UI);

            this.Changed += OnStreamChanged;

            _thread = new Thread(_thread_Run);
            _thread.IsBackground = true;
            _thread.Name = "ScreenShare - Desktop VP8 capture";
            _thread.Start();

            ResetProcessingStage("thread_start_requested");
            MyLog.WriteLine(string.Format("[ScreenSource] compatible capture thread started threadId={0} alive={1}", _thread.ManagedThreadId, _thread.IsAlive), LogType.UI);
        }

        /// <summary>
        /// When true, frames leave through the I420Frame and I420PointerFrame events instead of
        /// video_source, and open skips track creation.
        /// </summary>
        public bool UseNextEngine { get; set; }

        /// <summary>
        /// Raised with a packed I420 array, with Y, U and V planes and no row padding, followed by
        /// width and height.
        /// </summary>
        public event Action<byte[], int, int> I420Frame;
        /// <summary>
        /// Raised with the Y, U and V plane pointers, each followed by its row pitch, then width
        /// and height. The pointers come from _i420Converter, and the handler runs while
        /// _nativeDispatchLock is held.
        /// </summary>
        public event Action<IntPtr, int, IntPtr, int, IntPtr, int, int, int> I420PointerFrame;

        // 기본 캡처 경로의 출력 크기를 4의 배수로 정돈한다.
        private static void GetImageSize(double m, out int x, out int y)
        {
            // Scales the current screen's bounds by m and rounds each side up to the next multiple
            // of 4. For example, a 1366x768 screen at 0.8 gives 1092.8 and 614.4, which truncate
            // to 1092 and 614, and 614 is then raised to 616.
            Rectangle screenSize = ScreenCapture.GetCurrentScreen().Bounds;
            x = (int)(screenSize.Width * m);
            y = (int)(screenSize.Height * m);
            // 가로, 세로를 4의 배수로 만들어야 ImageData 압축 시 오류가 없다
            if (x % 4 > 0)
                x = x + (4 - (x % 4));
            if (y % 4 > 0)
                y = y + (4 - (y % 4));
        }

        /// <summary>
        /// Converts a BGRA buffer with the given row pitch to a packed I420 array. OpenCV's I420
        /// conversion needs even width and height, so odd sizes and any exception go to the managed
        /// converter instead. The Mat only wraps the caller's memory, so the pointer must stay
        /// valid during the call.
        /// </summary>
        public static byte[] ConvertToYuvPtr(IntPtr ptr, int width, int height, int rowPitch)
        {
            try
            {
                if ((width & 1) != 0 || (height & 1) != 0)
                    return ConvertToYuvManual(ptr, width, height, rowPitch);

                using (Mat bgraMat = Mat.FromPixelData(height, width, MatType.CV_8UC4, ptr, rowPitch))
                {
                    return EncodeBgraMatToYuv(bgraMat, width, height, ColorConversionCodes.BGRA2YUV_I420);
                }
            }
            catch
            {
                return ConvertToYuvManual(ptr, width, height, rowPitch);
            }
        }

        /// <summary>
        /// Runs the OpenCV color conversion into a single-channel Mat of height*1.5 rows and copies
        /// width*height*3/2 bytes out. For example, 640x480 gives 460800 bytes: 307200 of Y, then
        /// 76800 each of U and V. Callers only pass even sizes, where these counts match the Mat
        /// exactly.
        /// </summary>
        private static byte[] EncodeBgraMatToYuv(Mat bgraMat, int width, int height, ColorConversionCodes conversionCode)
        {
            byte[] yuvData = new byte[width * height * 3 / 2];
            using (Mat yuvMat = new Mat(height + height / 2, width, MatType.CV_8UC1))
            {
                Cv2.CvtColor(bgraMat, yuvMat, conversionCode, 0);
                Marshal.Copy(yuvMat.Data, yuvData, 0, yuvData.Length);
            }
            return yuvData;
        }

        /// <summary>
        /// Managed BGRA to I420 conversion for any size, reading 4 bytes per pixel with rows
        /// rowPitch bytes apart. Chroma is not averaged: only the top-left pixel of each 2x2 block
        /// is sampled. A 5x3 image gives 15 luma bytes and 3*2=6 samples per chroma plane, 27 bytes
        /// in all.
        /// </summary>
        unsafe static byte[] ConvertToYuvManual(IntPtr ptr, int width, int height, int rowPitch)
        {
            // Same size as the OpenCV path for even sides: width*height luma bytes plus two planes
            // of one sample per 2x2 block, rounded up when a side is odd.
            int chromaArea = ((width + 1) / 2) * ((height + 1) / 2);
            int len = (width * height) + (2 * chromaArea);
            byte[] yuvData = new byte[len];

            int outputIndex = 0;
            // yIndex starts at the first chroma plane and vIndex at the second; both advance once
            // per sampled pixel.
            int yIndex = width * height;
            int vIndex = yIndex + chromaArea;

            byte* bits = (byte*)ptr.ToPointer();

            for (int i = 0; i < height; i++)
            {
                bool isEvenRow = (i & 1) == 0;
                for (int j = 0; j < width; j++)
                {
                    // 1 pixel processing
                    int pix = i * rowPitch + j * 4;

                    byte B = bits[pix];
                    byte G = bits[pix + 1];
                    byte R = bits[pix + 2];

                    // Weighted luma sum; the double result is truncated when cast to byte.
                    byte Y = (byte)((0.299 * R) + (0.587 * G) + (0.114 * B));
                    yuvData[outputIndex++] = Y;

                    if (isEvenRow && ((j & 1) == 0))
                    {
                        byte V = (byte)((-0.169 * R) - (0.331 * G) + (0.5 * B) + 128);
                        byte U = (byte)((0.5 * R) - (0.419 * G) - (0.081 * B) + 128);

                        // The blue-difference value, named V here, goes into the first chroma
                        // plane, and the red-difference value, named U, goes into the second; this
                        // is the U-then-V order that SendFrame's plane offsets assume.
                        yuvData[yIndex++] = V;
                        yuvData[vIndex++] = U;
                    }
                }
            }
            return yuvData;
        }

        /// <summary>
        /// Converts a Bitmap to a packed I420 array and picks the Mat layout from the pixel format.
        /// 32-bit formats are read as 4 channels, 24-bit as 3, and any other format goes through
        /// BitmapConverter.ToMat. Odd sizes, Mats with neither 3 nor 4 channels, and any exception
        /// all end in the managed converter.
        /// </summary>
        public static byte[] ConvertToYuv(Bitmap bitmap)
        {
            try
            {
                int width = bitmap.Width;
                int height = bitmap.Height;
                if ((width & 1) != 0 || (height & 1) != 0)
                    return ConvertToYuvManual(bitmap);

                Rectangle rect = new Rectangle(0, 0, width, height);
                PixelFormat pixelFormat = bitmap.PixelFormat;

                if (pixelFormat == PixelFormat.Format32bppArgb ||
                    pixelFormat == PixelFormat.Format32bppPArgb ||
                    pixelFormat == PixelFormat.Format32bppRgb)
                {
                    // Locking with the bitmap's own format needs no GDI+ conversion, and the
                    // finally block unlocks even when the conversion throws.
                    BitmapData bitmapData = bitmap.LockBits(rect, ImageLockMode.ReadOnly, pixelFormat);
                    try
                    {
                        using (Mat colored = Mat.FromPixelData(height, width, MatType.CV_8UC4, bitmapData.Scan0, bitmapData.Stride))
                        {
                            return EncodeBgraMatToYuv(colored, width, height, ColorConversionCodes.BGRA2YUV_I420);
                        }
                    }
                    finally
                    {
                        bitmap.UnlockBits(bitmapData);
                    }
                }
                else if (pixelFormat == PixelFormat.Format24bppRgb)
                {
                    BitmapData bitmapData = bitmap.LockBits(rect, ImageLockMode.ReadOnly, pixelFormat);
                    try
                    {
                        using (Mat colored = Mat.FromPixelData(height, width, MatType.CV_8UC3, bitmapData.Scan0, bitmapData.Stride))
                        {
                            return EncodeBgraMatToYuv(colored, width, height, ColorConversionCodes.BGR2YUV_I420);
                        }
                    }
                    finally
                    {
                        bitmap.UnlockBits(bitmapData);
                    }
                }

                // Other formats are converted by OpenCvSharp, and the channel count of the result
                // decides the color code.
                using (Mat colored = BitmapConverter.ToMat(bitmap))
                {
                    if (colored.Channels() == 4)
                        return EncodeBgraMatToYuv(colored, width, height, ColorConversionCodes.BGRA2YUV_I420);
                    if (colored.Channels() == 3)
                        return EncodeBgraMatToYuv(colored, width, height, ColorConversionCodes.BGR2YUV_I420);
                }
            }
            catch
            {
            }
            return ConvertToYuvManual(bitmap);
        }

        /// <summary>
        /// Managed fallback that asks LockBits for Format24bppRgb, so GDI+ presents any source
        /// format as 3 bytes per pixel in B, G, R order. Each row starts at a multiple of Stride,
        /// which may include padding. Sampling and plane layout match the pointer overload.
        /// </summary>
        private static byte[] ConvertToYuvManual(Bitmap bmp)
        {
            int width = bmp.Width;
            int height = bmp.Height;
            int area = width * height;
            int chromaArea = ((width + 1) / 2) * ((height + 1) / 2);
            int len = area + (2 * chromaArea);
            byte[] yuvData = new byte[len];

            BitmapData bmpData = bmp.LockBits(new Rectangle(0, 0, width, height), ImageLockMode.ReadOnly, PixelFormat.Format24bppRgb);
            int pixelIndex = 0;
            int uIndex = 0;
            int yIndex = area;
            int vIndex = area + chromaArea;

            for (int j = 0; j < height; j++)
            {
                pixelIndex = j * bmpData.Stride;
                bool evenRow = (j & 1) == 0;
                for (int i = 0; i < width; i++)
                {
                    byte B = System.Runtime.InteropServices.Marshal.ReadByte(bmpData.Scan0, pixelIndex++);
                    byte G = System.Runtime.InteropServices.Marshal.ReadByte(bmpData.Scan0, pixelIndex++);
                    byte R = System.Runtime.InteropServices.Marshal.ReadByte(bmpData.Scan0, pixelIndex++);

                    byte Y = (byte)((0.299 * R) + (0.587 * G) + (0.114 * B));
                    // Here uIndex walks the luma plane, and yIndex walks the first chroma plane.
                    yuvData[uIndex++] = Y;

                    if (evenRow && ((i & 1) == 0))
                    {
                        byte V = (byte)((-0.169 * R) - (0.331 * G) + (0.5 * B) + 128);
                        byte U = (byte)((0.5 * R) - (0.419 * G) - (0.081 * B) + 128);

                        yuvData[yIndex++] = V;
                        yuvData[vIndex++] = U;
                    }
                }
            }
            bmp.UnlockBits(bmpData);
            return yuvData;
        }

        /// <summary>
        /// Adds sharpnessLevel to every luma byte, clamped to 0..255, and leaves the chroma planes
        /// untouched. For example, Y=250 with level 10 becomes 255, and a negative level darkens
        /// the image. The array is changed in place, and the same reference is returned.
        /// </summary>
        public static byte[] IncreaseSharpnessInYuv(byte[] yuvData, int width, int height, int sharpnessLevel)
        {
            int yIndex = 0;
            for (int i = 0; i < height; i++)
            {
                for (int j = 0; j < width; j++)
                {
                    int Y = yuvData[yIndex] & 0xFF;
                    Y += sharpnessLevel;
                    Y = Math.Max(0, Math.Min(Y, 255));
                    yuvData[yIndex] = (byte)Y;
                    yIndex++;
                }
            }
            return yuvData;
        }

        /// <summary>
        /// Captures the current screen into a new Bitmap sized to its bounds. It uses 16-bit 565
        /// for depths of 16 or less, 24-bit for exactly 24, and 32-bit ARGB otherwise. Returns null
        /// on any exception; the caller owns the result and must dispose it.
        /// </summary>
        public static Bitmap GetScreen()
        {
            try
            {
                Screen screen = ScreenCapture.GetCurrentScreen();
                Rectangle bounds = screen.Bounds;

                int biBitCount = screen.BitsPerPixel;
                PixelFormat pixelFormat = PixelFormat.Format32bppArgb;
                if (biBitCount <= 16)
                    pixelFormat = PixelFormat.Format16bppRgb565;
                if (biBitCount == 24)
                    pixelFormat = PixelFormat.Format24bppRgb;

                Bitmap bitmap = new Bitmap(bounds.Width, bounds.Height, pixelFormat);
                using (Graphics g = Graphics.FromImage(bitmap))
                {
                    g.CopyFromScreen(bounds.Left, bounds.Top, 0, 0, bounds.Size);
                }
                return bitmap;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Reads the desktop size from the screen device context and releases the DC. It then
        /// copies that many pixels from the screen origin into a new 32-bit bitmap, which the
        /// caller must dispose.
        /// </summary>
        public static Bitmap CaptureScreenByMainDc()
        {
            IntPtr hdcScreen = IntPtr.Zero;

            //device context of the complete display. 
            System.Drawing.Size sz = new System.Drawing.Size();

            hdcScreen = GetDC(IntPtr.Zero);
            sz.Width = GetDeviceCaps(hdcScreen, DESKTOPHORZRES);
            sz.Height = GetDeviceCaps(hdcScreen, DESKTOPVERTRES);

            ReleaseDC(IntPtr.Zero, hdcScreen);

            Bitmap bmp = new Bitmap(sz.Width, sz.Height);
            using (Graphics g = Graphics.FromImage(bmp))
            {
                g.CopyFromScreen(0, 0, 0, 0, sz);
            }
            //如果需要发送数据就把bitmap传输出去
            return bmp;
        }

        /// <summary>
        /// Restarts RunCaptureLoop after any exception until _useflag is cleared; the 250 ms pause
        /// keeps a repeatedly failing capture from spinning. Each restart begins with fresh loop
        /// state.
        /// </summary>
        private void _thread_Run()
        {
            while (_useflag)
            {
                try
                {
                    RunCaptureLoop();
                }
                catch (Exception e)
                {
                    MyLog.WriteLine("_thread_Run Error:" + e.Message, LogType.None);
                    Thread.Sleep(250);
                }
            }
        }

        /// <summary>
        /// Each pass handles a monitor switch, idles while the stream is inactive, updates the
        /// boost state, captures and sends one frame according to the mode, then sleeps to keep the
        /// pacing interval. All state here is local, so a restart by _thread_Run resets scale,
        /// pacing and boost tracking.
        /// </summary>
        private void RunCaptureLoop()
        {
            // Normal mode captures at 0.8 of the screen size and game remote mode at full size;
            // cur_percent holds the scale that width and height were computed for.
            double cur_percent = 0.8;
            double org_percent = 0.8;
            // While lowRefreshFlag is false, the next normal-mode pass sends a full bitmap. After
            // that, passes go through ScreenCapture.Capture and only fall back to a bitmap when
            // g_sendSuccess stays false.
            bool lowRefreshFlag = false;
            bool wasActive = false;
            Stopwatch stp = Stopwatch.StartNew();
            long nextFrameDueTimeMs = 0;
            long cursorBlinkUntilMs = 0;
            bool boostEnabled = false;
            int monitorIndex = ScreenCapture.MonitorIndex;
            int width;
            int height;
            GetImageSize(cur_percent, out width, out height);

            while (_useflag)
            {
                // A monitor switch recomputes the size and clears pacing and lowRefreshFlag, so
                // the first frame on the new monitor is a full bitmap.
                if (monitorIndex != ScreenCapture.MonitorIndex)
                {
                    monitorIndex = ScreenCapture.MonitorIndex;
                    GetImageSize(cur_percent, out width, out height);
                    lowRefreshFlag = false;
                    wasActive = false;
                    nextFrameDueTimeMs = 0;

                    Thread.Sleep(150);
                }

                // While inactive, a pass only sleeps 100 ms. Clearing lowRefreshFlag on the way to
                // idle means the next activation again starts with a full frame.
                if (!_changedFlag)
                {
                    if (wasActive)
                    {
                        lowRefreshFlag = false;
                        wasActive = false;
                    }

                    nextFrameDueTimeMs = 0;
                    Thread.Sleep(100);
                    continue;
                }

                wasActive = true;
                // The deadline is written by OnStreamChanged on another thread, hence
                // Interlocked.Read. boostEnabled only tracks transitions for logging, and entering
                // boost resets the blink timer so the first boosted bitmap is allowed at once.
                bool boostActive = DateTime.UtcNow.Ticks < Interlocked.Read(ref _screenSourceIdleFrameBoostUntilUtcTicks);
                if (boostActive && !boostEnabled)
                {
                    boostEnabled = true;
                    cursorBlinkUntilMs = 0;
                    MyLog.WriteLine("[ScreenSource] Idle frame boost enabled.", LogType.UI);
                }
                else if (!boostActive && boostEnabled)
                {
                    boostEnabled = false;
                    MyLog.WriteLine("[ScreenSource] Idle frame boost disabled.", LogType.UI);
                }
                int capturePacingMs = Program.MainWindow.g_is_GameRemoteMode
                    ? FramePacingIntervalMsForGameRemote
                    : FramePacingIntervalMs;
                long nowElapsedMs = stp.ElapsedMilliseconds;
                // Resets the pacing base when starting fresh or when more than one interval
                // behind, so a long stall does not cause a burst of catch-up frames.
                if (nextFrameDueTimeMs == 0 || nowElapsedMs - nextFrameDueTimeMs > capturePacingMs)
                    nextFrameDueTimeMs = nowElapsedMs;

                // Checked again because another thread may have cleared _changedFlag since the
                // check above.
                if (_changedFlag)
                {
                    if (Program.MainWindow.g_is_GameRemoteMode)
                    {
                        // A change of scale waits 500 ms before the size is recomputed.
                        if(cur_percent != 1.0)
                        {
                            Thread.Sleep(500);
                            cur_percent = 1.0;
                            GetImageSize(cur_percent, out width, out height);
                        }

                        Bitmap image = ScreenCapture.CaptureBitmap(width, height, 0);
                        if (image != null)
                        {
                            // When Win3E.Win32.GetRandom_Num(15) returns 1, the window in
                            // g_game_hwnd is passed to SetFocusActive.
                            if (Win3E.Win32.GetRandom_Num(15) == 1)
                            {
                                Win3E.Win32.SetFocusActive(Program.MainWindow.g_game_hwnd, false, false);
                            }

                            System.Drawing.Rectangle rt = new System.Drawing.Rectangle(
                            Program.MainWindow.g_game_startx, Program.MainWindow.g_game_starty, Program.MainWindow.g_game_gameWidth, Program.MainWindow.g_game_gameHeight);

                            // Crops the full-size capture to the game rectangle taken from the
                            // main window.
                            image = ScreenCapture.CropBitmap(image, rt);

                            SendBitmap(image, true);
                        }

                        //원격제어의 경우에는 사용시 메모리해제
                        image?.Dispose();
                    }
                    else
                    {
                        if(cur_percent != org_percent)
                        {
                            Thread.Sleep(500);
                            cur_percent = org_percent;
                            GetImageSize(cur_percent, out width, out height);
                        }

                        if (!lowRefreshFlag)
                        {
                            lowRefreshFlag = true;
                            using (Bitmap image = ScreenCapture.CaptureScreen(PixelFormat.Format32bppRgb))
                            {
                                if (image != null)
                                {
                                    SendBitmap(image, false);
                                }

                                //원격제어의 경우에는 사용시 메모리해제
                                image?.Dispose();
                            }
                        }
                        else
                        {
                            // g_sendSuccess is cleared before ScreenCapture.Capture, which is
                            // passed 25 during boost and 1000 otherwise. If the flag is still
                            // false afterwards, a bitmap frame is sent, subject to the boost
                            // window below.
                            Program.MainWindow.g_sendSuccess = false;
                            ScreenCapture.Capture(boostEnabled ? ScreenSourceRecentUserInputMs : 1000);
                            // During boost, a bitmap frame is allowed only after the 250 ms window
                            // set by the previous boosted bitmap has passed. Outside boost, this
                            // window does not apply.
                            bool allowBigFrame = boostEnabled && stp.ElapsedMilliseconds >= cursorBlinkUntilMs;

                            if ((!Program.MainWindow.g_sendSuccess && (!boostEnabled || allowBigFrame)))
                            {
                                using (Bitmap image = ScreenCapture.CaptureScreen(PixelFormat.Format32bppRgb))
                                {
                                    if (image != null)
                                    {
                                        if (boostEnabled)
                                        {
                                            // Toggles a pixel so consecutive boosted frames
                                            // differ, then holds off further boosted bitmaps for
                                            // 250 ms.
                                            BlinkCursorPixel(image);
                                            cursorBlinkUntilMs = stp.ElapsedMilliseconds + ScreenSourcePostWakeDelayMs;
                                        }

                                        SendBitmap(image, false);
                                    }

                                    //원격제어의 경우에는 사용시 메모리해제
                                    image?.Dispose();
                                }
                            }
                        }
                    }
                }

                // At 50 ms, if the frame was due at 1000 and the pass ends at 1030, due becomes
                // 1050 and the thread sleeps 20 ms. If the pass ends at 1070, the remainder is
                // negative, and the base moves to 1070 without sleeping.
                nextFrameDueTimeMs += capturePacingMs;
                long sleepMsForFrame = nextFrameDueTimeMs - stp.ElapsedMilliseconds;
                if (sleepMsForFrame > 0)
                {
                    // The sleep is capped at one interval.
                    Thread.Sleep((int)Math.Min(sleepMsForFrame, capturePacingMs));
                }
                else
                {
                    nextFrameDueTimeMs = stp.ElapsedMilliseconds; // Pacing is behind; reset base
                }
            }
        }

        /// <summary>
        /// Sends a BGRA frame given by pointer. It always offers the raw buffer to FrameDispatcher
        /// first and ignores that call's errors. It then tries the OpenCV converter for even sizes;
        /// if that fails or the size is odd, it converts in managed code and sends the array
        /// through SendFrame.
        /// </summary>
        public void SendFramePtr(IntPtr intPtr, int width, int height, int rowPitch)
        {
            try
            {
                FrameDispatcher.DispatchFrame(intPtr, rowPitch, height);
            }
            catch
            {
            }

            try
            {
                if ((width & 1) == 0 && (height & 1) == 0)
                {
                    using (Mat bgraMat = Mat.FromPixelData(height, width, MatType.CV_8UC4, intPtr, rowPitch))
                    {
                        if (DispatchBgraMatAsI420(bgraMat, width, height, ColorConversionCodes.BGRA2YUV_I420))
                            return;
                    }
                }
            }
            catch (Exception ex)
            {
                LogCaptureFailure(ex);
            }

            SendFrame(ConvertToYuvPtr(intPtr, width, height, rowPitch), width, height);
        }

        /// <summary>
        /// Delivers a packed I420 array to the I420Frame event when UseNextEngine is set; otherwise
        /// it pins the array and builds a VideoFrame from plane pointers. For 6x4, the U plane
        /// starts at byte 24 and the V plane at 24+3*2=30, with strides of 6, 3 and 3. The pin
        /// lasts only until video_source.SendFrame returns.
        /// </summary>
        public void SendFrame(byte[] i420, int width, int height)
        {
            if (UseNextEngine)
            {
                I420Frame?.Invoke(i420, width, height);
                return;
            }

            // The array holds the Y plane, then U, then V, each without row padding.
            int chromaWidth = (width + 1) / 2;
            GCHandle handle = GCHandle.Alloc(i420, GCHandleType.Pinned);
            try
            {
                IntPtr y = handle.AddrOfPinnedObject();
                IntPtr u = y + width * height;
                IntPtr v = u + chromaWidth * ((height + 1) / 2);
                video_source.SendFrame(new VideoFrame(y, u, v, IntPtr.Zero, width, chromaWidth, chromaWidth, 0, width, height, 0, -1L));
            }
            finally
            {
                handle.Free();
            }
        }

        /// <summary>
        /// Flips the lowest bit of the bottom-right pixel's blue value on every second call and
        /// leaves it as captured on the others, so a visually identical screen still yields frames
        /// that differ. Errors, such as SetPixel on an indexed format, are logged, and the frame is
        /// sent unchanged.
        /// </summary>
        void BlinkCursorPixel(Bitmap bmp)
        {
            if (bmp == null || bmp.Width == 0 || bmp.Height == 0)
                return;

            try
            {
                int x = bmp.Width - 1;
                int y = bmp.Height - 1;
                Color c = bmp.GetPixel(x, y);

                // Toggle the last visible pixel on and off by one blue code.
                _gameRemoteBlinkPixelState = !_gameRemoteBlinkPixelState;
                int newBlue = _gameRemoteBlinkPixelState ? c.B ^ 1 : c.B;
                bmp.SetPixel(x, y, Color.FromArgb(c.A, c.R, c.G, newBlue));
            }
            catch (Exception ex)
            {
                MyLog.WriteLine("[ScreenSource] Hit-blink pixel failed: " + ex.Message, LogType.UI);
            }
        }

        /// <summary>
        /// Tries the OpenCV path first and falls back to the managed ConvertToYuv plus SendFrame
        /// when it returns false.
        /// </summary>
        private void SendBitmap(Bitmap bmp, bool evenChanged)
        {
            bool nativeDispatched = DispatchBitmapAsI420(bmp);
            if (nativeDispatched)
                return;

            byte[] yuvBytes = ConvertToYuv(bmp);
            SendFrame(yuvBytes, bmp.Width, bmp.Height);
        }

        /// <summary>
        /// Returns false without logging for null, odd-sized or unsupported-format bitmaps, so
        /// SendBitmap can fall back; otherwise it returns the result of DispatchBgraMatAsI420. The
        /// bits are unlocked in finally only if the lock succeeded.
        /// </summary>
        private bool DispatchBitmapAsI420(Bitmap bmp)
        {
            if (bmp == null || (bmp.Width & 1) != 0 || (bmp.Height & 1) != 0)
                return false;

            PixelFormat pixelFormat = bmp.PixelFormat;
            MatType matType;
            ColorConversionCodes conversionCode;
            switch (pixelFormat)
            {
                case PixelFormat.Format32bppArgb:
                case PixelFormat.Format32bppPArgb:
                case PixelFormat.Format32bppRgb:
                    matType = MatType.CV_8UC4;
                    conversionCode = ColorConversionCodes.BGRA2YUV_I420;
                    break;
                case PixelFormat.Format24bppRgb:
                    matType = MatType.CV_8UC3;
                    conversionCode = ColorConversionCodes.BGR2YUV_I420;
                    break;
                default:
                    return false;
            }

            BitmapData bitmapData = null;
            try
            {
                bitmapData = bmp.LockBits(new Rectangle(0, 0, bmp.Width, bmp.Height), ImageLockMode.ReadOnly, pixelFormat);
                using (Mat sourceMat = Mat.FromPixelData(bmp.Height, bmp.Width, matType, bitmapData.Scan0, bitmapData.Stride))
                {
                    return DispatchBgraMatAsI420(sourceMat, bmp.Width, bmp.Height, conversionCode);
                }
            }
            catch (Exception ex)
            {
                LogCaptureFailure(ex);
                return false;
            }
            finally
            {
                if (bitmapData != null)
                    bmp.UnlockBits(bitmapData);
            }
        }

        /// <summary>
        /// Converts under _nativeDispatchLock so _justClose cannot dispose _i420Converter mid-call,
        /// and it delivers the planes while still holding the lock. With UseNextEngine it returns
        /// true even if no I420PointerFrame handler is attached, so that frame is not resent
        /// through a fallback. False means an exception was caught and logged.
        /// </summary>
        private bool DispatchBgraMatAsI420(Mat bgraMat, int width, int height, ColorConversionCodes conversionCode)
        {
            try
            {
                lock (_nativeDispatchLock)
                {
                    var result = _i420Converter.ConvertToYuv(bgraMat, width, height, conversionCode);

                    if (UseNextEngine)
                    {
                        Action<IntPtr, int, IntPtr, int, IntPtr, int, int, int> pointerFrame = I420PointerFrame;
                        if (pointerFrame != null)
                        {
                            pointerFrame(
                                result.YPlanePointer, result.YRowPitch,
                                result.UPlanePointer, result.URowPitch,
                                result.VPlanePointer, result.VRowPitch,
                                result.Width, result.Height);
                        }
                        return true;
                    }

                    video_source.SendFrame(new VideoFrame(
                        result.YPlanePointer,
                        result.UPlanePointer,
                        result.VPlanePointer,
                        IntPtr.Zero,
                        result.YRowPitch,
                        result.URowPitch,
                        result.VRowPitch,
                        0,
                        result.Width,
                        result.Height,
                        0,
                        -1L));
                }
                return true;
            }
            catch (Exception ex)
            {
                LogCaptureFailure(ex);
                return false;
            }
        }


        /// <summary>
        /// Limits failure logging to one line per 5 seconds across all dispatch paths; failures
        /// within that time are not logged.
        /// </summary>
        private void LogCaptureFailure(Exception ex)
        {
            DateTime now = DateTime.Now;
            if ((now - _lastFrameDispatchLogTime).TotalSeconds >= 5)
            {
                _lastFrameDispatchLogTime = now;
                MyLog.WriteLine("[ScreenSource] Native I420 dispatch failed: " + ex.Message, LogType.UI);
            }
        }

        /// <summary>
        /// Handler for Changed. Each activation pushes the boost deadline to 15 s from now.
        /// Deactivation leaves the deadline as it is, and the loop idles anyway while the flag is
        /// false.
        /// </summary>
        private void OnStreamChanged(bool changed)
        {
            _changedFlag = changed;
            if (changed)
            {
                Interlocked.Exchange(ref _screenSourceIdleFrameBoostUntilUtcTicks, DateTime.UtcNow.AddMilliseconds(ScreenSourceIdleFrameBoost).Ticks);
            }
        }

        /// <summary>
        /// Records a diagnostic stage before each step, so GetOpenDiagnosticSnapshot can show where
        /// open stalled or failed. With UseNextEngine it skips RtcNavigator setup and track
        /// creation and only calls emitChanged. Otherwise it initializes RtcNavigator, creates
        /// _track from video_source, then calls emitChanged. Exceptions are logged with the elapsed
        /// time and rethrown.
        /// </summary>
        public override async Task<bool> open()
        {
            Stopwatch stopwatch = Stopwatch.StartNew();
            try
            {
                if (UseNextEngine)
                {
                    ResetProcessingStage(ResourceStrings.LookupString(14455));
                    MyLog.WriteLine(ResourceStrings.LookupString(14739), LogType.UI);
                    emitChanged(true);
                    ResetProcessingStage(ResourceStrings.LookupString(14779));
                    return true;
                }

                ResetProcessingStage(ResourceStrings.LookupString(14756));
                MyLog.WriteLine(string.Format(ResourceStrings.LookupString(14797), Thread.CurrentThread.ManagedThreadId, Thread.CurrentThread.GetApartmentState()), LogType.UI);
                RtcNavigator.initialize();
                ResetProcessingStage(ResourceStrings.LookupString(14641));
                MyLog.WriteLine(string.Format(ResourceStrings.LookupString(14685), stopwatch.ElapsedMilliseconds), LogType.UI);
                ResetProcessingStage(ResourceStrings.LookupString(15001));
                MyLog.WriteLine(string.Format(ResourceStrings.LookupString(15026), Thread.CurrentThread.ManagedThreadId, Thread.CurrentThread.GetApartmentState(), video_source?.GetHashCode() ?? 0), LogType.UI);
                _track = RtcNavigator.createVideoTrack(video_source);
                ResetProcessingStage(ResourceStrings.LookupString(15103));
                MyLog.WriteLine(string.Format(ResourceStrings.LookupString(14875), stopwatch.ElapsedMilliseconds, _track == null), LogType.UI);
                ResetProcessingStage(ResourceStrings.LookupString(14915));
                emitChanged(true);
                ResetProcessingStage(ResourceStrings.LookupString(14779));
                MyLog.WriteLine(string.Format(ResourceStrings.LookupString(14966), stopwatch.ElapsedMilliseconds, _changedFlag), LogType.UI);
                return true;
            }
            catch (Exception ex)
            {
                ResetProcessingStage(ResourceStrings.LookupString(15245));
                MyLog.WriteLine(string.Format(ResourceStrings.LookupString(15284), stopwatch.ElapsedMilliseconds, ex.GetType().FullName, ex), LogType.UI);
                throw;
            }
        }

        private void ResetProcessingStage(string stage)
        {
            // A null stage becomes an empty string.
            _lastDiagnosticStage = stage ?? string.Empty;
            Interlocked.Exchange(ref _lastDiagnosticStageUtcTicks, DateTime.UtcNow.Ticks);
        }

        #region Diagnostics

        /// <summary>
        /// Builds one line of state for troubleshooting. stageAgeMs is the time since the last
        /// stage, clamped at zero, and track prints whether _track is null, so True means there is
        /// no track.
        /// </summary>
        public string GetOpenDiagnosticSnapshot()
        {
            long stageTicks = Interlocked.Read(ref _lastDiagnosticStageUtcTicks);
            long ageMs = stageTicks > 0
                ? Math.Max(0L, (DateTime.UtcNow.Ticks - stageTicks) / TimeSpan.TicksPerMillisecond)
                : -1L;
            // Copies _thread once so every read below uses the same reference.
            Thread thread = _thread;
            return string.Format(
                "stage={0} stageAgeMs={1} thread={2} alive={3} useFlag={4} changedFlag={5} track={6}",
                _lastDiagnosticStage,
                ageMs,
                thread == null ? -1 : thread.ManagedThreadId,
                thread != null && thread.IsAlive,
                _useflag,
                _changedFlag,
                _track == null);
        }

        #endregion

        /// <summary>
        /// Always reports the source as usable.
        /// </summary>
        public override async Task<bool> usable()
        {
            return true;
        }

        /// <summary>
        /// Clears _useflag to stop both loops, then waits up to 1.5 s for the capture thread unless
        /// running on it. It then disposes the converter under the dispatch lock, so no conversion
        /// is in progress, before calling the base close.
        /// </summary>
        protected override void _justClose(bool nochange = false)
        {
            _useflag = false;

            Thread t = _thread;
            if (t != null && t.IsAlive)
            {
                // Avoid deadlocking if close is invoked from within the capture thread.
                if (!ReferenceEquals(Thread.CurrentThread, _thread))
                    _thread.Join(1500);
            }

            lock (_nativeDispatchLock)
            {
                _i420Converter.Dispose();
            }

            base._justClose(nochange);
        }
    }
}
