/*
 * Tests for the planning grid: seeded contracts, reservations and maintenance must become bars on
 * the right vehicle rows, and the filters and legend toggles must keep them there. Double-clicks
 * must either convert a reservation or open a prefilled contract dialog. Bars and rows are read
 * from the control's private lists through reflection, and UiDriver answers the windows each
 * double-click opens, in order.
 */
using System.Reflection;
using System.Drawing;
using System.Windows.Forms;

namespace MelreRia.Tests;

public class PlanningTests
{
    /// <summary>
    /// xUnit builds a new instance for each test, so every test starts on emptied tables with the
    /// admin account logged in.
    /// </summary>
    public PlanningTests() { TestEnv.Reset(); Session.User = Db.One<Utilisateur>("SELECT * FROM Utilisateur WHERE Login='admin'")!; }

    static readonly DateTime J = DateTime.Today.AddHours(9);

    /// <summary>
    /// Reads the control's private row and bar lists by reflection, so the assertions check what
    /// the grid actually lays out.
    /// </summary>
    static (List<PlanRow> rows, List<PlanBar> bars) Data(PlanningControl p) =>
        ((List<PlanRow>)typeof(PlanningControl).GetField("_rows", BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(p)!,
         (List<PlanBar>)typeof(PlanningControl).GetField("_bars", BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(p)!);

    static List<(string, string)> Placed(PlanningControl p)
    {
        var (rows, bars) = Data(p);
        // Names each bar by the first word of its row label plus its kind, then sorts the pairs so
        // order does not matter. A bar on a row whose label starts with "Kia" gives ("Kia", kind).
        return bars.Select(b => (rows[b.Row].Libelle.Split(' ')[0], b.Kind)).OrderBy(x => x).ToList();
    }

    [Fact]
    public void BarsLandOnTheirVehicleRowsAndStayThereWhenFiltered()
    {
        // Three vehicles, one per brand: TestEnv.Vehicule inserts a Renault, the other two are a
        // Dacia and a Kia.
        int clio = TestEnv.Vehicule("1-CLIO"), dacia = Db.Scalar<int>(@"INSERT INTO Vehicule (Immatriculation, Marque, Modele, TarifJour) VALUES ('2-LOGAN','Dacia','Logan',4000);
                                                                        SELECT last_insert_rowid()");
        int kia = Db.Scalar<int>("INSERT INTO Vehicule (Immatriculation, Marque, Modele, TarifJour) VALUES ('3-PICANTO','Kia','Picanto',3000); SELECT last_insert_rowid()");
        // The Kia's return was due yesterday and it is still out, so it must show both its
        // contract bar and a late bar.
        int cl = TestEnv.Client(), late = TestEnv.Contrat(cl, kia, J.AddDays(-3), J.AddDays(-1));
        Db.Exec("INSERT INTO Reservation (ClientId, VehiculeId, DateDebut, DateFin, Statut) VALUES (@cl, @dacia, @a, @b, 'Confirmee')",
            new { cl, dacia, a = Db.S(J.AddDays(2)), b = Db.S(J.AddDays(4)) });
        Db.Exec("INSERT INTO Maintenance (VehiculeId, DateIntervention, Type) VALUES (@clio, @d, 'Pneus')", new { clio, d = Db.S(J.AddDays(1)) });

        using var page = new PlanningPage();
        using var host = UiDriver.Host(page);
        var plan = UiDriver.All(page).OfType<PlanningControl>().Single();
        Assert.Equal(new[] { ("Dacia", "Reservation"), ("Kia", "Contrat"), ("Kia", "Retard"), ("Renault", "Maintenance") }, Placed(plan));
        var retard = Data(plan).bars.Single(b => b.Kind == "Retard");
        // The late bar carries the contract's id and starts at the planned return date.
        Assert.Equal((late, J.AddDays(-1)), (retard.Id, retard.From));

        // The brand filter is the combo that offers "Toutes les marques".
        UiDriver.All(page).OfType<ComboBox>().First(c => c.Items.Contains("Toutes les marques")).SelectedItem = "Kia";
        Assert.Equal(new[] { ("Kia", "Contrat"), ("Kia", "Retard") }, Placed(plan));
        Assert.Contains(UiDriver.All(page).OfType<Label>(), l => l.Text == "1 / 3 véhicules");
        UiDriver.Click(page, "Réinitialiser");
        UiDriver.All(page).OfType<ComboBox>().First(c => c.Items.Contains("Libres sur la période")).SelectedIndex = 1;   // occupied only
        // Each of the three vehicles has something booked, so the occupied-only filter keeps every
        // row.
        Assert.Equal(3, Data(plan).rows.Count);
        var toggle = UiDriver.All(page).OfType<Label>().First(l => l.Text == "■ Retard");   // hide the late parts
        // Label has no PerformClick, so its protected OnClick is invoked by reflection.
        typeof(Control).GetMethod("OnClick", BindingFlags.NonPublic | BindingFlags.Instance)!.Invoke(toggle, new object[] { EventArgs.Empty });
        Assert.DoesNotContain(Placed(plan), x => x.Item2 == "Retard");
        Assert.Contains(("Kia", "Contrat"), Placed(plan));
    }

    [Fact]
    public void DoubleClicksConvertAReservationOrPrefillANewContract()
    {
        int v = TestEnv.Vehicule();
        int res = Db.Scalar<int>(@"INSERT INTO Reservation (ClientId, VehiculeId, DateDebut, DateFin, Statut) VALUES (@c, @v, @a, @b, 'Confirmee');
                                   SELECT last_insert_rowid()", new { c = TestEnv.Client(), v, a = Db.S(J.AddDays(1)), b = Db.S(J.AddDays(3)) });
        using var page = new PlanningPage();
        using var host = UiDriver.Host(page);
        var plan = UiDriver.All(page).OfType<PlanningControl>().Single();
        var bar = Data(plan).bars.Single();
        var r = (RectangleF)typeof(PlanningControl).GetMethod("Rect", BindingFlags.NonPublic | BindingFlags.Instance)!.Invoke(plan, new object[] { bar })!;
        // The double-click at the bar's centre, 4 px below its top, asks to convert, then gets the
        // contract dialog with its defaults, then two message boxes, both answered No.
        UiDriver.Run(() => plan.Activer(Point.Round(new PointF(r.X + r.Width / 2, r.Y + 4))),
            UiDriver.Answer("Yes", "Convertir cette réservation"), UiDriver.Fill(), UiDriver.Answer("No"), UiDriver.Answer("No"));
        Assert.Equal("Convertie", Db.Scalar<string>("SELECT Statut FROM Reservation WHERE Id=@res", new { res }));

        int v2 = TestEnv.Vehicule("2-2");
        // Reloads so the new vehicle gets its row.
        page.LoadData();
        int row = Data(plan).rows.FindIndex(x => x.VehiculeId == v2);
        Dictionary<string, object?>? vals = null;
        // The point assumes a 230 px label column, 14 equal day columns, 36 px rows and a 46 px
        // header. At a client width of 1280, a day is 75 px, so x = 230 + 375 + 3 = 608, inside
        // day 5.
        UiDriver.Run(() => plan.Activer(new Point(230 + 5 * (int)((plan.ClientSize.Width - 230) / 14f) + 3, 46 + row * 36 + 18)),
            f => { vals = ((EditDialog)f).Values(); f.BeginInvoke(new Action(f.Close)); });
        // The dialog must be prefilled with that vehicle and day 5 at 09:00.
        Assert.Equal((v2, plan.Start.AddDays(5).AddHours(9)), (vals!.I("veh"), vals.T("debut")));
    }
}
