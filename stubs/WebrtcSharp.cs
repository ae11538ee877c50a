// Stand-in for the WebRTC library (namespaces Relywisdom and WebrtcSharp), which no registry here
// serves. It holds only the members RemoteT calls. Its video track does the work of a local track:
// it copies each frame's I420 planes, row by row by their strides, into a buffer of its own, and
// keeps the number and size of the frames it received. Nothing is encoded or sent to a peer.
using System;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using WebrtcSharp;

namespace WebrtcSharp
{
    public class VideoFrame
    {
        public VideoFrame(IntPtr dataY, IntPtr dataU, IntPtr dataV, IntPtr dataA, int strideY, int strideU, int strideV, int strideA,
            int width, int height, int rotation, long timestamp)
        {
            DataY = dataY; DataU = dataU; DataV = dataV;
            StrideY = strideY; StrideU = strideU; StrideV = strideV;
            Width = width; Height = height;
        }

        public IntPtr DataY, DataU, DataV;
        public int StrideY, StrideU, StrideV, Width, Height;
    }

    public class FrameVideoSource
    {
        internal event Action<VideoFrame> Frame;

        public void SendFrame(VideoFrame frame)
        {
            Frame?.Invoke(frame);
        }
    }

    public class VideoTrack
    {
        readonly FrameVideoSource source;

        internal VideoTrack(FrameVideoSource source)
        {
            this.source = source;
            source.Frame += Receive;
        }

        public int FrameCount { get; private set; }
        public int Width { get; private set; }
        public int Height { get; private set; }
        public bool Closed { get; private set; }
        // The last frame: the Y plane, then U, then V, each without row padding.
        public byte[] I420 { get; private set; }

        void Receive(VideoFrame frame)
        {
            int chromaWidth = (frame.Width + 1) / 2, chromaHeight = (frame.Height + 1) / 2;
            int lumaSize = frame.Width * frame.Height, chromaSize = chromaWidth * chromaHeight;
            byte[] buffer = new byte[lumaSize + 2 * chromaSize];
            CopyPlane(frame.DataY, frame.StrideY, frame.Width, frame.Height, buffer, 0);
            CopyPlane(frame.DataU, frame.StrideU, chromaWidth, chromaHeight, buffer, lumaSize);
            CopyPlane(frame.DataV, frame.StrideV, chromaWidth, chromaHeight, buffer, lumaSize + chromaSize);
            lock (this)
            {
                I420 = buffer;
                Width = frame.Width;
                Height = frame.Height;
                FrameCount++;
            }
        }

        static void CopyPlane(IntPtr plane, int stride, int width, int rows, byte[] buffer, int offset)
        {
            for (int row = 0; row < rows; row++)
                Marshal.Copy(plane + row * stride, buffer, offset + row * width, width);
        }

        public void Close()
        {
            source.Frame -= Receive;
            Closed = true;
        }
    }
}

namespace Relywisdom
{
    public static class RtcNavigator
    {
        // The stand-in's tracks need no native factory, so there is nothing to set up.
        public static void initialize()
        {
        }

        public static VideoTrack createVideoTrack(FrameVideoSource source)
        {
            return new VideoTrack(source);
        }
    }

    public abstract class ILocalMediaSource
    {
        protected VideoTrack _track;

        // The name labels the source in the real library; the stand-in has no use for it.
        protected ILocalMediaSource(string name)
        {
        }

        public event Action<bool> Changed;

        public void emitChanged(bool changed)
        {
            Changed?.Invoke(changed);
        }

        public virtual Task<bool> open()
        {
            return Task.FromResult(true);
        }

        public virtual Task<bool> usable()
        {
            return Task.FromResult(true);
        }

        public void close()
        {
            _justClose();
        }

        protected virtual void _justClose(bool nochange = false)
        {
            _track?.Close();
            if (!nochange) emitChanged(false);
        }
    }
}
