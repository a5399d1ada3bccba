using System.Drawing;
using System.Drawing.Imaging;

namespace MelreRia;

// Stockage hors BD : images dans des dossiers à côté de la base (Photos, Logos).
public static class VehiculeImages
{
    private static readonly Dictionary<string, Image?> _cache = new();

    private static string Dossier(string sub)
    {
        var d = Path.Combine(Path.GetDirectoryName(Db.DbPath)!, sub);
        Directory.CreateDirectory(d);
        return d;
    }

    public static string Slug(string marque)
    {
        var sb = new System.Text.StringBuilder();
        foreach (var ch in (marque ?? "").Normalize(System.Text.NormalizationForm.FormD))
            if (System.Globalization.CharUnicodeInfo.GetUnicodeCategory(ch)
                != System.Globalization.UnicodeCategory.NonSpacingMark && char.IsLetterOrDigit(ch))
                sb.Append(char.ToLowerInvariant(ch));
        var k = sb.ToString();
        return Alias.TryGetValue(k, out var a) ? a : k; // alias vers le nom de fichier du logo
    }
    // Chaîne de résolution : dossier Logos (modifiable) → Assets livrés avec l'application → null.
    public static Image? ChargerLogo(string marque)
    {
        var slug = Slug(marque);
        if (slug == "") return null;
        return Charger(CheminLogo(marque))
            ?? Charger(Path.Combine(AppContext.BaseDirectory, "Assets", "Logos", slug + ".png"));
    }

    public static string CheminPhoto(int vehiculeId)
        => Path.Combine(Dossier("Photos"), $"vehicule_{vehiculeId}.jpg");

    public static string CheminLogo(string marque)
        => Path.Combine(Dossier("Logos"), Slug(marque) + ".png");

    public static Image? Charger(string path)
    {
        if (!File.Exists(path)) return null;
        string key = path + "|" + File.GetLastWriteTimeUtc(path).Ticks;
        if (_cache.TryGetValue(key, out var hit)) return hit;
        try
        {
            // Bitmap autonome : pas de verrou sur le fichier, re-import possible
            using var src = Image.FromStream(new MemoryStream(File.ReadAllBytes(path)));
            hit = new Bitmap(src);
        }
        catch
        {
            return null;
        }
        // la version précédente du même fichier (re-import) n'est plus affichée : les cartes sont recréées
        foreach (var old in _cache.Keys.Where(k => k.StartsWith(path + "|")).ToList()) { _cache[old]?.Dispose(); _cache.Remove(old); }
        _cache[key] = hit;
        return hit;
    }

    // Redimensionne (≤ max px côté long) et compresse : photo JPEG, logo PNG.
    public static void Importer(string source, string dest, int max, bool png)
    {
        using var src = Image.FromStream(new MemoryStream(File.ReadAllBytes(source)));
        double r = Math.Min(1, (double)max / Math.Max(src.Width, src.Height));
        int w = Math.Max(1, (int)(src.Width * r)), h = Math.Max(1, (int)(src.Height * r));
        using var bmp = new Bitmap(w, h);
        using (var g = Graphics.FromImage(bmp))
        {
            g.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
            g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.HighQuality;
            g.PixelOffsetMode = System.Drawing.Drawing2D.PixelOffsetMode.HighQuality;
            if (!png) g.Clear(Color.White); // JPEG : pas de canal alpha
            g.DrawImage(src, 0, 0, w, h);
        }
        if (png) bmp.Save(dest, ImageFormat.Png);
        else bmp.Save(dest, ImageFormat.Jpeg); // compression par défaut à la sauvegarde JPEG
    }

    private static readonly Dictionary<string, string> Alias = new()
    {
        ["mercedes"] = "mercedesbenz", ["mercedesamg"] = "mercedesbenz",
        ["vw"] = "volkswagen", ["rangerover"] = "landrover",
        ["gwm"] = "greatwall", ["mgmotor"] = "mg", ["lynkco"] = "lynkandco",
        ["gac"] = "gacgroup", ["baic"] = "baicmotor", ["dsautomobiles"] = "ds",
        ["kiamotors"] = "kia", ["hyundaimotor"] = "hyundai", ["ssangyongmotor"] = "ssangyong",
    };
}
