using System.IO;
using System.Linq;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace Tormetec.App.Tray;

/// <summary>
/// Emoji images bundled as WPF resources under Assets/Twemoji/, named by the emoji's code points
/// in hex (for example 1f64f.png). None are bundled yet, so callers fall back to drawing the
/// character.
/// </summary>
internal static class TwemojiAssets
{
    public static ImageSource? TryLoad(string emoji)
    {
        if (string.IsNullOrEmpty(emoji)) return null;
        // The variation selector U+FE0F does not change which image is meant.
        var name = string.Join("-", emoji.EnumerateRunes().Where(r => r.Value != 0xFE0F).Select(r => r.Value.ToString("x")));
        try
        {
            var info = System.Windows.Application.GetResourceStream(new Uri($"pack://application:,,,/Assets/Twemoji/{name}.png"));
            if (info is null) return null;
            using var stream = info.Stream;
            return BitmapFrame.Create(stream, BitmapCreateOptions.None, BitmapCacheOption.OnLoad);
        }
        catch (IOException)
        {
            // Not bundled.
            return null;
        }
    }
}
