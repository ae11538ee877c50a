using System;
using OpenCvSharp;

namespace ScreenShare
{
    /// <summary>
    /// Converts into one I420 buffer that it keeps and reuses while the size stays the same.
    /// The planes stay valid until the next conversion or Dispose.
    /// </summary>
    public sealed class YuvConverter : IDisposable
    {
        private Mat _i420;

        public Planes ConvertToYuv(Mat source, int width, int height, ColorConversionCodes code)
        {
            if (_i420 == null)
                _i420 = new Mat();
            Cv2.CvtColor(source, _i420, code);

            IntPtr y = _i420.Data;
            IntPtr u = y + width * height;
            return new Planes
            {
                YPlanePointer = y,
                YRowPitch = width,
                UPlanePointer = u,
                URowPitch = width / 2,
                VPlanePointer = u + width * height / 4,
                VRowPitch = width / 2,
                Width = width,
                Height = height,
            };
        }

        public void Dispose()
        {
            _i420?.Dispose();
            _i420 = null;
        }

        public struct Planes
        {
            public IntPtr YPlanePointer, UPlanePointer, VPlanePointer;
            public int YRowPitch, URowPitch, VRowPitch, Width, Height;
        }
    }
}
