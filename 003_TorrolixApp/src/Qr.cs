using System.IO;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using QRCoder;

namespace Torrolix.App;

/// <summary>Shared QR rendering — Settings pairing panel and the Connect view use the same code path.</summary>
public static class Qr
{
    public static FrameworkElement Image(string text, double size)
    {
        // A payload of length zero is swapped for " ", so the generator always receives at least
        // one character.
        using var gen = new QRCodeGenerator();
        // Error correction level M.
        var qrPng = new PngByteQRCode(gen.CreateQrCode(text.Length == 0 ? " " : text, QRCodeGenerator.ECCLevel.M))
            .GetGraphic(10, new byte[] { 0x15, 0x18, 0x1c }, new byte[] { 0xff, 0xff, 0xff }, drawQuietZones: true);
        var pb = new BitmapImage(); pb.BeginInit(); pb.StreamSource = new MemoryStream(qrPng);
        // OnLoad decodes the stream at once, and Freeze makes the image immutable and usable
        // across threads.
        pb.CacheOption = BitmapCacheOption.OnLoad; pb.EndInit(); pb.Freeze();
        var qr = new System.Windows.Controls.Image { Source = pb, Width = size, Height = size };
        RenderOptions.SetBitmapScalingMode(qr, BitmapScalingMode.NearestNeighbor); // QR needs crisp modules, never linear-filtered upscale
        // White rounded mat behind the code for scanner contrast.
        var mat = new Border { Background = System.Windows.Media.Brushes.White, CornerRadius = new System.Windows.CornerRadius(8), Padding = new Thickness(6), Child = qr,
            HorizontalAlignment = System.Windows.HorizontalAlignment.Center };
        // The name goes on the mat, the element returned, so it is what the caller inserts into
        // the tree.
        AutomationProperties.SetName(mat, Loc.Tr("Pairing code to scan with the phone"));
        return mat;
    }
}
