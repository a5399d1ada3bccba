using System.IO;
using System.Linq;

namespace MelreRia;

/// <summary>
/// Sauvegardes automatiques de secours : une par jour, créée au démarrage
/// si absente et remplacée à la fermeture ; les 10 plus récentes sont
/// conservées. Best effort : une erreur ne bloque jamais l'app.
/// </summary>
public static class BackupService
{
    public static readonly string Dir = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "MelreRia", "backups");

    private const int Garder = 10;

    public static void Auto(bool ecraser)
    {
        try
        {
            Directory.CreateDirectory(Dir);
            string dest = Path.Combine(Dir, $"auto_{DateTime.Now:yyyyMMdd}.db");
            if (ecraser || !File.Exists(dest)) Db.Backup(dest);
            foreach (var f in Directory.GetFiles(Dir, "auto_*.db").OrderByDescending(x => x).Skip(Garder))
                try { File.Delete(f); } catch { }
        }
        catch { }
    }
}
