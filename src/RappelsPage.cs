/*
 * Lists customer reminders for late returns, due returns and reservations, and sends them over
 * WhatsApp or SMS. LoadData takes the items from MessageService, keeps the selected type, and
 * builds a table whose Id column is each item's index in _shown. Sel maps the selected row back
 * through that index. The state column combines phone validity with whether a reminder already
 * went out today, and a successful send or edit triggers a reload.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

namespace MelreRia
{
    /// <summary>File des rappels clients : retards, retours, réservations.</summary>
    public class RappelsPage : PageBase
    {
        /// <summary>
        /// Null shows every type; otherwise it is compared exactly with each item's Type.
        /// </summary>
        string? _filtre;
        /// <summary>
        /// Grid row Id i points to _shown[i]; both are rebuilt together in LoadData, so the mapping
        /// holds until the next reload.
        /// </summary>
        List<RappelItem> _shown = new();
        static readonly Font Gras = new("Segoe UI", 9.5F, FontStyle.Bold);

        public RappelsPage() : base("Rappels clients (WhatsApp / SMS)", false)
        {
            AddBtn("Tous", () => { _filtre = null; LoadData(); }, Ui.Slate, 80);
            AddBtn("Retards", () => { _filtre = "Retard"; LoadData(); }, Ui.Danger, 100);
            AddBtn("Retours", () => { _filtre = "Retour"; LoadData(); }, Color.DarkOrange, 100);
            AddBtn("Réservations", () => { _filtre = "Reservation"; LoadData(); }, Ui.Primary, 130);
            AddBtn("WhatsApp", () => Direct("WhatsApp"), Ui.Success, 120);
            AddBtn("SMS", () => Direct("SMS"), Ui.Primary, 80);
            AddBtn("Message…", Editer, Ui.Slate, 120);
            AddBtn("Actualiser", LoadData, Ui.Slate, 110);

            Grid.CellFormatting += (s, e) =>
            {
                // Header cells (negative indices) and non-text values are skipped; columns are
                // recognised by header text.
                if (e.RowIndex < 0 || e.ColumnIndex < 0 || e.Value is not string val) return;
                string col = Grid.Columns[e.ColumnIndex].HeaderText;
                if (col == "Type")
                {
                    e.CellStyle!.ForeColor = val == "Retard" ? Ui.Danger : val == "Retour" ? Color.DarkOrange : Ui.Primary;
                    e.CellStyle.Font = Gras;
                }
                else if (col == "État")
                {
                    // "Numéro invalide" begins with "Numéro" and turns red, "Envoyé" green, and
                    // anything else, such as "À envoyer", orange.
                    e.CellStyle!.ForeColor = val == "Envoyé" ? Ui.Success
                        : val.StartsWith("Numéro") ? Ui.Danger : Color.DarkOrange;
                    e.CellStyle.Font = Gras;
                }
            };
            LoadData();
        }

        protected override void OnRowDoubleClick() => Editer();

        /// <summary>Charge la file des rappels.</summary>
        public override void LoadData()
        {
            // Last send times are keyed "Type|RefId", the same key built for each item below.
            var done = MessageService.Derniers();
            var all = MessageService.Charger();
            _shown = all.Where(x => _filtre == null || x.Type == _filtre).ToList();

            var t = new DataTable();
            t.Columns.Add("Id", typeof(int));
            foreach (var c in new[] { "Type", "Client", "Téléphone", "Véhicule", "Échéance", "Dernier rappel", "État" })
                t.Columns.Add(c, typeof(string));
            for (int i = 0; i < _shown.Count; i++)
            {
                var x = _shown[i];
                done.TryGetValue(x.Type + "|" + x.RefId, out var dern);
                // A default value means no reminder was ever recorded. Only a send dated today
                // counts, so a reminder sent yesterday shows "À envoyer" again.
                bool today = dern != default && dern.Date == DateTime.Today;
                // An invalid number takes precedence over the sent state.
                string etat = MessageService.Intl(x.Tel) == null ? "Numéro invalide"
                            : today ? "Envoyé" : "À envoyer";
                string type = x.Type == "Reservation" ? "Réservation" : x.Type;
                t.Rows.Add(i, type, x.Client, x.Tel, x.Vehicule + " - " + x.Plaque,
                    x.Quand.ToString("dd/MM/yyyy HH:mm"),
                    dern == default ? "—" : dern.ToString("dd/MM HH:mm"), etat);
            }
            Ui.Bind(Grid, t);
        }

        /// <summary>
        /// Returns null unless Need yields an Id that falls inside _shown.
        /// </summary>
        RappelItem? Sel() => Need(out int i) && i >= 0 && i < _shown.Count ? _shown[i] : null;

        void Direct(string canal)
        {
            // Sends the default built message to the item's phone and reloads only when the send
            // reports success.
            if (Sel() is { } x && MessageService.Envoyer(canal, x, x.Tel, MessageService.Build(x))) LoadData();
        }
        void Editer()
        {
            // Also reached by double-clicking a row; reloads only when the dialog reports success.
            if (Sel() is { } x && RappelDialog.Ouvrir(x)) LoadData();
        }
    }
}
