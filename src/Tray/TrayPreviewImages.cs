using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace Tormetec.App.Tray;

/// <summary>
/// The bundled tray images, for the previews in the windows.
/// </summary>
internal static class TrayPreviewImages
{
    public static ImageSource White { get; } = Load("tray-white.png");
    public static ImageSource Gold { get; } = Load("tray-gold.png");

    private static ImageSource Load(string fileName) =>
        new BitmapImage(new Uri($"pack://application:,,,/Assets/{fileName}"));
}
