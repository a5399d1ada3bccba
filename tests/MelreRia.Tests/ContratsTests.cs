using System.Windows.Forms;

namespace MelreRia.Tests;

public class ContratsTests
{
    /// <summary>
    /// TestEnv.Reset seeds the admin account, and every test here runs as that user.
    /// </summary>
    public ContratsTests() { TestEnv.Reset(); Session.User = Db.One<Utilisateur>("SELECT * FROM Utilisateur WHERE Login='admin'")!; }

    /// <summary>
    /// 09:00 today, so adding a few hours stays on the same calendar day whatever time the tests
    /// run.
    /// </summary>
    static readonly DateTime J = DateTime.Today.AddHours(9);
    static DataGridView GridOf(Control page) => UiDriver.All(page).OfType<DataGridView>().First();
    static Contrat Ct(int id) => Db.One<Contrat>("SELECT * FROM Contrat WHERE Id=@id", new { id })!;

    [Fact]
    public void NewReservationIsSavedForTheFreeVehicle()
    {
        int cl = TestEnv.Client(), v = TestEnv.Vehicule();
        using var page = new ReservationsPage();
        using var host = UiDriver.Host(page);
        Form? dlg = null;
        // Only the advance is filled in; client and vehicle stay on their defaults, which are the
        // single ones just created.
        UiDriver.Click(page, "Nouvelle", f => { dlg = f; UiDriver.Fill(("acompte", 2000m))(f); });
        var r = Db.One<Reservation>("SELECT * FROM Reservation")!;
        Assert.Equal((cl, v, "Confirmee", 2000m), (r.ClientId, r.VehiculeId, r.Statut, r.Acompte));
        // Saving must close the entry dialog, not just write the row.
        Assert.True(dlg!.IsDisposed);
    }

    [Fact]
    public void ReservationBecomesAContractWithItsAdvancePaid()
    {
        int cl = TestEnv.Client(), v = TestEnv.Vehicule(tarif: 5000, caution: 20000);
        int res = Db.Scalar<int>(@"INSERT INTO Reservation (ClientId, VehiculeId, DateDebut, DateFin, Statut, Acompte) VALUES (@cl, @v, @a, @b, 'Confirmee', 3000);
                                   SELECT last_insert_rowid()", new { cl, v, a = Db.S(J.AddDays(1)), b = Db.S(J.AddDays(4)) });
        using var page = new ReservationsPage();
        using var host = UiDriver.Host(page);
        UiDriver.Select(GridOf(page), res);
        Dictionary<string, object?>? vals = null;
        // Handlers answer the windows in the order they open: the edit dialog, the confirmation,
        // then the print prompt.
        UiDriver.Click(page, "→ Contrat",
            f => { vals = ((EditDialog)f).Values(); UiDriver.Fill()(f); },
            UiDriver.Answer("No", "Contrat créé."), UiDriver.Answer("No", "Imprimer le contrat"));
        // The dialog is prefilled from the reservation (client, vehicle, dates, advance) and takes
        // the deposit from the vehicle's caution.
        Assert.Equal((cl, v, J.AddDays(1), J.AddDays(4), 3000m, 20000m), (vals!.I("client"), vals.I("veh"), vals.T("debut"), vals.T("fin"), vals.M("acompte"), vals.M("caution")));
        var ct = Db.One<Contrat>("SELECT * FROM Contrat WHERE ReservationId=@res", new { res })!;
        Assert.Equal(("EnCours", 5000m, 10000), (ct.Statut, ct.TarifJour, ct.KmDepart));
        Assert.Equal("Convertie", Db.Scalar<string>("SELECT Statut FROM Reservation WHERE Id=@res", new { res }));
        // The reservation's advance becomes a payment on the contract, and the deposit counts as
        // collected.
        Assert.Equal(3000m, PaiementService.Paye(ct.Id));
        Assert.Equal(20000m, CautionService.Etat(ct.Id).Encaissee);
        Assert.Equal("Convertie", UiDriver.Column(GridOf(page), "Statut")[0]);
    }

    [Fact]
    public void NewContractOffersOnlyFreeVehiclesAndNeedsAClient()
    {
        using var page = new ContratsPage();
        using var host = UiDriver.Host(page);
        // With no client yet, the button shows only this message and opens no dialog.
        UiDriver.Click(page, "Nouveau contrat", UiDriver.Answer("OK", "Ajoutez d'abord un client"));
        int cl = TestEnv.Client(), libre = TestEnv.Vehicule("LIBRE"), pris = TestEnv.Vehicule("PRIS");
        TestEnv.Contrat(cl, pris, J.AddDays(-1), J.AddDays(5));
        List<string>? choix = null;
        UiDriver.Click(page, "Nouveau contrat", f =>
        {
            // The vehicle combo is the one listing "Clio"; the vehicle already under contract for
            // the period must not appear.
            choix = UiDriver.All(f).OfType<ComboBox>().Single(c => c.Items.Cast<Item>().Any(i => i.Text.Contains("Clio"))).Items.Cast<Item>().Select(i => i.Text).ToList();
            UiDriver.Set(UiDriver.All(f).OfType<ComboBox>().First(c => c.Items.Cast<Item>().Any(i => i.Text == "1 semaine")), "1 semaine");
            UiDriver.Fill(("acompte", 5000m), ("mode", "Cheque"))(f);
        }, UiDriver.Answer("No"), UiDriver.Answer("No"));
        // The thousands separator follows the current culture, so it is taken from 5000 formatted
        // "N0" rather than hard-coded.
        Assert.Equal(new[] { "Renault Clio - LIBRE - 5 000 DA/j".Replace(" 000", 5000m.ToString("N0").Substring(1)) }, choix);
        var ct = Db.One<Contrat>("SELECT * FROM Contrat WHERE VehiculeId=@libre", new { libre })!;
        // "1 semaine" sets the planned return 7 days after departure.
        Assert.Equal(7, (ct.DateRetourPrevue - ct.DateDepart).Days);
        // A cheque payment carries no stamp duty.
        Assert.Equal(0m, Db.Scalar<decimal>("SELECT Timbre FROM Paiement WHERE ContratId=@Id AND Type='Acompte'", new { ct.Id }));
    }

    [Fact]
    public void LateReturnChargesTheFeeOnceThenTheRestIsCollectedWithTheStamp()
    {
        int id = TestEnv.Contrat(TestEnv.Client(), TestEnv.Vehicule(tarif: 5000), J.AddDays(-3), J.AddDays(-1));
        using var page = new ContratsPage();
        using var host = UiDriver.Host(page);
        UiDriver.Select(GridOf(page), id);
        UiDriver.Click(page, "Retour / clôture",
            UiDriver.Fill(("retour", J.AddDays(-1).AddHours(5)), ("km", 10400)),
            UiDriver.Answer("Yes", "Reste à payer"),
            f => { Assert.Contains(UiDriver.All(f).OfType<Label>(), l => l.Text.StartsWith("Timbre : ")); UiDriver.Fill(("type", "Solde"))(f); },
            UiDriver.Answer("No", "Imprimer le reçu"));
        var ct = Ct(id);
        // The 5 000 fee is one late day at the daily rate.
        Assert.Equal(("Termine", 5000m), (ct.Statut, ct.FraisSupplementaires));
        Assert.Equal(17850m, PaiementService.Paye(id));           // (2 days + 1 late day) x 5 000 HT + 19 % VAT
        // 1 % of 17 850 in cash is 178.5, rounded up to 179.
        Assert.Equal(179m, Db.Scalar<decimal>("SELECT Timbre FROM Paiement WHERE ContratId=@id", new { id }));
        UiDriver.Select(GridOf(page), id);
        // A second close is refused, and the late fee must not be added twice.
        UiDriver.Click(page, "Retour / clôture", UiDriver.Answer("OK", "déjà clôturé"));
        Assert.Equal(5000m, Ct(id).FraisSupplementaires);
        Assert.Equal("Soldé - à facturer", UiDriver.Column(GridOf(page), "Statut")[0]);
    }

    [Fact]
    public void InvoiceIsCheckedThenGeneratedAndACreditNoteCancelsIt()
    {
        int id = TestEnv.Contrat(TestEnv.Client(), TestEnv.Vehicule(tarif: 5000), J.AddDays(-2), J);
        // Closing on the planned date leaves no extra fees, so the invoice is 2 days × 5 000 = 10
        // 000 HT.
        ContratService.Cloturer(id, J, 10200, "Plein", "", 0, false, false);
        using var page = new ContratsPage();
        using var host = UiDriver.Host(page);
        UiDriver.Select(GridOf(page), id);
        // The invoice is refused until the contract is paid in full.
        UiDriver.Click(page, "Facture (éditer)", UiDriver.Answer("OK", "pas soldé"));
        // 10 000 HT + 19 % VAT = 11 900.
        PaiementService.Ajouter(id, 11900, "Especes", "Solde", null);
        UiDriver.Select(GridOf(page), id);
        UiDriver.Click(page, "Facture (éditer)", f =>
        {
            Assert.Contains(UiDriver.All(f).OfType<Label>(), l => l.Text == $"Conforme au contrat (total HT {10000m:N0} DA).");
            Assert.Equal(0, Db.Scalar<int>("SELECT COUNT(*) FROM Facture"));   // nothing saved before the button
            // The customer name can be edited on the invoice without changing the client.
            UiDriver.All(f).OfType<TextBox>().First(t => t.Text == "Benali Karim").Text = "SARL Sahel";
            UiDriver.Press("Générer la facture")(f);
        }, UiDriver.Answer("No", "Facture enregistrée"));
        var fa = Db.One<Facture>("SELECT * FROM Facture")!;
        // Stamp 119 is 1 % of the 11 900 paid in cash, so TTC is 11 900 + 119 = 12 019.
        Assert.Equal(("SARL Sahel", 10000m, 119m, 12019m), (fa.ClientNom, fa.TotalHT, fa.TimbreFiscal, fa.TotalTTC));

        using var factures = new FacturesPage();
        using var host2 = UiDriver.Host(factures);
        UiDriver.Select(GridOf(factures), fa.Id);
        // Credit notes have their own AV numbering sequence.
        UiDriver.Click(factures, "Émettre un avoir", UiDriver.Fill(("motif", "Erreur de client")), UiDriver.Answer("Yes", "Avoir émis"), UiDriver.Printed("Avoir AV-" + DateTime.Today.Year + "-0001"));
        Assert.Equal(-12019m, Db.Scalar<decimal>("SELECT TotalTTC FROM Facture WHERE FactureOrigineId=@Id", new { fa.Id }));
        // After a credit note, the contract no longer has an active invoice.
        Assert.Null(FacturationService.FactureActive(id));
        UiDriver.Select(GridOf(factures), fa.Id);
        // An invoice cancelled by a credit note can no longer be modified.
        UiDriver.Click(factures, "Modifier", UiDriver.Answer("OK", "annulée par un avoir"));
    }

    [Fact]
    public void RunningContractIsCancelledWithARefund()
    {
        int v = TestEnv.Vehicule();
        int id = TestEnv.Contrat(TestEnv.Client(), v, J, J.AddDays(2), acompte: 4000, caution: true);
        using var page = new ContratsPage();
        using var host = UiDriver.Host(page);
        UiDriver.Select(GridOf(page), id);
        // Two confirmations: the cancellation, then the refund of amounts already collected.
        UiDriver.Click(page, "Annuler", UiDriver.Answer("Yes", "Annuler ce contrat"), UiDriver.Answer("Yes", "Des sommes ont été encaissées"));
        Assert.Equal(("Annule", 0m, 0m), (Ct(id).Statut, PaiementService.Paye(id), CautionService.Etat(id).Detenue));
        Assert.Equal("Disponible", Db.Scalar<string>("SELECT Statut FROM Vehicule WHERE Id=@v", new { v }));
    }

    [Fact]
    public void ModifyingKeepsACollectedDepositAndExtraFeesNeedAClosedContract()
    {
        int id = TestEnv.Contrat(TestEnv.Client(), TestEnv.Vehicule(tarif: 5000, caution: 20000), J, J.AddDays(2), caution: true);
        using var page = new ContratsPage();
        using var host = UiDriver.Host(page);
        UiDriver.Select(GridOf(page), id);
        // Extra fees are refused while the contract is still running.
        UiDriver.Click(page, "Frais en plus", UiDriver.Answer("OK", "contrat clôturé"));
        UiDriver.Select(GridOf(page), id);
        UiDriver.Click(page, "Modifier", f =>
        {
            // A deposit that has been collected cannot be edited.
            Assert.Contains(UiDriver.All(f).OfType<Label>(), l => l.Text == "Caution (verrouillée)");
            UiDriver.Fill(("fin", J.AddDays(3)), ("remise", 1000m))(f);
        }, UiDriver.Answer("No", "Contrat modifié"));
        // The new end date and discount are saved, and the collected deposit is unchanged.
        Assert.Equal((J.AddDays(3), 1000m, 20000m), (Ct(id).DateRetourPrevue, Ct(id).Remise, Ct(id).Caution));
        ContratService.Cloturer(id, J.AddDays(3), 10500, "Plein", "", 0, false, false);
        UiDriver.Select(GridOf(page), id);
        UiDriver.Click(page, "Frais en plus", UiDriver.Fill(("montant", 2500m)));
        Assert.Equal(2500m, Ct(id).FraisSupplementaires);
    }

    [Fact]
    public void PrintedDocumentsOpenInPreview()
    {
        int id = TestEnv.Contrat(TestEnv.Client(), TestEnv.Vehicule(), J.AddDays(-2), J, acompte: 5000, caution: true);
        var numero = Ct(id).Numero;
        // Printed matches the preview window title.
        UiDriver.Run(() => Impression.Contrat(id), UiDriver.Printed("Contrat " + numero));
        UiDriver.Run(() => Impression.EtatLieux(id), UiDriver.Printed("État des lieux " + numero));
        int p = Db.Scalar<int>("SELECT Id FROM Paiement WHERE Type='Acompte'");
        UiDriver.Run(() => Impression.Recu(p), UiDriver.Printed("Reçu "));
        ContratService.Cloturer(id, J, 10100, "Plein", "", 0, false, false);
        // Default rate 5 000 × 2 days + 19 % = 11 900, less the 5 000 advance = 6 900.
        PaiementService.Ajouter(id, 6900, "Cheque", "Solde", null);
        // A draft can be previewed before any invoice is saved.
        UiDriver.Run(() => Impression.Facture(FacturationService.Brouillon(id), true), UiDriver.Printed("Facture (aperçu)"));
    }
}
