/*
 * Runs the program from its entry point through login, the forced change of the default password
 * and every navigation page, then quits and checks that the closing backup exists. Other tests
 * cover which pages each role sees, changing one's own password, trial expiry while the main
 * window is open, the update check, database backups and starting in Arabic. Each test starts from
 * a reset base and a freshly initialized licence, so the trial always has seven days left. The
 * handlers given to UiDriver.Run and UiDriver.Click are listed in the order the windows are
 * expected to appear. A handler whose action opens another modal window posts that action with
 * BeginInvoke, so the handler returns first.
 */
using System.Reflection;
using System.Windows.Forms;

namespace MelreRia.Tests;

public class DemarrageTests
{
    /// <summary>
    /// xUnit builds a new instance for every test, so this reset runs before each one.
    /// </summary>
    public DemarrageTests() { TestEnv.Reset(); LicenseService.Initialize(); }

    /// <summary>
    /// The fourteen page titles in navigation order. They filter out other menu entries such as
    /// Fichier, Quitter or the licence status, and their order matches the class names expected
    /// after the first test.
    /// </summary>
    static readonly string[] Pages = { "Tableau de bord", "Planning", "Réservations", "Contrats", "Clients", "Rappels", "Véhicules",
                                       "Maintenance", "Infractions", "Alertes", "Paiements", "Factures", "Rapports", "Paramètres" };

    /// <summary>
    /// Searches the whole menu tree depth-first and returns the first item with exactly this text.
    /// First throws InvalidOperationException if no item matches.
    /// </summary>
    static ToolStripMenuItem Menu(Form f, string text) =>
        f.MainMenuStrip!.Items.OfType<ToolStripMenuItem>().SelectMany(Tous).First(i => i.Text == text);
    /// <summary>
    /// Yields the item itself, then each descendant in pre-order. Separators and other non-menu
    /// items are skipped by OfType.
    /// </summary>
    static IEnumerable<ToolStripMenuItem> Tous(ToolStripMenuItem i) => new[] { i }.Concat(i.DropDownItems.OfType<ToolStripMenuItem>().SelectMany(Tous));

    /// <summary>
    /// Creates a user whose name, login and role all equal the role, with password "pass", then
    /// reads it back with its generated Id. Each test calls it at most once per role on a freshly
    /// reset base.
    /// </summary>
    static Utilisateur Role(string role)
    {
        Db.Exec("INSERT INTO Utilisateur (Nom, Login, MotDePasseHash, Role) VALUES (@role, @role, @h, @role)", new { role, h = Security.Hash("pass") });
        return Db.One<Utilisateur>("SELECT * FROM Utilisateur WHERE Login=@role", new { role })!;
    }

    [Fact]
    public void ProgramStartsThroughLoginToTheMainWindowAndQuitTakesTheClosingBackup()
    {
        // Main is static and non-public, so it is reached through reflection. Invoke(null, null)
        // only works if Main takes no parameters.
        var main = typeof(LicenseService).Assembly.GetType("MelreRia.Program")!.GetMethod("Main", BindingFlags.NonPublic | BindingFlags.Static)!;
        var pages = new List<string>();
        Action<Form> login = l =>
        {
            // The first two Guna text boxes, in control order, are taken as login and password.
            var boxes = UiDriver.All(l).OfType<Guna.UI2.WinForms.Guna2TextBox>().ToList();
            boxes[0].Text = "admin"; boxes[1].Text = "admin";
            UiDriver.Press("Se connecter")(l);
        };
        Action<Form> principale = f =>
        {
            // The last top-level menu item shows the licence status; a fresh trial reads seven
            // days.
            Assert.Equal("Essai : 7 jour(s) restant(s)", f.MainMenuStrip!.Items.OfType<ToolStripMenuItem>().Last().Text);
            foreach (var nav in UiDriver.All(f).OfType<NavItem>().Where(n => Pages.Contains(n.Text)))
            {
                // OnClick is protected, so it is invoked through reflection to click a NavItem
                // without mouse input. Single then proves that exactly one page is hosted, so the
                // previous page was removed.
                typeof(Control).GetMethod("OnClick", BindingFlags.NonPublic | BindingFlags.Instance)!.Invoke(nav, new object[] { EventArgs.Empty });
                pages.Add(UiDriver.All(f).OfType<PageBase>().Single().GetType().Name);
            }
            // Posted so this handler returns before Quitter starts closing the main window.
            f.BeginInvoke(new Action(() => Menu(f, "Quitter").PerformClick()));
        };
        // once the new password is saved, the main window and « Mot de passe modifié. » come up in either order
        Action<Form> ensuite = f => (f is FrmMain ? principale : UiDriver.Answer("OK", "Mot de passe modifié."))(f);
        // The default admin/admin login warns first. Cancelling the password change leads back to
        // the login window, so login runs twice. The second time the change form is filled, and
        // the two ensuite handlers cover the main window and the confirmation in whichever order
        // they arrive.
        UiDriver.Run(() => main.Invoke(null, null),
            login, UiDriver.Answer("OK", "mot de passe par défaut"), UiDriver.Press("Annuler"),   // the default password must be changed
            login, UiDriver.Answer("OK", "mot de passe par défaut"), UiDriver.Fill(("old", "admin"), ("new", "nouveau1"), ("conf", "nouveau1")),
            ensuite, ensuite);
        Assert.Equal(new[] { "DashboardPage", "PlanningPage", "ReservationsPage", "ContratsPage", "ClientsPage", "RappelsPage", "VehiculesPage",
                             "MaintenancePage", "InfractionsPage", "AlertesPage", "PaiementsPage", "FacturesPage", "RapportsPage", "ParametresPage" }, pages);
        // Quitting writes auto_ plus today's date in yyyyMMdd, with a .db extension, into
        // BackupService.Dir.
        Assert.True(File.Exists(Path.Combine(BackupService.Dir, $"auto_{DateTime.Now:yyyyMMdd}.db")));
    }

    [Theory]
    [InlineData("Agent", "Tableau de bord|Planning|Réservations|Contrats|Clients|Rappels|Véhicules|Maintenance|Infractions|Alertes")]
    [InlineData("Comptable", "Tableau de bord|Paiements|Factures|Rapports")]
    public void EachRoleSeesItsOwnPages(string role, string pages)
    {
        Session.User = Role(role);
        using var f = new FrmMain();
        // Distinct keeps one entry per title even if a title is reachable from more than one menu.
        // Assert.Equal then checks both the set and the order.
        var menus = f.MainMenuStrip!.Items.OfType<ToolStripMenuItem>().SelectMany(Tous).Select(i => i.Text).Where(Pages.Contains).Distinct();
        Assert.Equal(pages.Split('|'), menus);
        Assert.Equal(pages.Split('|'), UiDriver.All(f).OfType<NavItem>().Select(n => n.Text).Where(Pages.Contains));
        // Neither Agent nor Comptable gets the database backup entry.
        Assert.DoesNotContain(f.MainMenuStrip.Items.OfType<ToolStripMenuItem>().SelectMany(Tous), i => i.Text == "Sauvegarder la base…");
        Assert.IsType<DashboardPage>(UiDriver.All(f).OfType<PageBase>().Single());
    }

    [Fact]
    public void UserChangesOwnPasswordThenLogsOut()
    {
        Session.User = Role("Agent");
        using var f = new FrmMain();
        f.Show();
        Form? dlg = null;
        // The first try uses the wrong current password and is refused, and the dialog stays open.
        // Refilling only "old" with the real password "pass" (set by Role) leads to the success
        // message.
        UiDriver.Click(f, "Mon mot de passe",
            d => { dlg = d; UiDriver.Fill(("old", "faux"), ("new", "nouveau1"), ("conf", "nouveau1"))(d); },
            m => { UiDriver.Answer("OK", "Mot de passe actuel incorrect.")(m); dlg!.BeginInvoke(new Action(() => UiDriver.Fill(("old", "pass"))(dlg))); },
            UiDriver.Answer("OK", "Mot de passe modifié."));
        Assert.True(dlg!.IsDisposed);
        Assert.True(Security.Verify("nouveau1", Db.Scalar<string>("SELECT MotDePasseHash FROM Utilisateur WHERE Login='Agent'")!));
        UiDriver.Find<Button>(f, "Déconnexion").PerformClick();
        // Logging out ends the main window with Retry, which is distinct from the Cancel used when
        // the trial expires.
        Assert.Equal(DialogResult.Retry, f.DialogResult);
    }

    [Fact]
    public void ExpiredTrialClosesTheMainWindowOnTheNextPage()
    {
        Session.User = Role("Agent");
        using var f = new FrmMain();
        f.Show();
        // Eight days ahead is past the seven-day trial. The next page change rechecks the licence,
        // and the window that appears is answered with Quitter.
        LicenseService.Horloge = () => DateTime.Now.AddDays(8);
        try
        {
            UiDriver.Run(() => Menu(f, "Clients").PerformClick(), UiDriver.Press("Quitter"));
            Assert.Equal(DialogResult.Cancel, f.DialogResult);
            // The Clients page is never shown once the licence has expired.
            Assert.DoesNotContain(UiDriver.All(f).OfType<PageBase>(), p => p is ClientsPage);
        }
        finally { LicenseService.Horloge = () => DateTime.Now; }
    }

    [Fact]
    public void UpdateCheckAgainstTheStandInServer()
    {
        // A unique folder per run, so the version.json files written below never collide with
        // another run.
        var dir = Directory.CreateDirectory(Path.Combine(TestEnv.Dir, "maj-" + Guid.NewGuid().ToString("N"))).FullName;
        using var server = new ZentatixServer.Server(TestEnv.FreePort(), dir);
        Settings.Set("update_url", server.Prefix + "melreria/version.json");
        Session.User = Role("Comptable");
        using var f = new FrmMain();
        f.Show();
        var check = Menu(f, "Rechercher les mises à jour…");
        UiDriver.Run(check.PerformClick, UiDriver.Answer("OK", "version.json est introuvable"));
        // Cases, in order: file missing, same version, a three-character hash (refused), a
        // 64-character hex hash with release notes (offered in FrmUpdate), and malformed JSON.
        File.WriteAllText(Path.Combine(dir, "version.json"), "{\"version\":\"2.7.0\",\"url\":\"\",\"sha256\":\"\"}");
        UiDriver.Run(check.PerformClick, UiDriver.Answer("OK", "MelreRia est à jour (version 2.7.0)."));
        File.WriteAllText(Path.Combine(dir, "version.json"), "{\"version\":\"2.8.0\",\"url\":\"https://zentatix.dz/melreria/MelreRia_Setup_2.8.0.exe\",\"sha256\":\"123\"}");
        UiDriver.Run(check.PerformClick, UiDriver.Answer("OK", "version.json est invalide : Empreinte SHA-256 absente"));
        File.WriteAllText(Path.Combine(dir, "version.json"), "{\"version\":\"2.8.0\",\"url\":\"https://zentatix.dz/melreria/MelreRia_Setup_2.8.0.exe\",\"sha256\":\"" + new string('a', 64) + "\",\"notes\":\"Planning plus rapide\"}");
        UiDriver.Run(check.PerformClick, u =>
        {
            Assert.IsType<FrmUpdate>(u);
            Assert.Contains(UiDriver.All(u).OfType<Control>(), c => c.Text.Contains("Planning plus rapide"));
            UiDriver.Press("Plus tard")(u);
        });
        // After "Plus tard", a visible top-level menu item keeps announcing the newer version.
        Assert.Contains(f.MainMenuStrip!.Items.OfType<ToolStripMenuItem>(), i => i.Visible && i.Text == "Mise à jour 2.8.0 disponible");
        File.WriteAllText(Path.Combine(dir, "version.json"), "{ pas du json");
        UiDriver.Run(check.PerformClick, UiDriver.Answer("OK", "version.json est invalide"));
    }

    [Fact]
    public void BackupWritesACopyThatOpensAsASqliteBase()
    {
        TestEnv.Client("Sauvé");
        var dest = Path.Combine(TestEnv.Dir, "copie.db");
        // The copy must open through a separate SqliteConnection and contain the client added just
        // before.
        Db.Backup(dest);
        using var c = new Microsoft.Data.Sqlite.SqliteConnection("Data Source=" + dest);
        c.Open();
        using var cmd = c.CreateCommand(); cmd.CommandText = "SELECT Nom FROM Client";
        Assert.Equal("Sauvé", cmd.ExecuteScalar());
        // The automatic backup uses the same dated file name as the one written when quitting.
        BackupService.Auto(false);
        Assert.Contains(Directory.GetFiles(BackupService.Dir), f => Path.GetFileName(f) == $"auto_{DateTime.Now:yyyyMMdd}.db");
    }

    [Fact]
    public void LanguageChoiceIsSavedForTheNextStartWhichComesUpInArabic()
    {
        // Setting the language stores it. Settings.Load and Lang.Init then replay what the next
        // start reads.
        Lang.Set("ar");
        Settings.Load();
        Lang.Init();
        try
        {
            Assert.True(Lang.RTL);
            Session.User = Role("Agent");
            using var f = new FrmMain();
            f.Show();
            Assert.Equal(RightToLeft.Yes, f.RightToLeft);
            // The first menu item must equal the translated "Fichier" and differ from the French
            // text, which proves the translation was applied rather than falling back.
            Assert.Equal(Lang.T("Fichier"), f.MainMenuStrip!.Items[0].Text);
            Assert.NotEqual("Fichier", f.MainMenuStrip.Items[0].Text);
            Assert.Contains(UiDriver.All(f).OfType<Label>(), l => l.Text == "لوحة القيادة" || l.Text.Contains("الأسطول"));
            using var aide = new FrmAide();
            aide.Show();
            Assert.Contains(UiDriver.All(aide).OfType<RichTextBox>(), r => r.Text.Contains("تجربة مجانية") || r.Text.Contains("سجّلوا الدخول"));
            using var page = new ClientsPage();
            using var host = UiDriver.Host(page);
            // The button is found by its translated text, since the page is built in Arabic.
            UiDriver.Click(page, Lang.T("Ajouter"), d =>   // family name (Nom) first, then given name (Prénom)
            {
                Assert.Equal(new[] { "اللقب", "الاسم" }, UiDriver.All(d).OfType<Label>().Select(l => l.Text).Where(t => t == "اللقب" || t == "الاسم"));
                d.BeginInvoke(new Action(d.Close));
            });
        }
        finally { Lang.Set("fr"); Lang.Init(); }
    }
}
