/*
 * Records the state of a rented vehicle for each contract at two phases, "Depart" and "Retour".
 * Damages are stored as separate Dommage rows, while equipment and cleanliness are kept in a
 * single EtatLieux row per contract and phase. The equipment found is stored as one pipe-separated
 * string: EnregistrerEquipements writes it and Presents splits it back. Resume builds a one-line
 * summary from this data, and for the return phase it also compares against the departure record.
 */
using Dapper;

namespace MelreRia;

/// <summary>État des lieux : dommages constatés au départ et au retour.</summary>
public static class EtatLieuxService
{
    /// <summary>
    /// These lists are fixed choices; AjouterDommage checks only the phase, so zone, nature and
    /// severity values are stored without being checked against them.
    /// </summary>
    public static readonly string[] Zones = { "Avant", "Arrière", "Côté gauche", "Côté droit", "Toit", "Pare-brise", "Vitres", "Rétroviseurs", "Pneus / jantes", "Intérieur", "Moteur / mécanique", "Autre" };
    public static readonly string[] Natures = { "Rayure", "Éraflure", "Choc / bosse", "Bris / fissure", "Salissure / tache", "Pièce manquante", "Autre" };
    public static readonly string[] Gravites = { "Légère", "Moyenne", "Grave" };

    /// <summary>Pièces d'usage courant dont la présence ou l'absence est notée sur l'état des lieux.</summary>
    public static readonly string[] Equipements =
    {
        "Roue de secours", "Cric et manivelle", "Triangle de signalisation", "Gilet de sécurité",
        "Extincteur", "Trousse de secours", "Carte grise", "Attestation d'assurance"
    };

    public static readonly string[] NiveauxProprete = { "Propre", "Correcte", "Sale" };

    public static List<Dommage> Dommages(int contratId, string phase) =>
        Db.Q<Dommage>("SELECT * FROM Dommage WHERE ContratId=@contratId AND Phase=@phase ORDER BY Id", new { contratId, phase });

    public static void AjouterDommage(int contratId, string phase, string zone, string nature, string gravite, string description, decimal cout)
    {
        // Only this method checks the phase; Dommages and Info accept any string and simply find
        // nothing for an unknown phase.
        if (phase != "Depart" && phase != "Retour") throw new InvalidOperationException("Phase invalide.");
        Db.Exec(@"INSERT INTO Dommage (ContratId, Phase, Zone, Nature, Gravite, Description, CoutEstime)
                  VALUES (@contratId, @phase, @zone, @nature, @gravite, @description, @cout)",
            new { contratId, phase, zone, nature, gravite, description, cout });
    }

    public static void SupprimerDommage(int id) => Db.Exec("DELETE FROM Dommage WHERE Id=@id", new { id });

    public static EtatLieuxInfo? Info(int contratId, string phase) =>
        Db.One<EtatLieuxInfo>("SELECT * FROM EtatLieux WHERE ContratId=@contratId AND Phase=@phase", new { contratId, phase });

    /// <summary>
    /// When there is no record, or Accessoires is null, this returns an empty list, so the callers
    /// below can treat "not recorded" as "nothing present".
    /// </summary>
    public static List<string> Presents(EtatLieuxInfo? info) =>
        (info?.Accessoires ?? "").Split('|', StringSplitOptions.RemoveEmptyEntries).ToList();

    public static void EnregistrerEquipements(int contratId, string phase, IEnumerable<string> presents, string proprete)
    {
        // The upsert relies on a unique key on (ContratId, Phase): saving the same phase again
        // overwrites both the equipment and the cleanliness instead of adding a row.
        Db.Exec(@"INSERT INTO EtatLieux (ContratId, Phase, Accessoires, Proprete) VALUES (@contratId, @phase, @acc, @proprete)
                  ON CONFLICT(ContratId, Phase) DO UPDATE SET Accessoires=@acc, Proprete=@proprete",
            new { contratId, phase, acc = string.Join("|", presents), proprete });
    }

    /// <summary>Résumé lisible (équipements + propreté) pour la fiche du contrat ; signale ce qui a manqué au retour.</summary>
    public static string Resume(int contratId, string phase)
    {
        var info = Info(contratId, phase);
        if (info == null) return "Équipements et propreté : non renseignés";

        var presents = Presents(info);
        // For example, 6 items ticked out of the 8 standard ones gives "Équipements : 6/8",
        // followed by the names of the 2 missing items.
        var s = $"Équipements : {presents.Count}/{Equipements.Length}";
        var manquants = Equipements.Where(e => !presents.Contains(e)).ToList();
        if (manquants.Count > 0) s += " (manque : " + string.Join(", ", manquants) + ")";
        s += "   |   Propreté : " + (info.Proprete ?? "-");

        if (phase == "Retour")
        {
            var depart = Info(contratId, "Depart");
            if (depart != null)
            {
                // Lists only items that were present at departure and are absent at return; if no
                // departure record was made, this comparison is skipped.
                var perdus = Presents(depart).Where(e => !presents.Contains(e)).ToList();
                if (perdus.Count > 0) s += "   |   Manquant par rapport au départ : " + string.Join(", ", perdus);
            }
        }
        return s;
    }
}
