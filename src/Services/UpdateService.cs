using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text.Json;

namespace MelreRia;

/// <summary>Description d'une mise à jour publiée dans version.json.</summary>
public class UpdateInfo
{
    /// <summary>
    /// Filled from version.json. Null values become empty strings.
    /// </summary>
    public string Version = "";
    public string Url = "";
    public string Sha256 = "";
    public string Notes = "";
}

/// <summary>
/// Mise à jour automatique : lit version.json, télécharge l'installateur,
/// vérifie son empreinte SHA-256 et le lance.
/// </summary>
public static class UpdateService
{
    /// <summary>Seuls ces hôtes HTTPS peuvent servir l'installateur.</summary>
    private static readonly string[] Hotes = { "zentatix.dz", "www.zentatix.dz" };

    internal const string VersionLocale = "2.7.0";

    public static UpdateInfo? Disponible { get; private set; }   // dernière MAJ détectée
    /// <summary>
    /// This client has a short timeout and is used only for the version.json check. The installer
    /// download uses its own client.
    /// </summary>
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(8) };

    /// <summary>
    /// Requires an absolute https URL whose host is listed in Hotes, compared case-insensitively.
    /// Unlisted subdomains are refused.
    /// </summary>
    private static bool Sure(string url) =>
        Uri.TryCreate(url, UriKind.Absolute, out var u) && u.Scheme == Uri.UriSchemeHttps && Hotes.Contains(u.Host, StringComparer.OrdinalIgnoreCase);

    /// <summary>Interroge le serveur. Renvoie une MAJ si une version plus récente existe, sinon null. Lève si le serveur est injoignable.</summary>
    public static async Task<UpdateInfo?> VerifierAsync()
    {
        // anti-cache : URL unique à chaque vérification
        using var doc = JsonDocument.Parse(await Http.GetStringAsync(Settings.Get("update_url", "https://zentatix.dz/melreria/version.json") + "?t=" + DateTime.UtcNow.Ticks));
        var r = doc.RootElement;
        var info = new UpdateInfo
        {
            Version = r.GetProperty("version").GetString() ?? "",
            Url = r.GetProperty("url").GetString() ?? "",
            Sha256 = r.GetProperty("sha256").GetString() ?? "",
            Notes = r.TryGetProperty("notes", out var n) ? n.GetString() ?? "" : ""
        };
        // A missing version component ranks below 0, so "2.7" is older than "2.7.0", while "2.8"
        // is still newer.
        if (!Version.TryParse(info.Version, out var vServeur) || !Version.TryParse(VersionLocale, out var vLocale))
            throw new InvalidOperationException("Numéro de version invalide.");
        // An equal or older version clears Disponible, so an earlier notice does not outlive a
        // later check.
        if (vServeur <= vLocale) { Disponible = null; return null; }
        // Version déclarée plus récente : on exige HTTPS ET hôte autorisé, sinon rien.
        if (!Sure(info.Url)) throw new InvalidOperationException("Adresse de téléchargement non autorisée.");
        // Empreinte obligatoire : un version.json tronqué ou sans sha256 ne doit JAMAIS déclencher le téléchargement.
        info.Sha256 = info.Sha256.Trim();
        if (info.Sha256.Length != 64 || !info.Sha256.All(Uri.IsHexDigit))
            throw new InvalidOperationException("Empreinte SHA-256 absente ou invalide dans version.json (64 caractères hexadécimaux attendus).\nGénérez-la avec publier.ps1 ou : Get-FileHash <installateur> -Algorithm SHA256");
        Disponible = info;
        return info;
    }

    /// <summary>Télécharge l'installateur dans le dossier Temp, vérifie le SHA-256. Renvoie le chemin.</summary>
    public static async Task<string> TelechargerAsync(UpdateInfo info, IProgress<int>? progress)
    {
        var dir = Path.Combine(Path.GetTempPath(), "MelreRia_Update");
        Directory.CreateDirectory(dir);
        // File.Create overwrites an earlier download of the same version.
        var path = Path.Combine(dir, "MelreRia_Setup_" + info.Version + ".exe");
        // Timeout borné : sinon un serveur qui gèle laisse le téléchargement bloqué à jamais
        using var dl = new HttpClient { Timeout = TimeSpan.FromMinutes(15) };
        // Reading headers only lets the body stream to disk instead of being buffered in memory.
        using var resp = await dl.GetAsync(info.Url, HttpCompletionOption.ResponseHeadersRead);
        resp.EnsureSuccessStatusCode();
        // on vérifie que la redirection éventuelle ne mène pas vers un hôte non autorisé avant d'écrire quoi que ce soit.
        if (!Sure(resp.RequestMessage!.RequestUri!.ToString())) throw new InvalidOperationException("Redirection vers un hôte non autorisé.");
        // Without Content-Length no progress is reported. With 40 MB of 80 MB written, the report
        // is 50.
        var total = resp.Content.Headers.ContentLength ?? -1;
        using (var src = await resp.Content.ReadAsStreamAsync())
        using (var dst = File.Create(path))
        {
            var buf = new byte[81920]; long fait = 0; int n;
            while ((n = await src.ReadAsync(buf)) > 0)
            {
                await dst.WriteAsync(buf.AsMemory(0, n));
                fait += n;
                if (total > 0) progress?.Report((int)(fait * 100 / total));
            }
        }
        string empreinte;
        // The hash is taken from the written file after its stream is closed. ToHexString returns
        // uppercase, which is why the comparison ignores case.
        using (var f = File.OpenRead(path))
            empreinte = Convert.ToHexString(SHA256.HashData(f));
        if (!empreinte.Equals(info.Sha256.Trim(), StringComparison.OrdinalIgnoreCase))
        {
            // A rejected file is removed. A failed delete is ignored, so the hash error is still
            // the one thrown.
            try { File.Delete(path); } catch { }
            throw new InvalidOperationException("Empreinte SHA-256 incorrecte : fichier rejeté.");
        }
        return path;
    }

    /// <summary>Sauvegarde la base puis lance l'installateur en mode silencieux.</summary>
    public static void Installer(string setupPath)
    {
        try   // sauvegarde l'état actuel des données avant de remplacer la version
        {
            var bdir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "MelreRia", "backups");
            Directory.CreateDirectory(bdir);
            // A backup failure is swallowed so the installer still starts. The file name is unique
            // to the second.
            Db.Backup(Path.Combine(bdir, $"avant_maj_{DateTime.Now:yyyyMMdd_HHmmss}.db"));
        }
        catch { }
        Process.Start(new ProcessStartInfo(setupPath, "/SILENT /CLOSEAPPLICATIONS") { UseShellExecute = true });
    }
}
