/*
 * Reads the current cursor through user32's GetCursorInfo and stores its handle, cast to int, in
 * CursorHandle. The constructor sets the position to (0, 0), clears the icon and takes one reading
 * at once, and CaptureCursor can be called again later to refresh the handle.
 */
using System;
using System.Runtime.InteropServices;
using System.Drawing;
using Unique.Macro.Util.Logger;

class CursorCapture
{
    private const int CURSOR_SHOWING = 0x00000001;
    private Point _position;
    private Icon _icon;
    [DllImport("user32.dll")]
    public static extern bool GetCursorInfo(out CursorInfo pci);
    [DllImport("user32.dll")]
    public static extern IntPtr CopyIcon(IntPtr hIcon);
    [DllImport("user32.dll")]
    public static extern bool GetIconInfo(IntPtr hIcon, out IconInfo piconinfo);

    public struct IconInfo
    {
        public bool IsIcon;
        public int HotspotX;
        public int HotspotY;
        public IntPtr MaskBitmap;
        public IntPtr ColorBitmap;
    }

    public struct CursorInfo
    {
        public Int32 Size;
        public Int32 Flags;
        public IntPtr Handle;
        public Point ScreenPosition;
    }

    public CursorCapture()
    {
        this._position = new Point(0, 0);
        this._icon = null;
        CaptureCursor();
    }

    /// <summary>
    /// This is the starting value, and CaptureCursor also writes it back when the cursor is not
    /// reported as showing.
    /// </summary>
    public int CursorHandle = 65539;

    public void CaptureCursor()
    {
        try
        {
            CursorInfo pci = new CursorInfo();
            // GetCursorInfo expects Size to already hold the struct's byte size when the call is
            // made.
            pci.Size = Marshal.SizeOf(pci);

            // If the call returns false, neither branch runs and CursorHandle keeps its previous
            // value.
            if (GetCursorInfo(out pci))
            {
                // This is an exact equality, not a bit test, so any other flags value (0 included)
                // resets the handle to 65539.
                if (pci.Flags == CURSOR_SHOWING)
                {
                    CursorHandle = (int)pci.Handle;
                }
                else
                {
                    CursorHandle = 65539;
                }
            }
        }
        catch (Exception e)
        {
            MyLog.Exception(e, "Error Cursor Capture");
        }
    }

    public Icon CurrentIcon
    {
        get
        {
            return _icon;
        }
    }

    public Point Position
    {
        get
        {
            return _position;
        }

    }
}
