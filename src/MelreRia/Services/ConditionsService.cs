using System.Globalization;
using System.Text.RegularExpressions;
namespace MelreRia;
/// <summary>Articles des conditions générales, stockées en une ligne de settings numérotée.</summary>
public static class ConditionsService
{
    /// <summary>Découpe le texte stocké en articles d'après leurs numéros ("...kilomètres. 2. Chaque...") ;
    /// sans numéros, on découpe ligne par ligne.</summary>
    public static List<string> Parse(string raw)
    {
        // CRLF becomes LF so that the line fallback only has to split on '\n'.
        raw = (raw ?? "").Replace("\r\n", "\n").Trim();
        var list = new List<string>();
        if (raw.Length == 0) return list;

        // Splits just before each "N. " or "N) " number of one or two digits that starts the text
        // or follows whitespace, keeping the number in the part: "1. A. 2. B" gives "1. A." and
        // "2. B". A 3-digit number such as "300 km" never splits.
        var parts = Regex.Split(raw, @"(?:^|\s+)(?=\d{1,2}[.)]\s)");
        // Text without any numbered part falls back to one article per line, or a single article.
        if (parts.Count(p => Regex.IsMatch(p, @"^\d{1,2}[.)]\s")) == 0)
            parts = raw.Contains('\n') ? raw.Split('\n') : new[] { raw };

        foreach (var p in parts)
        {
            // Removes the number prefix, so Parse(Serialize(x)) returns the trimmed, non-empty
            // articles of x.
            var t = Regex.Replace(p.Trim(), @"^\d{1,2}[.)]\s+", "").Trim();
            // Drops the empty pieces left by blank lines or a split at the very start.
            if (t.Length > 0) list.Add(t);
        }
        return list;
    }

    /// <summary>Numérote les articles et les sérialise pour stockage.</summary>
    public static string Serialize(IEnumerable<string> articles)
        => string.Join("\n", articles.Select((a, i) => $"{i + 1}. {a.Trim()}"));

    /// <summary>
    /// An empty setting yields the translated defaults; stored text is returned untranslated.
    /// </summary>
    public static List<string> Charger() => Settings.Get("conditions", "") == "" ? Defaut()
        : Parse(Settings.Get("conditions", Settings.ConditionsDefaut));

    /// <summary>Articles par défaut, traduits dans la langue courante.</summary>
    public static List<string> Defaut() => Parse(Settings.ConditionsDefaut)
        .Select(Lang.T).ToList();

    /// <summary>Variables que l'on peut insérer dans un article ; le texte stocké reste générique et
    /// chacune est substituée par <see cref="Appliquer"/>.</summary>
    public static readonly (string Var, string Label)[] Variables = {
        ("{agence}", "Nom de l'agence"),
        ("{tolerance}", "Tolérance de retard (heures)"),
        ("{caution}", "Caution du contrat"),
        ("{tarif}", "Tarif journalier HT"),
        ("{retour}", "Date et heure de retour prévues"),
    };

    /// <summary>Suggestions d'articles, la plupart contiennent des variables ci-dessus.</summary>
    public static readonly (string Titre, string Texte)[] Suggestions = {
        ("Retard de restitution", "Tout retard au-delà de {tolerance} heure(s) de tolérance est facturé au tarif journalier ({tarif}) par jour entamé."),
        ("Caution", "Une caution de {caution} est versée au départ. Elle est restituée au retour, après vérification de l'état du véhicule et déduction des éventuelles sommes dues."),
        ("Carburant", "Le véhicule est remis avec le niveau de carburant indiqué au contrat et doit être restitué avec le même niveau ; à défaut, le carburant manquant est facturé."),
        ("Kilométrage", "Le kilométrage journalier autorisé est de 300 km. Au-delà, chaque kilomètre supplémentaire est facturé selon le tarif en vigueur chez {agence}."),
        ("Accident, vol ou panne", "En cas d'accident, de vol ou de panne, le locataire prévient {agence} immédiatement et établit un constat amiable. Il reste responsable des dommages non couverts par l'assurance (franchise)."),
        ("Documents", "Le locataire présente un permis de conduire valide et une pièce d'identité. Les papiers du véhicule (carte grise, assurance, contrôle technique) restent à bord."),
        ("Interdictions", "Il est interdit de fumer dans le véhicule, de transporter des marchandises dangereuses, ou de l'utiliser pour des courses, des compétitions ou du remorquage."),
        ("Propreté", "Le véhicule doit être restitué propre ; des frais de nettoyage peuvent être facturés dans le cas contraire."),
        ("Litiges", "Tout litige relève de la compétence des tribunaux du lieu du siège de {agence}."),
    };

    /// <summary>Remplace les variables par les valeurs du contrat — ou, faute de contrat,
    /// par des valeurs d'exemple raisonnables.</summary>
    public static string Appliquer(string texte, Contrat? ct)
    {
        var agence = Settings.Get("agence_nom", ""); if (string.IsNullOrWhiteSpace(agence)) agence = "l'agence";
        // "N0" formats with the current culture's group separator.
        var caution = ct == null ? "30 000 DA" : ct.Caution.ToString("N0") + " DA";
        var tarif = ct == null ? "5 000 DA HT" : ct.TarifJour.ToString("N0") + " DA HT";
        // With no contract, the example return is 10:00, three days from today.
        var retour = (ct?.DateRetourPrevue ?? DateTime.Today.AddDays(3).AddHours(10)).ToString("dd/MM/yyyy HH:mm");

        return (texte ?? "").Replace("{agence}", agence)
                            .Replace("{tolerance}", Settings.Tolerance.ToString(CultureInfo.InvariantCulture))
                            .Replace("{caution}", caution).Replace("{tarif}", tarif).Replace("{retour}", retour);
    }
}
