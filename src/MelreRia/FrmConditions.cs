/*
 * Provides a modal editor for the contract articles, which are kept as an in-memory list of
 * strings (_arts) loaded from ConditionsService and saved as one serialized setting. The left list
 * box holds only indices and draws each row from _arts. Selecting a row loads it into the text
 * box, and typing writes back into _arts, repaints that row and rebuilds the numbered preview. The
 * _loading flag mutes those handlers while the code itself changes the list or the text, and
 * _dirty records unsaved edits so closing can ask first. Add, delete, move and restore all change
 * _arts and then call Refill, which rebuilds the rows, reselects one and reloads the editor.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Printing;
using System.Linq;
using System.Text;
using System.Windows.Forms;
using Guna.UI2.WinForms;

namespace MelreRia
{
    /// <summary>Page centrale « Termes du contrat » : éditeur d'articles.
    /// Une zone de texte = un article (pas de limite) ; les variables s'insèrent
    /// d'un clic au curseur et sont résolues à l'impression (ConditionsService).</summary>
    public class FrmConditions : LForm
    {
        /// <summary>
        /// These fonts are static, so every instance shares them; DrawArticle and the title labels
        /// use them.
        /// </summary>
        private static readonly Font FTitle = new Font("Segoe UI", 12f, FontStyle.Bold);
        private static readonly Font FSmall = new Font("Segoe UI", 9f);
        private static readonly Font FSmallBold = new Font("Segoe UI", 9f, FontStyle.Bold);

        /// <summary>Ouvre la page. Retourne true si les termes ont été enregistrés.</summary>
        public static bool Editer()
        {
            // The using block disposes the form after it closes; the result is true only when
            // Enregistrer has set DialogResult to OK.
            using (FrmConditions f = new FrmConditions()) return f.ShowDialog() == DialogResult.OK;
        }

        /// <summary>
        /// This is the real list of articles; the list box items are just their positions.
        /// </summary>
        private readonly List<string> _arts;
        private readonly ListBox _list = new ListBox();
        private readonly TextBox _txt = new TextBox();
        private readonly Label _lblArt = new Label();
        private readonly RichTextBox _prev = new RichTextBox();
        private bool _loading, _dirty;

        public FrmConditions()
        {
            _arts = ConditionsService.Charger();
            // At least one article is always kept, so there is always a row to select and edit; an
            // empty loaded list becomes one blank article.
            if (_arts.Count == 0) _arts.Add("");

            // === taille et style ===
            Text = "Termes du contrat de location";
            ClientSize = new Size(980, 660);
            MinimumSize = new Size(860, 560);
            StartPosition = FormStartPosition.CenterParent;
            ShowInTaskbar = false;
            Font = Ui.F; BackColor = Color.White;

            KeyPreview = true;
            // KeyPreview lets these keys reach the form even while the text box has focus; setting
            // DialogResult closes the modal form, which still passes through FormClosing.
            KeyDown += (_, e) =>
            {
                if (e.KeyCode == Keys.Escape) { e.SuppressKeyPress = true; DialogResult = DialogResult.Cancel; }
                else if (e.Control && e.KeyCode == Keys.S) { e.SuppressKeyPress = true; Enregistrer(); }
            };
            FormClosing += (_, e) =>
            {
                // Closing without OK while edits are pending asks for confirmation; declining
                // cancels the close.
                if (DialogResult != DialogResult.OK && _dirty && !Ui.Ask("Abandonner les modifications des termes du contrat ?"))
                    e.Cancel = true;
            };

            // === gauche : liste des articles ===
            Panel left = new Panel { Dock = DockStyle.Left, Width = 320, BackColor = Ui.Bg, Padding = new Padding(14, 14, 14, 10) };
            Label lblList = new Label { Dock = DockStyle.Top, Height = 34, Text = "Articles", Font = FTitle, ForeColor = Ui.Slate, TextAlign = ContentAlignment.MiddleLeft };
            _list.Dock = DockStyle.Fill; _list.BorderStyle = BorderStyle.None; _list.BackColor = Ui.Bg;
            _list.DrawMode = DrawMode.OwnerDrawFixed; _list.ItemHeight = 56; _list.IntegralHeight = false;
            _list.DrawItem += DrawArticle;
            // Selection changes made by Refill are ignored here, because Refill calls LoadEditor
            // itself once it finishes.
            _list.SelectedIndexChanged += (_, _) => { if (!_loading) LoadEditor(); };

            Panel actions = new Panel { Dock = DockStyle.Bottom, Height = 90, BackColor = Ui.Bg };
            Guna2Button bAdd = Ui.Btn("+ Article", () => AddArticle(""), Ui.Primary, 100);
            bAdd.Location = new Point(0, 8); bAdd.Height = 32; bAdd.BorderRadius = 8;
            // The variable starts as null so the lambda can pass the button to itself as the menu
            // anchor; it is assigned before any click can happen.
            Guna2Button bMenu = null!;
            bMenu = Ui.Btn("Clauses suggérées  ▾", () => MenuSuggestions(bMenu), Color.FromArgb(71, 85, 105), 160);
            bMenu.Location = new Point(108, 8); bMenu.Height = 32; bMenu.BorderRadius = 8;
            Guna2Button bUp = Ui.Btn("▲", () => Move(-1), Color.FromArgb(71, 85, 105), 46);
            bUp.Location = new Point(0, 48); bUp.Height = 32; bUp.BorderRadius = 8;
            Guna2Button bDn = Ui.Btn("▼", () => Move(1), Color.FromArgb(71, 85, 105), 46);
            bDn.Location = new Point(54, 48); bDn.Height = 32; bDn.BorderRadius = 8;
            Guna2Button bDel = Ui.Btn("Supprimer", Supprimer, Ui.Danger, 110);
            bDel.Location = new Point(108, 48); bDel.Height = 32; bDel.BorderRadius = 8;
            bDel.FillColor = Color.FromArgb(254, 242, 242); bDel.ForeColor = Ui.Danger; bDel.HoverState.FillColor = Color.FromArgb(254, 226, 226);
            actions.Controls.AddRange(new Control[] { bAdd, bMenu, bUp, bDn, bDel });
            // Docking is processed in reverse order of adding, so the Fill list goes in first and
            // takes only the space the bottom and top strips leave.
            left.Controls.Add(_list); left.Controls.Add(actions); left.Controls.Add(lblList);

            // === droite : entête + éditeur + variables + aperçu ===
            Panel right = new Panel { Dock = DockStyle.Fill, BackColor = Color.White, Padding = new Padding(22, 14, 22, 8) };
            _lblArt.Dock = DockStyle.Top; _lblArt.Height = 34; _lblArt.Font = FTitle;
            _lblArt.ForeColor = Ui.Slate; _lblArt.TextAlign = ContentAlignment.MiddleLeft;

            Panel edHost = new Panel { Dock = DockStyle.Top, Height = 170, BackColor = Ui.Line, Padding = new Padding(1) };
            Panel edIn = new Panel { Dock = DockStyle.Fill, BackColor = Color.White, Padding = new Padding(10) };
            _txt.Dock = DockStyle.Fill; _txt.Multiline = true; _txt.AcceptsReturn = true;
            _txt.ScrollBars = ScrollBars.Vertical; _txt.BorderStyle = BorderStyle.None;
            _txt.Font = new Font("Segoe UI", 10.5f); _txt.ForeColor = Ui.Slate;
            // Only this row is invalidated, so its one-line summary redraws without repainting the
            // whole list.
            _txt.TextChanged += (_, _) =>
            {
                int i = _list.SelectedIndex;
                // Programmatic loads (_loading) and the no-selection case are skipped, so loading
                // an article never marks the form dirty.
                if (_loading || i < 0) return;
                _arts[i] = _txt.Text; _dirty = true;
                _list.Invalidate(_list.GetItemRectangle(i));
                RefreshPreview();
            };
            edIn.Controls.Add(_txt); edHost.Controls.Add(edIn);

            FlowLayoutPanel varBar = new FlowLayoutPanel { Dock = DockStyle.Top, Height = 44, WrapContents = false, Padding = new Padding(0, 6, 0, 0) };
            varBar.Controls.Add(new Label { Text = "Insérer une variable :", AutoSize = true, ForeColor = Ui.Muted, Margin = new Padding(0, 8, 8, 0) });
            ToolTip tip = new ToolTip();
            foreach (var (c, desc) in ConditionsService.Variables)
            {
                // Assigning SelectedText replaces the current selection, or inserts at the caret
                // if nothing is selected, and focus goes back to the editor.
                Guna2Button bv = Ui.Btn(c, () => { _txt.SelectedText = c; _txt.Focus(); }, Color.FromArgb(71, 85, 105), 90);
                bv.Height = 28; bv.Margin = new Padding(0, 2, 6, 0); bv.BorderRadius = 6;
                tip.SetToolTip(bv, desc);
                varBar.Controls.Add(bv);
            }

            Label lblAp = new Label { Dock = DockStyle.Top, Height = 32, Text = "Aperçu tel qu'imprimé (valeurs d'exemple pour les variables)", ForeColor = Ui.Muted, TextAlign = ContentAlignment.BottomLeft, Padding = new Padding(0, 0, 0, 4) };
            Panel apHost = new Panel { Dock = DockStyle.Fill, BackColor = Ui.Line, Padding = new Padding(1) };
            Panel paper = new Panel { Dock = DockStyle.Fill, BackColor = Color.White, Padding = new Padding(14, 12, 14, 8) };
            _prev.Dock = DockStyle.Fill; _prev.ReadOnly = true; _prev.BorderStyle = BorderStyle.None;
            _prev.BackColor = Color.White; _prev.ForeColor = Color.Black;
            _prev.Font = new Font("Segoe UI", 9f); _prev.TabStop = false;
            paper.Controls.Add(_prev); apHost.Controls.Add(paper);

            // The Fill preview is added first and the top strips in reverse, so _lblArt, added
            // last, ends up at the very top.
            right.Controls.Add(apHost);
            right.Controls.Add(lblAp);
            right.Controls.Add(varBar);
            right.Controls.Add(edHost);
            right.Controls.Add(_lblArt);

            // === pied : restaurer + annuler/enregistrer ===
            Panel foot = new Panel { Dock = DockStyle.Bottom, Height = 60, BackColor = Ui.Bg };
            Guna2Button bDef = Ui.Btn("Restaurer le texte par défaut", Restaurer, Color.FromArgb(71, 85, 105), 230);
            bDef.Location = new Point(16, 13); bDef.BorderRadius = 8;
            Guna2Button cancel = Ui.Btn("Annuler", () => DialogResult = DialogResult.Cancel, Color.Gray, 110);
            cancel.BorderRadius = 8; cancel.Top = 13;
            Guna2Button save = Ui.Btn("Enregistrer", Enregistrer, Ui.Primary, 140);
            save.BorderRadius = 8; save.Top = 13;
            foot.Controls.AddRange(new Control[] { bDef, cancel, save });
            // This right-aligns the buttons: with a 980-wide footer and a 140-wide save button,
            // save.Left = 820, and a 110-wide cancel gets 820 − 110 − 8 = 702.
            foot.Resize += (_, _) => { save.Left = foot.Width - save.Width - 20; cancel.Left = save.Left - cancel.Width - 8; };

            Controls.Add(right);
            Controls.Add(left);
            // The footer is added last, so it is docked first and spans the full width below both
            // side panels.
            Controls.Add(foot);
            // The same layout runs again when the form is shown, so the buttons sit correctly at
            // the displayed size.
            Shown += (_, _) => { save.Left = foot.Width - save.Width - 20; cancel.Left = save.Left - cancel.Width - 8; };

            Refill(0);
        }

        private void DrawArticle(object? s, DrawItemEventArgs e)
        {
            // Guards against index −1 and any row that no longer matches _arts.
            if (e.Index < 0 || e.Index >= _arts.Count) return;
            var g = e.Graphics; g.SmoothingMode = SmoothingMode.AntiAlias;
            using (SolidBrush b = new SolidBrush(Ui.Bg)) g.FillRectangle(b, e.Bounds);
            bool sel = (e.State & DrawItemState.Selected) != 0;
            // Insets by 2 px at the top and bottom, leaving a gap between the highlighted rows.
            var r = new Rectangle(e.Bounds.X, e.Bounds.Y + 2, e.Bounds.Width - 2, e.Bounds.Height - 4);
            if (sel) using (var path = Shapes.RoundRect(r, 8))
            using (var b = new SolidBrush(Ui.PrimarySoft)) g.FillPath(b, path);
            // Newlines become spaces so the summary can show text that follows a line break;
            // EndEllipsis cuts whatever does not fit.
            string prev = _arts[e.Index].Replace('\n', ' ').Trim();
            bool vide = prev.Length == 0;
            var ff = TextFormatFlags.VerticalCenter | TextFormatFlags.EndEllipsis | TextFormatFlags.NoPadding;
            // The label comes from the row position, so articles are renumbered after a move or
            // delete.
            TextRenderer.DrawText(g, "Article " + (e.Index + 1), FSmallBold, new Rectangle(r.X + 12, r.Y + 5, r.Width - 20, 18), sel ? Ui.Primary : Ui.Slate, ff);
            TextRenderer.DrawText(g, vide ? "(vide)" : prev, FSmall, new Rectangle(r.X + 12, r.Y + 25, r.Width - 20, 20), Ui.Muted, ff);
        }

        private void Refill(int select)
        {
            // With _loading set, Clear and the SelectedIndex assignment do not trigger LoadEditor
            // midway; it runs once at the end.
            _loading = true;
            _list.Items.Clear();
            for (int i = 0; i < _arts.Count; i++) _list.Items.Add(i);
            // The clamp keeps the index in range: asking for 5 with 3 articles selects 2, and
            // _arts is never empty, so Count − 1 ≥ 0.
            _list.SelectedIndex = Math.Max(0, Math.Min(select, _arts.Count - 1));
            _loading = false;
            LoadEditor();
        }

        private void LoadEditor()
        {
            int i = _list.SelectedIndex;
            // _loading stops TextChanged from copying the loaded text back and setting _dirty.
            _loading = true;
            _txt.Text = i >= 0 ? _arts[i] : "";
            _lblArt.Text = i >= 0 ? "Article " + (i + 1) : "";
            _loading = false;
            RefreshPreview();
        }

        private void RefreshPreview()
        {
            var sb = new StringBuilder(); int n = 0;
            // Blank articles are skipped and n counts only the printed ones. With ["A", "", "B"],
            // the preview shows "1. A" and "2. B", while the list labels B as Article 3.
            foreach (string a in _arts.Where(a => !string.IsNullOrWhiteSpace(a)))
                sb.Append(++n).Append(". ").AppendLine(ConditionsService.Appliquer(a.Trim(), null));
            // TrimEnd removes the line break added by the last AppendLine.
            _prev.Text = n == 0 ? "(aucun article)" : sb.ToString().TrimEnd();
        }

        private void AddArticle(string texte)
        {
            // Inserts just after the selected article (selected 1 → at 2), or at the end when
            // nothing is selected; Refill then selects the new article.
            int at = _list.SelectedIndex >= 0 ? _list.SelectedIndex + 1 : _arts.Count;
            _arts.Insert(at, texte); _dirty = true;
            Refill(at);
            _txt.Focus(); _txt.SelectionStart = _txt.TextLength;
        }

        private void MenuSuggestions(Control anchor)
        {
            var m = new ContextMenuStrip { Renderer = new MenuRenderer(), ShowImageMargin = false, Font = Ui.F };
            foreach (var (titre, txt) in ConditionsService.Suggestions)
            {
                // Both the menu title and the inserted text go through Lang.T, so the article
                // receives the translated clause.
                var item = new ToolStripMenuItem(Lang.T(titre), null, (_, _) => AddArticle(Lang.T(txt)));
                item.Padding = new Padding(4, 6, 4, 6);
                m.Items.Add(item);
            }
            // BeginInvoke delays Dispose until the current Closed handling has returned.
            m.Closed += (_, _) => BeginInvoke(new Action(m.Dispose));   // après le clic sur l'article
            // Opens the menu just below the anchor button's bottom edge.
            m.Show(anchor, new Point(0, anchor.Height));
        }

        private void Supprimer()
        {
            int i = _list.SelectedIndex;
            if (i < 0) return;
            // Blank articles are deleted without asking.
            if (!string.IsNullOrWhiteSpace(_arts[i]) && !Ui.Ask("Supprimer l'article " + (i + 1) + " ?")) return;
            // Deleting the last article leaves one blank article, keeping the list non-empty.
            _arts.RemoveAt(i); if (_arts.Count == 0) _arts.Add("");
            _dirty = true;
            // Reselects the same position, or the new last one: deleting index 2 of 3 selects
            // index 1.
            Refill(Math.Min(i, _arts.Count - 1));
        }

        private void Move(int d)
        {
            int i = _list.SelectedIndex, j = i + d;
            // Out-of-range targets return early, so ▲ on the first article and ▼ on the last do
            // nothing.
            if (i < 0 || j < 0 || j >= _arts.Count) return;
            (_arts[i], _arts[j]) = (_arts[j], _arts[i]);
            _dirty = true;
            // Refill(j) keeps the moved article selected at its new position.
            Refill(j);
        }

        private void Restaurer()
        {
            if (!Ui.Ask("Remplacer tous les articles par le texte par défaut ?")) return;
            _arts.Clear(); _arts.AddRange(ConditionsService.Defaut());
            // Keeps the non-empty rule even if the default text has no articles.
            if (_arts.Count == 0) _arts.Add("");
            _dirty = true;
            Refill(0);
        }

        private void Enregistrer()
        {
            // Articles are trimmed and blanks dropped only in the saved copy; _arts itself stays
            // unchanged.
            var liste = _arts.Select(a => a.Trim()).Where(a => a.Length > 0).ToList();
            if (liste.Count == 0) { Ui.Warn("Ajoutez au moins un article."); return; }
            // On failure the message is shown and the dialog stays open with _dirty still set.
            try { Settings.Set("conditions", ConditionsService.Serialize(liste)); }
            catch (Exception ex) { Ui.Warn("Enregistrement impossible : " + ex.Message); return; }
            _dirty = false;
            // OK closes the modal dialog without the FormClosing prompt, and Editer returns true.
            DialogResult = DialogResult.OK;
        }
    }
}
