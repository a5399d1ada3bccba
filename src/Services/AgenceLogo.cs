using System.Drawing;
using System.Drawing.Imaging;

namespace MelreRia;

/// <summary>Logo de l'agence, stocké dans Parametres (Base64 d'un PNG réduit) et affiché sur les documents.</summary>
public static class AgenceLogo
{
    const string Key = "agence_logo";
    /// <summary>
    /// Larger images are scaled down proportionally before storage.
    /// </summary>
    const int MaxW = 800, MaxH = 400;   // limite pour garder la base sobre
    static Image? _img;
    static string? _src;

    /// <summary>Logo courant ; le même objet Image tant qu'il n'a pas changé.</summary>
    public static Image? Get()
    {
        var b64 = Settings.Get(Key);
        // Compares the stored string; callers share the returned Image and must not dispose it.
        if (b64 == _src) return _img;                 // identique : réutilise
        _src = b64;
        _img = Decode(b64);
        return _img;
    }

    public static Image? Decode(string? b64)
    {
        // Null, empty, invalid Base64 or an unreadable image all yield null.
        if (string.IsNullOrEmpty(b64)) return null;
        try
        {
            using var ms = new MemoryStream(Convert.FromBase64String(b64));
            using var src = Image.FromStream(ms);
            // Image.FromStream needs its stream alive, so a copy is made before the stream is
            // disposed.
            return new Bitmap(src);                    // copie indépendante du stream
        }
        catch { return null; }
    }

    /// <summary>Réduit l'image à MaxW×MaxH, réencode en PNG et renvoie le Base64.</summary>
    public static string Encode(string path)
    {
        using var full = Image.FromFile(path);
        // k is capped at 1 so images are never enlarged: 1600×400 gives k = 0.5, stored as
        // 800×200.
        double k = Math.Min(1d, Math.Min((double)MaxW / full.Width, (double)MaxH / full.Height));
        // At least 1 pixel, so extreme ratios never produce a zero-size bitmap.
        int w = Math.Max(1, (int)Math.Round(full.Width * k));
        int h = Math.Max(1, (int)Math.Round(full.Height * k));
        using var bmp = new Bitmap(w, h, PixelFormat.Format32bppArgb);
        using (var g = Graphics.FromImage(bmp))
        {
            g.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
            g.PixelOffsetMode = System.Drawing.Drawing2D.PixelOffsetMode.HighQuality;
            g.CompositingQuality = System.Drawing.Drawing2D.CompositingQuality.HighQuality;
            g.DrawImage(full, new Rectangle(0, 0, w, h));
        }
        using var ms = new MemoryStream();
        bmp.Save(ms, ImageFormat.Png);
        return Convert.ToBase64String(ms.ToArray());
    }

    /// <summary>Enregistre le logo (vide = suppression).</summary>
    public static void Save(string? base64) => Settings.Set(Key, base64 ?? "");
}
