using SharpDX;
using SharpDX.Direct2D1;
using SharpDX.Direct3D;
using SharpDX.Direct3D11;
using SharpDX.DXGI;
using SharpDX.Mathematics.Interop;
using System;
using AlphaMode = SharpDX.Direct2D1.AlphaMode;
using Device = SharpDX.Direct3D11.Device;
using Factory = SharpDX.Direct2D1.Factory;
using FeatureLevel = SharpDX.Direct3D.FeatureLevel;
using Rational = SharpDX.DXGI.Rational;
using Resource = SharpDX.Direct3D11.Resource;

namespace WindowsFormsApp1
{
    /// <summary>
    /// Offscreen D3D11 swap chain with a Direct2D render target drawn on its back buffer.
    /// Initialize(handle, w, h) must run before Render or CreateBitmap draws anything.
    /// </summary>
    public class RenderTarget2D : IDisposable
    {
        private Device device;
        private SwapChain swapChain;
        private Texture2D backBuffer;
        private RenderTargetView renderTargetView;
        private SharpDX.Direct2D1.RenderTarget renderTarget2D;
        private RawViewportF viewportF;
        public int _width;
        public int Width => _width;
        private int _height;
        public int Height => _height;
        /// <summary>
        /// Only records the size. No device or render target is created, so Render would fail and
        /// CreateBitmap returns null.
        /// </summary>
        public void Initialize(int width, int height)
        {
            _width = width;
            _height = height;
        }
        public void Initialize(IntPtr windowHandle, int width, int height)
        {
            _width = width;
            _height = height;

            var swapChainDescription = new SwapChainDescription()
            {
                BufferCount = 1,
                ModeDescription = new ModeDescription(width, height, new Rational(60, 1), Format.B8G8R8A8_UNorm),
                IsWindowed = true,
                OutputHandle = windowHandle,
                SampleDescription = new SampleDescription(1, 0),
                SwapEffect = SwapEffect.Discard,
                Usage = Usage.RenderTargetOutput
            };

            viewportF = new RawViewportF() { X = 0, Y = 0, Width = width, Height = height };
            
            // BgraSupport is required because Direct2D can only wrap a D3D11 surface when the
            // device was created with BGRA support.
            Device.CreateWithSwapChain(DriverType.Hardware, DeviceCreationFlags.BgraSupport, new FeatureLevel[] { FeatureLevel.Level_10_0 }, swapChainDescription, out device, out swapChain);
            
            // Buffer 0 is the only buffer, since BufferCount is 1.
            backBuffer = Resource.FromSwapChain<Texture2D>(swapChain, 0);

            renderTargetView = new RenderTargetView(device, backBuffer);

            using (var factory = new Factory())
            using (var surface = backBuffer.QueryInterface<Surface>())
            {
                // Format.Unknown makes Direct2D take the surface's own B8G8R8A8 format.
                renderTarget2D = new SharpDX.Direct2D1.RenderTarget(factory, surface, new RenderTargetProperties(new PixelFormat(Format.Unknown, AlphaMode.Premultiplied)));
                renderTarget2D.AntialiasMode = AntialiasMode.PerPrimitive;
            }
        }
        /// <summary>
        /// Releases in reverse order of creation, so the D2D target and the views go before the
        /// swap chain and device they depend on. It is safe to call twice because each field is
        /// nulled.
        /// </summary>
        public void Dispose()
        {
            if (renderTarget2D != null)
            {
                renderTarget2D.Dispose();
                renderTarget2D = null;
            }

            if (renderTargetView != null)
            {
                renderTargetView.Dispose();
                renderTargetView = null;
            }
            if (backBuffer != null)
            {
                backBuffer.Dispose();
                backBuffer = null;
            }

            if (swapChain != null)
            {
                swapChain.Dispose();
                swapChain = null;
            }

            if (device != null)
            {
                device.Dispose();
                device = null;
            }
        }
        public void Render(Action<SharpDX.Direct2D1.RenderTarget> render)
        {
            device.ImmediateContext.Rasterizer.SetViewport(viewportF);
                device.ImmediateContext.OutputMerger.SetTargets(renderTargetView);

                // BeginDraw and EndDraw must wrap the callback. EndDraw throws if the device
                // reports an error while drawing.
                renderTarget2D.BeginDraw();
                render(renderTarget2D);
                renderTarget2D.EndDraw();

            
            // A sync interval of 0 presents at once without waiting for vblank.
            swapChain.Present(0, PresentFlags.None);
        }
        public Bitmap CreateBitmap(DataPointer dataPointer)
        {
            var property = new BitmapProperties(new PixelFormat(Format.B8G8R8A8_UNorm, AlphaMode.Ignore));
            if (renderTarget2D == null)
                return null;
            // The pitch is width * 4 because the pixels are 32-bit BGRA. The data must hold at
            // least width*height*4 bytes with no row padding.
            return new Bitmap(renderTarget2D, new Size2(_width, _height), dataPointer, _width * 4, property);
        }
    }

}
