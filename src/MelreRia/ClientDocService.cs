/*
 * Stores client scans as blobs in ClientDocument and checks whether a client may rent. Ajouter
 * validates the file extension and its size on disk, reads the file, and hands the bytes to
 * AjouterOctets, which checks the size again and inserts the row with a timestamp. Liste, Contenu
 * and Supprimer read, fetch and delete rows by client or document id. VerifierLocation chains the
 * blacklist check, licence expiry against the rental end, and the optional scan requirement
 * through VerifierScan and APermisScan.
 */
using System.Data;
using System.IO;
using System.Linq;

namespace MelreRia;

/// <summary>
/// Holds the file name and raw bytes returned by Contenu.
/// </summary>
public class DocRow { public string Nom { get; set; } public byte[]? Data { get; set; } }

/// <summary>
/// Documents et scans d'un client (BLOB en base, 8 Mo max) : permis
/// recto, permis verso, pièce d'identité, passeport.
/// </summary>
public static class ClientDocService
{
    /// <summary>
    /// The two entries that start with "Permis" are the ones APermisScan counts as a licence scan.
    /// </summary>
    public static readonly string[] Types =
        { "Permis - recto", "Permis - verso", "Pièce d'identité - recto", "Pièce d'identité - verso", "Passeport", "Autre" };

    /// <summary>
    /// Compared against the extension after lowercasing, so ".JPG" is accepted.
    /// </summary>
    private static readonly string[] Ext = { ".jpg", ".jpeg", ".png", ".bmp", ".pdf" };
    /// <summary>
    /// 8 × 1024 × 1024 = 8,388,608 bytes.
    /// </summary>
    private const long MaxOctets = 8 * 1024 * 1024;

    /// <summary>
    /// Size is shown rounded to the nearest kilobyte: 1,536 bytes gives "2 Ko".
    /// </summary>
    public static DataTable Liste(int clientId) =>
        Db.Table(@"SELECT Id, Type, NomFichier AS ""Fichier"", " + Db.D("DateAjout") + @" AS ""Ajouté le"",
                    CAST(ROUND(LENGTH(Contenu) / 1024.0) AS INTEGER) || ' Ko' AS ""Taille""
                    FROM ClientDocument WHERE ClientId=@clientId ORDER BY Type, Id", new { clientId });

    public static void Ajouter(int clientId, string type, string path)
    {
        string ext = Path.GetExtension(path).ToLowerInvariant();
        if (!Ext.Contains(ext)) throw new InvalidOperationException("Format non pris en charge (JPG, PNG, BMP ou PDF).");
        var fi = new FileInfo(path);
        // Checking the size before reading avoids loading an oversized file into memory.
        if (fi.Length > MaxOctets) throw new InvalidOperationException("Fichier trop volumineux (8 Mo maximum).");
        AjouterOctets(clientId, type, fi.Name, File.ReadAllBytes(path));
    }

    /// <summary>Ajout à partir d'octets déjà lus (taille contrôlée ici).</summary>
    public static void AjouterOctets(int clientId, string type, string nom, byte[] data)
    {
        // The check is repeated here because callers may pass bytes that did not come through
        // Ajouter.
        if (data.Length > MaxOctets) throw new InvalidOperationException("Fichier trop volumineux (8 Mo maximum).");
        Db.Exec("INSERT INTO ClientDocument (ClientId, Type, NomFichier, Contenu, DateAjout) VALUES (@clientId, @type, @nom, @data, @d)",
            new { clientId, type, nom, data, d = Db.S(DateTime.Now) });
    }

    public static DocRow? Contenu(int id) =>
        Db.One<DocRow>("SELECT NomFichier AS Nom, Contenu AS Data FROM ClientDocument WHERE Id=@id", new { id });

    public static void Supprimer(int id) => Db.Exec("DELETE FROM ClientDocument WHERE Id=@id", new { id });

    public static bool APermisScan(int clientId) =>
        Db.Scalar<int>("SELECT COUNT(*) FROM ClientDocument WHERE ClientId=@clientId AND Type LIKE 'Permis%'", new { clientId }) > 0;

    /// <summary>Contrôle d'exigence (paramètres « Exiger le scan du permis »).</summary>
    public static void VerifierScan(int clientId)
    {
        // The scan is required only when the setting is exactly "1". The default of "" means no
        // requirement.
        if (Settings.Get("exiger_scan", "") == "1" && !APermisScan(clientId))
            throw new InvalidOperationException("Le scan du permis de ce client est obligatoire.\nAjoutez-le : Clients > Documents.");
    }

    /// <summary>Barrière commune des locations : liste noire, permis valable
    /// sur toute la période, scan exigé.</summary>
    public static void VerifierLocation(Client? c, DateTime fin)
    {
        if (c == null) throw new InvalidOperationException("Client introuvable.");
        if (c.ListeNoire) throw new InvalidOperationException("Ce client est en liste noire.");
        // Compares dates only, so a licence expiring on the last rental day passes, while one
        // expiring the day before fails.
        if (c.PermisExpireLe is DateTime pe && pe.Date < fin.Date)
            throw new InvalidOperationException(string.Format(System.Globalization.CultureInfo.InvariantCulture,
                "Le permis du client expire le {0:dd/MM/yyyy}, avant la fin de la période.", pe));
        VerifierScan(c.Id);
    }
}
