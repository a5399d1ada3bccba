/*
 * Tests for the dashboard and the vehicle cards. KPI figures, charts and navigation must follow
 * the seeded fleet and contracts. Cards must track the status filter, edits, added vehicles and
 * photo replacement, and the CSV export must keep only the listed vehicles. Private card and chart
 * fields are read by reflection through Champ.
 */
using System.Reflection;
using System.Drawing;
using System.Windows.Forms;

namespace MelreRia.Tests;

public class TableauTests
{
    public TableauTests() { TestEnv.Reset(); Session.User = Db.One<Utilisateur>("SELECT * FROM Utilisateur WHERE Login='admin'")!; }

    static readonly DateTime J = DateTime.Today.AddHours(9);
    /// <summary>
    /// Reads a private instance field by name; used for the cards' values, subtitles and photos,
    /// which have no public accessor.
    /// </summary>
    static T Champ<T>(object o, string f) => (T)o.GetType().GetField(f, BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(o)!;

    [Fact]
    public void DashboardFiguresCountTheFleetLateContractsAndTheMonthRevenueWithoutStamp()
    {
        // Four vehicles: A, B and C are available and D is in maintenance.
        int a = TestEnv.Vehicule("A"), b = TestEnv.Vehicule("B"); TestEnv.Vehicule("C"); TestEnv.Vehicule("D", statut: "Maintenance");
        TestEnv.Contrat(TestEnv.Client(), a, J.AddDays(-3), J.AddDays(-1));                 // late
        int done = TestEnv.Contrat(TestEnv.Client(), b, J.AddDays(-2), J.AddDays(-1));
        // Closes B's contract, so B counts as available again while A stays rented.
        ContratService.Cloturer(done, J.AddDays(-1), 10100, "Plein", "", 0, false, false);
        PaiementService.Ajouter(done, 5950, "Especes", "Solde", null);                         // 5 000 HT + VAT, stamp 60
        FacturationService.Generer(done);

        using var page = new DashboardPage();
        var go = new List<string>();
        page.Go += go.Add;
        // Returns a KPI card's main value and subtitle.
        var k = (string f) => (Champ<string>(Champ<KpiCard>(page, f), "_value"), Champ<string>(Champ<KpiCard>(page, f), "_sub"));
        // Two of four are available (B and C), A is rented and D is in maintenance. The one
        // running contract is 1 of 4 vehicles, hence 25 %.
        Assert.Equal(("2 / 4", "1 loués · 1 en maintenance"), k("_kDispo"));
        Assert.Equal(("1", "Occupation 25 %"), k("_kCours"));
        Assert.Equal(("1", "contrats à relancer"), k("_kRetard"));
        // The month figure is the 5 950 paid, formatted the same way, without the 60 stamp.
        Assert.Equal(5950m.ToString("N0") + " DA", k("_kCa").Item1);
        var donut = Champ<DonutChart>(page, "_donut");
        // The first three counts match available, rented and maintenance: 2, 1 and 1.
        Assert.Equal(new[] { 2, 1, 1, 0 }, donut.Segments.Select(s => s.Count));
        // Index 5 of the bar chart is the slot expected to hold this month's revenue.
        Assert.Equal(5950m, Champ<BarChart>(page, "_bars").Items[5].Amount);
        // Clicking the late-contracts card must raise Go with "Contrats".
        typeof(Control).GetMethod("OnClick", BindingFlags.NonPublic | BindingFlags.Instance)!.Invoke(Champ<KpiCard>(page, "_kRetard"), new object[] { EventArgs.Empty });
        Assert.Equal(new[] { "Contrats" }, go);
    }

    [Fact]
    public void VehicleCardsFollowTheStatusFilterAndShowTheImportedPhoto()
    {
        int clio = TestEnv.Vehicule("CLIO"); TestEnv.Vehicule("LOUE", statut: "Loue"); TestEnv.Vehicule("HS", statut: "Hors service");
        var src = Path.Combine(TestEnv.Dir, "photo.png");
        // An 1800×1200 source image; its 3:2 ratio lets the resize be checked.
        using (var big = new Bitmap(1800, 1200)) { using (var g = Graphics.FromImage(big)) g.Clear(Color.Red); big.Save(src); }
        VehiculeImages.Importer(src, VehiculeImages.CheminPhoto(clio), 900, false);
        // Imported at 900, the image keeps its ratio: 1200 × 900 / 1800 gives 600 in height.
        using (var saved = Image.FromFile(VehiculeImages.CheminPhoto(clio))) Assert.Equal(new Size(900, 600), saved.Size);

        using var page = new VehiculesPage();
        using var host = UiDriver.Host(page);
        List<VehiculeCard> Cards() => UiDriver.All(page).OfType<VehiculeCard>().ToList();
        Assert.Equal(3, Cards().Count);
        Assert.NotNull(Champ<Image?>(Cards().Single(c => c.VehiculeId == clio), "_photo"));
        // "Loué" keeps only the vehicle stored with status "Loue".
        UiDriver.All(page).OfType<ComboBox>().Single().SelectedItem = "Loué";
        Assert.Equal(new[] { Db.Scalar<int>("SELECT Id FROM Vehicule WHERE Immatriculation='LOUE'") }, Cards().Select(c => c.VehiculeId));
        UiDriver.All(page).OfType<ComboBox>().Single().SelectedItem = "Tous";
        // Selects the Clio card so that "Modifier" edits it.
        typeof(Control).GetMethod("OnClick", BindingFlags.NonPublic | BindingFlags.Instance)!.Invoke(Cards().Single(c => c.VehiculeId == clio), new object[] { EventArgs.Empty });
        Assert.True(Cards().Single(c => c.VehiculeId == clio).Selected);
        UiDriver.Click(page, "Modifier", UiDriver.Fill(("tarif", 6500m)));
        Assert.Equal(6500m, Db.Scalar<decimal>("SELECT TarifJour FROM Vehicule WHERE Id=@clio", new { clio }));
        // Lets pending UI work run before the current photo is captured.
        Application.DoEvents();
        var avant = Champ<Image?>(Cards().Single(c => c.VehiculeId == clio), "_photo")!;
        VehiculeImages.Importer(src, VehiculeImages.CheminPhoto(clio), 600, false);   // photo remplacée : l'ancienne image est libérée
        page.LoadData();
        Assert.Equal(new Size(600, 400), Champ<Image?>(Cards().Single(c => c.VehiculeId == clio), "_photo")!.Size);
        // Reading the old image's Width throws, which shows the card disposed it on reload.
        Assert.Throws<ArgumentException>(() => avant.Width);
    }

    [Fact]
    public void VehicleAddedThroughTheDialogGetsItsCard()
    {
        using var page = new VehiculesPage();
        using var host = UiDriver.Host(page);
        Form? dlg = null;
        // Keeps the dialog so the test can check afterwards that it was disposed.
        UiDriver.Click(page, "Ajouter", f => { dlg = f; UiDriver.Fill(("imm", "00123-122-31"), ("marque", "Peugeot"), ("modele", "208"), ("tarif", 4500m), ("caution", 15000m))(f); });
        Application.DoEvents();
        Assert.True(dlg!.IsDisposed);
        // Reset emptied Vehicule, so the only row is the one just added.
        var v = Db.One<Vehicule>("SELECT * FROM Vehicule")!;
        Assert.Equal(("Peugeot", 4500m, "Disponible"), (v.Marque, v.TarifJour, v.Statut));
        Assert.Equal(v.Id, UiDriver.All(page).OfType<VehiculeCard>().Single().VehiculeId);
    }

    [Fact]
    public void VehiclesExportHoldsTheListedPlatesOnly()
    {
        TestEnv.Vehicule("CLIO"); TestEnv.Vehicule("208"); TestEnv.Vehicule("HS", statut: "Hors service");
        using var page = new VehiculesPage();
        using var host = UiDriver.Host(page);
        // "Disponible" hides the out-of-service vehicle, which must then be missing from the
        // export.
        UiDriver.All(page).OfType<ComboBox>().Single().SelectedItem = "Disponible";
        var csv = Path.Combine(TestEnv.Dir, "vehicules.csv");
        UiDriver.Click(page, "Exporter CSV", f =>   // boîte « Enregistrer sous » de Mono : nom du fichier, puis « Save »
        {
            // The save box's file-name combo shows the default name and is replaced with a full
            // path in the test folder.
            UiDriver.Find<ComboBox>(f, "vehicules.csv").Text = csv;
            UiDriver.Press("Save")(f);
        }, UiDriver.Answer("OK", "Export terminé"));
        // Plates appear quoted in the CSV, so the test matches them with their quotes.
        var text = File.ReadAllText(csv);
        Assert.Contains("\"CLIO\"", text);
        Assert.Contains("\"208\"", text);
        Assert.DoesNotContain("\"HS\"", text);
    }
}
