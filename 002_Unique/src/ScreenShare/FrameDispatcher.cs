using System;

namespace ScreenShare
{
    /// <summary>
    /// Hands each captured BGRA frame to the listeners in this process.
    /// </summary>
    public static class FrameDispatcher
    {
        // (BGRA pointer, row pitch, height)
        public static event Action<IntPtr, int, int> FrameArrived;

        public static void DispatchFrame(IntPtr bgra, int rowPitch, int height)
        {
            FrameArrived?.Invoke(bgra, rowPitch, height);
        }
    }
}
