/*
 * Manages rental contracts in SQLite through Dapper: creating them, closing them when the vehicle
 * comes back, editing them, cancelling them and adding fees after return. Each public method opens
 * its own connection with Db.Open, reads the stored row and checks its status before writing.
 * Contract status moves from EnCours to Termine in Cloturer or to Annule in Annuler. Creer,
 * Cloturer, Modifier and Annuler group their writes in one transaction, so contract, payment,
 * vehicle and reservation rows change together or not at all. Vehicle status is kept in step with
 * the contract: Loue while it runs, then Disponible or Maintenance.
 */
using Dapper;
using Microsoft.Data.Sqlite;
namespace MelreRia;

public static class ContratService
{
    /// <summary>Numéro CT-AAAA-NNNN (global par année).</summary>
    public static int Creer(Contrat ct, decimal acompte, string mode, bool cautionEncaissee)
    {
        // Checks run in this order: dates, client, blacklist, licence, document scan,
        // availability, then total. Every check can throw before the transaction opens, so a
        // rejected contract writes nothing.
        if (ct.DateRetourPrevue <= ct.DateDepart)
            throw new InvalidOperationException("La date de retour doit être postérieure au départ.");
        using var c = Db.Open();
        var client = c.QueryFirstOrDefault<Client>("SELECT * FROM Client WHERE Id=@Id", new { Id = ct.ClientId });
        if (client == null) throw new InvalidOperationException("Client introuvable.");
        if (client.ListeNoire) throw new InvalidOperationException("Ce client est en liste noire.");
        // A licence with no expiry date passes this check. One that expires the day before the
        // planned return is refused.
        if (client.PermisExpireLe.HasValue && client.PermisExpireLe.Value < ct.DateRetourPrevue)
            throw new InvalidOperationException("Le permis du client expire avant la fin de la location.");
        ClientDocService.VerifierScan(ct.ClientId);
        if (!DisponibiliteService.EstDisponible(ct.VehiculeId, ct.DateDepart, ct.DateRetourPrevue, ct.ReservationId))
            throw new InvalidOperationException("Véhicule indisponible sur cette période.");
        // The deposit is capped at the computed TTC total. With a total of 30,000, a deposit of
        // 30,000 is accepted and 30,001 is refused.
        var total = TarifService.Calculer(ct).TTC;
        if (acompte > total)
            throw new InvalidOperationException("L'acompte dépasse le total TTC du contrat.");
        using var tx = c.BeginTransaction();
        var annee = ct.DateDepart.Year;
        // The year comes from DateDepart, not from today. The count of stored numbers with that
        // year's prefix is taken inside the transaction and then incremented. With 41 such numbers
        // stored, the new contract gets CT-Y-0042, padded to four digits by D4.
        var n = c.ExecuteScalar<int>("SELECT COUNT(*) FROM Contrat WHERE Numero LIKE @p", new { p = $"CT-{annee}-%" }, tx) + 1;
        ct.Numero = $"CT-{annee}-{n:D4}";
        c.Execute(@"INSERT INTO Contrat (Numero, ReservationId, ClientId, VehiculeId, ConducteurSecondaireId,
                    DateDepart, DateRetourPrevue, KmDepart, CarburantDepart, EtatDepart,
                    TarifJour, Remise, Caution, FraisSupplementaires, Statut)
                    VALUES (@Numero, @ReservationId, @ClientId, @VehiculeId, @ConducteurSecondaireId,
                    @DateDepart, @DateRetourPrevue, @KmDepart, @CarburantDepart, @EtatDepart,
                    @TarifJour, @Remise, @Caution, @FraisSupplementaires, 'EnCours')",
            new { ct.Numero, ct.ReservationId, ct.ClientId, ct.VehiculeId, ct.ConducteurSecondaireId,
                  DateDepart = Db.S(ct.DateDepart), DateRetourPrevue = Db.S(ct.DateRetourPrevue),
                  ct.KmDepart, ct.CarburantDepart, ct.EtatDepart, ct.TarifJour, ct.Remise,
                  ct.Caution, ct.FraisSupplementaires }, tx);
        // last_insert_rowid on this same connection returns the Id of the row just inserted, which
        // the payment rows below are attached to.
        var id = c.ExecuteScalar<int>("SELECT last_insert_rowid()", null, tx);
        // A zero deposit records no payment. The deposit and the caution both use the same payment
        // mode.
        if (acompte > 0)
            PaiementService.Inserer(c, tx, id, acompte, mode, "Acompte", null);
        if (cautionEncaissee && ct.Caution > 0)
            PaiementService.Inserer(c, tx, id, ct.Caution, mode, "Caution", null);
        // The vehicle becomes Loue and any source reservation becomes Convertie in the same
        // transaction as the insert, so a failure undoes all of them.
        c.Execute("UPDATE Vehicule SET Statut='Loue' WHERE Id=@VehiculeId", new { ct.VehiculeId }, tx);
        if (ct.ReservationId is int rid)
            c.Execute("UPDATE Reservation SET Statut='Convertie' WHERE Id=@rid", new { rid }, tx);
        tx.Commit();
        // The new Id is copied onto the caller's object only after the commit succeeds.
        ct.Id = id;
        return id;
    }

    /// <summary>Clôture le contrat au retour du véhicule : frais de retard, kilométrage, statut du véhicule
    /// et remboursement éventuel de la caution restante.</summary>
    public static void Cloturer(int contratId, DateTime retour, int kmRetour, string carburantRetour,
        string etatRetour, decimal fraisSupplementaires, bool dommages, bool rembourserCaution)
    {
        using var c = Db.Open();
        var ct = c.QueryFirstOrDefault<Contrat>("SELECT * FROM Contrat WHERE Id=@contratId", new { contratId });
        if (ct == null) throw new InvalidOperationException("Contrat introuvable.");
        if (ct.Statut != "EnCours") throw new InvalidOperationException("Contrat déjà clôturé.");
        if (kmRetour < ct.KmDepart) throw new InvalidOperationException("Le km retour est inférieur au km départ.");
        // Late fees come from the planned return, the actual return and the daily rate. They are
        // summed with the stored fees and the new fees.
        var fraisRetard = TarifService.FraisRetard(ct.DateRetourPrevue, retour, ct.TarifJour);
        // Example: stored fees 2,000, new fees 500 and late fees 3,000 give 5,500, which replaces
        // the column value.
        var fraisTotal = ct.FraisSupplementaires + fraisSupplementaires + fraisRetard;
        using var tx = c.BeginTransaction();
        c.Execute(@"UPDATE Contrat SET DateRetourReelle=@retour, KmRetour=@kmRetour, CarburantRetour=@carburantRetour,
                    EtatRetour=@etatRetour, FraisSupplementaires=@frais, Statut='Termine' WHERE Id=@contratId",
            new { retour = Db.S(retour), kmRetour, carburantRetour, etatRetour, frais = fraisTotal, contratId }, tx);
        // The odometer takes the return reading. Reported damage sends the vehicle to Maintenance
        // instead of Disponible.
        c.Execute("UPDATE Vehicule SET Kilometrage=@kmRetour, Statut=@statut WHERE Id=@VehiculeId",
            new { kmRetour, statut = dommages ? "Maintenance" : "Disponible", ct.VehiculeId }, tx);
        // The caution is refunded automatically only when this is requested and there is no
        // damage. With damage, it stays held.
        if (rembourserCaution && !dommages)
        {
            // Refundable amount = caution collected − caution already refunded − retentions.
            // Example: 20,000 collected, nothing refunded and 5,000 retained gives a cash refund
            // of 15,000. A result of zero or less inserts nothing.
            var caution = c.ExecuteScalar<decimal>(
                @"SELECT COALESCE(SUM(CASE Type WHEN 'Caution' THEN Montant
                        WHEN 'RemboursementCaution' THEN -Montant ELSE 0 END),0) FROM Paiement WHERE ContratId=@contratId", new { contratId }, tx)
                - c.ExecuteScalar<decimal>("SELECT COALESCE(SUM(Montant),0) FROM Retenue WHERE ContratId=@contratId", new { contratId }, tx);
            if (caution > 0)
                c.Execute(@"INSERT INTO Paiement (ContratId, DatePaiement, Montant, Mode, Type, Reference)
                            VALUES (@contratId, @d, @det, 'Especes', 'RemboursementCaution', NULL)",
                    new { contratId, d = Db.S(DateTime.Now), det = caution }, tx);
        }
        tx.Commit();
    }

    /// <summary>Modifie un contrat (avant facturation uniquement, contrat figé par la facture ailleurs).
    /// En cours : tout est modifiable sauf le montant de caution déjà encaissé. Clôturé : seuls la remise,
    /// les frais et les données de retour (km, carburant, état) peuvent être corrigés.</summary>
    public static void Modifier(Contrat n)
    {
        using var c = Db.Open();
        var o = c.QueryFirstOrDefault<Contrat>("SELECT * FROM Contrat WHERE Id=@Id", new { n.Id });
        if (o == null) throw new InvalidOperationException("Contrat introuvable.");
        // Cancelled contracts are refused first. Then any contract with an active invoice is
        // refused until a credit note is issued.
        if (o.Statut == "Annule") throw new InvalidOperationException("Un contrat annulé ne peut pas être modifié.");
        if (FacturationService.FactureActive(o.Id) != null)
            throw new InvalidOperationException(
                "Une facture est émise pour ce contrat.\nÉmettez d'abord un avoir (page Factures), modifiez le contrat, puis refacturez.");
        // A running contract can be fully edited. Any other status takes the narrower path below,
        // where only discount, fees and return data change.
        if (o.Statut == "EnCours")
        {
            if (n.DateRetourPrevue <= n.DateDepart)
                throw new InvalidOperationException("La date de retour doit être postérieure au départ.");
            var client = c.QueryFirstOrDefault<Client>("SELECT * FROM Client WHERE Id=@ClientId", new { n.ClientId });
            if (client == null) throw new InvalidOperationException("Client introuvable.");
            // The blacklist blocks only a switch to a blacklisted client. A client already on the
            // contract who was blacklisted later can stay on it.
            if (client.ListeNoire && n.ClientId != o.ClientId) throw new InvalidOperationException("Ce client est en liste noire.");
            if (client.PermisExpireLe.HasValue && client.PermisExpireLe.Value < n.DateRetourPrevue)
                throw new InvalidOperationException("Le permis du client expire avant la fin de la location.");
            // The scan check runs only when the client changes.
            if (n.ClientId != o.ClientId) ClientDocService.VerifierScan(n.ClientId);
            if (!DisponibiliteService.EstDisponible(n.VehiculeId, n.DateDepart, n.DateRetourPrevue, null, o.Id))
                throw new InvalidOperationException("Véhicule indisponible sur cette période.");
            // The caution amount can change only while CautionService reports nothing collected.
            if (n.Caution != o.Caution && CautionService.Etat(o.Id).Encaissee > 0)
                throw new InvalidOperationException("La caution a déjà été encaissée : son montant ne peut plus être modifié ici.");
            // A throwaway Contrat with only the pricing fields lets VerifierTotal price the new
            // terms before anything is written.
            var aff = new Contrat
            {
                DateDepart = n.DateDepart, DateRetourPrevue = n.DateRetourPrevue,
                TarifJour = n.TarifJour, Remise = n.Remise, FraisSupplementaires = n.FraisSupplementaires
            };
            VerifierTotal(o.Id, aff);
            using var tx = c.BeginTransaction();
            c.Execute(@"UPDATE Contrat SET ClientId=@ClientId, VehiculeId=@VehiculeId, ConducteurSecondaireId=@ConducteurSecondaireId,
                        DateDepart=@dd, DateRetourPrevue=@dr, KmDepart=@KmDepart, CarburantDepart=@CarburantDepart, EtatDepart=@EtatDepart,
                        TarifJour=@TarifJour, Remise=@Remise, Caution=@Caution, FraisSupplementaires=@FraisSupplementaires
                        WHERE Id=@Id",
                new { n.ClientId, n.VehiculeId, n.ConducteurSecondaireId, dd = Db.S(n.DateDepart), dr = Db.S(n.DateRetourPrevue),
                      n.KmDepart, n.CarburantDepart, n.EtatDepart, n.TarifJour, n.Remise, n.Caution, n.FraisSupplementaires, n.Id }, tx);
            // The UPDATE above has already moved this contract to the new vehicle inside the
            // transaction. So the NOT EXISTS check sees only other running contracts, and the old
            // vehicle is freed only if none remain on it.
            if (n.VehiculeId != o.VehiculeId)
            {
                c.Execute(@"UPDATE Vehicule SET Statut='Disponible' WHERE Id=@old AND Statut='Loue'
                            AND NOT EXISTS (SELECT 1 FROM Contrat WHERE VehiculeId=@old AND Statut='EnCours')",
                    new { old = o.VehiculeId }, tx);
                c.Execute("UPDATE Vehicule SET Statut='Loue' WHERE Id=@v", new { v = n.VehiculeId }, tx);
            }
            tx.Commit();
            return;
        }
        // On a closed contract, the return km is checked against the stored departure km, and only
        // when one is supplied.
        if (n.KmRetour is int km && km < o.KmDepart)
            throw new InvalidOperationException("Le km retour est inférieur au km départ.");
        // Dates and daily rate come from the stored row, so only the discount and fees can change
        // the price here.
        var aff2 = new Contrat
        {
            DateDepart = o.DateDepart, DateRetourPrevue = o.DateRetourPrevue, TarifJour = o.TarifJour,
            Remise = n.Remise, FraisSupplementaires = n.FraisSupplementaires
        };
        VerifierTotal(o.Id, aff2);
        using var tx2 = c.BeginTransaction();
        c.Execute(@"UPDATE Contrat SET Remise=@Remise, FraisSupplementaires=@FraisSupplementaires, KmRetour=@KmRetour,
                        CarburantRetour=@CarburantRetour, EtatRetour=@EtatRetour WHERE Id=@Id",
            new { n.Remise, n.FraisSupplementaires, n.KmRetour, n.CarburantRetour, n.EtatRetour, n.Id }, tx2);
        // The vehicle odometer only moves upward. Correcting 52,000 to 51,500 leaves a vehicle
        // reading 52,000 unchanged.
        if (n.KmRetour is int km2)
            c.Execute("UPDATE Vehicule SET Kilometrage=@km WHERE Id=@v AND Kilometrage < @km", new { km = km2, v = o.VehiculeId }, tx2);
        tx2.Commit();
    }

    /// <summary>Le nouveau total TTC ne peut pas être inférieur à ce qui a déjà été encaissé.</summary>
    private static void VerifierTotal(int contratId, Contrat m)
    {
        // Called from both Modifier paths with a partial Contrat. It compares the recalculated TTC
        // with the amount PaiementService reports as paid.
        var total = TarifService.Calculer(m).TTC;
        var paye = PaiementService.Paye(contratId);
        // The half-unit tolerance absorbs rounding. Paid 10,000.004 against a total of 10,000
        // passes, while 10,000.01 throws.
        if (paye > total + 0.005m)
            throw new InvalidOperationException(
                $"Le montant déjà payé ({paye:N0} DA) dépasse le nouveau total TTC ({total:N0} DA).\n" +
                "Remboursez d'abord l'excédent.");
    }

    /// <summary>Annule un contrat en cours. Sur demande, rembourse ce qui a été encaissé pour la location
    /// (acompte/solde) et la caution encore détenue. Le véhicule repasse Disponible, sauf s'il a un autre
    /// contrat en cours.</summary>
    public static void Annuler(int contratId, bool rembourser = false)
    {
        using var c = Db.Open();
        var ct = c.QueryFirstOrDefault<Contrat>("SELECT * FROM Contrat WHERE Id=@contratId", new { contratId });
        if (ct == null || ct.Statut != "EnCours")
            throw new InvalidOperationException("Seul un contrat en cours peut être annulé.");
        using var tx = c.BeginTransaction();
        if (rembourser)
        {
            // Rental money held = Acompte + Solde − RemboursementAcompte. Example: 8,000 + 2,000 −
            // 3,000 refunds 7,000 in cash. Caution rows are excluded here.
            var location = c.ExecuteScalar<decimal>(
                @"SELECT COALESCE(SUM(CASE Type WHEN 'RemboursementAcompte' THEN -Montant ELSE Montant END),0)
                        FROM Paiement WHERE ContratId=@contratId AND Type IN ('Acompte','Solde','RemboursementAcompte')", new { contratId }, tx);
            if (location > 0) PaiementService.Inserer(c, tx, contratId, location, "Especes", "RemboursementAcompte", "Annulation du contrat");
            // The caution held is read through the overload that takes the connection and
            // transaction, so it sees rows written earlier in this transaction.
            var cautionDetenue = CautionService.Etat(c, contratId, tx).Detenue;
            if (cautionDetenue > 0) PaiementService.Inserer(c, tx, contratId, cautionDetenue, "Especes", "RemboursementCaution", "Annulation du contrat");
        }
        c.Execute("UPDATE Contrat SET Statut='Annule' WHERE Id=@contratId", new { contratId }, tx);
        // The contract is marked Annule first, so NOT EXISTS ignores it. The vehicle is freed only
        // if it is Loue and no other running contract uses it.
        c.Execute(@"UPDATE Vehicule SET Statut='Disponible' WHERE Id=@VehiculeId AND Statut='Loue'
                    AND NOT EXISTS (SELECT 1 FROM Contrat WHERE VehiculeId=@VehiculeId AND Statut='EnCours')",
            new { ct.VehiculeId }, tx);
        tx.Commit();
    }

    /// <summary>Ajoute des frais manuels HT à un contrat déjà clôturé (véhicule rendu, retour enregistré),
    /// à refacturer ensuite. Refusé si le contrat n'est pas clôturé ou si une facture est déjà émise.</summary>
    public static void AjouterFrais(int contratId, decimal montantHT)
    {
        // Zero and negative amounts are refused before any database access.
        if (montantHT <= 0) throw new InvalidOperationException("Montant invalide.");
        using var c = Db.Open();
        var ct = c.QueryFirstOrDefault<Contrat>("SELECT * FROM Contrat WHERE Id=@contratId", new { contratId });
        if (ct == null) throw new InvalidOperationException("Contrat introuvable.");
        if (ct.Statut != "Termine")
            throw new InvalidOperationException("Les frais ne peuvent être ajoutés qu'à un contrat clôturé (retour du véhicule effectué).");
        if (FacturationService.FactureActive(contratId) != null)
            throw new InvalidOperationException("Une facture est déjà émise. Émettez d'abord un avoir (page Factures), ajoutez les frais, puis refacturez.");
        // The amount is added in SQL to the stored value, which keeps earlier fees, including late
        // fees saved at closing.
        c.Execute("UPDATE Contrat SET FraisSupplementaires = FraisSupplementaires + @montantHT WHERE Id=@contratId",
            new { montantHT, contratId });
    }
}
