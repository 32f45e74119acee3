using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;
using Avalonia.Media.Imaging;

namespace JalveLia.Controls;

/// <summary>
/// Renders the standard 64x64 skin as a front-facing character.
/// </summary>
public class SkinPreview : Control
{
    public static readonly StyledProperty<string?> SkinPathProperty =
        AvaloniaProperty.Register<SkinPreview, string?>(nameof(SkinPath));

    public static readonly StyledProperty<bool> SlimProperty =
        AvaloniaProperty.Register<SkinPreview, bool>(nameof(Slim));

    public string? SkinPath
    {
        get => GetValue(SkinPathProperty);
        set => SetValue(SkinPathProperty, value);
    }

    public bool Slim
    {
        get => GetValue(SlimProperty);
        set => SetValue(SlimProperty, value);
    }

    private Bitmap? _bitmap;
    private string? _loadedPath;

    protected override void OnPropertyChanged(AvaloniaPropertyChangedEventArgs change)
    {
        base.OnPropertyChanged(change);

        // Only a path change reloads the file. Slim only changes which source columns are read, so
        // a redraw is enough.
        if (change.Property == SkinPathProperty)
        {
            Load();
            InvalidateVisual();
        }
        else if (change.Property == SlimProperty)
        {
            InvalidateVisual();
        }
    }

    private void Load()
    {
        var path = SkinPath;
        if (string.Equals(path, _loadedPath, StringComparison.Ordinal))
        {
            return;
        }
        _loadedPath = path;

        try
        {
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
    }

    public override void Render(DrawingContext context)
    {
        base.Render(context);

        if (_bitmap is null)
        {
            return;
        }

        // Slim arms are three skin pixels wide, classic arms four.
        var armWidth = Slim ? 3 : 4;
        // The figure spans 16×32 skin pixels (arm, torso, arm across; head, body, legs down).
        // Bounds of 160×400 give scale 10, drawing 160×320 placed 40 down.
        var scale = Math.Min(Bounds.Width / 16d, Bounds.Height / 32d);
        // Zero-size bounds draw nothing.
        if (scale <= 0)
        {
            return;
        }

        var originX = (Bounds.Width - 16 * scale) / 2;
        var originY = (Bounds.Height - 32 * scale) / 2;

        // Copies a source rectangle in skin pixels to offset (dx, dy) in figure units, both scaled
        // by the same factor.
        void Part(double x, double y, double w, double h, double dx, double dy)
        {
            var source = new Rect(x, y, w, h);
            var destination = new Rect(originX + dx * scale, originY + dy * scale, w * scale, h * scale);
            context.DrawImage(_bitmap, source, destination);
        }

        using var state = context.PushRenderOptions(new RenderOptions
        {
            BitmapInterpolationMode = BitmapInterpolationMode.None,
        });

        // Front of each part, using the arm regions from the 64x64 layout.
        Part(4, 20, 4, 12, 4, 20);      // right leg
        // Later draws cover earlier ones, so each outer layer comes right after its base and the
        // head goes last.
        Part(4, 36, 4, 12, 4, 20);      // right leg (outer layer)
        Part(20, 52, 4, 12, 8, 20);     // left leg
        Part(4, 52, 4, 12, 8, 20);      // left leg (outer layer)
        Part(20, 20, 8, 12, 4, 8);      // torso
        Part(20, 36, 8, 12, 4, 8);      // torso (outer layer)
        // The right arm ends where the torso starts, so a slim arm begins one unit further in.
        Part(44, 20, armWidth, 12, 4 - armWidth, 8); // right arm
        Part(44, 36, armWidth, 12, 4 - armWidth, 8); // right arm (outer layer)
        Part(36, 52, armWidth, 12, 12, 8);           // left arm
        Part(52, 52, armWidth, 12, 12, 8);           // left arm (outer layer)
        Part(8, 8, 8, 8, 4, 0);         // head
        Part(40, 8, 8, 8, 4, 0);        // head (overlay)
    }
}
