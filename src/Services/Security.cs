using System.Security.Cryptography;

namespace MelreRia;

/// <summary>Hachage PBKDF2-SHA256 des mots de passe (sel 128 bits, 100 000 itérations,
/// clé 256 bits). Nécessite .NET 6 ou plus pour Rfc2898DeriveBytes.Pbkdf2 statique.
/// Format stocké : base64(sel):base64(clé), le « : » fait office de séparateur.</summary>
public static class Security
{
    public static string Hash(string pwd)
    {
        var sel = RandomNumberGenerator.GetBytes(16);
        using var kdf = new Rfc2898DeriveBytes(pwd, sel, 100_000, HashAlgorithmName.SHA256);
        var cle = kdf.GetBytes(32);
        return Convert.ToBase64String(sel) + ":" + Convert.ToBase64String(cle);
    }

    public static bool Verify(string pwd, string stored)
    {
        try
        {
            var parts = stored.Split(':');
            var sel = Convert.FromBase64String(parts[0]);
            var cle = Convert.FromBase64String(parts[1]);
            using var kdf = new Rfc2898DeriveBytes(pwd, sel, 100_000, HashAlgorithmName.SHA256);
            var nouvelle = kdf.GetBytes(cle.Length);
            return CryptographicOperations.FixedTimeEquals(nouvelle, cle);
        }
        catch { return false; }
    }
}
