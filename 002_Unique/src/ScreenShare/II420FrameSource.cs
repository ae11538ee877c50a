using System;

namespace ScreenShare
{
    /// <summary>
    /// A source of I420 frames for the newer engine: with UseNextEngine set, frames go to these events
    /// instead of the video track.
    /// </summary>
    public interface II420FrameSource
    {
        bool UseNextEngine { get; set; }

        // (I420 bytes, width, height)
        event Action<byte[], int, int> I420Frame;

        // (Y, Y pitch, U, U pitch, V, V pitch, width, height)
        event Action<IntPtr, int, IntPtr, int, IntPtr, int, int, int> I420PointerFrame;
    }
}
