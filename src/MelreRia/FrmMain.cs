/*
 * Builds the main window of the rental application. A side navigation bar and a top menu strip are
 * both generated from one list of entries, filtered by the current user's role, and both call Open
 * to replace the page shown in the fill panel. Before each page change, Open rechecks the license,
 * then highlights the matching side bar item and group header, disposes the previous page and
 * creates a new one through the entry's factory. Side bar groups work as an accordion, and FitNav
 * keeps every item as wide as the bar. On first display the form forces a change of the default
 * password, warns about a trial that is ending and starts a silent update check; it closes with
 * Retry for logout or user change and Cancel for quitting.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Text.Json;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace MelreRia;

/// <summary>
/// Fenêtre principale : barre latérale moderne + menu classique. En arabe : tout est inversé (RTL).
/// </summary>
public class FrmMain : LForm
{
    /// <summary>
    /// Holds at most one page at a time; Open removes and disposes the previous page before adding
    /// the next.
    /// </summary>
    private readonly Panel _host = new() { Dock = DockStyle.Fill };
    /// <summary>
    /// Every side bar item and group header, so Open can clear all Active and Marked flags before
    /// highlighting the new selection.
    /// </summary>
    private readonly List<NavItem> _navBtns = new();
    /// <summary>
    /// Maps each visible entry to its side bar item, so Open can find the button to mark as active.
    /// </summary>
    private readonly Dictionary<Entry, NavItem> _btnOf = new();
    /// <summary>
    /// Keyed by group name, but only groups with two or more visible entries get a header and
    /// appear here; a single-entry group is a flat item, so Open finds no header to mark for it.
    /// </summary>
    private readonly Dictionary<string, Grp> _grp = new();
    /// <summary>
    /// Stays null until the constructor assigns it; FitNav returns early while it is null.
    /// </summary>
    private FlowLayoutPanel? _nav;
    private readonly MenuStrip _menu = new();
    /// <summary>
    /// Both menu items are created in BuildMenu; RefreshLicense and AfficherMaj return early while
    /// they are still null.
    /// </summary>
    private ToolStripMenuItem? _licItem;
    private ToolStripMenuItem? _majItem;
    private readonly ToolStripStatusLabel _stClock = new() { ForeColor = Color.Gray };
    /// <summary>
    /// The clock shows minutes only, so a 30 000 ms tick keeps it at most 30 seconds behind.
    /// </summary>
    private readonly System.Windows.Forms.Timer _clock = new() { Interval = 30_000 };
    private PageBase? _page;

    /// <summary>Un élément de menu. Group=null → directement dans la barre latérale.</summary>
    private sealed class Entry
    {
        /// <summary>
        /// Null places the entry at top level in both the side bar and the menu; any other value is
        /// shown only if it is one of the GroupOrder names, because both builders only iterate
        /// GroupOrder.
        /// </summary>
        public string? Group;
        public string Text = null!, Icon = null!;
        /// <summary>
        /// The entry is visible only when this array contains Session.User.Role as an exact string.
        /// </summary>
        public string[] Roles = null!;
        /// <summary>
        /// Invoked on every Open, so each navigation gets a fresh page instance.
        /// </summary>
        public Func<PageBase> Factory = null!;
    }

    private static Entry E(string? group, string text, string icon, string[] roles, Func<PageBase> f) =>
        new() { Group = group, Text = text, Icon = icon, Roles = roles, Factory = f };

    public FrmMain()
    {
        Text = "MelreRia - Location de voitures";
        MinimumSize = new Size(1100, 650);
        Size = new Size(1320, 780);
        StartPosition = FormStartPosition.CenterScreen;
        WindowState = FormWindowState.Maximized;
        Font = Ui.F;
        BackColor = Ui.Bg;

        // ----- Barre latérale -----
        var side = new Panel { Dock = DockStyle.Left, Width = 231, BackColor = Ui.Line,
            Padding = Lang.RTL ? new Padding(1, 0, 0, 0) : new Padding(0, 0, 1, 0) };  // la ligne de séparation côté joint

        // Added to the side panel first, so it fills whatever height is left after the brand panel
        // and the footer are docked.
        var nav = new FlowLayoutPanel
        {
            Dock = DockStyle.Fill, FlowDirection = FlowDirection.TopDown, WrapContents = false,
            AutoScroll = true, BackColor = Color.White, Padding = new Padding(0)
        };
        _nav = nav;
        // When the nav panel's client width changes, for example when a scrollbar appears, FitNav
        // stretches the items to the new width.
        nav.ClientSizeChanged += (_, _) => FitNav();
        // Height 130 fits the 48 px user strip plus the two 32 px buttons placed at Top 52 and 90,
        // whose bottom edge is at 122.
        var footer = new Panel { Dock = DockStyle.Bottom, Height = 130, BackColor = Color.White };

        // Created once and captured by the Paint handlers, so each repaint reuses them.
        var fBrand = new Font("Segoe UI", 15f, FontStyle.Bold);
        var fSmall = new Font("Segoe UI", 8.5f);
        var fName = new Font("Segoe UI", 9.5f, FontStyle.Bold);
        var tf = TextFormatFlags.EndEllipsis | TextFormatFlags.NoPadding;

        var brand = new Panel { Dock = DockStyle.Top, Height = 84, BackColor = Color.White };
        brand.Paint += (_, e) =>
        {
            var g = e.Graphics;
            g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
            // When BrandLogo.Draw returns false, the brand name is drawn as centred text instead;
            // the logo area is inset 16 px left and right and 10 px top and bottom.
            if (!BrandLogo.Draw(g, new Rectangle(16, 10, brand.Width - 32, brand.Height - 20)))
                TextRenderer.DrawText(g, "MelreRia", fBrand, new Rectangle(0, 0, brand.Width, brand.Height),
                    Ui.Slate, TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding);
        };

        var usr = new Panel { Dock = DockStyle.Top, Height = 48, BackColor = Color.White };
        usr.Paint += (_, e) =>
        {
            var g = e.Graphics;
            g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
            bool rtl = Lang.RTL;
            int W = usr.Width;
            // In RTL the text flags are right-aligned and right-to-left, so the ellipsis falls at
            // the mirrored end.
            var flags = rtl ? tf | TextFormatFlags.Right | TextFormatFlags.RightToLeft : tf;
            using (var br = new SolidBrush(Ui.PrimarySoft))
                g.FillEllipse(br, rtl ? W - 46 : 14, 8, 32, 32);
            var nm = (Session.User.Nom ?? "?").Trim();
            // The avatar is a 32 px circle 14 px from the leading edge; in RTL x = W - 46, so it
            // ends at W - 14. It shows the first letter of the trimmed name in upper case, or "?"
            // when the name is null or blank.
            TextRenderer.DrawText(g, nm.Length > 0 ? nm[..1].ToUpper() : "?", fName, new Rectangle(rtl ? W - 46 : 14, 8, 32, 32),
                Ui.Primary, TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding);
            // Texte à 165 px du bord OPPOSÉ au coin supérieur : pour que « ...» tombe pile dans
            // la colonne de « Mon mot de passe » / « Déconnexion » (qui commencent à Left=12,Width=206 → bord opposé à 218).
            TextRenderer.DrawText(g, nm, fName, new Rectangle(rtl ? W - 54 - 165 : 54, 7, 165, 18), Ui.Slate, flags);
            // The role is passed through Lang.T for display here, while the status bar below shows
            // the raw role string.
            TextRenderer.DrawText(g, Lang.T(Session.User.Role), fSmall, new Rectangle(rtl ? W - 54 - 165 : 54, 25, 165, 16), Ui.Muted, flags);
        };

        // Both buttons start at Left 12 with width 206, so they end at 218, which the name and
        // role text above align with.
        var bPass = Ui.Btn("Mon mot de passe", ChangerMotDePasse, Color.FromArgb(71, 85, 105), 206);
        bPass.Left = 12; bPass.Top = 52; bPass.Height = 32;
        // Retry tells whoever opened this form that the user logged out, unlike Quit, which uses
        // Cancel.
        var bLogout = Ui.Btn("Déconnexion", () => { DialogResult = DialogResult.Retry; Close(); }, Ui.Danger, 206);
        bLogout.Left = 12; bLogout.Top = 90; bLogout.Height = 32;
        bLogout.FillColor = Color.FromArgb(254, 242, 242); bLogout.ForeColor = Ui.Danger; bLogout.HoverState.FillColor = Color.FromArgb(254, 226, 226);

        footer.Controls.Add(bPass); footer.Controls.Add(bLogout); footer.Controls.Add(usr);
        // Docking follows the reverse of add order, so the brand docks at the top, the footer at
        // the bottom, and nav, added first, fills the rest.
        side.Controls.Add(nav); side.Controls.Add(footer); side.Controls.Add(brand);

        // The host is added before the side bar so that the side bar docks first and the fill
        // panel takes the remaining width.
        Controls.Add(_host);
        Controls.Add(side);   // latéral d'abord (DockStyle.Left)

        var status = new StatusStrip { SizingGrip = false };
        status.BackColor = Color.White;
        status.Items.Add(new ToolStripStatusLabel($"Connecté : {Session.User.Nom} ({Session.User.Role})") { ForeColor = Color.Gray });
        status.Items.Add(new ToolStripStatusLabel { Spring = true });
        status.Items.Add(new ToolStripStatusLabel($"MelreRia v{UpdateService.VersionLocale}  |  ZENTATIX") { ForeColor = Color.Gray });
        status.Items.Add(_stClock);   // date + heure, mise à jour toutes les 30 s
        _clock.Tick += (_, _) => TickClock();
        _clock.Start();
        // Called once right away so the label is not empty during the first 30 seconds.
        TickClock();
        // Stops and releases the timer so it no longer ticks after the form closes.
        FormClosed += (_, _) => _clock.Dispose();
        Controls.Add(status);
        Controls.Add(_menu);                   // menu d'abord (DockStyle.Top)

        // ----- Entrées : menu + barre latérale depuis UNE SEULE source -----
        string[] TOUS = { "Admin", "Agent", "Comptable" };
        // An Agent sees the dashboard plus Location and Flotte (10 entries), a Comptable sees the
        // dashboard plus Finance (4), and an Admin sees all 14.
        string[] AGENT = { "Admin", "Agent" };
        string[] FIN = { "Admin", "Comptable" };
        string[] DIR = { "Admin" };
        // This single list feeds both the side bar and the menu. List order sets the order within
        // a group; GroupOrder sets the order of the groups.
        var entries = new List<Entry>
        {
            E(null, "Tableau de bord", "dashboard", TOUS, () => new DashboardPage()),
            E("Location", "Planning", "planning", AGENT, () => new PlanningPage()),
            E("Location", "Réservations", "booking", AGENT, () => new ReservationsPage()),
            E("Location", "Contrats", "contract", AGENT, () => new ContratsPage()),
            E("Location", "Clients", "user", AGENT, () => new ClientsPage()),
            E("Location", "Rappels", "bell", AGENT, () => new RappelsPage()),
            E("Flotte", "Véhicules", "car", AGENT, () => new VehiculesPage()),
            E("Flotte", "Maintenance", "wrench", AGENT, () => new MaintenancePage()),
            E("Flotte", "Infractions", "warning", AGENT, () => new InfractionsPage()),
            E("Flotte", "Alertes", "alert", AGENT, () => new AlertesPage()),
            E("Finance", "Paiements", "card", FIN, () => new PaiementsPage()),
            E("Finance", "Factures", "receipt", FIN, () => new FacturesPage()),
            E("Finance", "Rapports", "chart", FIN, () => new RapportsPage()),
            E("Administration", "Paramètres", "gear", DIR, () => new ParametresPage()),
        };
        var visible = entries.Where(e => e.Roles.Contains(Session.User.Role)).ToList();
        // Kept so that Navigate can look entries up by their text later.
        _visible = visible;

        BuildNav(nav, visible);
        BuildMenu(visible);
        RefreshLicense();
        // The first visible entry is the dashboard for all three roles; a role matching no entry
        // opens no page.
        if (visible.Count > 0) Open(visible[0]);

        // Runs after the window is visible, so the dialogs below appear over the main form.
        Shown += (_, _) =>
        {
            // Detects the default credentials by verifying the literal password against the
            // session user's stored hash.
            if (Session.User.Login == "admin" && Security.Verify("admin", Session.User.MotDePasseHash))
            {
                // Le compte créé au premier lancement (admin / admin) doit changer de mot de passe avant de continuer.
                Ui.Warn("Vous utilisez le mot de passe par défaut.\nChangez-le pour continuer.");
                ChangerMotDePasse();
                // If the hash still matches after the dialog, for example because it was
                // cancelled, the form closes with Retry and the remaining startup steps are
                // skipped.
                if (Security.Verify("admin", Session.User.MotDePasseHash)) { DialogResult = DialogResult.Retry; Close(); return; }
            }
            // The reminder appears only in trial mode with three days or fewer left; DaysLeft 3
            // shows it, DaysLeft 4 does not.
            if (LicenseService.State == LicState.Trial && LicenseService.DaysLeft <= 3)
                Ui.Info($"{LicenseService.StatusText}.\nActivez MelreRia via le menu Licence.");
            // Async void: it starts the check and returns immediately, and its own try/catch
            // absorbs failures.
            VerifierMajAuto();
        };
    }

    private NavItem MakeItem(Entry e, int indent, Color back)
    {
        // Sub-items are 34 px high and indented; top-level items are 40 px. Each item is
        // registered in both _navBtns and _btnOf.
        var b = new NavItem(e.Text, e.Icon, indent > 0 ? 34 : 40, indent, false) { Back = back };
        b.Click += (_, _) => Open(e);
        _navBtns.Add(b);
        _btnOf[e] = b;
        return b;
    }

    private void BuildNav(FlowLayoutPanel nav, List<Entry> visible)
    {
        // Éléments au premier niveau (ex. Tableau de bord)
        foreach (var e in visible.Where(x => x.Group == null))
            nav.Controls.Add(MakeItem(e, 0, Color.White));
 
        // Groupes dépliables
        foreach (var g in GroupOrder)
        {
            // Membership is decided by the group name string alone.
            var items = visible.Where(x => x.Group == g).ToList();
            if (items.Count == 0) continue;
 
            if (items.Count == 1)                       // un seul élément → pas de sous-menu
            {
                nav.Controls.Add(MakeItem(items[0], 0, Color.White));
                continue;
            }
 
            // The last argument marks this item as a group header; its icon comes from GroupIcon,
            // which must have a key for every GroupOrder name.
            var header = new NavItem(g, GroupIcon[g], 40, 0, true);
 
            // Starts hidden, so every group is collapsed until a header click or Open expands it.
            var sub = new FlowLayoutPanel
            {
            FlowDirection = FlowDirection.TopDown,
            WrapContents = false,
            AutoSize = true,                            // hauteur exacte de son contenu
            AutoSizeMode = AutoSizeMode.GrowAndShrink,
            Margin = Padding.Empty,
            Padding = Padding.Empty,
            BackColor = SubBg,
            Visible = false
        };
            foreach (var e in items)
                sub.Controls.Add(MakeItem(e, 14, SubBg));
 
            var grp = new Grp { Header = header, Panel = sub };
            header.Click += (_, _) => ToggleGroup(grp);
 
            _grp[g] = grp;
            _navBtns.Add(header);
            // The header is added immediately before its panel, so the top-down flow shows the
            // sub-items directly under it.
            nav.Controls.Add(header);
            nav.Controls.Add(sub);
        }
 
        // If nav has no width yet, FitNav does nothing and the ClientSizeChanged handler sizes the
        // items once layout gives it a width.
        FitNav();
    }

    private void SetGroup(Grp g, bool open)
    {
        // Keeps the stored flag, the panel visibility and the header's arrow state in step.
        g.Open = open;
        g.Panel.Visible = open;
        g.Header.Expanded = open;
    }

    private void ToggleGroup(Grp g)
    {
        // The new state is read before all groups are closed, because SetGroup(x, false) resets
        // g.Open: an open group ends up closed, and a closed one ends up as the only open group.
        bool open = !g.Open;
        foreach (var x in _grp.Values) SetGroup(x, false);
        SetGroup(g, open);
        FitNav();
    }

    /// <summary>
    /// Sets top-level controls and the items inside each sub panel to the nav client width; the
    /// auto-sized sub panels then fit their content.
    /// </summary>
    private void FitNav()
    {
        if (_nav == null) return;
        var W = _nav.ClientSize.Width;
        // A zero width occurs before the first layout or when minimized; resizing to it would
        // collapse every item.
        if (W <= 0) return;
        foreach (Control c in _nav.Controls)
        {
            c.Width = W;
            if (c is FlowLayoutPanel p)
                foreach (Control q in p.Controls) q.Width = W;
        }
    }

    /// Bascule FR / العربية via menu ; proposition de redémarrage.
    private void ChangerLangue(string code)
    {
        // Picking the language that is already active does nothing.
        if (code == (Lang.IsAr ? "ar" : "fr")) return;
        // The prompt is bilingual because the current language may be either one; declining leaves
        // the language unchanged.
        if (!Ui.Ask("Redémarrer MelreRia pour appliquer la langue ?\nإعادة تشغيل MelreRia لتطبيق اللغة؟")) return;
        Lang.SetAndRestart(code);
    }

    private void TickClock()
    {
        // Day and month names follow Lang.Culture. The first character is upper-cased because
        // French day names are lowercase, and the three leading spaces separate the clock from the
        // version label.
        var s = DateTime.Now.ToString("dddd d MMMM yyyy  HH:mm", Lang.Culture);
        _stClock.Text = "   " + char.ToUpper(s[0]) + s[1..];
    }

    private static ToolStripMenuItem Top(string text) =>
        new(text) { ForeColor = Ui.Slate, Padding = new Padding(10, 6, 10, 6) };

    private static ToolStripMenuItem Item(string text, Action a)
    {
        // Wraps the Action in a click handler so that call sites pass plain method groups.
        var m = new ToolStripMenuItem(text, null, (_, _) => a());
        m.Padding = new Padding(2, 5, 2, 5);
        return m;
    }

    private void BuildMenu(List<Entry> visible)
    {
        // Barre blanche partagée avec la barre latérale (+ rendu des textes sur fond propre).
        _menu.Dock = DockStyle.Top;
        _menu.Font = new Font("Segoe UI", 10f);
        _menu.BackColor = Color.White;
        _menu.ForeColor = Ui.Slate;
        _menu.GripStyle = ToolStripGripStyle.Hidden;
        _menu.Padding = new Padding(8, 3, 8, 3);
        // The custom renderer draws the menu on the same white background as the side bar.
        _menu.Renderer = new MenuRenderer();

        // Fichier
        var fichier = Top("Fichier");
        // Backup commands are built only for the Admin role.
        if (Session.User.Role == "Admin")
        {
            fichier.DropDownItems.Add(Item("Sauvegarder la base…", Sauvegarder));
            fichier.DropDownItems.Add(Item("Ouvrir le dossier des sauvegardes automatiques", () =>
            {
                try
                {
                    // Creates the folder first so the shell has something to open; on any failure
                    // the path is shown instead.
                    Directory.CreateDirectory(BackupService.Dir);
                    Process.Start(new ProcessStartInfo(BackupService.Dir) { UseShellExecute = true });
                }
                catch { Ui.Warn("Dossier : " + BackupService.Dir); }
            }));
        }
        fichier.DropDownItems.Add(Item("Changer mon mot de passe…", ChangerMotDePasse));
        var langMenu = new ToolStripMenuItem("Langue") { Padding = new Padding(4, 6, 4, 6) };
        langMenu.DropDownItems.Add(Item("Français", () => ChangerLangue("fr")));
        langMenu.DropDownItems.Add(Item("العربية", () => ChangerLangue("ar")));
        fichier.DropDownItems.Add(langMenu);
        fichier.DropDownItems.Add(new ToolStripSeparator());
        fichier.DropDownItems.Add(Item("Changer d'utilisateur", () => { DialogResult = DialogResult.Retry; Close(); }));
        fichier.DropDownItems.Add(Item("Quitter", () => { DialogResult = DialogResult.Cancel; Close(); }));
        _menu.Items.Add(fichier);

        // Menus par groupe (Location / Flotte / Finance / Administration)
        foreach (var e in visible.Where(x => x.Group == null))     // Tableau de bord : élément de 1er niveau
        {
            var item = Top(e.Text);
            item.Click += (_, _) => Open(e);
            _menu.Items.Add(item);
        }
        // Unlike the side bar, a group with a single entry still gets a dropdown, for example
        // Administration holding only Paramètres for an Admin.
        foreach (var g in GroupOrder)
        {
            var items = visible.Where(x => x.Group == g).ToList();
            if (items.Count == 0) continue;
            var top = Top(g);
            foreach (var e in items)
                top.DropDownItems.Add(Item(e.Text, () => Open(e)));
            _menu.Items.Add(top);
        }

        // Licence
        var mLic = Top("Licence");
        mLic.DropDownItems.Add(Item("Activer / prolonger la licence…", AfficherLicence));
        mLic.DropDownItems.Add(Item("Copier l'identifiant de l'ordinateur", () =>
        {
            // Clipboard access can throw, for example when another process holds the clipboard, so
            // the failure is reported instead of propagating.
            try { Clipboard.SetText(LicenseService.MachineIdDisplay); Ui.Info("Identifiant copié :\n" + LicenseService.MachineIdDisplay); }
            catch { Ui.Warn("Impossible d'accéder au presse-papiers."); }
        }));
        _menu.Items.Add(mLic);

        // Aide
        var aide = Top("Aide");
        var itemAide = Item("Guide d'utilisation", AfficherAide);
        itemAide.ShortcutKeys = Keys.F1;                  // touche F1 = guide
        aide.DropDownItems.Add(itemAide);
        aide.DropDownItems.Add(Item("Site ZENTATIX (zentatix.example)", () =>
        {
            // Opens the publisher's site through the shell; if that fails, the address is shown so
            // the user can type it.
            try { Process.Start(new ProcessStartInfo("https://zentatix.example") { UseShellExecute = true }); }
            catch { Ui.Warn("Impossible d'ouvrir le navigateur.\nAdresse : https://zentatix.example"); }
        }));
        aide.DropDownItems.Add(Item("Rechercher les mises à jour…", VerifierMajManuel));
        aide.DropDownItems.Add(new ToolStripSeparator());
        aide.DropDownItems.Add(Item("À propos de MelreRia", () => Ui.Info($"MelreRia v{UpdateService.VersionLocale}\nGestion d'agence de location de voitures\n\nÉditeur : ZENTATIX — zentatix.example\n" + LicenseService.StatusText)));
        _menu.Items.Add(aide);

        // Mise à jour dispo (invisible tant qu'aucune)
        _majItem = Top("");
        _majItem.Alignment = ToolStripItemAlignment.Right;
        _majItem.Visible = false;
        _majItem.ForeColor = Color.FromArgb(234, 88, 12);
        // Reads UpdateService.Disponible at click time instead of capturing the info from the
        // check.
        _majItem.Click += (_, _) => { if (UpdateService.Disponible != null) OuvrirMaj(UpdateService.Disponible); };
        _menu.Items.Add(_majItem);

        // Right-aligned license status; RefreshLicense sets its text and colour.
        _licItem = Top("");
        _licItem.Alignment = ToolStripItemAlignment.Right;
        _licItem.Click += (_, _) => AfficherLicence();
        _menu.Items.Add(_licItem);

        MainMenuStrip = _menu;
    }

    private void AfficherMaj(UpdateInfo? i)
    {
        // It can run after an await, when the form may already be closed, so a disposed form is
        // left alone.
        if (_majItem == null || IsDisposed) return;
        // Null hides the banner; a non-null result shows it with the version number.
        _majItem.Visible = i != null;
        if (i != null) _majItem.Text = "Mise à jour " + i.Version + " disponible";
    }

    /// <summary>Vérification silencieuse à l'ouverture : n'affiche qu'un bandeau discret.</summary>
    private async void VerifierMajAuto()
    {
        // Any failure is swallowed, so a background check never interrupts the user.
        try { AfficherMaj(await UpdateService.VerifierAsync()); }
        catch { /* hors-ligne / dépôt vide : silence (pas d'erreur en fond) */ }
    }

    /// <summary>Vérification manuelle (menu Aide) : donne un retour, avec la cause exacte si elle échoue.</summary>
    private async void VerifierMajManuel()
    {
        try
        {
            // The manual check also refreshes the banner, then either confirms that the app is up
            // to date or opens the update dialog.
            var i = await UpdateService.VerifierAsync();
            AfficherMaj(i);
            if (i == null) Ui.Info($"MelreRia est à jour (version {UpdateService.VersionLocale}).");
            else OuvrirMaj(i);
        }
        catch (Exception ex)
        {
            Ui.Warn("Impossible de vérifier les mises à jour.\n" + MessageMaj(ex));
        }
    }

    /// <summary>
    /// The first matching arm wins: a 404 gets its own text, then any other code found in the
    /// message, then unreachable server, then timeout. CodeHttp takes the first standalone
    /// three-digit number from 100 to 599 in the message, so a message containing 503 gives "code
    /// 503".
    /// </summary>
    private static string MessageMaj(Exception ex) => ex switch
    {
        HttpRequestException e when CodeHttp(e) == 404 =>
            "Le fichier version.json est introuvable sur zentatix.example/melreria/ " +
            "(aucune version n'y a encore été publiée).",
        HttpRequestException e when CodeHttp(e) != null =>
            $"Le serveur a répondu avec le code {CodeHttp(e)}.",
        HttpRequestException =>
            "Serveur injoignable : vérifiez la connexion Internet.",
        TaskCanceledException =>
            "Le serveur ne répond pas (délai dépassé).",
        JsonException or KeyNotFoundException or InvalidOperationException =>
            "Le fichier version.json est invalide : " + ex.Message,
        _ => ex.Message
    };

    // net48 : le code HTTP n'est connu que par le message (« … 404 (Not Found) »).
    private static int? CodeHttp(HttpRequestException e) =>
        System.Text.RegularExpressions.Regex.Match(e.Message, @"\b([1-5]\d\d)\b") is { Success: true } m ? int.Parse(m.Value) : null;

    private void OuvrirMaj(UpdateInfo i)
    {
        using var f = new FrmUpdate(i);
        // The second comment in this file covers the reason for quitting; Cancel marks a plain
        // exit rather than a logout.
        if (f.ShowDialog(this) == DialogResult.OK)      // mise à jour lancée → on quitte pour laisser l'installeur remplacer les fichiers
        {
            DialogResult = DialogResult.Cancel;
            Close();
        }
    }

    private void RefreshLicense()
    {
        if (_licItem == null) return;
        _licItem.Text = LicenseService.StatusText;
        // Activated shows in the success colour, Trial in orange, and any other state in the
        // danger colour.
        _licItem.ForeColor = LicenseService.State switch
        {
            LicState.Activated => Ui.Success,
            LicState.Trial => Color.FromArgb(234, 88, 12),
            _ => Ui.Danger
        };
    }

    private void AfficherAide()
    {
        using var f = new FrmAide();
        f.ShowDialog(this);
    }

    private void AfficherLicence()
    {
        using var f = new FrmLicense(false);
        f.ShowDialog(this);
        // Refreshes the status item because the dialog may have activated or extended the license.
        RefreshLicense();
    }

    /// <summary>Ré-contrôle silencieux ; si expirée, écran de licence forcé (Cancel = quitter).</summary>
    private bool LicenceOk()
    {
        // The fast path: if the recheck passes, only the status item is refreshed.
        if (LicenseService.Recheck()) { RefreshLicense(); return true; }
        using (var f = new FrmLicense(obligatoire: true)) f.ShowDialog(this);
        RefreshLicense();
        // After the mandatory dialog, the license's validity decides whether to continue;
        // otherwise the form closes with Cancel and the caller skips the page change.
        if (LicenseService.IsValid) return true;
        DialogResult = DialogResult.Cancel;
        Close();
        return false;
    }

    private void Open(Entry e)
    {
        if (!LicenceOk()) return;   // garde-fou : un clic ne passe jamais sur une page expirée
        // Clears every highlight first, so only the newly opened entry and its group header end up
        // marked.
        foreach (var b in _navBtns) { b.Active = false; b.Marked = false; }
        if (_btnOf.TryGetValue(e, out var cur)) cur.Active = true;
        // Only groups with a header are in _grp. Opening an entry inside a collapsed group expands
        // it through ToggleGroup, which also collapses the other groups.
        if (e.Group != null && _grp.TryGetValue(e.Group, out var g))
        {
            g.Header.Marked = true;
            if (!g.Open) ToggleGroup(g);
        }
        // The old page is disposed before the new one is created, so only one page instance exists
        // at a time.
        if (_page != null) { _host.Controls.Remove(_page); _page.Dispose(); }
        _page = e.Factory();
        // Each new dashboard gets its own Go handler, so its buttons can navigate through
        // Navigate.
        if (_page is DashboardPage d) d.Go += Navigate;
        _host.Controls.Add(_page);
    }

    private List<Entry> _visible = new();

    /// <summary>Ouvre la page correspondant au nom du bouton (utilisé par le Tableau de bord).</summary>
    private void Navigate(string name)
    {
        // Matches on the displayed text among the entries visible to this role; an unknown or
        // hidden name is ignored.
        var e = _visible.FirstOrDefault(x => x.Text == name);
        if (e != null) Open(e);
    }

    private void Sauvegarder()
    {
        using var sfd = new SaveFileDialog
        {
            Filter = "Base SQLite (*.db)|*.db",
            FileName = $"melreria_{DateTime.Today:yyyyMMdd}.db"
        };
        if (sfd.ShowDialog() != DialogResult.OK) return;
        // Any exception from Db.Backup is shown with its message, and the success message is
        // skipped.
        try { Db.Backup(sfd.FileName); Ui.Info("Sauvegarde effectuée."); }
        catch (Exception ex) { Ui.Warn("Échec de la sauvegarde : " + ex.Message); }
    }

    private void ChangerMotDePasse()
    {
        var fields = new List<Field>
        {
            new("old", "Mot de passe actuel", FT.Password, "", Required: true),
            new("new", "Nouveau mot de passe", FT.Password, "", Required: true),
            new("conf", "Confirmer", FT.Password, "", Required: true)
        };
        using var dlg = new EditDialog("Changer mon mot de passe", fields, "Enregistrer")
        {
            Save = d =>
            {
                // Reloads the user from the database so the check uses the stored hash rather than
                // the session copy.
                var u = Db.One<Utilisateur>("SELECT * FROM Utilisateur WHERE Id=@id", new { id = Session.User.Id })!;
                // Each failed check throws before the UPDATE, so nothing is written unless the
                // current password, the minimum length of 4 characters and the confirmation all
                // pass.
                if (!Security.Verify(d.S("old"), u.MotDePasseHash)) throw new InvalidOperationException("Mot de passe actuel incorrect.");
                if (d.S("new").Length < 4) throw new InvalidOperationException("Mot de passe trop court (4 caractères minimum).");
                if (d.S("new") != d.S("conf")) throw new InvalidOperationException("La confirmation ne correspond pas.");
                Db.Exec("UPDATE Utilisateur SET MotDePasseHash=@h WHERE Id=@id", new { h = Security.Hash(d.S("new")), id = u.Id });
                // The session hash is re-read after the update, so the startup check in Shown sees
                // the new password and lets the user continue.
                Session.User.MotDePasseHash = Db.Scalar<string>("SELECT MotDePasseHash FROM Utilisateur WHERE Id=@id", new { id = u.Id })!;
            }
        };
        if (dlg.ShowDialog() == DialogResult.OK) Ui.Info("Mot de passe modifié.");
    }

    // ---------- Groupes de la barre latérale ----------
    private sealed class Grp { public NavItem Header = null!; public FlowLayoutPanel Panel = null!; public bool Open; }

    /// <summary>
    /// Sets the order of groups in both the side bar and the menu, and the only group names that
    /// are ever shown.
    /// </summary>
    private static readonly string[] GroupOrder = { "Location", "Flotte", "Finance", "Administration" };
    private static readonly Dictionary<string, string> GroupIcon = new()
    {
        ["Location"] = "key", ["Flotte"] = "garage", ["Finance"] = "coins", ["Administration"] = "gear"
    };
    private static readonly Color SubBg = Color.White;
}
