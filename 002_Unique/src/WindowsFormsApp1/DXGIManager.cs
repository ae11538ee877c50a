using System;
using SharpDX;
using SharpDX.Direct3D11;
using SharpDX.DXGI;
using Unique.Macro.Util.Logger;
using Device = SharpDX.Direct3D11.Device;
using MapFlags = SharpDX.Direct3D11.MapFlags;
using Resource = SharpDX.DXGI.Resource;

namespace WindowsFormsApp1
{
    public enum CaptureSource
    {
        Monitor1,
    }

    /// <summary>
    /// DXGI desktop duplication of one monitor of the first adapter. Any failure while setting up
    /// leaves Initialized false and is logged; outside Windows that is always the case.
    /// </summary>
    public class DXGIManager : IDisposable
    {
        private Factory1 factory;
        private Adapter1 adapter;
        private Device device;
        private OutputDuplication duplication;
        private Texture2D staging;

        public bool Initialized { get; private set; }
        public int Width { get; private set; }
        public int Height { get; private set; }

        public DXGIManager(int monitorIndex)
        {
            SwitchMonitor(monitorIndex);
        }

        public bool SwitchMonitor(int monitorIndex)
        {
            Dispose();
            try
            {
                factory = new Factory1();
                adapter = factory.GetAdapter1(0);
                device = new Device(adapter);
                using (Output output = adapter.GetOutput(monitorIndex))
                using (Output1 output1 = output.QueryInterface<Output1>())
                {
                    var bounds = output.Description.DesktopBounds;
                    Width = bounds.Right - bounds.Left;
                    Height = bounds.Bottom - bounds.Top;
                    duplication = output1.DuplicateOutput(device);
                }
                staging = new Texture2D(device, new Texture2DDescription
                {
                    Width = Width,
                    Height = Height,
                    MipLevels = 1,
                    ArraySize = 1,
                    Format = Format.B8G8R8A8_UNorm,
                    SampleDescription = new SampleDescription(1, 0),
                    Usage = ResourceUsage.Staging,
                    BindFlags = BindFlags.None,
                    CpuAccessFlags = CpuAccessFlags.Read,
                    OptionFlags = ResourceOptionFlags.None,
                });
                Initialized = true;
            }
            catch (Exception ex)
            {
                MyLog.WriteLine("[DXGIManager] monitor #" + (monitorIndex + 1) + " duplication failed: " + ex.Message, LogType.UI);
                Dispose();
            }
            return Initialized;
        }

        /// <summary>
        /// Copies the next frame into dest as tightly packed BGRA: Height rows of Width * 4 bytes.
        /// </summary>
        public bool Capture(IntPtr dest, int timeoutMs)
        {
            return WithNextFrame(timeoutMs, false, box =>
            {
                for (int y = 0; y < Height; y++)
                    Utilities.CopyMemory(dest + y * Width * 4, box.DataPointer + y * box.RowPitch, Width * 4);
            });
        }

        /// <summary>
        /// Change detection: when the desktop has presented a new frame, it goes to the screen
        /// source and g_sendSuccess is set. A timeout or a cursor-only update sends nothing.
        /// </summary>
        public bool CaptureSender(int timeoutMs)
        {
            return WithNextFrame(timeoutMs, true, box =>
            {
                Program.MainWindow.g_screenSource.SendFramePtr(box.DataPointer, Width, Height, box.RowPitch);
                Program.MainWindow.g_sendSuccess = true;
            });
        }

        private bool WithNextFrame(int timeoutMs, bool changedOnly, Action<DataBox> use)
        {
            if (!Initialized) return false;

            OutputDuplicateFrameInformation info;
            Resource frame;
            try
            {
                duplication.AcquireNextFrame(timeoutMs, out info, out frame);
            }
            catch (SharpDXException ex) when (ex.ResultCode == SharpDX.DXGI.ResultCode.WaitTimeout)
            {
                return false;
            }
            try
            {
                using (frame)
                {
                    if (changedOnly && info.LastPresentTime == 0)
                        return false;
                    using (Texture2D texture = frame.QueryInterface<Texture2D>())
                        device.ImmediateContext.CopyResource(texture, staging);
                }
                DataBox box = device.ImmediateContext.MapSubresource(staging, 0, MapMode.Read, MapFlags.None);
                try
                {
                    use(box);
                }
                finally
                {
                    device.ImmediateContext.UnmapSubresource(staging, 0);
                }
                return true;
            }
            finally
            {
                duplication.ReleaseFrame();
            }
        }

        public void Dispose()
        {
            Initialized = false;
            staging?.Dispose();
            duplication?.Dispose();
            device?.Dispose();
            adapter?.Dispose();
            factory?.Dispose();
            staging = null;
            duplication = null;
            device = null;
            adapter = null;
            factory = null;
        }
    }
}
