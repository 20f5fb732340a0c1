/*
 * Bridges to the Windows desktop. ScreenGrabber maps a screen index to monitor bounds and copies
 * part of that monitor into a bitmap, ScreenShot encodes it as JPEG, and RemoteInput turns
 * fractional coordinates and key codes from a viewer into synthetic mouse and keyboard events.
 * Capture and Pointer both resolve the screen through Bounds, so an out-of-range index lands on
 * the same nearest valid monitor in both.
 */
#nullable enable

using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using WinForms = System.Windows.Forms;

namespace CysaLix;

public static class ScreenGrabber
{
    /// <summary>
    /// Names are numbered from 1 while indexes start at 0.
    /// </summary>
    public static List<ScreenInfo> Screens()
        => WinForms.Screen.AllScreens.Select((_, index) => new ScreenInfo(index, $"Bildschirm {index + 1}")).ToList();

    public static Rectangle Bounds(int screen)
    {
        var all = WinForms.Screen.AllScreens;
        // The index is clamped, so index 5 with two monitors gives the second one.
        return all[Math.Clamp(screen, 0, all.Length - 1)].Bounds;
    }

    /// <summary>Captures the part x, y, width, height (fractions of the screen), scaled down to maxWidth.</summary>
    public static ScreenShot Capture(int screen, int maxWidth, double x, double y, double width, double height)
    {
        var bounds = Bounds(screen);
        // With bounds at 1920,0 sized 1920x1080 and x of 0.5, the area starts at 2880; each side
        // is at least one pixel.
        var area = new Rectangle(bounds.X + (int)(x * bounds.Width), bounds.Y + (int)(y * bounds.Height),
            Math.Max(1, (int)(width * bounds.Width)), Math.Max(1, (int)(height * bounds.Height)));
        using var full = new Bitmap(area.Width, area.Height);
        using (var graphics = Graphics.FromImage(full))
            graphics.CopyFromScreen(area.Location, Point.Empty, area.Size);
        // Never enlarges: an area 3200 wide with maxWidth 1600 gives a scale of 0.5, and one 1280
        // wide stays at 1.0.
        var scale = Math.Min(1.0, (double)maxWidth / area.Width);
        // The resized copy is a new bitmap, so the full-size one can be disposed here.
        return new ScreenShot(new Bitmap(full, Math.Max(1, (int)(area.Width * scale)), Math.Max(1, (int)(area.Height * scale))));
    }
}

public sealed class ScreenShot : IDisposable
{
    public ScreenShot(Image image) => Image = image;

    public Image Image { get; }

    public byte[] Jpeg()
    {
        using var stream = new MemoryStream();
        Image.Save(stream, ImageFormat.Jpeg);
        return stream.ToArray();
    }

    /// <summary>
    /// Whoever holds the ScreenShot owns the image and must dispose it.
    /// </summary>
    public void Dispose() => Image.Dispose();
}

public static class RemoteInput
{
    // Left, Middle, Right as WPF MouseButton numbers them; the up flag is the down flag shifted once.
    private static readonly uint[] DownFlags = { 0x2, 0x20, 0x8 };

    [DllImport("user32.dll")] private static extern bool SetCursorPos(int x, int y);
    [DllImport("user32.dll")] private static extern void mouse_event(uint flags, int dx, int dy, int data, UIntPtr extra);
    [DllImport("user32.dll")] private static extern void keybd_event(byte key, byte scan, uint flags, UIntPtr extra);

    public static void Pointer(int screen, string? action, double x, double y, int button, int delta)
    {
        var bounds = ScreenGrabber.Bounds(screen);
        // The cursor is moved before every action, so a plain move needs nothing more.
        SetCursorPos(bounds.X + (int)(x * bounds.Width), bounds.Y + (int)(y * bounds.Height));
        if (action == "wheel")
            mouse_event(0x800, 0, 0, delta, UIntPtr.Zero);
        else if (action is "down" or "up" && button < DownFlags.Length)
            mouse_event(action == "down" ? DownFlags[button] : DownFlags[button] << 1, 0, 0, 0, UIntPtr.Zero);
    }

    /// <summary>
    /// An up action passes flag 2 and anything else passes 0; the key code is cut to a byte.
    /// </summary>
    public static void Key(string? action, int key) => keybd_event((byte)key, 0, action == "up" ? 2u : 0u, UIntPtr.Zero);

    /// <summary>
    /// The keys are pressed in nested order, so the first is held while the second is struck.
    /// </summary>
    public static void Paste()
    {
        Key("down", 0x11);
        Key("down", 0x56);
        Key("up", 0x56);
        Key("up", 0x11);
    }
}
