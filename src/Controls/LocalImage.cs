/*
 * Loads a bitmap from a file path whenever SourcePath changes, then draws it scaled uniformly to
 * fit the control, centered, with nearest-neighbour sampling. OnPropertyChanged caches the bitmap,
 * so Render only computes the destination rectangle.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;
using Avalonia.Media.Imaging;

namespace JalveLia.Controls;

/// <summary>
/// A control that shows an image from the filesystem, scaled to fit and centered, with bitmap
/// interpolation turned off.
/// </summary>
public class LocalImage : Control
{
    public static readonly StyledProperty<string?> SourcePathProperty =
        AvaloniaProperty.Register<LocalImage, string?>(nameof(SourcePath));

    public string? SourcePath
    {
        get => GetValue(SourcePathProperty);
        set => SetValue(SourcePathProperty, value);
    }

    private Bitmap? _bitmap;
    private string? _loaded;

    protected override void OnPropertyChanged(AvaloniaPropertyChangedEventArgs change)
    {
        base.OnPropertyChanged(change);

        if (change.Property != SourcePathProperty)
        {
            return;
        }

        var path = SourcePath;
        // _loaded records the path that was tried, even if loading failed, so the same path is not
        // read again until it changes.
        if (string.Equals(path, _loaded, StringComparison.Ordinal))
        {
            return;
        }
        _loaded = path;

        try
        {
            // The old bitmap is disposed first. A blank path, a missing file or a decode exception
            // leaves _bitmap null, and Render then draws nothing.
            _bitmap?.Dispose();
            _bitmap = null;
            if (!string.IsNullOrWhiteSpace(path) && System.IO.File.Exists(path))
            {
                _bitmap = new Bitmap(path);
            }
        }
        catch
        {
            _bitmap = null;
        }

        InvalidateVisual();
    }

    public override void Render(DrawingContext context)
    {
        base.Render(context);

        if (_bitmap is null)
        {
            return;
        }

        var bounds = new Rect(0, 0, _bitmap.PixelSize.Width, _bitmap.PixelSize.Height);
        // The smaller ratio keeps the aspect ratio: a 16x32 bitmap in 100x100 bounds gets scale
        // 3.125, becomes 50x100 and is offset 25 horizontally.
        var scale = Math.Min(Bounds.Width / bounds.Width, Bounds.Height / bounds.Height);
        var width = bounds.Width * scale;
        var height = bounds.Height * scale;
        var destination = new Rect((Bounds.Width - width) / 2, (Bounds.Height - height) / 2, width, height);

        using var state = context.PushRenderOptions(new RenderOptions
        {
            BitmapInterpolationMode = BitmapInterpolationMode.None,
        });
        context.DrawImage(_bitmap, bounds, destination);
    }
}
