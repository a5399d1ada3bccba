using Dapper;
using Microsoft.Data.Sqlite;

namespace MelreRia;

/// <summary>
/// Paiements d'un contrat, en respectant la structure d'acompte et de solde.
/// </summary>
public static class PaiementService
{
    /// <summary>Total encaissé (acomptes + solde), en déduisant les remboursements d'acompte.</summary>
    private const string SqlPaye = @"SELECT COALESCE(SUM(CASE Type WHEN 'RemboursementAcompte' THEN -Montant ELSE Montant END),0)
                             FROM Paiement WHERE ContratId=@contratId AND Type IN ('Acompte','Solde','RemboursementAcompte')";

    /// <summary>Timbre de quittance (art. 351 CIDTA) sur l'ENCAISSEMENT : un paiement en espèces,
    /// type Acompte/Solde, supérieur à 300 DA est soumis au timbre, calculé sur le cumul des
    /// espèces encaissées pour le contrat. Les autres opérations (caution, remboursements)
    /// ne portent pas de timbre.</summary>
    private static decimal Timbre(SqliteConnection c, System.Data.IDbTransaction? tx, int contratId, decimal montant, string mode, string type)
    {
        if (mode != "Especes" || (type != "Acompte" && type != "Solde")) return 0;
        var avant = c.ExecuteScalar<decimal>(@"SELECT COALESCE(SUM(Montant),0) FROM Paiement
                    WHERE ContratId=@contratId AND Mode='Especes' AND Type IN ('Acompte','Solde')", new { contratId }, tx);
        return Math.Max(0, TarifService.TimbreFiscal(avant + montant, true) - TarifService.TimbreFiscal(avant, true));
    }

    public static decimal TimbrePrevu(int contratId, decimal montant, string mode, string type)
    {
        using var c = Db.Open();
        return Timbre(c, null, contratId, montant, mode, type);
    }

    /// <summary>
    /// Insère un paiement sur une connexion/transaction déjà ouverte, avec son timbre. Renvoie l'id du paiement.
    /// </summary>
    public static int Inserer(SqliteConnection c, System.Data.IDbTransaction? tx, int contratId, decimal montant, string mode, string type, string? reference)
    {
        var timbre = Timbre(c, tx, contratId, montant, mode, type);
        c.Execute(@"INSERT INTO Paiement (ContratId, DatePaiement, Montant, Mode, Type, Reference, Timbre)
                    VALUES (@contratId, @d, @montant, @mode, @type, @reference, @timbre)",
            new { contratId, d = Db.S(DateTime.Now), montant, mode, type, reference, timbre }, tx);
        return c.ExecuteScalar<int>("SELECT last_insert_rowid()", null, tx);
    }

    public static int Ajouter(int contratId, decimal montant, string mode, string type, string? reference)
    {
        if (montant <= 0) throw new InvalidOperationException("Montant invalide.");
        if (type != "Acompte" && type != "Solde" && type != "Caution")
            throw new InvalidOperationException("Type de paiement non autorisé ici. La restitution de la caution se fait dans « État des lieux / caution ».");
        using var c = Db.Open();
        using var tx = c.BeginTransaction();
        var contrat = c.QueryFirstOrDefault<Contrat>("SELECT * FROM Contrat WHERE Id=@contratId", new { contratId }, tx);
        if (contrat == null) throw new InvalidOperationException("Contrat introuvable.");
        if (contrat.Statut == "Annule") throw new InvalidOperationException("Ce contrat est annulé.");

        // on borne le total encaissé au net à facturer : pas de trop-perçu silencieux
        if (type != "Caution")
        {
            var net = TarifService.Calculer(contrat).TTC - c.ExecuteScalar<decimal>(SqlPaye, new { contratId }, tx);
            if (montant > net + 0.005m)
                throw new InvalidOperationException($"Le montant dépasse le reste à payer ({Math.Max(0, net):N0} DA TTC).");
        }

        var id = Inserer(c, tx, contratId, montant, mode, type, reference);
        tx.Commit();
        return id;
    }

    /// <summary>Net encaissé sur ce contrat (acomptes + solde − remboursements d'acompte), hors caution.</summary>
    public static decimal Paye(int contratId) => Db.Scalar<decimal>(SqlPaye, new { contratId });

    /// <summary>Caution encore détenue = encaissée − restituée − utilisée en indemnisation.</summary>
    public static decimal CautionDetenue(int contratId) => CautionService.Etat(contratId).Detenue;
}
