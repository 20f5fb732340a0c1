/*
 * A scrollable, zoomable image of the remote screen that decodes each JPEG set through Source and
 * sizes itself to pixel size times Zoom. Pointer positions go out as fractions of the displayed
 * image, so they stay right at any zoom, and keys go out as Win32 virtual-key codes, both only
 * while ControlEnabled. Ctrl+V is caught first and goes to Paste whether or not control is on.
 */
#nullable enable

using System;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace CysaLix;

/// <summary>Shows the remote screen and, while ControlEnabled, hands pointer and keys to its callbacks.</summary>
public sealed class RemoteView : ScrollViewer
{
    /// <summary>
    /// Fill lets Resize set the size that zoom needs, and the pointer fractions are measured
    /// against it.
    /// </summary>
    private readonly Image _image = new() { Stretch = Stretch.Fill };
    private byte[]? _source;
    private double _zoom = 1;

    public Action<string, double, double, int, int>? Pointer { get; set; }
    public Action<string, int>? KeyAction { get; set; }
    public Action? Paste { get; set; }
    public Action<string>? DropFile { get; set; }
    public bool ControlEnabled { get; set; }

    public RemoteView()
    {
        HorizontalScrollBarVisibility = ScrollBarVisibility.Auto;
        VerticalScrollBarVisibility = ScrollBarVisibility.Auto;
        Background = Brushes.Black;
        Focusable = true;
        AllowDrop = true;
        Content = _image;
        _image.MouseMove += (_, e) => Send("move", e, 0, 0);
        _image.MouseDown += (_, e) =>
        {
            // Taking focus on click lets the key handlers receive keys afterwards.
            Focus();
            Send("down", e, (int)e.ChangedButton, 0);
        };
        _image.MouseUp += (_, e) => Send("up", e, (int)e.ChangedButton, 0);
        _image.MouseWheel += (_, e) =>
        {
            // While controlling, the wheel scrolls the remote side instead of this view.
            e.Handled = ControlEnabled;
            Send("wheel", e, 0, e.Delta);
        };
        PreviewKeyDown += (_, e) => Key(e, "down");
        PreviewKeyUp += (_, e) => Key(e, "up");
        Drop += (_, e) =>
        {
            if (e.Data.GetData(DataFormats.FileDrop) is string[] files)
                foreach (var file in files)
                    DropFile?.Invoke(file);
        };
    }

    public double Zoom
    {
        get => _zoom;
        set
        {
            _zoom = value;
            Resize();
        }
    }

    public byte[]? Source
    {
        get => _source;
        set
        {
            _source = value;
            if (value == null)
            {
                _image.Source = null;
                return;
            }
            var bitmap = new BitmapImage();
            bitmap.BeginInit();
            // OnLoad decodes during EndInit, so the stream isn't needed later; Freeze makes the
            // bitmap usable from any thread.
            bitmap.CacheOption = BitmapCacheOption.OnLoad;
            bitmap.StreamSource = new MemoryStream(value);
            bitmap.EndInit();
            bitmap.Freeze();
            _image.Source = bitmap;
            Resize();
        }
    }

    /// <summary>
    /// At zoom 1.5 a 1600x900 frame becomes 2400x1350.
    /// </summary>
    private void Resize()
    {
        if (_image.Source is BitmapSource bitmap)
        {
            _image.Width = bitmap.PixelWidth * _zoom;
            _image.Height = bitmap.PixelHeight * _zoom;
        }
    }

    private void Send(string action, MouseEventArgs e, int button, int delta)
    {
        if (!ControlEnabled || _image.ActualWidth <= 0 || _image.ActualHeight <= 0)
            return;
        var at = e.GetPosition(_image);
        // A click at 400,225 on an 800x450 image sends 0.5, 0.5.
        Pointer?.Invoke(action, at.X / _image.ActualWidth, at.Y / _image.ActualHeight, button, delta);
    }

    private void Key(KeyEventArgs e, string action)
    {
        // Keys pressed with Alt arrive as Key.System, with the real key in SystemKey.
        var key = e.Key == System.Windows.Input.Key.System ? e.SystemKey : e.Key;
        // Only Control alone counts, so Ctrl+Shift+V passes through as ordinary keys.
        if (action == "down" && key == System.Windows.Input.Key.V && Keyboard.Modifiers == ModifierKeys.Control)
        {
            Paste?.Invoke();
            e.Handled = true;
            return;
        }
        if (!ControlEnabled)
            return;
        KeyAction?.Invoke(action, KeyInterop.VirtualKeyFromKey(key));
        e.Handled = true;
    }
}
