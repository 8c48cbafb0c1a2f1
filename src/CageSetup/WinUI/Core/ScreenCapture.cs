using System.IO;
using System.Runtime.InteropServices.WindowsRuntime;
using Microsoft.UI.Xaml.Media.Imaging;
using Windows.Graphics.Imaging;

namespace CageSetup.WinUI.Core;

/// <summary>Saves what an element shows on screen as a PNG file, for --capture.</summary>
public static class ScreenCapture
{
    /// <summary>
    /// Renders the element as it is laid out now and writes it to <paramref name="path"/>. Runs
    /// on the UI thread; messages go only to <paramref name="log"/>, failures to the caller.
    /// </summary>
    public static async Task SaveAsync(Microsoft.UI.Xaml.UIElement root, string path, Action<string> log)
    {
        var bitmap = new RenderTargetBitmap();
        await bitmap.RenderAsync(root);
        var pixels = (await bitmap.GetPixelsAsync()).ToArray();
        // The bitmap holds physical pixels, so the file carries the screen's scale as its DPI.
        var dpi = 96 * (root.XamlRoot?.RasterizationScale ?? 1.0);
        using (var file = File.Create(path))
        {
            var encoder = await BitmapEncoder.CreateAsync(BitmapEncoder.PngEncoderId, file.AsRandomAccessStream());
            encoder.SetPixelData(BitmapPixelFormat.Bgra8, BitmapAlphaMode.Premultiplied,
                (uint)bitmap.PixelWidth, (uint)bitmap.PixelHeight, dpi, dpi, pixels);
            await encoder.FlushAsync();
        }
        log($"Capture: {path} ({bitmap.PixelWidth}x{bitmap.PixelHeight})");
    }
}
