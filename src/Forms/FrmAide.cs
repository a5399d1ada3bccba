/*
 * Shows the built-in help as a two-pane window: a searchable list of sections on the left and the
 * selected section's formatted text on the right. Every section lives in the static Rubriques
 * table, and its title is also the key into Ico and AideAr.Corps. Typing in the search box calls
 * Filter. Filter rebuilds the list and the _idx map from list positions to table rows, then
 * reselects a row, which fires ShowSelected. ShowSelected updates the header fields read by the
 * header's Paint handler and calls Render. Render turns plain lines into rich text through Put and
 * ParaFormat, which always write at the end of the box.
 */
using System.Drawing.Drawing2D;
using System.Globalization;
using System.Text.RegularExpressions;
using Guna.UI2.WinForms;

namespace MelreRia;

/// <summary>Guide d'utilisation embarqué : sommaire à gauche (recherche), étapes à droite.</summary>
public class FrmAide : LForm
{
    readonly ListBox _list = new();
    readonly RichTextBox _body = new();
    readonly Label _title = new(), _sub = new();
    readonly Panel _header = new();
    /// <summary>
    /// Same length and order as _list.Items after each Filter. Entry n is the Rubriques row shown
    /// at list position n. DrawRubrique, Step and ShowSelected all go through it.
    /// </summary>
    readonly List<int> _idx = new(); // index dans Rubriques visibles
    /// <summary>
    /// Read by the header Paint handler each time _header is invalidated, so anything that changes
    /// it must also call _header.Invalidate().
    /// </summary>
    string _curIcon = "dashboard";

    /// <summary>
    /// Each Titre is a lookup key in Ico and AideAr.Corps, so renaming a section means renaming
    /// those keys too. In Contenu, lines are separated by '\n'. A leading "N. " makes a numbered
    /// step, text before " : " becomes a bold lead-in, and «…» marks a highlighted quote (see
    /// Render).
    /// </summary>
    static readonly (string Titre, string Contenu)[] Rubriques =
    {
        ("Prise en main",
         "1. Connectez-vous (admin / admin au premier lancement) puis changez le mot de passe : Fichier > Changer mon mot de passe.\n" +
         "2. Paramètres > Infos agence : nom, NIF, RC, NIS, TVA, tolérance de retard, conditions du contrat.\n" +
         "3. Ajoutez vos véhicules, puis vos clients.\n\n" +
         "Rôles : Admin (tout) | Agent (véhicules, clients, réservations, contrats, maintenance, infractions) | Comptable (paiements, factures, rapports)."),

        ("Véhicules",
         "Chaque véhicule est une carte (photo, logo de marque, statut, plaque, kilométrage, tarif/jour, caution).\n" +
         "Clic = sélection, double-clic = modifier. Boutons « Photo » et « Logo marque » pour personnaliser.\n" +
         "76 marques sont intégrées ; le champ Marque propose la saisie semi-automatique."),

        ("Fiche client et documents",
         "Clients > « Documents » : scans du permis (recto/verso), de la pièce d'identité, du passeport. Ajout depuis un fichier (JPG, PNG, PDF, 8 Mo max) ou « Coller une image » (capture, WhatsApp Web, scanner).\n" +
         "La liste des clients affiche la validité du permis (Valide / Expire bientôt / Expiré) et le nombre de scans.\n" +
         "Un permis expiré, ou qui expire avant la fin de la location, bloque la réservation et le contrat ; la liste déroulante signale « ⚠ EXPIRÉ ».\n" +
         "Paramètres > Infos agence : case « Exiger le scan du permis » pour interdire un contrat ou une réservation sans scan.\n" +
         "Les scans sont dans la base : ils sont inclus dans les sauvegardes."),

        ("Planning",
         "Diagramme par véhicule : contrats, retards, réservations, maintenance.\n" +
         "Double-clic sur un contrat = état des lieux ; sur une réservation = conversion en contrat ; sur une case libre = nouveau contrat pré-rempli."),

        ("Réservation > Contrat",
         "1. Réservation : acompte éventuel, non facturé.\n" +
         "2. Contrat : acompte + caution encaissés à l'ouverture (la caution est hors facture).\n" +
         "3. Retour / clôture : fige le montant final (jours + retard + frais). Statut « À solder ».\n" +
         "Statuts : EnCours > À solder > Soldé - à facturer > Facturé."),

        ("Modifier un contrat",
         "Contrats > « Modifier » (ou double-clic sur la ligne).\n" +
         "Contrat en cours : client, dates, véhicule (seuls les véhicules libres sont proposés), km et carburant au départ, tarif/jour, remise, frais, caution (tant qu'elle n'est pas encaissée), conducteur secondaire, état au départ.\n" +
         "Contrat clôturé non facturé : remise, frais, km, carburant et état au retour.\n" +
         "Impossible si une facture est émise (émettez d'abord un avoir) ou si le contrat est annulé. Le nouveau total ne peut pas être inférieur au montant déjà payé."),

        ("État des lieux et caution",
         "Contrats > « État des lieux / caution » : dommages au départ et au retour, équipements, propreté, fiche imprimable.\n" +
         "La caution peut être retenue (motif, dommage) ou restituée en totalité / partiellement. Si des dommages sont constatés, elle reste détenue jusqu'à l'évaluation."),

        ("Paiements et timbre",
         "Encaisser : acompte, solde ou caution. Le solde ne peut pas dépasser le reste dû.\n" +
         "Le timbre fiscal est calculé et perçu à chaque encaissement en espèces (barème cumulatif par contrat) et affiché avant validation."),

        ("Factures et avoirs",
         "La facture exige un contrat clôturé et soldé. « Facture (éditer) » ouvre une fenêtre de vérification : rien n'est enregistré avant « Générer la facture ».\n" +
         "Pour annuler une facture : Factures > « Émettre un avoir » (AV-AAAA-NNNN). Le contrat redevient facturable.\n" +
         "« Frais en plus » (Contrats) ajoute des frais HT à un contrat clôturé non facturé."),

        ("Alertes",
         "Retards, assurance / contrôle technique / vignette, vidange (km et ancienneté), permis clients, cautions à restituer, réservations à honorer.\n" +
         "Seuils réglables dans Paramètres > Infos agence."),

        ("Rappels WhatsApp / SMS",
         "Menu Location > Rappels : liste des retards, retours et réservations d'aujourd'hui et de demain.\n" +
         "« WhatsApp » ouvre la conversation avec le message pré-rempli (il ne reste qu'à appuyer sur Envoyer). « SMS » utilise l'application SMS du PC ; « Message… » permet de modifier le numéro et le texte.\n" +
         "Le numéro vient de la fiche client (0555 12 34 56 devient +213 555 12 34 56). Colonne État : À envoyer / Envoyé (aujourd'hui) / Numéro invalide.\n" +
         "Les pages Contrats et Réservations ont aussi un bouton « Rappel client ». Les textes se modifient dans Paramètres > Messages clients."),

        ("Mises à jour",
         "Au démarrage, MelreRia vérifie en arrière-plan (sans bloquer) s'il existe une version plus récente sur zentatix.dz. Si oui, « Mise à jour X disponible » apparaît à droite du menu.\n" +
         "Aide > Rechercher les mises à jour… lance la vérification à la demande.\n" +
         "« Installer maintenant » télécharge l'installateur, contrôle son empreinte SHA-256, sauvegarde la base (%LocalAppData%\\MelreRia\\backups), puis MelreRia se ferme, se met à jour et se rouvre. Vos données ne sont jamais touchées."),

        ("Astuces et raccourcis",
         "F5 : actualiser la liste.   Ctrl+F : aller à la recherche.   F1 : ce guide.\n" +
         "« Exporter CSV » (en haut à droite de chaque liste) : exporte la liste affichée, filtrée par la recherche, pour Excel.\n" +
         "Le nombre d'éléments de la liste s'affiche en haut à droite. Clic sur un en-tête de colonne : trier.\n" +
         "L'identifiant de connexion est mémorisé. La barre du bas rappelle l'utilisateur connecté, la version et la date."),

        ("Sauvegarde",
         "Fichier > Sauvegarder la base (Admin) crée une copie de melreria.db.\n" +
         "Sauvegarde automatique : une copie par jour (au démarrage puis à la fermeture), 10 jours conservés dans %LocalAppData%\\MelreRia\\backups (Fichier > Ouvrir le dossier des sauvegardes automatiques).\n" +
         "Base locale : %LocalAppData%\\MelreRia\\melreria.db. En cas d'erreur inattendue, le détail est écrit dans errors.log (même dossier)."),

        ("Licence",
         "Essai gratuit de 7 jours, puis activation par clé liée à l'ordinateur.\n" +
         "Menu Licence > Activer / prolonger : copiez l'identifiant de l'ordinateur, envoyez-le à ZENTATIX, saisissez la clé reçue.\n" +
         "Un code de prolongation ajoute des jours d'essai (usage unique)."),
    };

    /// <summary>
    /// Titles missing here fall back to the "check" icon in both DrawRubrique and ShowSelected.
    /// </summary>
    static readonly Dictionary<string, string> Ico = new()
    {
        ["Prise en main"] = "dashboard", ["Véhicules"] = "car", ["Fiche client et documents"] = "user",
        ["Planning"] = "planning", ["Réservation > Contrat"] = "booking", ["Modifier un contrat"] = "contract",
        ["État des lieux et caution"] = "check", ["Paiements et timbre"] = "card", ["Factures et avoirs"] = "receipt",
        ["Alertes"] = "alert", ["Rappels WhatsApp / SMS"] = "bell", ["Mises à jour"] = "download",
        ["Astuces et raccourcis"] = "bolt", ["Sauvegarde"] = "disk", ["Licence"] = "lock",
    };

    static readonly Font FBody = new("Segoe UI", 10.5f);
    static readonly Font FBold = new("Segoe UI", 10.5f, FontStyle.Bold);
    /// <summary>
    /// Used only for the short spacer line Render adds after each paragraph, so steps get a small
    /// gap rather than a full blank line.
    /// </summary>
    static readonly Font FGap = new("Segoe UI", 5f);
    static readonly Color Ink = Color.FromArgb(51, 65, 85);
    static readonly Color Accent = Color.FromArgb(29, 78, 216);

    public FrmAide()
    {
        Text = "MelreRia - Guide d'utilisation"; ClientSize = new Size(940, 600); MinimumSize = new Size(760, 460);
        StartPosition = FormStartPosition.CenterParent; ShowInTaskbar = false; Font = Ui.F; BackColor = Color.White;
        // KeyPreview lets the form see Escape even when the list, search box or text box has
        // focus.
        KeyPreview = true; KeyDown += (_, e) => { if (e.KeyCode == Keys.Escape) Close(); };

        // ---- Sommaire ----
        var left = new Panel { Dock = DockStyle.Left, Width = 260, BackColor = Ui.Bg };
        var lTitle = new Label { Dock = DockStyle.Top, Height = 66, Text = "Guide d'utilisation",
                                 ForeColor = Ui.Slate, Font = new Font("Segoe UI", 14f, FontStyle.Bold), TextAlign = ContentAlignment.MiddleLeft,
                                 Padding = Lang.RTL ? new Padding(0, 4, 20, 0) : new Padding(20, 4, 0, 0) };
        var searchPanel = new Panel { Dock = DockStyle.Top, Height = 54, Padding = new Padding(14, 2, 14, 10), BackColor = Ui.Bg };
        var search = new Guna2TextBox { Dock = DockStyle.Fill, PlaceholderText = "Rechercher…", BorderRadius = 8,
                                        FillColor = Color.White, ForeColor = Ui.Slate, PlaceholderForeColor = Color.FromArgb(148, 163, 184),
                                        BorderColor = Ui.Line,
                                        IconLeft = Icons.Get("search", Color.FromArgb(148, 163, 184), 20), IconLeftSize = new Size(18, 18) };
        search.FocusedState.BorderColor = Ui.Primary;
        searchPanel.Controls.Add(search);
        _list.Dock = DockStyle.Fill; _list.BorderStyle = BorderStyle.None; _list.BackColor = Ui.Bg;
        _list.Font = new Font("Segoe UI", 10.5f); _list.ItemHeight = 40;
        _list.DrawMode = DrawMode.OwnerDrawFixed; _list.DrawItem += DrawRubrique;
        // Docked controls are laid out starting from the last one added. The title therefore takes
        // the top, the search panel sits below it, and the list fills what remains.
        left.Controls.Add(_list); left.Controls.Add(searchPanel); left.Controls.Add(lTitle);

        // ---- En-tête rubrique + corps (droite) ----
        var right = new Panel { Dock = DockStyle.Fill, BackColor = Color.White };
        _header.Dock = DockStyle.Top; _header.Height = 84; _header.BackColor = Color.White;
        _title.AutoSize = false; _title.Left = 88; _title.Top = 14; _title.Height = 34; _title.Width = 600;
        _title.Font = new Font("Segoe UI", 17f, FontStyle.Bold); _title.ForeColor = Ui.Slate;
        _sub.AutoSize = false; _sub.Left = 90; _sub.Top = 50; _sub.Height = 22; _sub.Width = 600;
        _sub.ForeColor = Color.Gray;
        _header.Controls.Add(_title); _header.Controls.Add(_sub);
        // In right-to-left layout the icon tile moves to the right edge. The title and subtitle
        // then start at 20 and stop 108 px short of the right side, with a floor of 100 px width.
        if (Lang.RTL) _header.Resize += (_, _) => { _title.Left = _sub.Left = 20; _title.Width = _sub.Width = Math.Max(100, _header.Width - 108); };
        _header.Paint += (_, e) =>
        {
            var g = e.Graphics; g.SmoothingMode = SmoothingMode.AntiAlias;
            // The 44×44 tile is 28 px from the left edge, or in RTL its right edge is 28 px from
            // the right (Width − 72 + 44). The 24 px icon is drawn 10 px inside it on both axes:
            // 38 = 28 + 10 and Width − 62 = Width − 72 + 10.
            using (var p = Shapes.RoundRect(new Rectangle(Lang.RTL ? _header.Width - 72 : 28, 20, 44, 44), 12))
            using (var br = new SolidBrush(Color.FromArgb(219, 234, 254))) g.FillPath(br, p);
            g.DrawImage(Icons.Get(_curIcon, Ui.Primary, 24), Lang.RTL ? _header.Width - 62 : 38, 30, 24, 24);
            using var pen = new Pen(Ui.Line);
            // Draws a one-pixel separator on the header's last row, Height − 1, so it stays inside
            // the painted area.
            g.DrawLine(pen, 0, _header.Height - 1, _header.Width, _header.Height - 1);
        };

        _body.Dock = DockStyle.Fill; _body.ReadOnly = true; _body.BorderStyle = BorderStyle.None;
        // DetectUrls is off, so addresses in the help text stay plain text. BulletIndent spaces
        // the bullet from the text of unnumbered lines.
        _body.BackColor = Color.White; _body.ForeColor = Ink; _body.Font = FBody; _body.DetectUrls = false; _body.BulletIndent = 16;
        var bodyPanel = new Panel { Dock = DockStyle.Fill, Padding = new Padding(28, 18, 28, 8), BackColor = Color.White };
        bodyPanel.Controls.Add(_body);

        var foot = new Panel { Dock = DockStyle.Bottom, Height = 54, BackColor = Ui.Bg };
        var lbl = new Label { Dock = Lang.RTL ? DockStyle.Right : DockStyle.Left, Width = 320,
                              Text = "Support : ZENTATIX — zentatix.dz", ForeColor = Color.Gray,
                              TextAlign = ContentAlignment.MiddleLeft,
                              Padding = Lang.RTL ? new Padding(0, 0, 28, 0) : new Padding(28, 0, 0, 0) };
        var prev = Ui.Btn("‹  Précédent", () => Step(-1), Ui.Muted, 110); // flèche dans le sens de lecture
        var next = Ui.Btn("Suivant  ›", () => Step(1), Ui.Muted, 110);
        var fermer = Ui.Btn("Fermer", Close, Ui.Primary, 100);
        foreach (var br in new[] { prev, next, fermer }) { br.Top = 9; br.BorderRadius = 8; }
        foot.Controls.AddRange(new Control[] { prev, next, fermer, lbl });
        // The buttons are positioned by hand on each resize, with 8 px between them and 24 px from
        // the edge. For example, with a 680 px footer in left-to-right layout: Fermer at 556,
        // Suivant at 438, Précédent at 320.
        foot.Resize += (_, _) =>
        {
            if (Lang.RTL)               // fermer en bas à gauche, flèches en ordre RTL
            {
                fermer.Left = 24; next.Left = fermer.Right + 8; prev.Left = next.Right + 8;
            }
            else
            {
                fermer.Left = foot.Width - fermer.Width - 24; next.Left = fermer.Left - next.Width - 8; prev.Left = next.Left - prev.Width - 8;
            }
        };

        // Same docking rule as the left pane: the footer claims the bottom first, then the header
        // the top, and bodyPanel fills the middle.
        right.Controls.Add(bodyPanel); right.Controls.Add(_header); right.Controls.Add(foot);
        Controls.Add(right); Controls.Add(left);

        // Handlers are attached before the first Filter call so that its selection change already
        // renders the first section.
        _list.SelectedIndexChanged += (_, _) => ShowSelected();
        search.TextChanged += (_, _) => Filter(search.Text);
        Filter("");
    }

    void DrawRubrique(object s, DrawItemEventArgs e)
    {
        // Skips indexes outside _idx so a paint request that does not match the current map draws
        // nothing.
        if (e.Index < 0 || e.Index >= _idx.Count) return;
        var g = e.Graphics; g.SmoothingMode = SmoothingMode.AntiAlias;
        // Owner drawing does not erase the row, so the background is repainted first to clear a
        // previous selection highlight.
        using (var bg = new SolidBrush(Ui.Bg)) g.FillRectangle(bg, e.Bounds);
        bool sel = (e.State & DrawItemState.Selected) != 0;
        // With the 40 px ItemHeight the highlight is 36 px tall. The 20 px icon then sits at (36 −
        // 20) / 2 = 8 px from its top.
        var r = new Rectangle(e.Bounds.X + 10, e.Bounds.Y + 2, e.Bounds.Width - 20, e.Bounds.Height - 4);
        if (sel)
        {
            using var p = Shapes.RoundRect(r, 8);
            using var br = new SolidBrush(Ui.PrimarySoft);
            g.FillPath(br, p);
        }
        var titre = Rubriques[_idx[e.Index]].Titre;
        var txt = Lang.T(titre);
        var col = sel ? Ui.Primary : Color.FromArgb(71, 85, 105);
        // The icon is looked up by the untranslated title, while the displayed text is the title
        // passed through Lang.T.
        string icon = Ico.GetValueOrDefault(titre, "check");
        if (Lang.RTL)        // arabe : colonne d'icône à droite, texte aligné à droite
        {
            g.DrawImage(Icons.Get(icon, col, 20), r.Right - 32, r.Y + (r.Height - 20) / 2, 20, 20);
            // NoPrefix keeps an '&' in a title from being drawn as a mnemonic underline. The text
            // box stops 42 px before the right edge, leaving room for the icon column.
            TextRenderer.DrawText(g, txt, _list.Font, new Rectangle(r.X + 4, r.Y, r.Width - 46, r.Height), col,
                TextFormatFlags.VerticalCenter | TextFormatFlags.Right | TextFormatFlags.NoPrefix);
        }
        else
        {
            g.DrawImage(Icons.Get(icon, col, 20), r.X + 12, r.Y + (r.Height - 20) / 2, 20, 20);
            TextRenderer.DrawText(g, txt, _list.Font, new Rectangle(r.X + 42, r.Y, r.Width - 46, r.Height), col,
                TextFormatFlags.VerticalCenter | TextFormatFlags.Left | TextFormatFlags.NoPrefix);
        }
    }

    void Filter(string q)
    {
        q = q.Trim();
        // Remembers which table row is selected, not which list position. Positions shift when the
        // filter changes, but the same section can still be reselected. With no valid selection it
        // defaults to row 0.
        int keep = _list.SelectedIndex >= 0 && _list.SelectedIndex < _idx.Count ? _idx[_list.SelectedIndex] : 0;
        var cmp = CultureInfo.CurrentCulture.CompareInfo;
        _list.BeginUpdate(); _idx.Clear(); _list.Items.Clear();
        // On cherche dans le titre et le détail, quelle que soit la langue affichée.
        for (int i = 0; i < Rubriques.Length; i++)
            if (q.Length == 0 || cmp.IndexOf(Lang.T(Rubriques[i].Titre), q,
                    CompareOptions.IgnoreCase | CompareOptions.IgnoreNonSpace) >= 0
                  || cmp.IndexOf(Corps(i), q, CompareOptions.IgnoreCase | CompareOptions.IgnoreNonSpace) >= 0)
            {
                _idx.Add(i); _list.Items.Add(Rubriques[i].Titre);
            }
        _list.EndUpdate();
        if (_list.Items.Count > 0)
        {
            // If the remembered section is still visible it is reselected, otherwise the first
            // match. Clearing the items dropped the selection to −1, so this assignment raises
            // SelectedIndexChanged and renders the page.
            int pos = _idx.IndexOf(keep);
            _list.SelectedIndex = pos >= 0 ? pos : 0;
        }
        else
        {
            // With no match, no selection event fires, so the header and body are reset here
            // directly, along with a search icon.
            _title.Text = "Aucun résultat"; _sub.Text = "Essayez un autre mot-clé.";
            _body.Clear(); _curIcon = "search"; _header.Invalidate();
        }
    }

    void Step(int d)
    {
        if (_list.Items.Count == 0) return;
        // Clamps to the list bounds, so Précédent on the first item and Suivant on the last do
        // nothing. With 5 items at position 4, Step(1) gives Min(4, 5) = 4.
        _list.SelectedIndex = Math.Max(0, Math.Min(_list.Items.Count - 1, _list.SelectedIndex + d));
    }

    void ShowSelected()
    {
        if (_list.SelectedIndex < 0 || _list.SelectedIndex >= _idx.Count) return;
        int i = _idx[_list.SelectedIndex];
        // The subtitle counts against the full table, not the filtered list, so it shows the
        // section's fixed place in the guide.
        _title.Text = Rubriques[i].Titre; _sub.Text = $"Rubrique {i + 1} sur {Rubriques.Length}";
        _curIcon = Ico.GetValueOrDefault(Rubriques[i].Titre, "check");
        _header.Invalidate();
        Render(Corps(i));
    }

    /// <summary>
    /// Uses the Arabic body when Lang.IsAr is set and AideAr.Corps has an entry for this title, and
    /// falls back to the French Contenu otherwise. Filter calls this too, so search covers the body
    /// actually shown.
    /// </summary>
    static string Corps(int i) => Lang.IsAr && AideAr.Corps.TryGetValue(Rubriques[i].Titre, out var ar) ? ar : Rubriques[i].Contenu;

    // Mise en forme : phrase d'intro en gras + ":" ; «texte» cité en gras bleu.
    void Put(string text, Font f, Color c)
    {
        // Moving an empty selection to the end before setting SelectionFont and SelectionColor
        // makes the appended text take that formatting without changing earlier text.
        _body.SelectionStart = _body.TextLength; _body.SelectionLength = 0;
        _body.SelectionFont = f; _body.SelectionColor = c;
        _body.AppendText(text);
    }

    // "indent" place le texte après puces/numéros ; hanging décale le repère seul vers la gauche.
    void ParaFormat(bool bullet, int indent, int hanging)
    {
        // Paragraph settings apply at the caret, so they take effect on the paragraph being
        // written from the end of the box onward.
        _body.SelectionStart = _body.TextLength; _body.SelectionLength = 0;
        _body.SelectionBullet = bullet;
        _body.SelectionIndent = indent;
        _body.SelectionHangingIndent = hanging;
    }

    void Render(string texte)
    {
        _body.SuspendLayout(); _body.Clear();
        // RemoveEmptyEntries drops blank lines such as the "\n\n" in the first section. Spacing
        // comes only from the gap line added after each line.
        foreach (var line in texte.Split('\n', StringSplitOptions.RemoveEmptyEntries))
        {
            var num = Regex.Match(line, @"^(\d+\.)\s+");
            // Numbered lines get no bullet and a 24 px hanging indent, so the number and tab stand
            // out on the left. Other lines get a bullet indented 4 px.
            ParaFormat(!num.Success, num.Success ? 0 : 4, num.Success ? 24 : 0);

            string rest = line;
            // For "1. Connectez-vous…" this writes "1." plus a tab in bold, and the rest starts at
            // "Connectez-vous…".
            if (num.Success) { Put(num.Groups[1].Value + "\t", FBold, Ui.Primary); rest = line.Substring(num.Length); }

            // Une courte phrase d'intro suivie de ":" est en gras.
            var head = Regex.Match(rest, @"^([^:.«»]{2,36}?)\s:\s");
            if (head.Success) { Put(head.Groups[1].Value + " : ", FBold, Ui.Slate); rest = rest.Substring(head.Length); }

            // The capturing group keeps the quotes in the split result. "Boutons « Photo » et …"
            // yields "Boutons ", "« Photo »", " et …". A quote at the start or end yields an empty
            // piece, which is skipped.
            foreach (var part in Regex.Split(rest, "(«[^»]*»)"))
            {
                if (part.Length == 0) continue;
                if (part[0] == '«') Put(part, FBold, Accent);
                else Put(part, FBody, Ink);
            }
            Put("\n", FBody, Ink);
            // Paragraph format is reset before the spacer newline so the small gap line carries no
            // bullet or indent.
            ParaFormat(false, 0, 0);
            Put("\n", FGap, Ink); // respiration entre les étapes
        }
        // Puts the caret back at the start so ScrollToCaret shows the top of the section rather
        // than its end.
        _body.SelectionStart = 0; _body.SelectionLength = 0;
        _body.ResumeLayout(); _body.ScrollToCaret();
    }
}
