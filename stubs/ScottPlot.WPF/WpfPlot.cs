// Stand-in for the ScottPlot.WPF package (not served by NuGet here), holding only the members
// that StockTracker's chart windows call. The plot is drawn by ScottPlot's own renderer into a
// PNG of the control's size in device pixels, which the control then paints.
using System.IO;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace ScottPlot.WPF;

/// <summary>
/// A WPF element showing a <see cref="ScottPlot.Plot"/>; it redraws on <see cref="Refresh"/> and
/// whenever its size changes.
/// </summary>
public class WpfPlot : FrameworkElement
{
    private BitmapSource? _image;

    public WpfPlot()
    {
        SizeChanged += (_, _) => Refresh();
    }

    public Plot Plot { get; } = new();

    /// <summary>
    /// Renders the plot at the current size. Nothing is drawn before the element has been laid
    /// out with a non-zero size.
    /// </summary>
    public void Refresh()
    {
        double scale = DisplayScale;
        int width = (int)Math.Round(ActualWidth * scale);
        int height = (int)Math.Round(ActualHeight * scale);
        if (width <= 0 || height <= 0)
        {
            return;
        }

        Plot.ScaleFactor = (float)scale;
        using Image image = Plot.GetImage(width, height);
        using var stream = new MemoryStream(image.GetImageBytes(ImageFormat.Png));
        var bitmap = new BitmapImage();
        bitmap.BeginInit();
        bitmap.CacheOption = BitmapCacheOption.OnLoad;
        bitmap.StreamSource = stream;
        bitmap.EndInit();
        bitmap.Freeze();
        _image = bitmap;
        InvalidateVisual();
    }

    /// <summary>
    /// The mouse position in the pixel space of the last render, for
    /// <see cref="Plot.GetCoordinates(Pixel, IXAxis, IYAxis)"/> and <see cref="Plot.GetPixel(Coordinates)"/>.
    /// </summary>
    public Pixel GetPlotPixelPosition(MouseEventArgs e)
    {
        Point position = e.GetPosition(this);
        double scale = DisplayScale;
        return new Pixel(position.X * scale, position.Y * scale);
    }

    protected override void OnRender(DrawingContext drawingContext)
    {
        if (_image != null)
        {
            drawingContext.DrawImage(_image, new Rect(RenderSize));
        }
    }

    private double DisplayScale => VisualTreeHelper.GetDpi(this).DpiScaleX;
}
