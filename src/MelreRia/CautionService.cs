using Dapper;
using Microsoft.Data.Sqlite;
using System.Data;

namespace MelreRia;

/// <summary>
/// Règles métier de la caution : RETENUES et RESTITUTIONS. La caution
/// reste propriété du client tant qu'elle n'est pas retenue ou restituée :
/// rien n'est jamais supprimé, toute modification passe par un mouvement
/// horodaté.
/// </summary>
public static class CautionService
{
    // ---------- Calculs (SQL brut de rapport : sommes converties en REAL) ----------

    public static string SqlEncaissee(string ct = "ct") =>
        "CAST(COALESCE((SELECT SUM(p.Montant) FROM Paiement p WHERE p.ContratId = " + ct + ".Id AND p.Type = 'Caution'),0) AS REAL)";
    public static string SqlRestituee(string ct = "ct") =>
        "CAST(COALESCE((SELECT SUM(p.Montant) FROM Paiement p WHERE p.ContratId = " + ct + ".Id AND p.Type = 'RemboursementCaution'),0) AS REAL)";
    public static string SqlRetenu(string ct = "ct") =>
        "CAST(COALESCE((SELECT SUM(r.Montant) FROM Retenue r WHERE r.ContratId = " + ct + ".Id),0) AS REAL)";
    public static string SqlDetenue(string ct = "ct") => $"({SqlEncaissee(ct)} - {SqlRestituee(ct)} - {SqlRetenu(ct)})";

    public static CautionEtat Etat(int contratId)
    {
        using var c = Db.Open();
        return Etat(c, contratId, null);
    }

    /// <summary>Lecture sur la connexion de l'appelant : s'exécute dans sa transaction.</summary>
    internal static CautionEtat Etat(SqliteConnection c, int contratId, IDbTransaction? tx)
    {
        decimal Somme(string sql) => c.ExecuteScalar<decimal>(sql, new { contratId }, tx);
        return new CautionEtat(
            Somme("SELECT COALESCE(SUM(Montant),0) FROM Paiement WHERE ContratId=@contratId AND Type='Caution'"),
            Somme("SELECT COALESCE(SUM(Montant),0) FROM Retenue WHERE ContratId=@contratId"),
            Somme("SELECT COALESCE(SUM(Montant),0) FROM Paiement WHERE ContratId=@contratId AND Type='RemboursementCaution'"));
    }

    /// <summary>
    /// Libellé d'état d'une caution. Distingue la caution PRÉVUE au
    /// contrat (« Non encaissée ») de la caution RÉELLE à zéro.
    /// </summary>
    public static string Libelle(CautionEtat e, string statutContrat, decimal cautionPrevue)
    {
        if (e.Encaissee <= 0m) return cautionPrevue > 0m ? "Non encaissée" : "-";
        if (e.Detenue > 0.005m)
            return statutContrat == "EnCours" ? "Détenue" : "À restituer";
        if (e.Retenu > 0m && e.Restituee > 0m) return "Retenue partielle";
        if (e.Retenu > 0m) return "Retenue totale";
        return "Restituée";
    }

    // ---------- Règles ----------

    /// <summary>Aucune retenue ni restitution avant la clôture du contrat (retour du véhicule).</summary>
    private static void ExigerContratTermine(int contratId)
    {
        string? statut = Db.Scalar<string>("SELECT Statut FROM Contrat WHERE Id=@contratId", new { contratId });
        if (statut == null) throw new InvalidOperationException("Contrat introuvable.");
        if (statut == "EnCours")
            throw new InvalidOperationException("Clôturez d'abord le contrat (retour du véhicule) avant de retenir ou restituer la caution.");
    }

    /// <summary>
    /// Retient une part de la caution tant qu'elle est détenue (dommages,
    /// frais convenus). Motif obligatoire ; ligne liée au dommage lorsqu'elle
    /// en découle.
    /// </summary>
    public static void Retenir(int contratId, decimal montant, string motif, int? dommageId)
    {
        ExigerContratTermine(contratId);
        if (montant <= 0) throw new InvalidOperationException("Montant invalide.");
        if (string.IsNullOrWhiteSpace(motif))
            throw new InvalidOperationException("Le motif de la retenue est obligatoire.");
        using var c = Db.Open();
        using var tx = c.BeginTransaction();
        var etat = Etat(c, contratId, tx);
        if (montant > etat.Detenue)
            throw new InvalidOperationException($"La retenue dépasse la caution détenue ({etat.Detenue:N0} DA).");
        c.Execute(@"INSERT INTO Retenue (ContratId, DateRetenue, Montant, Motif, DommageId)
                    VALUES (@contratId, @d, @montant, @motif, @dommageId)",
            new { contratId, d = Db.S(DateTime.Now), montant, motif = motif.Trim(), dommageId }, tx);
        tx.Commit();
    }

    /// <summary>Restitue une part (ou la totalité) de ce qui reste de la caution détenue.</summary>
    public static void Restituer(int contratId, decimal montant, string mode)
    {
        ExigerContratTermine(contratId);
        if (montant <= 0) throw new InvalidOperationException("Montant invalide.");
        using var c = Db.Open();
        using var tx = c.BeginTransaction();
        var etat = Etat(c, contratId, tx);
        if (montant > etat.Detenue)
            throw new InvalidOperationException($"Le montant dépasse la caution détenue ({etat.Detenue:N0} DA).");
        c.Execute(@"INSERT INTO Paiement (ContratId, DatePaiement, Montant, Mode, Type, Reference)
                    VALUES (@contratId, @d, @montant, @mode, 'RemboursementCaution', 'Restitution caution')",
            new { contratId, d = Db.S(DateTime.Now), montant, mode }, tx);
        tx.Commit();
    }
}
