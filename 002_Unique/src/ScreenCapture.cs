using System;
using System.Windows.Forms;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Runtime.ExceptionServices;
using System.Security;
using OpenCvSharp;
using OpenCvSharp.Extensions;
using System.Runtime.InteropServices;
using Unique.Macro.Util.Logger;
using WindowsFormsApp1;

/// <summary>
/// All access to the shared DXGIManager goes through _managerLock.
/// </summary>
static class ScreenCapture
{
    static DXGIManager manager = null;
    static readonly object _managerLock = new object();
    static CaptureSource captureSource;

    private static int currentMonitor = 0;  // 默认主屏幕
    public static int MonitorIndex => currentMonitor;

    /// <summary>
    /// Falls back to 1 so that index 0 is still treated as valid when no screens are reported.
    /// </summary>
    public static int MonitorCount => Screen.AllScreens == null ? 1 : Math.Max(1, Screen.AllScreens.Length);

    public static Screen GetCurrentScreen()
    {
        var screens = Screen.AllScreens;

        if (screens == null || screens.Length == 0)
            return Screen.PrimaryScreen;

        int index = currentMonitor;

        if (index < 0 || index >= screens.Length)
            index = 0;

        return screens[index];
    }
    
    /// <summary>
    /// Creates the manager for currentMonitor. Callers check manager.Initialized, because creation
    /// can leave it uninitialized.
    /// </summary>
    public static void InitializeCapture()
    {
        captureSource = CaptureSource.Monitor1;  // 初始更新为新值
        manager = new DXGIManager(currentMonitor);
    }

    /// <summary>
    /// Returns true only when a working manager exists for monitorIndex. On failure it restores the
    /// previous monitor and rebuilds a manager for it, so capture keeps running.
    /// </summary>
    public static bool SwitchMonitor(int monitorIndex)
    {
        lock (_managerLock)
        {
            int total = MonitorCount;
            if (monitorIndex < 0 || monitorIndex >= total)
            {
                MyLog.WriteLine($"[ScreenHelper] 监视器索引无效: {monitorIndex}（系统共 {total} 块显示器）", LogType.UI);
                return false;
            }

            // Asking for the current monitor again does not rebuild. It just reports whether the
            // existing manager works.
            if (currentMonitor == monitorIndex && manager != null)
                return manager.Initialized;

            int previousMonitor = currentMonitor;

            // Tries the cheap in-place switch first. If that fails or there is no manager yet, it
            // falls through to a full dispose and recreate.
            if (manager != null && manager.Initialized)
            {
                bool switched = manager.SwitchMonitor(monitorIndex);
                if (switched)
                {
                    currentMonitor = monitorIndex;
                    captureSource = CaptureSource.Monitor1;
                    MyLog.WriteLine($"[ScreenHelper] 已切换捕获显示器: 显示器#{monitorIndex + 1} （系统共 {total} 块）", LogType.UI);
                    return true;
                }
            }

            // Set before InitializeCapture, because that method reads currentMonitor.
            currentMonitor = monitorIndex;
            captureSource = CaptureSource.Monitor1;

            try { manager?.Dispose(); }
            catch (Exception ex) { MyLog.WriteLine("[ScreenHelper] 清理旧显示器捕获器失败: " + ex.Message, LogType.UI); }
            manager = null;

            InitializeCapture();

            bool ok = manager != null && manager.Initialized;
            if (ok)
            {
                MyLog.WriteLine($"[ScreenHelper] 已创建并切换捕获显示器: 显示器#{monitorIndex + 1} （系统共 {total} 块）", LogType.UI);
                return true;
            }

            MyLog.WriteLine($"[ScreenHelper] 初始化显示器 #{monitorIndex + 1} 捕获失败（系统共 {total} 块）", LogType.UI);

            // Rollback: a new manager is created for the old monitor. The method returns false
            // even if that rebuild also fails.
            currentMonitor = previousMonitor;
            try { manager?.Dispose(); }
            catch (Exception ex) { MyLog.WriteLine("[ScreenHelper] 清理捕获器(回退阶段)失败: " + ex.Message, LogType.UI); }
            manager = null;
            InitializeCapture();
            return false;
        }
    }
    [HandleProcessCorruptedStateExceptions, SecurityCritical]
    public static bool Capture(int timeoutMs = 1000)
    {
        lock (_managerLock)
        {
            if (manager == null)
                InitializeCapture();   // 兜底：理論上 OpenImage 已初始化過
            
            try
            {
                // A negative timeout is clamped to 0.
                if (manager.CaptureSender(Math.Max(0, timeoutMs)))
                    return true;
            }
            catch
            {
                // Any exception throws the manager away so the next call rebuilds it lazily.
                manager?.Dispose();
                manager = null;
            }

            return false;
        }
        
    }
    [HandleProcessCorruptedStateExceptions, SecurityCritical]
    public static Bitmap CaptureBitmap(int targetWidth, int targetHeight, int timeoutMs)
    {
        lock (_managerLock)
        {
            try
            {
                if (manager == null) InitializeCapture();
                
                // A 4-channel BGRA frame at the monitor's native size. The Mat buffer is what
                // Capture fills.
                using (var src = new OpenCvSharp.Mat(manager.Height, manager.Width, OpenCvSharp.MatType.CV_8UC4))
                {
                    bool ok = manager.Capture(src.Data, timeoutMs);   // IntPtr 版 Capture
                    if (!ok) return null;

                    // Resizes only when the width differs. If only the height differs, the frame
                    // is returned at native size. A targetWidth of 0 or less means native size.
                    if (targetWidth > 0 && targetWidth != manager.Width)
                    {
                        // 不改变 src，生成缩放后的矩阵，再转 Bitmap 并 dispose
                        using (var resized = new OpenCvSharp.Mat())
                        {
                            OpenCvSharp.Cv2.Resize(src, resized, new OpenCvSharp.Size(targetWidth, targetHeight), 0, 0, OpenCvSharp.InterpolationFlags.Linear);
                            return resized.ToBitmap();
                        }
                    }
                    else
                    {
                        return src.ToBitmap();
                    }
                }
            }
            catch (AccessViolationException) { }
            catch { }

            return null;
        }
    }

    /// <summary>
    /// A GDI fallback that does not use desktop duplication. Displays at 16 bits or fewer force
    /// RGB565. Returns null on any failure.
    /// </summary>
    public static Bitmap CaptureScreen(PixelFormat pixelFormat = PixelFormat.Format24bppRgb)
    {
        try
        {
            Screen screen = GetCurrentScreen();
            Rectangle bounds = screen.Bounds;
            int depth = screen.BitsPerPixel;
            if (depth <= 16)
                pixelFormat = PixelFormat.Format16bppRgb565;
            Bitmap screenBitmap = new Bitmap(bounds.Width, bounds.Height, pixelFormat);
            using (Graphics g = Graphics.FromImage(screenBitmap))
            {
                g.CopyFromScreen(bounds.Left, bounds.Top, 0, 0, bounds.Size);
            }
            return screenBitmap;
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Returns I420 planar bytes of size w*h*3/2: the Y plane, then the U plane, then the V plane.
    /// For example, 1920x1080 gives 3,110,400 bytes. The capture timeout is 50 ms so that streaming
    /// does not stall.
    /// </summary>
    [HandleProcessCorruptedStateExceptions, SecurityCritical]
    public static byte[] CaptureI420(int targetWidth, int targetHeight)
    {
        lock (_managerLock)
        {
            try
            {
                if (manager == null) InitializeCapture();
            
                using (var src = new OpenCvSharp.Mat(manager.Height, manager.Width, OpenCvSharp.MatType.CV_8UC4))
                {
                    bool ok = manager.Capture(src.Data, 50);
                    if (!ok) return null;

                    // 按需缩放
                    if (targetWidth == manager.Width)
                    {
                        // An I420 Mat has height*3/2 rows of single-byte width. CvtColor reallocates
                        // the destination to that shape, for example 1620x1920 for 1080p.
                        var i420 = new OpenCvSharp.Mat(manager.Height + manager.Height / 2, manager.Width, OpenCvSharp.MatType.CV_8UC4);
                        OpenCvSharp.Cv2.CvtColor(src, i420, OpenCvSharp.ColorConversionCodes.BGR2YUV_I420);
                        byte[] data = new byte[manager.Width * manager.Height * 3 / 2];
                        Marshal.Copy(i420.Data, data, 0, data.Length);
                        i420.Release();
                        return data;
                    }
                    else
                    {
                        // 为了 Resize 的 dsize 与缓冲区一致，建议使用精确值
                        using (var resized = new OpenCvSharp.Mat())
                        {
                            OpenCvSharp.Cv2.Resize(src, resized, new OpenCvSharp.Size(targetWidth, targetHeight), 0, 0, OpenCvSharp.InterpolationFlags.Linear);
                            // Odd dimensions lose a row through integer division, so width and height
                            // should be even.
                            var finalMat = new OpenCvSharp.Mat(targetHeight + targetHeight / 2, targetWidth, OpenCvSharp.MatType.CV_8UC4);
                            OpenCvSharp.Cv2.CvtColor(resized, finalMat, OpenCvSharp.ColorConversionCodes.BGR2YUV_I420);

                            byte[] data = new byte[targetWidth * targetHeight * 3 / 2];
                            Marshal.Copy(finalMat.Data, data, 0, data.Length);
                            finalMat.Release();
                            resized.Release();
                            return data;
                        }
                    }
                }
            }
            catch (AccessViolationException) { }
            catch { }

            return null;
        }
    }

    /// <summary>
    /// Takes ownership of bmp and disposes it, so the caller must not use bmp afterwards. cropRect
    /// must lie inside the bitmap, or Clone throws.
    /// </summary>
    public static Bitmap CropBitmap(Bitmap bmp, Rectangle cropRect)
    {
        if (bmp!=null)
        {
            //优化后的剪切图像
            Bitmap tmpbmp = bmp.Clone(cropRect, PixelFormat.Undefined);
            bmp.Dispose();
            return tmpbmp;
        }
        else
        {
            return bmp;
        }
    }
}
