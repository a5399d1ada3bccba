/*
 * Drives the application's pages and dialogs through their own buttons and checks the results in
 * both the database and the grids. The clients page is covered for adding, validation, search,
 * history and row selection. The fleet and finance pages are covered for maintenance, fines,
 * payments, alerts, reports and settings. The last classes cover the help guide, the contract
 * terms editor and client documents. Every test class resets the base in its constructor, and the
 * page tests log in as the seeded admin first. GridOf takes the first DataGridView in control
 * order, which is the page's main list.
 */
using System.Drawing;
using System.Windows.Forms;

namespace MelreRia.Tests;

public class PagesTests
{
    /// <summary>
    /// Pages read Session.User for role checks, so the seeded admin is set before any page is
    /// built.
    /// </summary>
    public PagesTests() { TestEnv.Reset(); Session.User = Db.One<Utilisateur>("SELECT * FROM Utilisateur WHERE Login='admin'")!; }

    static DataGridView GridOf(Control page) => UiDriver.All(page).OfType<DataGridView>().First();

    [Fact]
    public void ClientSavedThroughTheClientsDialogAppearsInTheGrid()
    {
        using var page = new ClientsPage();
        using var host = UiDriver.Host(page);
        // Fill keys name the dialog's fields. The confirmation shown after saving is answered No.
        UiDriver.Click(page, "Ajouter",
            UiDriver.Fill(("nom", "Haddad"), ("prenom", "Sofia"), ("tel", "0661 00 11 22"), ("permis", "P-555"), ("pexp", DateTime.Today.AddYears(3))),
            UiDriver.Answer("No", "Client ajouté"));
        Assert.Equal(new[] { "Haddad" }, UiDriver.Column(GridOf(page), "Nom"));
        // A licence that expires in three years shows as "Valide".
        Assert.Equal("Valide", UiDriver.Column(GridOf(page), "Validité permis")[0]);
        // The Id column stays in the grid but is hidden; UiDriver.Select receives an Id to pick a
        // row.
        Assert.False(GridOf(page).Columns["Id"].Visible);
    }

    [Fact]
    public void ClientDialogRefusesAMissingLicenceNumberThenSaves()
    {
        using var page = new ClientsPage();
        using var host = UiDriver.Host(page);
        Form? dialog = null;
        // Saving with only a name is refused by a message that mentions the licence number, and
        // the dialog stays open. Refilling the licence number is posted to the dialog so the save
        // runs again once the message is closed.
        UiDriver.Click(page, "Ajouter",
            f => { dialog = f; UiDriver.Fill(("nom", "Sans permis"))(f); },
            f => { UiDriver.Answer("OK", "N° de permis")(f); dialog!.BeginInvoke(new Action(() => UiDriver.Fill(("permis", "P-1"))(dialog))); },
            UiDriver.Answer("No"));
        // Exactly one client exists, so the refused attempt saved nothing.
        Assert.Single(UiDriver.Column(GridOf(page), "Nom"));
    }

    [Fact]
    public void SearchFiltersTheListAndTheCountSaysSo()
    {
        TestEnv.Client("Benali"); TestEnv.Client("Zeroual");
        using var page = new ClientsPage();
        using var host = UiDriver.Host(page);
        var search = UiDriver.All(page).OfType<Guna.UI2.WinForms.Guna2TextBox>().First();
        Assert.Contains(UiDriver.All(page).OfType<Label>(), l => l.Text == "2 éléments");
        // The search is case-insensitive: "zer" finds "Zeroual".
        search.Text = "zer";
        Assert.Equal(new[] { "Zeroual" }, UiDriver.Column(GridOf(page), "Nom"));
        search.Text = "xyz";
        // When nothing matches, the count label quotes the search term instead of showing a count.
        Assert.Contains(UiDriver.All(page).OfType<Label>(), l => l.Text == "Aucun résultat pour « xyz »");
    }

    [Fact]
    public void ClientHistoryListsItsContractsAndIsReleasedOnClose()
    {
        int cl = TestEnv.Client();
        // One contract over two days, with a vehicle registered "HIST", so the history grid has
        // exactly one row to check.
        TestEnv.Contrat(cl, TestEnv.Vehicule("HIST"), DateTime.Today, DateTime.Today.AddDays(2));
        using var page = new ClientsPage();
        using var host = UiDriver.Host(page);
        UiDriver.Select(GridOf(page), cl);
        Form? hist = null;
        UiDriver.Click(page, "Historique", f =>
        {
            hist = f;
            Assert.Equal(new[] { "HIST" }, UiDriver.Column(UiDriver.All(f).OfType<DataGridView>().Single(), "Véhicule"));
            f.BeginInvoke(new Action(f.Close));
        });
        // Closing the history window must dispose it.
        Assert.True(hist!.IsDisposed);
    }

    [Fact]
    public void ButtonsNeedASelectedRow()
    {
        using var page = new ClientsPage();
        using var host = UiDriver.Host(page);
        // Modifier with no row selected only warns and opens no dialog.
        UiDriver.Click(page, "Modifier", UiDriver.Answer("OK", "Sélectionnez d'abord une ligne"));
    }

    [Fact]
    public void UserAddedInParametresCanLogIn()
    {
        using var page = new ParametresPage();
        using var host = UiDriver.Host(page);
        UiDriver.Click(page, "Ajouter utilisateur", UiDriver.Fill(("nom", "Nadia"), ("login", "nadia"), ("role", "Comptable"), ("pwd", "s3cret")));
        var u = Db.One<Utilisateur>("SELECT * FROM Utilisateur WHERE Login='nadia'")!;
        Assert.Equal("Comptable", u.Role);
        // The password is stored as a hash and must verify against the clear text that was typed.
        Assert.True(Security.Verify("s3cret", u.MotDePasseHash));
        Assert.Contains("nadia", UiDriver.Column(GridOf(page), "Identifiant"));
    }
}

public class FleetAndFinancePagesTests
{
    public FleetAndFinancePagesTests() { TestEnv.Reset(); Session.User = Db.One<Utilisateur>("SELECT * FROM Utilisateur WHERE Login='admin'")!; }

    static DataGridView GridOf(Control page) => UiDriver.All(page).OfType<DataGridView>().First();
    /// <summary>
    /// Today at 09:00. A fixed time of day makes every AddDays span whole days.
    /// </summary>
    static readonly DateTime J = DateTime.Today.AddHours(9);

    [Fact]
    public void MaintenanceImmobilisesTheVehicleUntilTheEndOfIntervention()
    {
        // "loue" is rented from J to J+2. Choosing it for an immobilising maintenance is refused
        // as currently rented, and the dialog is then refilled with the free vehicle, 12000 km and
        // a cost of 4500.
        int v = TestEnv.Vehicule(), loue = TestEnv.Vehicule("777-120-16");
        TestEnv.Contrat(TestEnv.Client(), loue, J, J.AddDays(2));
        using var page = new MaintenancePage();
        using var host = UiDriver.Host(page);
        Form? dialog = null;
        UiDriver.Click(page, "Ajouter",
            f => { dialog = f; UiDriver.Fill(("veh", loue), ("type", "Freins"), ("immo", true))(f); },
            f => { UiDriver.Answer("OK", "actuellement loué")(f); dialog!.BeginInvoke(new Action(() => UiDriver.Fill(("veh", v), ("km", 12000), ("cout", 4500m))(dialog))); });
        Assert.Equal("Maintenance", Db.Scalar<string>("SELECT Statut FROM Vehicule WHERE Id=@v", new { v }));
        Assert.Equal(12000, Db.Scalar<int>("SELECT Kilometrage FROM Vehicule WHERE Id=@v", new { v }));
        // While under maintenance, the vehicle is unavailable even for J+5 to J+6, after the
        // rental period.
        Assert.False(DisponibiliteService.EstDisponible(v, J.AddDays(5), J.AddDays(6)));
        UiDriver.Select(GridOf(page), Db.Scalar<int>("SELECT Id FROM Maintenance"));
        // Ending the intervention makes the vehicle available again.
        UiDriver.Click(page, "Fin d'intervention", UiDriver.Answer("OK", "de nouveau disponible"));
        Assert.Equal("Disponible", Db.Scalar<string>("SELECT Statut FROM Vehicule WHERE Id=@v", new { v }));
    }

    [Fact]
    public void FineIsReinvoicedToTheRunningContractOnceThenDeleted()
    {
        int ct = TestEnv.Contrat(TestEnv.Client(), TestEnv.Vehicule(), J, J.AddDays(2));
        using var page = new InfractionsPage();
        using var host = UiDriver.Host(page);
        UiDriver.Click(page, "Ajouter", UiDriver.Fill(("ct", ct), ("nature", "Excès de vitesse"), ("montant", 3000m)));
        int id = Db.Scalar<int>("SELECT Id FROM Infraction");
        UiDriver.Select(GridOf(page), id);
        // The first Refacturer adds the 3000 fine to the contract's extra charges. The second is
        // refused as already re-invoiced, so the total stays at 3000 and does not reach 6000.
        UiDriver.Click(page, "Refacturer", UiDriver.Answer("OK", "frais supplémentaires"));
        UiDriver.Select(GridOf(page), id);
        UiDriver.Click(page, "Refacturer", UiDriver.Answer("OK", "déjà refacturée"));
        Assert.Equal(3000m, Db.Scalar<decimal>("SELECT FraisSupplementaires FROM Contrat WHERE Id=@ct", new { ct }));
        UiDriver.Select(GridOf(page), id);
        // Deleting asks for confirmation, answered Yes.
        UiDriver.Click(page, "Supprimer", UiDriver.Answer("Yes"));
        Assert.Equal(0, Db.Scalar<int>("SELECT COUNT(*) FROM Infraction"));
    }

    [Fact]
    public void PaymentsPageTotalsCashStampAndDeposits()
    {
        // An advance of 10000 and a deposit of 20000 give two payment rows. The totals line shows
        // cash excluding stamp duty, the stamp of 100 and the net deposits. N0 uses the current
        // culture on both sides, so the thousands separator always matches.
        TestEnv.Contrat(TestEnv.Client(), TestEnv.Vehicule(caution: 20000), J, J.AddDays(3), acompte: 10000, caution: true);
        using var page = new PaiementsPage();
        Assert.Equal(2, GridOf(page).Rows.Count);
        Assert.Contains(UiDriver.All(page).OfType<Label>(), l => l.Text ==
            $"Encaissé (hors timbre) : {10000m:N0} DA   |   Timbre perçu : {100m:N0} DA   |   Cautions nettes : {20000m:N0} DA");
    }

    [Fact]
    public void AlertsListALateReturnAsCritical()
    {
        // A contract that ended yesterday and was never closed counts as a late return.
        TestEnv.Contrat(TestEnv.Client("Retardataire"), TestEnv.Vehicule(), J.AddDays(-4), J.AddDays(-1));
        using var page = new AlertesPage();
        using var host = UiDriver.Host(page);
        UiDriver.Click(page, "Critiques");
        var g = GridOf(page);
        Assert.Contains("Retard de retour", UiDriver.Column(g, "Catégorie"));
        // With the Critiques filter, every listed row must be critical.
        Assert.All(UiDriver.Column(g, "Niveau"), n => Assert.Equal("Critique", n));
    }

    [Fact]
    public void ReportCountsRevenueAndMaintenancePerVehicle()
    {
        // At 5000 per day, the contract from J-3 to J-1 lasts 2 days, giving 10000 of revenue
        // before tax. Minus 4000 of maintenance, the result is 6000.
        int v = TestEnv.Vehicule(tarif: 5000);
        int ct = TestEnv.Contrat(TestEnv.Client(), v, J.AddDays(-3), J.AddDays(-1));
        ContratService.Cloturer(ct, J.AddDays(-1), 10100, "Plein", "", 0, false, false);
        Db.Exec("INSERT INTO Maintenance (VehiculeId, DateIntervention, Type, Cout) VALUES (@v, @d, 'Vidange', 4000)", new { v, d = Db.S(J.AddDays(-1)) });
        using var page = new RapportsPage();
        var row = GridOf(page).Rows[0];
        Assert.Equal((1, 10000m, 4000m, 6000m), (Convert.ToInt32(row.Cells["Contrats clos"].Value), (decimal)row.Cells["Revenus HT"].Value,
            (decimal)row.Cells["Maintenance"].Value, (decimal)row.Cells["Résultat"].Value));
    }

    [Fact]
    public void ReportTotalsLineShowsInsideTheButtonBar()
    {
        using var page = new RapportsPage();
        using var host = UiDriver.Host(page);
        var sum = UiDriver.All(page).OfType<Label>().Single(l => l.Text.StartsWith("Revenus HT :"));
        // The totals label must be visible and lie entirely inside its parent bar, and that bar
        // must end above the grid.
        Assert.True(sum.Visible && sum.Bottom <= sum.Parent!.ClientSize.Height, $"{sum.Bounds} hors de la barre de {sum.Parent!.Height} px");
        Assert.True(sum.Parent.Bottom <= UiDriver.All(page).OfType<DataGridView>().First().Top);
    }

    [Fact]
    public void AgencySettingsAndMessageTemplatesAreSaved()
    {
        using var page = new ParametresPage();
        using var host = UiDriver.Host(page);
        UiDriver.Click(page, "Infos agence", UiDriver.Fill(("nom", "Auto Sahel"), ("tva", 9m), ("tol", 4), ("scan", true)));
        // The scan option is stored as "1", and VAT and tolerance read back as decimal and int.
        Assert.Equal(("Auto Sahel", 9m, 4, "1"), (Settings.Get("agence_nom"), Settings.Tva, Settings.Tolerance, Settings.Get("exiger_scan")));
        // The placeholders in braces are stored verbatim.
        UiDriver.Click(page, "Messages clients", UiDriver.Fill(("retour", "Rendez {vehicule} le {date}")));
        Assert.Equal("Rendez {vehicule} le {date}", Settings.Get("msg_retour"));
    }
}

public class WindowsTests
{
    public WindowsTests() => TestEnv.Reset();

    [Fact]
    public void GuideSearchesTopicsAndStepsThroughThem()
    {
        using var f = new FrmAide();
        f.Show();
        var list = UiDriver.All(f).OfType<ListBox>().First();
        // The guide has 15 topics. Searching "timbre" keeps the payments topic and drops Planning,
        // and clearing the search restores the full list for the Suivant step.
        Assert.Equal(15, list.Items.Count);
        UiDriver.All(f).OfType<Guna.UI2.WinForms.Guna2TextBox>().First().Text = "timbre";
        Assert.Contains("Paiements et timbre", list.Items.Cast<string>());
        Assert.DoesNotContain("Planning", list.Items.Cast<string>());
        UiDriver.All(f).OfType<Guna.UI2.WinForms.Guna2TextBox>().First().Text = "";
        list.SelectedIndex = 0;
        UiDriver.Find<Button>(f, "Suivant  ›").PerformClick();
        Assert.Equal(1, list.SelectedIndex);
        // Rubriques is a private static array of (Titre, Contenu) tuples read through reflection.
        // The pattern match throws if its type differs, and every title must have an Arabic body
        // in AideAr.Corps.
        Assert.All(typeof(FrmAide).GetField("Rubriques", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static)!
            .GetValue(null) is (string Titre, string Contenu)[] r ? r : throw new Exception(), t => Assert.True(AideAr.Corps.ContainsKey(t.Titre), t.Titre));
    }

    [Fact]
    public void ContractTermsAreEditedAndSaved()
    {
        // A reset base has five default articles, so adding one and saving gives six.
        Assert.Equal(5, ConditionsService.Charger().Count);
        using var f = new FrmConditions();
        UiDriver.Run(() => f.ShowDialog(), w =>
        {
            UiDriver.Find<Button>(w, "+ Article").PerformClick();
            UiDriver.All(w).OfType<TextBox>().First(t => t.Multiline).Text = "Le véhicule est non-fumeur.";
            UiDriver.Find<Button>(w, "Enregistrer").PerformClick();
        });
        Assert.Equal(DialogResult.OK, f.DialogResult);
        Assert.Equal(6, ConditionsService.Charger().Count);
        Assert.Contains("Le véhicule est non-fumeur.", ConditionsService.Charger());
    }
}

public class DocumentsTests
{
    public DocumentsTests() => TestEnv.Reset();

    [Fact]
    public void ScannedLicenceFromAFileIsListedInTheClientDocuments()
    {
        int cl = TestEnv.Client();
        var png = Path.Combine(TestEnv.Dir, "permis.png");
        // A 60×40 bitmap saved as PNG serves as the scanned image.
        using (var scan = new Bitmap(60, 40)) scan.Save(png);
        // Once a document in the "Permis - recto" category is added, APermisScan reports a licence
        // scan for the client.
        ClientDocService.Ajouter(cl, "Permis - recto", png);
        Assert.True(ClientDocService.APermisScan(cl));
        using var f = new FrmClientDocs(cl);
        UiDriver.Run(() => f.ShowDialog(), w =>
        {
            Assert.Equal(new[] { "permis.png" }, UiDriver.Column(UiDriver.All(w).OfType<DataGridView>().Single(), "Fichier"));
            w.BeginInvoke(new Action(w.Close));
        });
        // One byte over 8 MiB is refused with InvalidOperationException, so the size limit is at
        // most 8 MiB. A .txt path that was never written is refused with the same exception.
        Assert.Throws<InvalidOperationException>(() => ClientDocService.AjouterOctets(cl, "Passeport", "gros.pdf", new byte[8 * 1024 * 1024 + 1]));
        Assert.Throws<InvalidOperationException>(() => ClientDocService.Ajouter(cl, "Autre", Path.Combine(TestEnv.Dir, "note.txt")));
    }
}
