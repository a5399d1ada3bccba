/*
 * Holds application settings in a key/value cache loaded from the Parametres table, with typed
 * accessors that fall back to defaults. Load replaces the whole cache, and Set writes an upsert to
 * the table before updating the cache. Get treats a missing or empty value as absent, so accessors
 * then see their default. Tolerance accepts zero or negative integers, unlike the other integer
 * settings.
 */
using System.Data;
using System.Globalization;

namespace MelreRia;

public static class Settings
{
    public const string ConditionsDefaut = "1. Le locataire s'engage à restituer le véhicule dans l'état où il l'a reçu, à la date et à l'heure convenues. 2. Tout retard au-delà de la tolérance est facturé au tarif journalier. 3. Le locataire est seul responsable des amendes et infractions commises pendant la location. 4. Il est interdit de sous-louer le véhicule, de le confier à un conducteur non déclaré ou de sortir du territoire national sans autorisation écrite. 5. La caution est restituée au retour après vérification de l'état du véhicule.";
    static Dictionary<string, string> _d = new();

    public static void Load()
    {
        // A new dictionary is built so keys removed from the table do not linger after a reload.
        _d = new Dictionary<string, string>();
        foreach (DataRow r in Db.Table("SELECT Cle, Valeur FROM Parametres").Rows)
            _d[Convert.ToString(r["Cle"])!] = Convert.ToString(r["Valeur"])!;
    }

    public static string Get(string k, string def = "") => _d.TryGetValue(k, out var v) && !string.IsNullOrEmpty(v) ? v : def;
    public static void Set(string k, string v) { Db.Exec("INSERT INTO Parametres (Cle, Valeur) VALUES (@k, @v) ON CONFLICT(Cle) DO UPDATE SET Valeur = @v", new { k, v }); _d[k] = v; }

    /// <summary>
    /// The value is parsed with the invariant culture, and unparsable text gives 19.
    /// </summary>
    public static decimal Tva => decimal.TryParse(Get("tva", "19"), NumberStyles.Any, CultureInfo.InvariantCulture, out var v) ? v : 19;

    // Rappels entretien / contrôle. Valeurs par défaut, modifiables dans Paramètres.
    static int Entier(string k, int def) => int.TryParse(Get(k, def.ToString()), out var v) && v > 0 ? v : def;
    /// <summary>
    /// Entier rejects zero and negatives, so a stored "0" for vidange_km yields 10000.
    /// </summary>
    public static int AlerteJours => Entier("alerte_jours", 30);   // prévenir cette marge avant échéance de document
    public static int VidangeKm => Entier("vidange_km", 10000);    // prochaine vidange tous les X km
    public static int VidangeMois => Entier("vidange_mois", 12);   // ou tous les X mois
    // délai de restitution : au-delà = jours de dépassement facturés
    public static int Tolerance => int.TryParse(Get("tolerance", "2"), out var v) ? v : 2;
}
