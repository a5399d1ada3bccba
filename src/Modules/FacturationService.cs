/*
 * Turns a closed, fully paid rental contract into an invoice and handles credit notes for it.
 * Brouillon builds an unsaved draft from the contract. Enregistrer validates a draft and writes
 * the header and its lines in one transaction, and Generer chains these two steps. Charger reloads
 * a saved invoice. Avoir cancels an invoice by inserting a credit note with negated amounts,
 * linked through FactureOrigineId. An original invoice counts as active until a credit note points
 * to it, so once it is cancelled, a new invoice can be issued for the same contract. Numbers are
 * counted per year and per prefix: FA for invoices, AV for credit notes.
 */
using Dapper;
using Microsoft.Data.Sqlite;

namespace MelreRia;

/// <summary>Facturation : brouillon modifiable (snapshot à la création), numérotation annuelle, avoirs.</summary>
public static class FacturationService
{
    /// <summary>
    /// An invoice is active only if it is an original (not a credit note) and no credit note
    /// references it.
    /// </summary>
    private const string SqlActive = @"SELECT f.Id FROM Facture f WHERE f.ContratId=@contratId AND f.FactureOrigineId IS NULL
                               AND NOT EXISTS (SELECT 1 FROM Facture a WHERE a.FactureOrigineId = f.Id)";

    /// <summary>
    /// Callers treat a null result as "no active invoice", which is what allows a contract to be
    /// invoiced after its previous invoice was cancelled.
    /// </summary>
    public static int? FactureActive(int contratId) => Db.Scalar<int?>(SqlActive, new { contratId });

    /// <summary>Une facture ne peut être créée qu'une fois le contrat clôturé (restitué) ET entièrement réglé.</summary>
    private static void VerifierFacturable(Contrat? ct)
    {
        if (ct == null) throw new InvalidOperationException("Contrat introuvable.");
        if (ct.Statut != "Termine") throw new InvalidOperationException("Clôturez le contrat (retour du véhicule) avant de facturer.");
        // What remains to pay is the contract TTC minus the payments received; the 0.005 tolerance
        // absorbs rounding. For example, TTC 11900 with 11899.99 paid leaves 0.01, which is
        // refused, while an overpayment gives a negative remainder and passes.
        var m = TarifService.Calculer(ct);
        var reste = m.TTC - PaiementService.Paye(ct.Id);
        if (reste > 0.005m) throw new InvalidOperationException($"Le contrat n'est pas soldé : il reste {reste:N0} DA TTC à encaisser avant de facturer.");
    }

    private static List<FactureLigne> LignesContrat(Contrat ct, Montants m, Vehicule? v)
    {
        // The Replace collapses the double space left when one of Marque or Modele is empty.
        var des = $"Location {v?.Marque} {v?.Modele} du {ct.DateDepart:dd/MM/yyyy} au {ct.DateRetourPrevue:dd/MM/yyyy}".Replace("  ", " ");
        var lignes = new List<FactureLigne>
        {
            new() { Designation = des, Quantite = m.Jours, PrixUnitaireHT = ct.TarifJour }
        };
        // The discount becomes its own line with a negative unit price, so it is subtracted when
        // the lines are summed in Enregistrer.
        if (ct.Remise > 0) lignes.Add(new FactureLigne { Designation = "Remise", Quantite = 1, PrixUnitaireHT = -ct.Remise });
        if (ct.FraisSupplementaires > 0) lignes.Add(new FactureLigne { Designation = "Frais supplémentaires (retard, carburant, dommages, infractions)", Quantite = 1, PrixUnitaireHT = ct.FraisSupplementaires });
        return lignes;
    }

    /// <summary>Brouillon non encore enregistré, pré-rempli depuis le contrat.</summary>
    public static FactureDraft Brouillon(int contratId)
    {
        var ct = Db.One<Contrat>("SELECT * FROM Contrat WHERE Id=@contratId", new { contratId });
        VerifierFacturable(ct);
        // This check comes before the client and vehicle are loaded, so no draft is ever offered
        // for a contract that already has an active invoice.
        if (FactureActive(contratId) != null) throw new InvalidOperationException("Une facture existe déjà pour ce contrat.");
        // The ! is justified: VerifierFacturable has already thrown if the contract is null.
        var client = Db.One<Client>("SELECT * FROM Client WHERE Id=@i", new { i = ct!.ClientId });
        var v = Db.One<Vehicule>("SELECT * FROM Vehicule WHERE Id=@i", new { i = ct.VehiculeId });
        var m = TarifService.Calculer(ct);
        // The stamp duty is the sum of the Timbre amounts from this contract's payments, and the
        // VAT rate is taken from the current settings.
        return new FactureDraft
        {
            ContratId = contratId,
            Date = DateTime.Today,
            ClientNom = client!.NomComplet,
            ClientAdresse = client.Adresse,
            ClientNIF = client.NIF,
            TauxTVA = Settings.Tva,
            Timbre = Db.Scalar<decimal>("SELECT COALESCE(SUM(Timbre),0) FROM Paiement WHERE ContratId=@contratId", new { contratId }),
            ContratNumero = ct.Numero,
            VehiculeLibelle = v?.Libelle,
            ContratHT = m.HT,
            ContratTTC = m.TTC,
            Lignes = LignesContrat(ct, m, v)
        };
    }

    /// <summary>Charge une facture existante (état figé à la création).</summary>
    public static FactureDraft Charger(int factureId)
    {
        var f = Db.One<Facture>("SELECT * FROM Facture WHERE Id=@factureId", new { factureId })
            ?? throw new InvalidOperationException("Facture introuvable.");
        var ct = Db.One<Contrat>("SELECT * FROM Contrat WHERE Id=@i", new { i = f.ContratId })!;
        var client = Db.One<Client>("SELECT * FROM Client WHERE Id=@i", new { i = ct.ClientId });
        var v = Db.One<Vehicule>("SELECT * FROM Vehicule WHERE Id=@i", new { i = ct.VehiculeId });
        var m = TarifService.Calculer(ct);
        // Client fields saved on the invoice take priority; the live client record is used only
        // when a field was not saved.
        var d = new FactureDraft
        {
            FactureId = f.Id,
            ContratId = f.ContratId,
            Numero = f.Numero,
            Date = f.DateFacture,
            ClientNom = f.ClientNom ?? client!.NomComplet,
            ClientAdresse = f.ClientAdresse ?? client!.Adresse,
            ClientNIF = f.ClientNIF ?? client!.NIF,
            Notes = f.Notes,
            TauxTVA = f.TauxTVA,
            Timbre = f.TimbreFiscal,
            ContratNumero = ct.Numero,
            VehiculeLibelle = v?.Libelle,
            ContratHT = m.HT,
            ContratTTC = m.TTC,
            ModifieLe = f.ModifieLe,
            EstAvoir = f.FactureOrigineId != null,
            Annulee = Db.Scalar<int>("SELECT COUNT(*) FROM Facture WHERE FactureOrigineId=@factureId", new { factureId }) > 0
        };
        // A credit note is returned without lines; its amounts exist only in the Facture header.
        if (d.EstAvoir) return d; // un avoir est purement comptable : pas de lignes modifiables
        d.Lignes = Db.Q<FactureLigne>("SELECT * FROM FactureLigne WHERE FactureId=@factureId ORDER BY Ordre, Id", new { factureId });
        // The fallback lines are rebuilt from the contract as it is at load time, through the same
        // LignesContrat used for drafts.
        if (d.Lignes.Count == 0) d.Lignes = LignesContrat(ct, m, v); // facture antérieure sans lignes : même calcul qu'avant
        return d;
    }

    /// <summary>Crée la facture (brouillon d'origine) ou met à jour une facture existante.
    /// Le montant HT en base reste autoritaire : il vaut le total des lignes.</summary>
    public static int Enregistrer(FactureDraft d)
    {
        // Lines with a blank designation are dropped without error; the remaining lines must not
        // be empty.
        var lignes = d.Lignes.Where(l => !string.IsNullOrWhiteSpace(l.Designation)).ToList();
        if (lignes.Count == 0) throw new InvalidOperationException("Ajoutez au moins une ligne à la facture.");
        if (string.IsNullOrWhiteSpace(d.ClientNom)) throw new InvalidOperationException("Le nom du client facturé est obligatoire.");
        if (d.TauxTVA < 0 || d.TauxTVA > 100) throw new InvalidOperationException("Taux de TVA invalide.");
        if (d.Timbre < 0) throw new InvalidOperationException("Le timbre ne peut pas être négatif.");

        // Worked example: HT 10000 at 19 % gives VAT 1900.00, and adding a 100 stamp gives TTC
        // 12000. The header HT is always recomputed from the lines.
        var ht = lignes.Sum(l => l.TotalHT);
        var tva = Math.Round(ht * d.TauxTVA / 100, 2);
        var ttc = ht + tva + d.Timbre;

        using var cnx = Db.Open();
        // The billable and no-duplicate checks run only for a new invoice, and they run before the
        // transaction opens.
        if (d.FactureId == null)
        {
            // Interdit de créer une 2e facture pour un contrat déjà facturé (ou dont la clôture a été annulée).
            var ctEnBase = cnx.QueryFirstOrDefault<Contrat>("SELECT * FROM Contrat WHERE Id=@ContratId", new { ContratId = d.ContratId });
            VerifierFacturable(ctEnBase);
            if (FactureActive(d.ContratId) != null) throw new InvalidOperationException("Une facture existe déjà pour ce contrat.");
        }
        using var tx = cnx.BeginTransaction();
        var p = new { ContratId = d.ContratId, date = Db.S(d.Date)!, ht, tauxTva = d.TauxTVA, timbre = d.Timbre, ttc,
                      ClientNom = d.ClientNom, ClientAdresse = d.ClientAdresse, ClientNIF = d.ClientNIF, Notes = d.Notes,
                      now = Db.S(DateTime.Now)! };
        int id;
        if (d.FactureId == null)
        {
            int annee = d.Date.Year;
            // The sequence is the count of existing numbers for the invoice date's year, plus one.
            // With 12 numbers already issued that year, the new one is FA-<year>-0013.
            int seq = cnx.ExecuteScalar<int>("SELECT COUNT(*) FROM Facture WHERE Numero LIKE @p", new { p = $"FA-{annee}-%" }, tx) + 1;
            cnx.Execute(@"INSERT INTO Facture (Numero, ContratId, DateFacture, TotalHT, TauxTVA, TimbreFiscal, TotalTTC, ClientNom, ClientAdresse, ClientNIF, Notes)
                        VALUES (@Numero, @ContratId, @date, @ht, @tauxTva, @timbre, @ttc, @ClientNom, @ClientAdresse, @ClientNIF, @Notes)",
                new { Numero = $"FA-{annee}-{seq:D4}", p.ContratId, p.date, p.ht, p.tauxTva, p.timbre, p.ttc, p.ClientNom, p.ClientAdresse, p.ClientNIF, p.Notes }, tx);
            // last_insert_rowid is read on the same connection and transaction, so it returns the
            // Facture row just inserted.
            id = cnx.ExecuteScalar<int>("SELECT last_insert_rowid()", transaction: tx);
        }
        else
        {
            id = d.FactureId.Value;
            // These checks run inside the transaction: credit notes, and invoices already
            // cancelled by a credit note, cannot be edited.
            var existante = cnx.QueryFirstOrDefault<Facture>("SELECT * FROM Facture WHERE Id=@id", new { id }, tx);
            if (existante == null) throw new InvalidOperationException("Facture introuvable.");
            if (existante.FactureOrigineId != null) throw new InvalidOperationException("Un avoir ne peut pas être modifié.");
            if (cnx.ExecuteScalar<int>("SELECT COUNT(*) FROM Facture WHERE FactureOrigineId=@id", new { id }, tx) > 0)
                throw new InvalidOperationException("Cette facture est annulée par un avoir : elle ne peut plus être modifiée.");
            cnx.Execute(@"UPDATE Facture SET DateFacture=@date, TotalHT=@ht, TauxTVA=@tauxTva, TimbreFiscal=@timbre, TotalTTC=@ttc,
                        ClientNom=@ClientNom, ClientAdresse=@ClientAdresse, ClientNIF=@ClientNIF, Notes=@Notes, ModifieLe=@now WHERE Id=@id",
                new { id, p.date, p.ht, p.tauxTva, p.timbre, p.ttc, p.ClientNom, p.ClientAdresse, p.ClientNIF, p.Notes, p.now }, tx);
            // Existing lines are deleted and then reinserted from the draft, so the saved lines
            // are exactly those that were submitted.
            cnx.Execute("DELETE FROM FactureLigne WHERE FactureId=@id", new { id }, tx);
        }
        // Ordre starts at 0 and follows the list order, which matches the ORDER BY Ordre used in
        // Charger.
        int ordre = 0;
        foreach (var l in lignes)
            cnx.Execute("INSERT INTO FactureLigne (FactureId, Ordre, Designation, Quantite, PrixUnitaireHT) VALUES (@id, @ordre, @des, @q, @pu)",
                new { id, ordre = ordre++, des = l.Designation.Trim(), q = l.Quantite, pu = l.PrixUnitaireHT }, tx);
        // If any step throws before this point, the using statement disposes the transaction
        // without committing it, so the header and the lines are rolled back together.
        tx.Commit();
        return id;
    }

    /// <summary>Simple bouton « Facture » : renvoie la facture active ou crée le brouillon d'origine avec un total = celui du contrat.</summary>
    public static int Generer(int contratId)
    {
        var actif = FactureActive(contratId);
        // If an active invoice already exists, its id is returned unchanged; otherwise a new
        // invoice is created with the contract's lines.
        return actif ?? Enregistrer(Brouillon(contratId));
    }

    /// <summary>Crée un avoir qui annule intégralement une facture (montants opposés). Renvoie l'id de l'avoir.</summary>
    public static int Avoir(int factureId, string motif)
    {
        if (string.IsNullOrWhiteSpace(motif)) throw new InvalidOperationException("Le motif de l'avoir est obligatoire.");
        using var cnx = Db.Open();
        using var tx = cnx.BeginTransaction();
        var f = cnx.QueryFirstOrDefault<Facture>("SELECT * FROM Facture WHERE Id=@factureId", new { factureId }, tx)
            ?? throw new InvalidOperationException("Facture introuvable.");
        if (f.FactureOrigineId != null) throw new InvalidOperationException("Impossible d'émettre un avoir sur un avoir.");
        if (cnx.ExecuteScalar<int>("SELECT COUNT(*) FROM Facture WHERE FactureOrigineId=@factureId", new { factureId }, tx) > 0)
            throw new InvalidOperationException("Cette facture a déjà fait l'objet d'un avoir.");
        // Unlike invoices, credit notes are numbered by the current year, not by the year of the
        // original invoice's date.
        int annee = DateTime.Today.Year;
        int seq = cnx.ExecuteScalar<int>("SELECT COUNT(*) FROM Facture WHERE Numero LIKE @p", new { p = $"AV-{annee}-%" }, tx) + 1;
        // HT, stamp and TTC are negated while the VAT rate stays positive, so an invoice of TTC
        // 12000 gets a credit note of -12000. The client snapshot is copied from the original
        // invoice.
        cnx.Execute(@"INSERT INTO Facture (Numero, ContratId, DateFacture, TotalHT, TauxTVA, TimbreFiscal, TotalTTC, FactureOrigineId, Motif, ClientNom, ClientAdresse, ClientNIF)
                    VALUES (@Numero, @ContratId, @date, @ht, @tva, @timbre, @ttc, @factureId, @motif, @ClientNom, @ClientAdresse, @ClientNIF)",
            new { Numero = $"AV-{annee}-{seq:D4}", ContratId = f.ContratId, date = Db.S(DateTime.Now)!, ht = -f.TotalHT, tva = f.TauxTVA, timbre = -f.TimbreFiscal, ttc = -f.TotalTTC, factureId, motif = motif.Trim(),
              ClientNom = f.ClientNom, ClientAdresse = f.ClientAdresse, ClientNIF = f.ClientNIF }, tx);
        int id = cnx.ExecuteScalar<int>("SELECT last_insert_rowid()", transaction: tx);
        tx.Commit();
        return id;
    }
}
