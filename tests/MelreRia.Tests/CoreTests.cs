using Dapper;

namespace MelreRia.Tests;

public class CoreTests
{
    public CoreTests() => TestEnv.Reset();

    static readonly DateTime J = DateTime.Today.AddHours(9);

    [Fact]
    public void FreshStartCreatesTheBaseWithItsTablesAndTheAdminUser()
    {
        Assert.True(File.Exists(Db.DbPath));
        // The base lives under the test directory, so Reset never touches a real database.
        Assert.StartsWith(TestEnv.Dir, Db.DbPath);
        var tables = Db.Q<string>("SELECT name FROM sqlite_master WHERE type='table'");
        foreach (var t in new[] { "Utilisateur", "Client", "Vehicule", "Reservation", "Contrat", "Paiement", "Facture", "FactureLigne",
                                  "Maintenance", "Infraction", "Dommage", "Retenue", "EtatLieux", "Rappel", "ClientDocument", "Parametres" })
            Assert.Contains(t, tables);
        var admin = Db.One<Utilisateur>("SELECT * FROM Utilisateur WHERE Login='admin'")!;
        Assert.Equal("Admin", admin.Role);
        Assert.True(Security.Verify("admin", admin.MotDePasseHash));
        // The password check is case-sensitive.
        Assert.False(Security.Verify("Admin", admin.MotDePasseHash));
    }

    [Fact]
    public void ContractGetsItsNumberRentsTheVehicleAndPaysTheAdvanceWithItsStamp()
    {
        int cl = TestEnv.Client(), v = TestEnv.Vehicule(caution: 20000);
        int id = TestEnv.Contrat(cl, v, J, J.AddDays(3), acompte: 10000, caution: true);
        var ct = Db.One<Contrat>("SELECT * FROM Contrat WHERE Id=@id", new { id })!;
        Assert.Equal($"CT-{J.Year}-0001", ct.Numero);
        Assert.Equal("EnCours", ct.Statut);
        Assert.Equal("Loue", Db.Scalar<string>("SELECT Statut FROM Vehicule WHERE Id=@v", new { v }));
        Assert.Equal(10000m, PaiementService.Paye(id));
        // 1 % of a 10 000 cash advance.
        Assert.Equal(100m, Db.Scalar<decimal>("SELECT Timbre FROM Paiement WHERE ContratId=@id AND Type='Acompte'", new { id }));
        Assert.Equal(20000m, CautionService.Etat(id).Detenue);
        // the vehicle is now taken over that period, and a second contract gets the next number
        Assert.False(DisponibiliteService.EstDisponible(v, J.AddDays(1), J.AddDays(2)));
        // Numbering is per year and shared by all contracts, whatever the vehicle.
        int id2 = TestEnv.Contrat(cl, TestEnv.Vehicule("999-120-16"), J, J.AddDays(1));
        Assert.Equal($"CT-{J.Year}-0002", Db.Scalar<string>("SELECT Numero FROM Contrat WHERE Id=@id2", new { id2 }));
    }

    [Fact]
    public void ContractIsRefusedForBlacklistExpiredLicenceBusyVehicleOrTooLargeAdvance()
    {
        int v = TestEnv.Vehicule();
        var e1 = Assert.Throws<InvalidOperationException>(() => TestEnv.Contrat(TestEnv.Client(listeNoire: true), v, J, J.AddDays(2)));
        Assert.Contains("liste noire", e1.Message);
        var e2 = Assert.Throws<InvalidOperationException>(() => TestEnv.Contrat(TestEnv.Client(permisExpire: J.AddDays(1)), v, J, J.AddDays(2)));
        Assert.Contains("permis", e2.Message);
        // The advance may not exceed what the contract costs.
        Assert.Throws<InvalidOperationException>(() => TestEnv.Contrat(TestEnv.Client(), v, J, J.AddDays(1), acompte: 999999));
        // A contract with the same departure and return time is refused.
        Assert.Throws<InvalidOperationException>(() => TestEnv.Contrat(TestEnv.Client(), v, J, J));
        // With exiger_scan on, a client needs a licence scan on file before renting.
        Settings.Set("exiger_scan", "1");
        int sans = TestEnv.Client("SansScan");
        Assert.Contains("scan", Assert.Throws<InvalidOperationException>(() => TestEnv.Contrat(sans, v, J, J.AddDays(1))).Message);
        ClientDocService.AjouterOctets(sans, "Permis - recto", "permis.png", new byte[] { 1, 2, 3 });
        TestEnv.Contrat(sans, v, J, J.AddDays(1));
        // The first contract now holds the vehicle for the same period.
        Assert.Contains("indisponible", Assert.Throws<InvalidOperationException>(() => TestEnv.Contrat(sans, v, J, J.AddDays(1))).Message);
    }

    [Fact]
    public void TariffCountsEveryStartedDayAndAppliesVat()
    {
        // Every started day counts: 2 hours is one day, and 3 days plus 1 hour is four.
        Assert.Equal(1, TarifService.NbJours(J, J.AddHours(2)));
        Assert.Equal(3, TarifService.NbJours(J, J.AddDays(3)));
        Assert.Equal(4, TarifService.NbJours(J, J.AddDays(3).AddHours(1)));
        var m = TarifService.Calculer(J, J.AddDays(3), 5000, 1000, 500);
        // 3 × 5 000 − 1 000 + 500 = 14 500 HT; 19 % VAT = 2 755; total 17 255.
        Assert.Equal(new Montants(3, 14500m, 2755m, 17255m), m);
        Settings.Set("tva", "9");
        // The VAT rate is read from settings: 9 % of 14 500 = 1 305.
        Assert.Equal(1305m, TarifService.Calculer(J, J.AddDays(3), 5000, 1000, 500).TVA);
        // A deduction of 9 000 against a 5 000 rental leaves HT at 0, not below it.
        Assert.Equal(0m, TarifService.Calculer(J, J.AddDays(1), 5000, 9000, 0).HT);
    }

    [Fact]
    public void LateFeeStartsAfterTheTolerance()
    {
        // A return 2 hours late is free; 3 hours late costs one day, and 25 hours costs two.
        Assert.Equal(0m, TarifService.FraisRetard(J, J.AddHours(2), 5000));
        Assert.Equal(5000m, TarifService.FraisRetard(J, J.AddHours(3), 5000));
        Assert.Equal(10000m, TarifService.FraisRetard(J, J.AddHours(25), 5000));
        Settings.Set("tolerance", "0");
        // With no tolerance, even one hour late is charged a full day.
        Assert.Equal(5000m, TarifService.FraisRetard(J, J.AddHours(1), 5000));
    }

    [Theory]
    [InlineData(300, true, 0)]
    [InlineData(301, false, 0)]
    [InlineData(400, true, 5)]
    [InlineData(30000, true, 300)]
    [InlineData(30001, true, 451)]
    [InlineData(100001, true, 2001)]
    [InlineData(500000, true, 2500)]
    public void CashStampDutyFollowsTheScale(decimal montant, bool especes, decimal timbre) =>
        Assert.Equal(timbre, TarifService.TimbreFiscal(montant, especes));

    [Fact]
    public void StampDutyIsChargedOnTheCumulOfCashPaymentsOnly()
    {
        int id = TestEnv.Contrat(TestEnv.Client(), TestEnv.Vehicule(tarif: 10000), J, J.AddDays(5));
        // Cheques and deposit collections carry no stamp.
        Assert.Equal(0m, PaiementService.TimbrePrevu(id, 20000, "Cheque", "Acompte"));
        Assert.Equal(0m, PaiementService.TimbrePrevu(id, 20000, "Especes", "Caution"));
        PaiementService.Ajouter(id, 20000, "Especes", "Acompte", null);
        // 20 000 then 20 000 more: 1.5 % of 40 000 = 600, less the 200 already taken
        Assert.Equal(400m, PaiementService.TimbrePrevu(id, 20000, "Especes", "Solde"));
        // 5 days × 10 000 + 19 % = 59 500, less 20 000 paid leaves 39 500 due, so 100 000 is
        // refused.
        var e = Assert.Throws<InvalidOperationException>(() => PaiementService.Ajouter(id, 100000, "Especes", "Solde", null));
        Assert.Contains("reste à payer", e.Message);
        // No deposit was collected, so there is nothing to refund.
        Assert.Throws<InvalidOperationException>(() => PaiementService.Ajouter(id, 10, "Especes", "RemboursementCaution", null));
        Assert.Throws<InvalidOperationException>(() => PaiementService.Ajouter(id, 0, "Especes", "Solde", null));
    }

    [Fact]
    public void ClosingChargesTheLateFeeOnceAndRefundsTheDeposit()
    {
        int v = TestEnv.Vehicule(tarif: 5000, caution: 20000);
        int id = TestEnv.Contrat(TestEnv.Client(), v, J.AddDays(-3), J.AddDays(-1), caution: true);
        // Returned 5 hours late with 1 000 in extra charges; the last argument refunds the
        // deposit.
        ContratService.Cloturer(id, J.AddDays(-1).AddHours(5), 10500, "1/2", "RAS", 1000, false, true);
        var ct = Db.One<Contrat>("SELECT * FROM Contrat WHERE Id=@id", new { id })!;
        Assert.Equal("Termine", ct.Statut);
        // One late day at 5 000 plus the 1 000 passed in.
        Assert.Equal(6000m, ct.FraisSupplementaires);
        var veh = Db.One<Vehicule>("SELECT * FROM Vehicule WHERE Id=@v", new { v })!;
        Assert.Equal(("Disponible", 10500), (veh.Statut, veh.Kilometrage));
        Assert.Equal(0m, CautionService.Etat(id).Detenue);
        Assert.Contains("déjà clôturé", Assert.Throws<InvalidOperationException>(() =>
            ContratService.Cloturer(id, J, 10600, "", "", 0, false, false)).Message);
        Assert.Equal(6000m, Db.Scalar<decimal>("SELECT FraisSupplementaires FROM Contrat WHERE Id=@id", new { id }));
    }

    [Fact]
    public void ClosingWithDamagesSendsTheVehicleToMaintenanceAndKeepsTheDeposit()
    {
        int v = TestEnv.Vehicule();
        int id = TestEnv.Contrat(TestEnv.Client(), v, J, J.AddDays(2), caution: true);
        // A closing mileage below the departure mileage is refused.
        Assert.Throws<InvalidOperationException>(() => ContratService.Cloturer(id, J.AddDays(2), 100, "", "", 0, true, true));
        // Deductions from the deposit are only possible once the contract is closed.
        Assert.Throws<InvalidOperationException>(() => CautionService.Retenir(id, 100, "Rayure", null));
        ContratService.Cloturer(id, J.AddDays(2), 10200, "Plein", "Rayure", 0, true, true);
        Assert.Equal("Maintenance", Db.Scalar<string>("SELECT Statut FROM Vehicule WHERE Id=@v", new { v }));
        // With damage reported, the whole deposit stays held.
        Assert.Equal(20000m, CautionService.Etat(id).Detenue);
        Assert.Throws<InvalidOperationException>(() => CautionService.Retenir(id, 25000, "Rayure", null));
        // A deduction needs a non-blank reason.
        Assert.Throws<InvalidOperationException>(() => CautionService.Retenir(id, 100, " ", null));
        CautionService.Retenir(id, 8000, "Rayure aile avant", null);
        // After the 8 000 deduction only 12 000 remains, so 15 000 cannot be refunded.
        Assert.Throws<InvalidOperationException>(() => CautionService.Restituer(id, 15000, "Especes"));
        CautionService.Restituer(id, 12000, "Especes");
        Assert.Equal(new CautionEtat(20000, 8000, 12000), CautionService.Etat(id));
    }

    [Fact]
    public void CancellingRefundsWhatWasCollectedAndFreesTheVehicle()
    {
        int v = TestEnv.Vehicule();
        int id = TestEnv.Contrat(TestEnv.Client(), v, J, J.AddDays(2), acompte: 5000, caution: true);
        ContratService.Annuler(id, rembourser: true);
        Assert.Equal("Annule", Db.Scalar<string>("SELECT Statut FROM Contrat WHERE Id=@id", new { id }));
        Assert.Equal("Disponible", Db.Scalar<string>("SELECT Statut FROM Vehicule WHERE Id=@v", new { v }));
        Assert.Equal(0m, PaiementService.Paye(id));
        Assert.Equal(0m, CautionService.Etat(id).Detenue);
        // A cancelled contract cannot be cancelled again or take new payments.
        Assert.Throws<InvalidOperationException>(() => ContratService.Annuler(id));
        Assert.Throws<InvalidOperationException>(() => PaiementService.Ajouter(id, 100, "Especes", "Solde", null));
    }

    [Fact]
    public void InvoiceNeedsAPaidClosedContractAndACreditNoteCancelsIt()
    {
        int id = TestEnv.Contrat(TestEnv.Client(), TestEnv.Vehicule(tarif: 5000), J, J.AddDays(2));
        Assert.Contains("Clôturez", Assert.Throws<InvalidOperationException>(() => FacturationService.Generer(id)).Message);
        ContratService.Cloturer(id, J.AddDays(2), 10300, "Plein", "", 0, false, false);
        Assert.Contains("pas soldé", Assert.Throws<InvalidOperationException>(() => FacturationService.Generer(id)).Message);
        PaiementService.Ajouter(id, 11900, "Especes", "Solde", null);
        int f = FacturationService.Generer(id);
        var fa = Db.One<Facture>("SELECT * FROM Facture WHERE Id=@f", new { f })!;
        // 11 900 paid in cash adds a 119 stamp to the invoice total.
        Assert.Equal(($"FA-{DateTime.Today.Year}-0001", 10000m, 11900m + 119m), (fa.Numero, fa.TotalHT, fa.TotalTTC));
        // Generating again returns the existing invoice instead of creating a new one.
        Assert.Equal(f, FacturationService.Generer(id));
        // Fees cannot be added while an invoice is active.
        Assert.Throws<InvalidOperationException>(() => ContratService.AjouterFrais(id, 500));
        Assert.Throws<InvalidOperationException>(() => FacturationService.Avoir(f, ""));
        int av = FacturationService.Avoir(f, "Erreur de tarif");
        Assert.Equal(-fa.TotalTTC, Db.Scalar<decimal>("SELECT TotalTTC FROM Facture WHERE Id=@av", new { av }));
        Assert.Null(FacturationService.FactureActive(id));
        Assert.Throws<InvalidOperationException>(() => FacturationService.Avoir(f, "encore"));
        // A credit note cannot be cancelled by another credit note.
        Assert.Throws<InvalidOperationException>(() => FacturationService.Avoir(av, "avoir"));
        // the contract can then be corrected and invoiced again
        ContratService.AjouterFrais(id, 500);
        // 500 + 19 % = 595, so the contract is paid in full again.
        PaiementService.Ajouter(id, 595, "Cheque", "Solde", null);
        var d = FacturationService.Brouillon(id);
        Assert.Equal(10500m, d.HT);
        // Numbers are not reused: the cancelled invoice keeps 0001.
        Assert.Equal($"FA-{DateTime.Today.Year}-0002", Db.Scalar<string>("SELECT Numero FROM Facture WHERE Id=@x", new { x = FacturationService.Enregistrer(d) }));
    }

    [Theory]
    [InlineData(2750, "Deux mille sept cent cinquante dinars algériens")]
    [InlineData(1, "Un dinar algérien")]
    [InlineData(80, "Quatre-vingts dinars algériens")]
    [InlineData(71, "Soixante et onze dinars algériens")]
    [InlineData(200000, "Deux cent mille dinars algériens")]
    [InlineData(1250.5, "Mille deux cent cinquante dinars algériens et cinquante centimes")]
    public void AmountsInWords(decimal x, string texte) => Assert.Equal(texte, Lettres.Montant(x));
}
