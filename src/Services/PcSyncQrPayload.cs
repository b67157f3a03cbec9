/*
 * Encodes PC connection details (host, port, PIN, alias) as versioned JSON inside a custom URI,
 * and rasterizes text into a QR bitmap. The two classes are independent: callers pass the URI from
 * BuildUri to FromText.
 */
using System.Text;
using System.Text.Json;
using Avalonia.Media.Imaging;
using QRCoder;

namespace MelvoBex.Services;

/// <summary>Inhalt für den QR-Code am PC.</summary>
public static class PcSyncQrPayload
{
    public static string BuildUri(string host, int port, string pin, string? alias)
    {
        var json = JsonSerializer.Serialize(new Dictionary<string, object?>
        {
            ["v"] = 1,
            ["app"] = "taltetro-ablage-sync",
            ["host"] = host.Trim(),
            ["port"] = port,
            ["pin"] = pin.Trim(),
            ["alias"] = string.IsNullOrWhiteSpace(alias) ? "TalteTro-PC" : alias.Trim()
        });
        // URL-safe Base64 without padding keeps the payload usable as a query value: '+' becomes
        // '-', '/' becomes '_', and trailing '=' are dropped.
        var seg = Base64UrlEncode(Encoding.UTF8.GetBytes(json));
        return "taltetro://pcsync?d=" + seg;
    }

    private static string Base64UrlEncode(byte[] data) =>
        Convert.ToBase64String(data).TrimEnd('=').Replace('+', '-').Replace('/', '_');
}

/// <summary>QR rasterisieren.</summary>
public static class QrBitmapFactory
{
    public static Bitmap? FromText(string text, int pixelsPerModule = 8)
    {
        if (string.IsNullOrWhiteSpace(text)) return null;
        try
        {
            using var gen = new QRCodeGenerator();
            // ECC level Q lets the code be read with roughly a quarter of it damaged, at the cost
            // of a denser pattern.
            using var data = gen.CreateQrCode(text, QRCodeGenerator.ECCLevel.Q);
            using var png = new PngByteQRCode(data);
            var bytes = png.GetGraphic(pixelsPerModule);
            using var ms = new MemoryStream(bytes);
            return new Bitmap(ms);
        }
        catch
        {
            return null;
        }
    }
}
