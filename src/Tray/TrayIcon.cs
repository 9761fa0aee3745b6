/*
 * Builds a Windows Forms tray icon whose menu entries and double-click only raise events for the
 * owner to handle, and whose image is a bundled PNG or an emoji, always made 32 by 32 pixels.
 * ApplyAppearance can be called again at any time. Each call makes a new icon from a fresh HICON
 * and installs it, and only then frees the previous one, so the NotifyIcon never shows a destroyed
 * handle. Dispose hides the icon, then releases the menu, the NotifyIcon and the last icon handle.
 */
using System.Drawing;
using System.Drawing.Text;
using System.IO;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using System.Windows.Media.Imaging;
using Tormetec.App.Resources;

namespace Tormetec.App.Tray;

/// <summary>
/// The notification-area icon (a Windows Forms NotifyIcon). Hidden until App shows it; its menu
/// holds the three tray entries, a double-click opens the main window, and there is no exit entry.
/// </summary>
internal sealed class TrayIcon : IDisposable
{
    private const int IconSize = 32;

    private readonly NotifyIcon _notifyIcon;
    private Icon? _icon;

    public event EventHandler? OpenRequested;
    public event EventHandler? SendFeedbackRequested;
    public event EventHandler? CheckForUpdatesRequested;

    public TrayIcon(TrayIconStyle style, string emoji)
    {
        var menu = new ContextMenuStrip();
        menu.Items.Add(Strings.TrayOpen, null, (_, _) => OpenRequested?.Invoke(this, EventArgs.Empty));
        menu.Items.Add(Strings.TraySendFeedback, null, (_, _) => SendFeedbackRequested?.Invoke(this, EventArgs.Empty));
        menu.Items.Add(Strings.TrayCheckForUpdates, null, (_, _) => CheckForUpdatesRequested?.Invoke(this, EventArgs.Empty));

        _notifyIcon = new NotifyIcon { Text = Strings.TrayTooltip, ContextMenuStrip = menu, Visible = false };
        _notifyIcon.DoubleClick += (_, _) => OpenRequested?.Invoke(this, EventArgs.Empty);
        ApplyAppearance(style, emoji);
    }

    public bool Visible
    {
        get => _notifyIcon.Visible;
        set => _notifyIcon.Visible = value;
    }

    public void ApplyAppearance(TrayIconStyle style, string emoji)
    {
        // The bitmap is disposed when the method ends, because GetHicon below copies it into a
        // separate icon handle. A style value outside the four named ones falls back to the
        // default asset.
        using var bitmap = style switch
        {
            TrayIconStyle.White => LoadAsset("tray-white.png"),
            TrayIconStyle.Gold => LoadAsset("tray-gold.png"),
            TrayIconStyle.Emoji => DrawEmoji(emoji),
            _ => LoadAsset("tray-default.png"),
        };

        // The new icon is set on the NotifyIcon before the old one is freed, so the tray is never
        // left pointing at a destroyed handle.
        var previous = _icon;
        _icon = Icon.FromHandle(bitmap.GetHicon());
        _notifyIcon.Icon = _icon;
        if (previous is not null) Free(previous);
    }

    private static Bitmap LoadAsset(string fileName)
    {
        // A resource that is not bundled gives null, which becomes FileNotFoundException and
        // propagates out of ApplyAppearance and the constructor.
        var info = System.Windows.Application.GetResourceStream(new Uri($"pack://application:,,,/Assets/{fileName}"))
            ?? throw new FileNotFoundException(fileName);
        using var stream = info.Stream;
        return ScaledToIcon(stream);
    }

    /// <summary>The bundled image of the emoji where there is one, else the character drawn.</summary>
    private static Bitmap DrawEmoji(string emoji)
    {
        if (TwemojiAssets.TryLoad(emoji) is BitmapSource image)
        {
            var encoder = new PngBitmapEncoder();
            encoder.Frames.Add(BitmapFrame.Create(image));
            using var stream = new MemoryStream();
            encoder.Save(stream);
            // The stream is rewound so that ScaledToIcon reads the PNG that was just written from
            // its first byte.
            stream.Position = 0;
            return ScaledToIcon(stream);
        }

        // This is the fallback when no image is bundled. The character is drawn centred in a 32
        // pixel square with a 20 pixel font, which leaves a margin so it is not clipped; the rest
        // of the new bitmap stays transparent.
        var bitmap = new Bitmap(IconSize, IconSize);
        using var graphics = Graphics.FromImage(bitmap);
        using var font = new Font("Segoe UI Emoji", 20, GraphicsUnit.Pixel);
        using var format = new StringFormat { Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Center };
        graphics.TextRenderingHint = TextRenderingHint.AntiAliasGridFit;
        graphics.DrawString(emoji, font, Brushes.Black, new RectangleF(0, 0, IconSize, IconSize), format);
        return bitmap;
    }

    private static Bitmap ScaledToIcon(Stream image)
    {
        using var source = new Bitmap(image);
        // A Bitmap read from a stream needs that stream for as long as it lives, so a resized copy
        // is returned instead. That copy lets the callers dispose the source bitmap and close the
        // stream; a 64x64 PNG, for example, comes back as 32x32.
        return new Bitmap(source, IconSize, IconSize);
    }

    /// <summary>An icon made from GetHicon does not own its handle, so the handle is destroyed here.</summary>
    private static void Free(Icon icon)
    {
        // The handle is read before Dispose, because it cannot be read from a disposed icon.
        var handle = icon.Handle;
        icon.Dispose();
        DestroyIcon(handle);
    }

    [DllImport("user32.dll")]
    private static extern bool DestroyIcon(IntPtr handle);

    public void Dispose()
    {
        _notifyIcon.Visible = false;
        _notifyIcon.ContextMenuStrip?.Dispose();
        _notifyIcon.Dispose();
        if (_icon is not null) Free(_icon);
        _icon = null;
    }
}
