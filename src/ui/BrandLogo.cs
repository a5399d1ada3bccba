using System.Drawing.Drawing2D;
using System.Drawing.Imaging;

namespace MelreRia;

/// <summary>Logo de la marque, peint centré dans une zone donnée.
/// Le PNG source (ressource logo-melreria.png) est lu une seule fois, puis
/// mis en cache à la taille d'affichage ; un changement de taille le régénère.</summary>
public static class BrandLogo
{
    private static Image? _src;
    private static Bitmap? _cache;
    private static Size _cacheSize;

    private static Image? Source()
    {
        if (_src != null) return _src;
        try
        {
            // ressource embarquée dans l'assembly. Copie détachée : le dispose du stream
            // ne doit pas invalider la source.
            using var raw = System.Reflection.Assembly.GetExecutingAssembly().GetManifestResourceStream("logo-melreria.png");
            if (raw != null) { using var img = Image.FromStream(raw); _src = new Bitmap(img); }
        }
        catch { }
        return _src;
    }

    /// <summary>Peint le logo dans box (centré, ratio d'origine conservé). false si ressource introuvable.</summary>
    public static bool Draw(Graphics g, Rectangle box)
    {
        var src = Source();
        if (src == null || box.Width <= 0 || box.Height <= 0) return false;

        var ratio = Math.Min((double)box.Width / src.Width, (double)box.Height / src.Height);
        var size = new Size(Math.Max(1, (int)Math.Round(src.Width * ratio)), Math.Max(1, (int)Math.Round(src.Height * ratio)));
        if (_cache == null || _cacheSize != size)
        {
            _cache?.Dispose();
            _cache = new Bitmap(size.Width, size.Height, PixelFormat.Format32bppPArgb);
            using var gg = Graphics.FromImage(_cache);
            gg.InterpolationMode = InterpolationMode.HighQualityBicubic;
            gg.PixelOffsetMode = PixelOffsetMode.HighQuality;
            gg.CompositingQuality = CompositingQuality.HighQuality;
            gg.DrawImage(src, new Rectangle(0, 0, size.Width, size.Height));
            _cacheSize = size;
        }
        g.DrawImageUnscaled(_cache, box.Left + (box.Width - size.Width) / 2, box.Top + (box.Height - size.Height) / 2);
        return true;
    }
}
