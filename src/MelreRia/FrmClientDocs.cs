/*
 * Shows one client's stored documents in a grid next to an image preview, with a colour-coded
 * banner on the state of the client's driving licence. The grid is filled from ClientDocService,
 * and each change of selection reloads the chosen record to preview it. Adding a file, pasting
 * from the clipboard and deleting all go through ClientDocService and then call Charger, which
 * rebinds the grid and refreshes the preview. Opening a document writes its bytes to a temporary
 * file, and the form deletes those files when it closes.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using System.Diagnostics;

namespace MelreRia
{
    /// <summary>Documents d'un client : permis, pièce d'identité, etc. (visualisation + ajout si besoin)</summary>
    public class FrmClientDocs : LForm
    {
        private readonly int _id;
        private readonly DataGridView _grid = Ui.Grid();
        private readonly PictureBox _pic = new PictureBox
        {
            Dock = DockStyle.Fill, SizeMode = PictureBoxSizeMode.Zoom,
            BackColor = Ui.Soft
        };
        private readonly Label _hint = new Label
        {
            Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleCenter, ForeColor = Color.Gray,
            BackColor = Color.Transparent
        };
        private readonly ComboBox _type = new ComboBox
        {
            DropDownStyle = ComboBoxStyle.DropDownList, Width = 230, Margin = new Padding(0, 4, 12, 0)
        };

        public FrmClientDocs(int clientId)
        {
            _id = clientId;
            var c = Db.One<Client>("SELECT * FROM Client WHERE Id=@id", new { id = clientId });
            Text = "Documents - " + c.NomComplet;
            ClientSize = new Size(1000, 580); MinimumSize = new Size(820, 460);
            StartPosition = FormStartPosition.CenterParent; ShowInTaskbar = false;
            Font = Ui.F; BackColor = Ui.Bg;

            var (msg, col) = Permis(c);
            var banner = new Label
            {
                Dock = DockStyle.Top, Height = 42, Text = "  " + msg, ForeColor = col,
                BackColor = Color.White, TextAlign = ContentAlignment.MiddleLeft,
                Font = new Font("Segoe UI", 10.5f, FontStyle.Bold)
            };

            // The list must hold at least one type, because setting SelectedIndex to 0 on an empty
            // ComboBox throws.
            _type.Items.AddRange(ClientDocService.Types);
            _type.SelectedIndex = 0;
            var bar = new FlowLayoutPanel
            {
                Dock = DockStyle.Top, AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink,
                Padding = new Padding(12, 10, 12, 2), BackColor = Ui.Bg
            };
            bar.Controls.Add(new Label { Text = "Type :", AutoSize = true, Margin = new Padding(0, 8, 6, 0) });
            bar.Controls.Add(_type);
            bar.Controls.Add(Ui.Btn("Ajouter un fichier…", AjouterFichier, Ui.Primary, 160));
            bar.Controls.Add(Ui.Btn("Coller une image", Coller, Ui.Slate, 140));
            bar.Controls.Add(Ui.Btn("Ouvrir", Ouvrir, Ui.Slate, 90));
            bar.Controls.Add(Ui.Btn("Supprimer", Supprimer, Ui.Danger, 110));

            _pic.Controls.Add(_hint);
            var right = new Panel { Dock = DockStyle.Fill, Padding = new Padding(6, 8, 12, 12) };
            right.Controls.Add(_pic);
            var left = new Panel { Dock = DockStyle.Right, Width = 440, Padding = new Padding(12, 8, 6, 12) };
            left.Controls.Add(_grid);

            // WinForms lays out docked controls from the last one added to the first. So the
            // banner takes the top edge, the button bar goes under it, the grid panel takes the
            // right edge and the Fill panel gets whatever space is left.
            Controls.Add(right); Controls.Add(left); Controls.Add(bar); Controls.Add(banner);
            _grid.SelectionChanged += (_, _) => Apercu();
            _grid.CellDoubleClick += (_, e) => { if (e.RowIndex >= 0) Ouvrir(); };
            FormClosed += (_, _) =>
            {
                // Errors when deleting are ignored, so a temp file still locked by the viewer that
                // opened it is simply left behind.
                _img?.Dispose();
                foreach (var f in _tmp)
                    try { System.IO.File.Delete(f); } catch { }
            };
            Charger();
        }
        /// <summary>
        /// Holds the path of every temporary file written by Ouvrir so that FormClosed can delete
        /// them.
        /// </summary>
        private readonly List<string> _tmp = new List<string>();
        /// <summary>
        /// Holds the bitmap now shown in _pic; Apercu disposes it before loading the next one.
        /// </summary>
        private Image _img;

        /// <summary>Message + couleur concernant le permis du client</summary>
        private static (string msg, Color col) Permis(Client c)
        {
            var num = string.IsNullOrWhiteSpace(c.NumPermis) ? "" : "n° " + c.NumPermis + " - ";
            if (c.PermisExpireLe == null)
                return ("Permis " + num + "date d'expiration non renseignée", Color.DarkOrange);
            var exp = c.PermisExpireLe.Value;
            // exp.Date drops the time of day, so a licence expiring today gives 0 days and falls
            // into the warning branch, not the expired one. For example, a date three days ahead
            // gives 3, which is orange if Settings.AlerteJours is 3 or more and green otherwise.
            var jours = (exp.Date - DateTime.Today).Days;
            if (jours < 0) return ($"Permis {num}EXPIRÉ le {exp:dd/MM/yyyy} (location impossible)", Ui.Danger);
            if (jours <= Settings.AlerteJours) return ($"Permis {num}expire dans {jours} jour(s) ({exp:dd/MM/yyyy})", Color.DarkOrange);
            return ($"Permis {num}valable jusqu'au {exp:dd/MM/yyyy}", Ui.Success);
        }

        private void Charger() { Ui.Bind(_grid, ClientDocService.Liste(_id)); Apercu(); }

        private void Apercu()
        {
            // The old image is released before anything else, so every exit below leaves the
            // picture box empty unless a new image loads.
            _img?.Dispose(); _img = null; _pic.Image = null;
            var sel = Ui.SelId(_grid);
            if (sel == null)
            {
                _hint.Text = _grid.RowCount == 0 ? "Aucun document.\nAjoutez le permis et la pièce d'identité du client." : "Sélectionnez un document";
                _hint.Visible = true; return;
            }
            var d = ClientDocService.Contenu(sel.Value);
            if (d == null)
                return;
            // Whether a document is a PDF is decided only from the file-name extension, not from
            // its content.
            if (d.Nom.EndsWith(".pdf", StringComparison.OrdinalIgnoreCase))
            {
                _hint.Text = "Aperçu indisponible pour un PDF.\nCliquez sur « Ouvrir ».";
                _hint.Visible = true;
                return;
            }
            try
            {
                using var ms = new System.IO.MemoryStream(d.Data);
                using var img = Image.FromStream(ms);
                // GDI+ needs the source stream to stay open for as long as an image built by
                // Image.FromStream is in use. Copying it into a new Bitmap lets both usings
                // dispose the stream and the temporary image safely.
                _img = new Bitmap(img);
                _pic.Image = _img;
                _hint.Visible = false;
            }
            catch { _hint.Text = "Aperçu impossible."; _hint.Visible = true; }
        }

        private void AjouterFichier()
        {
            using var dlg = new OpenFileDialog { Filter = "Images et PDF|*.jpg;*.jpeg;*.png;*.bmp;*.pdf", Multiselect = true };
            if (dlg.ShowDialog() != DialogResult.OK)
                return;
            try
            {
                // The first file that fails stops the loop, and files already added stay saved.
                // Charger then runs in every case so the grid shows them.
                foreach (var f in dlg.FileNames)
                    ClientDocService.Ajouter(_id, Convert.ToString(_type.SelectedItem), f);
            }
            catch (Exception ex) { Ui.Warn(ex.Message); }
            Charger();
        }

        private void Coller()
        {
            // image copiée depuis le navigateur / Win+Shift+S / WhatsApp Bureau
            if (!Clipboard.ContainsImage())
            {
                Ui.Warn("Le presse-papiers ne contient pas d'image.\nCopiez d'abord une image (capture, WhatsApp Web, scanner…).");
                return;
            }
            try
            {
                using var img = Clipboard.GetImage();
                using var ms = new System.IO.MemoryStream();
                // The image is saved as PNG so its bytes match the .png extension in the generated
                // name. The name has a timestamp to the second, so two pastes within the same
                // second get the same name.
                img!.Save(ms, System.Drawing.Imaging.ImageFormat.Png);
                ClientDocService.AjouterOctets(_id, Convert.ToString(_type.SelectedItem), $"presse-papiers_{DateTime.Now:yyyyMMdd_HHmmss}.png", ms.ToArray());
            }
            catch (Exception ex) { Ui.Warn(ex.Message); }
            Charger();
        }

        /// <summary>Copie le contenu de l'enregistrement dans un fichier temporaire et l'ouvre avec l'app par défaut</summary>
        private void Ouvrir()
        {
            var id = Ui.SelId(_grid);
            if (id == null)
            {
                Ui.Warn("Sélectionnez d'abord un document.");
                return;
            }
            var d = ClientDocService.Contenu(id.Value);
            if (d == null)
                return;
            try
            {
                var chemin = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "MelreRia_docs");
                System.IO.Directory.CreateDirectory(chemin);
                // Putting the record id in front of the stored name keeps two records with the
                // same file name from overwriting each other. Opening the same record again
                // rewrites the same path.
                var complet = System.IO.Path.Combine(chemin, $"{id}_{d.Nom}");
                System.IO.File.WriteAllBytes(complet, d.Data);
                _tmp.Add(complet);
                // UseShellExecute hands the file to the application Windows associates with its
                // extension.
                Process.Start(new ProcessStartInfo(complet) { UseShellExecute = true });
            }
            catch (Exception ex) { Ui.Warn("Impossible d'ouvrir le document : " + ex.Message); }
        }

        private void Supprimer()
        {
            var id = Ui.SelId(_grid);
            if (id == null)
            {
                Ui.Warn("Sélectionnez d'abord un document.");
                return;
            }
            if (!Ui.Ask("Supprimer ce document ?")) return;
            ClientDocService.Supprimer(id.Value);
            Charger();
        }
    }
}
