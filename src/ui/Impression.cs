/*
 * Builds the agency's printed documents (rental contract, payment receipt, vehicle condition
 * report, invoice and credit note) and shows each in a maximised print preview. Each public method
 * loads its rows through Db, starts a flat list of L print lines with the shared agency header
 * from Entete, appends titled sections, and hands the list to Preview. Preview paginates that list
 * inside PrintPage callbacks, using a captured index so each page resumes where the previous one
 * stopped. Text is passed through Lang.T only at drawing time, and Lang.RTL flips the drawing
 * direction of every string.
 */
using System;
using System.Collections.Generic;
using System.Data;
using Dapper;
using System.Drawing;
using System.Drawing.Printing;
using System.Windows.Forms;
using System.Linq;

namespace MelreRia;

/// <summary>
/// Génération du contrat de location, des reçus, des états des lieux et des factures sur papier.
/// Les documents s'ouvrent d'abord en <strong>aperçu</strong> (fenêtre de prévisualisation)
/// avant d'être envoyés à l'imprimante.
/// </summary>
public static class Impression
{
    // ------------------------------------------------------------------
    // Utilitaires de présentation
    // ------------------------------------------------------------------

        static string Fd(DateTime? d) => d?.ToString("dd/MM/yyyy") ?? "";
    /// <summary>
    /// Same null-to-empty rule as Fd, with hours and minutes added, for timestamps such as
    /// departure and return.
    /// </summary>
    static string Fdt(DateTime? d) => d?.ToString("dd/MM/yyyy HH:mm") ?? "";
    /// <summary>
    /// N2 follows the current culture, so 1234.5 prints with two decimals and that culture's group
    /// and decimal separators, followed by the currency suffix.
    /// </summary>
    private static string DA(decimal x) => x.ToString("N2") + " DA";

    /// <summary>
    /// Ligne d'impression : texte à gauche, à droite ou centré, avec gras, et option « logo ».
    /// Avec un Hd non nul et un Img non nul, la ligne dessine ce bloc en vis-à-vis : image à droite,
    /// texte à gauche.
    /// </summary>
    private class L
    {
        /// <summary>
        /// T is the main text, aligned near (or centred when C is set); R is drawn in the same
        /// rectangle aligned far, so both share one printed row.
        /// </summary>
        public string? T, R;
        /// <summary>
        /// A line with Sep set is drawn only as a horizontal rule; its text, size and style fields
        /// are ignored.
        /// </summary>
        public bool B, C, Sep;
        /// <summary>
        /// Font size in points; 10 unless a line sets another size.
        /// </summary>
        public float S = 10;
        /// <summary>
        /// Img is used only when Hd is also set; on its own it is ignored and the line is drawn as
        /// plain text.
        /// </summary>
        public System.Drawing.Image? Img;
        /// <summary>
        /// Header sub-lines drawn stacked to the left of Img; only T, S and B of these entries are
        /// read.
        /// </summary>
        public List<L>? Hd;
    }

    /// <summary>
    /// Ajoute l'en-tête de document aux lignes d'impression : le logo (si défini) à côté du bloc
    /// d'entête de l'agence, sinon des lignes de texte centrées.
    /// </summary>
    private static void Entete(List<L> l)
    {
        // Toutes les lignes identité / adresse / NIF-RC-NIS de l'agence, gravées une fois ici.
        var hd = new List<L>();
        // The agency name falls back to a default label when the setting is missing and is always
        // uppercased.
        hd.Add(new L { T = Settings.Get("agence_nom", "AGENCE DE LOCATION DE VOITURES").ToUpper(), B = true, S = 15 });
        var adr = Settings.Get("agence_adresse", "");
        var tel = Settings.Get("agence_tel", "");
        // Empty parts are filtered out before joining, so only the non-empty parts are joined and
        // no dangling dash is left. For example, a phone with no address gives just "Tél : …".
        var ligne1 = string.Join("  -  ", new[] { adr, tel != "" ? "Tél : " + tel : "" }.Where(x => x != ""));
        // The contact line is skipped entirely when neither address nor phone is set.
        if (ligne1 != "") hd.Add(new L { T = ligne1, S = 9 });
        var identif = new List<string>();
        // Each tax or registration identifier is added only when its setting is non-empty; the
        // identifiers found end up on a single line separated by three spaces.
        if (Settings.Get("agence_nif", "") != "") identif.Add("NIF : " + Settings.Get("agence_nif", ""));
        if (Settings.Get("agence_rc", "") != "") identif.Add("RC : " + Settings.Get("agence_rc", ""));
        if (Settings.Get("agence_nis", "") != "") identif.Add("NIS : " + Settings.Get("agence_nis", ""));
        if (identif.Count > 0) hd.Add(new L { T = string.Join("   ", identif), S = 9 });

        // The logo decides the layout: with a logo the header block becomes a single composite
        // line, otherwise it becomes separate centred lines.
        var logo = AgenceLogo.Get();
        if (logo != null)
        {
            // Logo à droite, texte à gauche, puis séparateur.
            l.Add(new L { Img = logo, Hd = hd });
        }
        else
        {
            // Pas de logo : on centre tout.
            foreach (var x in hd) x.C = true;
            l.AddRange(hd);
        }
        // Every document header ends with a rule, whichever layout was used.
        l.Add(new L { Sep = true });
    }

    /// <summary>
    /// Pagine un document et l'ouvre dans l'aperçu avant impression : les lignes sont
    /// mesurées puis tracées page par page.
    /// </summary>
    private static void Preview(string title, List<L> lines)
    {
        // The index is shared by both handlers and survives between PrintPage calls; this is what
        // lets a page continue from the first line the previous page could not fit.
        int idx = 0;
        var doc = new PrintDocument { DocumentName = title };
        // The preview renders the pages once, and printing from the dialog runs a second pass.
        // Without this reset, that second pass would start at the end of the list.
        doc.BeginPrint += (s, e) => idx = 0;
        doc.PrintPage += (s, e) =>
        {
            var g = e.Graphics!;
            float x = e.MarginBounds.Left, w = e.MarginBounds.Width;
            float y = e.MarginBounds.Top;
            while (idx < lines.Count)
            {
                var line = lines[idx];
                // A separator always takes 10 points: 4 points before the rule and 6 points after
                // it.
                if (line.Sep)
                {
                    y += 4;
                    g.DrawLine(Pens.Gray, x, y, x + w, y);
                    y += 6;
                    idx++;
                    continue;
                }
                if (line.Hd != null && line.Img != null)
                {
                    // Bloc logo + entête : image à droite (hauteur ramenée à ~90 points, largeur au plus
                    // 35 % de la zone et 300 points), texte de l'agence empilé à gauche ; le plus petit
                    // des deux est centré verticalement sur l'autre.
                    double scale = Math.Min(90.0 / line.Img.Height, Math.Min(w * 0.35, 300.0) / line.Img.Width);
                    float imgW = (float)(line.Img.Width * scale), imgH = (float)(line.Img.Height * scale);
                    const float gap = 12;
                    // The text column gets whatever width the logo and the 12-point gap leave.
                    float textW = w - imgW - gap;
                    // Hauteur de chaque ligne de l'entête, retour à la ligne compris.
                    var heights = new List<float>();
                    foreach (var t in line.Hd)
                    {
                        using var ft = new Font("Segoe UI", t.S, t.B ? FontStyle.Bold : FontStyle.Regular);
                        // Each header line is measured wrapped to the text column width, plus 2
                        // points of spacing; the same heights are reused when drawing so the
                        // measured and drawn layouts match.
                        heights.Add(g.MeasureString(Lang.T(t.T ?? ""), ft, (int)textW).Height + 2);
                    }
                    float textH = heights.Sum();
                    float blockH = Math.Max(textH, imgH);
                    // The block is never split. If it does not fit, the page ends without
                    // advancing idx, so the whole block is drawn at the top of the next page.
                    if (y + blockH > e.MarginBounds.Bottom) { e.HasMorePages = true; return; }
                    // The text stack is centred within the block height. For example, 60 points of
                    // text beside a 90-point logo starts 15 points below y.
                    float cy = y + (blockH - textH) / 2;
                    for (int i = 0; i < line.Hd.Count; i++)
                    {
                        var t = line.Hd[i];
                        using var f = new Font("Segoe UI", t.S, t.B ? FontStyle.Bold : FontStyle.Regular);
                        using var fmt = new StringFormat { Alignment = StringAlignment.Near };
                        fmt.FormatFlags = Lang.RTL ? StringFormatFlags.DirectionRightToLeft : 0;
                        g.DrawString(Lang.T(t.T ?? ""), f, Brushes.Black, new RectangleF(x, cy, textW, heights[i]), fmt);
                        cy += heights[i];
                    }
                    // The interpolation mode is saved and restored so that high-quality scaling
                    // applies only to the logo and not to later drawing.
                    var mode = g.InterpolationMode;
                    g.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
                    // Le logo reste en place quel que soit le sens du texte : coin droit de la zone.
                    g.DrawImage(line.Img, x + w - imgW, y + (blockH - imgH) / 2, imgW, imgH);
                    g.InterpolationMode = mode;
                    y += blockH + 4;
                    idx++;
                    continue;
                }
                using var font = new Font("Segoe UI", line.S, line.B ? FontStyle.Bold : FontStyle.Regular);
                var txt = Lang.T(line.T ?? "");
                // Empty text is measured as "A" so blank lines still take one line of height and
                // act as spacers. Taking the larger of the measured height and the font height
                // keeps very short strings from collapsing.
                float lh = Math.Max(g.MeasureString(string.IsNullOrEmpty(txt) ? "A" : txt, font, (int)w).Height, font.GetHeight(g)) + 2;
                // A line that would cross the bottom margin ends the page without advancing idx,
                // so it becomes the first line of the next page.
                if (y + lh > e.MarginBounds.Bottom) { e.HasMorePages = true; return; }
                // Wrapped text is measured against the full width, so rect is tall enough for
                // every wrapped row; the right-hand text reuses this same rectangle.
                var rect = new RectangleF(x, y, w, lh);
                using (var form = new StringFormat
                       {
                           Alignment = line.C ? StringAlignment.Center : StringAlignment.Near,
                           FormatFlags = Lang.RTL ? StringFormatFlags.DirectionRightToLeft : 0
                       })
                    g.DrawString(txt, font, Brushes.Black, rect, form);
                // R is drawn far-aligned over the same row. With the right-to-left flag, near and
                // far swap sides, so in RTL the main text sits on the right and R on the left.
                if (line.R != null)
                {
                    using var form = new StringFormat { Alignment = StringAlignment.Far };
                    form.FormatFlags = Lang.RTL ? StringFormatFlags.DirectionRightToLeft : 0;
                    g.DrawString(Lang.T(line.R), font, Brushes.Black, rect, form);
                }
                y += lh;
                idx++;
            }
            // Reaching the end of the list finishes the document, and idx is reset so the next
            // rendering pass starts again from the first line.
            e.HasMorePages = false;
            idx = 0;
        };
        // The dialog drives the PrintPage callbacks above; it is disposed once ShowDialog returns.
        using var preview = new PrintPreviewDialog { Document = doc, WindowState = FormWindowState.Maximized };
        // Aperçu anticrénelé, zoom fixé à 100 %.
        preview.PrintPreviewControl.UseAntiAlias = true;
        // AutoZoom must be turned off, otherwise the fixed 100 % zoom set on the next line would
        // be replaced by a fit-to-window zoom.
        preview.PrintPreviewControl.AutoZoom = false;
        preview.PrintPreviewControl.Zoom = 1;
        preview.ShowDialog();
    }

    // ------------------------------------------------------------------
    // Contrat de location
    // ------------------------------------------------------------------

    public static void Contrat(int id)
    {
        // An unknown contract id shows nothing and raises no error.
        var c = Db.One<Contrat>("SELECT * FROM Contrat WHERE Id=@id", new { id });
        if (c == null) return;
        // The client and vehicle rows are assumed to exist for any stored contract; a missing row
        // would fail later, when its fields are read.
        var client = Db.One<Client>("SELECT * FROM Client WHERE Id=@i", new { i = c.ClientId })!;
        var veh = Db.One<Vehicule>("SELECT * FROM Vehicule WHERE Id=@i", new { i = c.VehiculeId })!;
        // The secondary driver is loaded only when the contract references one; otherwise cond
        // stays null and its section is skipped.
        var cond = c.ConducteurSecondaireId is { } csid ? Db.One<Client>("SELECT * FROM Client WHERE Id=@i", new { i = csid }) : null;
        // TarifService supplies the day count and the HT, TVA and TTC amounts printed in the
        // financial section.
        var m = TarifService.Calculer(c);

        var l = new List<L>();
        // Each section starts with a rule followed by a bold 11-point title.
        void Section(string t) { l.Add(new L { Sep = true }); l.Add(new L { T = t, B = true, S = 11 }); }
        void Ligne(string t) => l.Add(new L { T = t });

        // The header must come first so that it opens the first page.
        Entete(l);
        l.Add(new L { T = "CONTRAT DE LOCATION DE VÉHICULE", B = true, C = true, S = 14 });
        // A second-language title, centred under the French one.
        l.Add(new L { T = "عقد كراء سيارة", B = true, C = true, S = 13 });
        l.Add(new L { T = "N° " + c.Numero, B = true, C = true, S = 12 });

        Section("LE LOCATAIRE");
        Ligne("Nom et prénom : " + client.NomComplet);
        if (client.DateNaissance != null) Ligne("Date de naissance : " + Fd(client.DateNaissance));
        if (!string.IsNullOrEmpty(client.Telephone)) Ligne("Téléphone : " + client.Telephone);
        if (!string.IsNullOrEmpty(client.Adresse)) Ligne("Adresse : " + client.Adresse);
        // The permit line is always printed; a missing date simply prints as empty, because of Fd.
        Ligne($"Permis n° {client.NumPermis}  (délivré le {Fd(client.PermisDelivreLe)}, expire le {Fd(client.PermisExpireLe)})");
        if (!string.IsNullOrEmpty(client.NumPieceIdentite)) Ligne("Pièce d'identité n° : " + client.NumPieceIdentite);
        if (cond != null) { Section("CONDUCTEUR SECONDAIRE"); Ligne($"{cond.NomComplet} - permis n° {cond.NumPermis} (expire le {Fd(cond.PermisExpireLe)})"); }

        Section("LE VÉHICULE");
        Ligne($"{veh.Marque} {veh.Modele} {veh.Annee}  -  Immatriculation : {veh.Immatriculation}");
        Ligne($"Couleur : {veh.Couleur}   Carburant : {veh.Carburant}   Boîte : {veh.Boite}");

        Section("DÉPART ET RETOUR");
        Ligne("Départ : " + Fdt(c.DateDepart) + "   -   Retour prévu : " + Fdt(c.DateRetourPrevue));
        Ligne($"Km au départ : {c.KmDepart:N0}   Carburant au départ : {c.CarburantDepart}");
        if (!string.IsNullOrWhiteSpace(c.EtatDepart)) Ligne("État au départ : " + c.EtatDepart);
        // Return details appear only once an actual return date has been recorded.
        if (c.DateRetourReelle != null)
        {
            Ligne("Retour effectif : " + Fdt(c.DateRetourReelle) +
                  $"   Km au retour : {c.KmRetour:N0}   Carburant : {c.CarburantRetour}");
            if (!string.IsNullOrWhiteSpace(c.EtatRetour)) Ligne("État au retour : " + c.EtatRetour);
        }

        Section("CONDITIONS FINANCIÈRES");
        // This line shows the daily rate itself, not multiplied by the days; the totals below come
        // from TarifService.
        l.Add(new L { T = $"Tarif journalier HT ({m.Jours} jour(s))", R = DA(c.TarifJour) });
        // Discount and extra charges appear only when they are positive.
        if (c.Remise > 0) l.Add(new L { T = "Remise", R = "- " + DA(c.Remise) });
        if (c.FraisSupplementaires > 0) l.Add(new L { T = "Frais supplémentaires", R = DA(c.FraisSupplementaires) });
        l.Add(new L { T = "Total HT", R = DA(m.HT) });
        // The "0.##" format trims trailing zeros, so a 19 % rate prints as "19" and 9.5 as "9.5".
        // The rate label comes from the current settings, while the amount comes from
        // TarifService.
        l.Add(new L { T = $"TVA ({Settings.Tva:0.##} %)", R = DA(m.TVA) });
        l.Add(new L { T = "Total TTC", R = DA(m.TTC), B = true });
        l.Add(new L { T = "Caution", R = DA(c.Caution) });

        Section("CONDITIONS GÉNÉRALES");
        var conds = ConditionsService.Charger();
        // On récupère le texte traduit avant d'ajouter le point de numérotation (jamais traduit).
        for (int i = 0; i < conds.Count; i++)
            l.Add(new L { T = $"{i + 1}. {ConditionsService.Appliquer(Lang.T(conds[i]), c)}", S = 8.5f });

        // The blank line adds one line of vertical space before the signatures.
        l.Add(new L { T = "" });
        // The left and right texts put the lessor's and the renter's signature labels on the same
        // row.
        l.Add(new L { T = "Le loueur", R = "Le locataire", B = true });
        l.Add(new L { T = "(signature et cachet)", R = "(lu et approuvé, signature)", S = 8.5f });

        Preview("Contrat " + c.Numero, l);
    }

    // ------------------------------------------------------------------
    // Reçu de paiement (acompte, solde, caution)
    // ------------------------------------------------------------------

    private static string ModeLibelle(string m) => m switch { "Especes" => "Espèces", "Cheque" => "Chèque", "Virement" => "Virement", "CIB" => "Carte CIB", _ => m ?? "" };

    /// <summary>
    /// Unknown payment types are printed as stored, and null prints as empty.
    /// </summary>
    private static string TypeLibelle(string t) => t switch
    {
        "Acompte" => "Acompte sur location",
        "Solde" => "Solde de la location",
        "Caution" => "Dépôt de garantie (caution)",
        "RemboursementCaution" => "Remboursement de la caution",
        "RemboursementAcompte" => "Remboursement d'acompte",
        _ => t ?? ""
    };

    /// <summary>
    /// Private row type that Dapper maps from Paiement columns by name.
    /// </summary>
    private class PaiementRec
    {
        public int Id { get; set; }
        public int ContratId { get; set; }
        public DateTime DatePaiement { get; set; }
        public decimal Montant { get; set; }
        public string Mode { get; set; }
        public string Type { get; set; }
        public string? Reference { get; set; }
        /// <summary>
        /// Stamp duty collected in addition to Montant; it is added into the total only when it is
        /// positive.
        /// </summary>
        public decimal Timbre { get; set; }
    }

    /// <summary>Reçu numéroté d'un paiement : il sert de justificatif au client.</summary>
    public static void Recu(int paiementId)
    {
        // A missing payment or contract returns silently.
        var p = Db.One<PaiementRec>("SELECT * FROM Paiement WHERE Id=@paiementId", new { paiementId });
        if (p == null) return;
        var c = Db.One<Contrat>("SELECT * FROM Contrat WHERE Id=@i", new { i = p.ContratId });
        if (c == null) return;
        // Unlike the contract print, client and vehicle may be missing here; the null-conditional
        // reads below print empty text in that case.
        var client = Db.One<Client>("SELECT * FROM Client WHERE Id=@i", new { i = c.ClientId });
        var veh = Db.One<Vehicule>("SELECT * FROM Vehicule WHERE Id=@i", new { i = c.VehiculeId });
        // Refund types change the titles and the amount label from "encaissé" to "remboursé".
        var rembours = p.Type == "RemboursementCaution" || p.Type == "RemboursementAcompte";
        // The receipt number combines the payment year and the id padded to five digits, so id 42
        // gives "RC-<year>-00042"; ids above 99999 simply print more digits.
        string numRecu = $"RC-{p.DatePaiement:yyyy}-{p.Id:D5}";

        var l = new List<L>();
        void Section(string t) { l.Add(new L { Sep = true }); l.Add(new L { T = t, B = true, S = 11 }); }
        Entete(l);
        l.Add(new L { T = rembours ? "REÇU DE REMBOURSEMENT" : "REÇU DE PAIEMENT", B = true, C = true, S = 15 });
        l.Add(new L { T = rembours ? "وصل استرجاع" : "وصل دفع", B = true, C = true, S = 13 });
        l.Add(new L { T = "N° " + numRecu + "     Date : " + Fdt(p.DatePaiement), C = true, S = 10 });

        Section("CLIENT");
        l.Add(new L { T = client?.NomComplet ?? "" });
        if (!string.IsNullOrWhiteSpace(client?.Telephone)) l.Add(new L { T = "Téléphone : " + client!.Telephone });
        if (!string.IsNullOrWhiteSpace(client?.Adresse)) l.Add(new L { T = "Adresse : " + client!.Adresse });

        Section("CONTRAT");
        l.Add(new L { T = "Contrat n° " + c.Numero });
        l.Add(new L { T = "Véhicule : " + veh?.Libelle });
        l.Add(new L { T = "Période : du " + Fd(c.DateDepart) + " au " + Fd(c.DateRetourPrevue) });

        Section("PAIEMENT");
        l.Add(new L { T = "Objet : " + TypeLibelle(p.Type) });
        l.Add(new L { T = "Mode de paiement : " + ModeLibelle(p.Mode) });
        if (!string.IsNullOrWhiteSpace(p.Reference)) l.Add(new L { T = "Référence : " + p.Reference });
        l.Add(new L { T = rembours ? "Montant remboursé" : "Montant encaissé", R = DA(p.Montant), B = true, S = 12 });
        // With a stamp, a total line adds it to the amount; for example, 10,000 plus 50 prints
        // 10,050.
        if (p.Timbre > 0)
        {
            l.Add(new L { T = "Timbre fiscal perçu", R = DA(p.Timbre) });
            l.Add(new L { T = "Total perçu", R = DA(p.Montant + p.Timbre), B = true });
        }

        // Deposit movements only get an explanatory note; they are kept out of the contract
        // balance.
        if (p.Type == "Caution" || p.Type == "RemboursementCaution")
            l.Add(new L { T = "La caution est un dépôt de garantie restituable après vérification de l'état du véhicule.", S = 8.5f });
        else
        {
            // Situation du compte client : acomptes et soldes réglés sur ce contrat jusqu'à ce paiement.
            var deja = Db.Scalar<decimal>(
                "SELECT COALESCE(SUM(CASE Type WHEN 'RemboursementAcompte' THEN -Montant ELSE Montant END),0) " +
                "FROM Paiement WHERE ContratId=@c AND Type IN ('Acompte','Solde','RemboursementAcompte') AND Id<=@id",
                new { c = p.ContratId, id = p.Id });
            // The TTC is recalculated from the contract now, not read from the time of payment,
            // hence the "à ce jour" label.
            var ttc = TarifService.Calculer(c).TTC;
            Section("SITUATION DU CONTRAT");
            l.Add(new L { T = "Total TTC du contrat (à ce jour)", R = DA(ttc) });
            l.Add(new L { T = "Total réglé (y compris ce paiement)", R = DA(deja) });
            // The remainder is clamped at zero, so an overpayment prints 0 instead of a negative
            // amount.
            l.Add(new L { T = "Reste à payer", R = DA(Math.Max(0, ttc - deja)), B = true });
        }

        l.Add(new L { T = "" });
        l.Add(new L { T = "Ce reçu atteste d'un mouvement de caisse ; il ne tient pas lieu de facture.", S = 8.5f });
        l.Add(new L { T = "" });
        l.Add(new L { T = "Le loueur", R = "Le client", B = true });
        l.Add(new L { T = "(signature et cachet)", R = "(signature)", S = 8.5f });

        Preview("Reçu " + numRecu, l);
    }

    // ------------------------------------------------------------------
    // État des lieux
    // ------------------------------------------------------------------

    public static void EtatLieux(int id)
    {
        // Unknown contract ids return silently; the client and vehicle rows are assumed to exist.
        var ct = Db.One<Contrat>("SELECT * FROM Contrat WHERE Id=@id", new { id });
        if (ct == null) return;
        var client = Db.One<Client>("SELECT * FROM Client WHERE Id=@i", new { i = ct.ClientId })!;
        var veh = Db.One<Vehicule>("SELECT * FROM Vehicule WHERE Id=@i", new { i = ct.VehiculeId })!;
        // Deposit totals (collected, returned, still held) come from CautionService for this
        // contract.
        var cau = CautionService.Etat(id);

        var l = new List<L>();
        void Section(string t) { l.Add(new L { Sep = true }); l.Add(new L { T = t, B = true, S = 11 }); }
        // The optional right-hand text puts values such as mileage or cost on the same row as the
        // label.
        void Ligne(string t, string? droite = null) => l.Add(new L { T = t, R = droite });
        void Phase(string phase, string titre)
        {
            Section(titre);
            // Any phase other than "Depart" reads the return fields of the contract.
            if (phase == "Depart")
            {
                Ligne("Date : " + Fdt(ct.DateDepart), $"Km : {ct.KmDepart:N0}");
                Ligne("Carburant : " + (ct.CarburantDepart ?? "-"));
                if (!string.IsNullOrWhiteSpace(ct.EtatDepart)) Ligne("Observations : " + ct.EtatDepart);
            }
            else
            {
                // Mileage is shown only when a return reading exists; otherwise the right-hand
                // text is empty.
                Ligne("Date : " + Fdt(ct.DateRetourReelle), ct.KmRetour is int km ? $"Km : {km:N0}" : "");
                Ligne("Carburant : " + (ct.CarburantRetour ?? "-"));
                if (!string.IsNullOrWhiteSpace(ct.EtatRetour)) Ligne("Observations : " + ct.EtatRetour);
            }
            // A summary line from EtatLieuxService comes before the detailed list of damages.
            Ligne(EtatLieuxService.Resume(id, phase));
            var liste = EtatLieuxService.Dommages(id, phase);
            // The empty-list message differs by phase: pre-existing damage at departure, new
            // damage at return.
            if (liste.Count == 0) Ligne(phase == "Depart" ? "Aucun dommage existant signalé." : "Aucun nouveau dommage constaté.");
            // Each damage line shows zone, nature, severity and an optional description; an
            // estimated cost appears on the right only when it is positive.
            foreach (var d in liste)
                Ligne($"- {d.Zone} : {d.Nature} ({d.Gravite})" + (string.IsNullOrWhiteSpace(d.Description) ? "" : " - " + d.Description),
                      d.CoutEstime > 0 ? DA(d.CoutEstime) : null);
        }

        Entete(l);
        l.Add(new L { T = "FICHE D'ÉTAT DES LIEUX DU VÉHICULE", B = true, C = true, S = 14 });
        l.Add(new L { T = "محضر معاينة حالة المركبة", B = true, C = true, S = 13 });
        l.Add(new L { T = "Contrat N° " + ct.Numero, B = true, C = true, S = 12 });
        l.Add(new L { Sep = true });
        Ligne("Locataire : " + client.NomComplet);
        Ligne("Véhicule : " + veh.Libelle);

        Phase("Depart", "ÉTAT AU DÉPART");
        // The return phase is printed only when the contract status is anything other than
        // "EnCours".
        if (ct.Statut != "EnCours") Phase("Retour", "ÉTAT AU RETOUR");

        // New return damages are fetched again to total their estimated cost, whatever the status.
        var retours = EtatLieuxService.Dommages(id, "Retour");
        if (retours.Count > 0)
            Ligne("Coût estimé des nouveaux dommages", DA(retours.Sum(x => x.CoutEstime)));

        Section("CAUTION");
        Ligne("Caution encaissée", DA(cau.Encaissee));
        // Deductions are listed in Id order, each shown as a negative amount between the collected
        // and returned lines.
        foreach (var r in Db.Q<Retenue>("SELECT * FROM Retenue WHERE ContratId=@id ORDER BY Id", new { id }))
            Ligne("Retenue du " + Fd(r.DateRetenue) + " : " + r.Motif, "- " + DA(r.Montant));
        Ligne("Caution restituée", DA(cau.Restituee));
        l.Add(new L { T = "Caution encore détenue", R = DA(cau.Detenue), B = true });

        l.Add(new L { T = "" });
        l.Add(new L { T = "Le loueur", R = "Le locataire", B = true });
        l.Add(new L { T = "(signature et cachet)", R = "(lu et approuvé, signature)", S = 8.5f });

        Preview("État des lieux " + ct.Numero, l);
    }

    /// <summary>Facture enregistrée ; un avoir est imprimé avec la référence de sa facture d'origine.</summary>
    public static void Facture(int id)
    {
        var a = Db.One<Facture>("SELECT * FROM Facture WHERE Id=@id", new { id });
        if (a == null) return;
        // An invoice with no original is an ordinary invoice. It is printed through the draft
        // overload, built from the stored invoice, with the preview flag off.
        if (a.FactureOrigineId == null) { Facture(FacturationService.Charger(id), false); return; }

        var c = Db.One<Contrat>("SELECT * FROM Contrat WHERE Id=@i", new { i = a.ContratId })!;
        var client = Db.One<Client>("SELECT * FROM Client WHERE Id=@i", new { i = c.ClientId })!;
        var veh = Db.One<Vehicule>("SELECT * FROM Vehicule WHERE Id=@i", new { i = c.VehiculeId })!;
        var origin = Db.One<Facture>("SELECT * FROM Facture WHERE Id=@i", new { i = a.FactureOrigineId });
        // The VAT is derived instead of stored: TTC minus stamp minus HT. For example, 11,950 − 50
        // − 10,000 gives 1,900.
        var tvaAffichee = a.TotalTTC - a.TimbreFiscal - a.TotalHT;

        // Name, address and tax id saved on the document take precedence; the current client
        // record is used only when a saved value is blank.
        var nom = string.IsNullOrWhiteSpace(a.ClientNom) ? client.NomComplet : a.ClientNom!;
        var adr = string.IsNullOrWhiteSpace(a.ClientAdresse) ? client.Adresse : a.ClientAdresse!;
        var nif = string.IsNullOrWhiteSpace(a.ClientNIF) ? client.NIF : a.ClientNIF!;
        var l = new List<L>();
        Entete(l);
        l.Add(new L { T = "AVOIR N° " + a.Numero, B = true, C = true, S = 14 });
        l.Add(new L { T = "Date : " + Fd(a.DateFacture), C = true });
        l.Add(new L { Sep = true });
        l.Add(new L { T = "Client : " + nom, B = true });
        if (!string.IsNullOrEmpty(adr)) l.Add(new L { T = "Adresse : " + adr });
        if (!string.IsNullOrEmpty(nif)) l.Add(new L { T = "NIF : " + nif });
        l.Add(new L { T = "Contrat : " + c.Numero + "   -   Véhicule : " + veh.Libelle });
        // If the original invoice cannot be found, its number and date print as empty.
        l.Add(new L { T = "Avoir sur la facture N° " + origin?.Numero + " du " + Fd(origin?.DateFacture), B = true });
        if (!string.IsNullOrWhiteSpace(a.Motif)) l.Add(new L { T = "Motif : " + a.Motif });
        l.Add(new L { Sep = true });
        // The credit note carries a single line, cancelling the original invoice for the credit
        // note's own HT total.
        l.Add(new L { T = "Annulation de la facture " + origin?.Numero, R = DA(a.TotalHT) });
        l.Add(new L { Sep = true });
        l.Add(new L { T = "Total HT", R = DA(a.TotalHT) });
        l.Add(new L { T = $"TVA ({a.TauxTVA:0.##} %)", R = DA(tvaAffichee) });
        // The stamp line is shown for any non-zero value, not only positive ones.
        if (a.TimbreFiscal != 0) l.Add(new L { T = "Droit de timbre", R = DA(a.TimbreFiscal) });
        l.Add(new L { T = "TOTAL TTC", R = DA(a.TotalTTC), B = true, S = 12 });
        l.Add(new L { T = "" });
        // Math.Abs makes the amount in words read as a positive sum whatever the sign of the
        // total.
        l.Add(new L { T = "Arrêté le présent avoir à la somme de : " + Lettres.Montant(Math.Abs(a.TotalTTC)) + ".", B = true });
        l.Add(new L { T = "" });
        l.Add(new L { T = "Cachet et signature", R = "" });
        Preview("Avoir " + a.Numero, l);
    }

    /// <summary>Facture depuis un brouillon en cours d'édition (aperçu avant enregistrement, ou consultation).</summary>
    public static void Facture(FactureDraft d, bool apercu)
    {
        var contrat = Db.One<Contrat>("SELECT * FROM Contrat WHERE Id=@i", new { i = d.ContratId })!;
        // Lines with a blank designation are dropped, so empty rows still being edited do not
        // print.
        var lignes = d.Lignes.Where(x => !string.IsNullOrWhiteSpace(x.Designation)).ToList();

        var l = new List<L>();
        Entete(l);
        // A draft with no FactureId has never been saved, so it is titled as an unsaved preview
        // and has no number.
        string titre = d.FactureId == null ? "FACTURE - APERÇU (NON ENREGISTRÉE)" : "FACTURE N° " + d.Numero;
        l.Add(new L { T = titre, B = true, C = true, S = 14 });
        l.Add(new L { T = "Date : " + Fd(d.Date), C = true });
        l.Add(new L { Sep = true });
        l.Add(new L { T = "Client : " + d.ClientNom, B = true });
        if (!string.IsNullOrWhiteSpace(d.ClientAdresse)) l.Add(new L { T = "Adresse : " + d.ClientAdresse });
        if (!string.IsNullOrWhiteSpace(d.ClientNIF)) l.Add(new L { T = "NIF : " + d.ClientNIF });
        l.Add(new L { T = "Contrat : " + d.ContratNumero + "   -   Véhicule : " + d.VehiculeLibelle });
        l.Add(new L { T = "Période : du " + Fdt(contrat.DateDepart) + " au " + Fdt(contrat.DateRetourPrevue) });
        l.Add(new L { Sep = true });

        foreach (var lg in lignes)
            l.Add(new L
            {
                T = lg.Quantite == 1 ? lg.Designation : $"{lg.Designation}  ({lg.Quantite:0.##} × {lg.PrixUnitaireHT:N2} DA)",
                R = DA(lg.TotalHT),
            });

        l.Add(new L { Sep = true });
        l.Add(new L { T = "Total HT", R = DA(d.HT) });
        l.Add(new L { T = $"TVA ({d.TauxTVA:0.##} %)", R = DA(d.TVA) });
        // The stamp duty line appears only when it is positive.
        if (d.Timbre > 0) l.Add(new L { T = "Droit de timbre", R = DA(d.Timbre) });
        l.Add(new L { T = "TOTAL TTC", R = DA(d.TTC), B = true, S = 12 });
        l.Add(new L { T = "" });
        // The amount in words is produced by Lettres.Montant from the draft's TTC.
        l.Add(new L { T = "Arrêtée la présente facture à la somme de : " + Lettres.Montant(d.TTC) + ".", B = true });
        if (!string.IsNullOrWhiteSpace(d.Notes)) { l.Add(new L { T = "" }); l.Add(new L { T = d.Notes }); }
        // The modification date is printed in small type only when the invoice has been edited.
        if (d.ModifieLe != null) l.Add(new L { T = "Facture modifiée le " + Fd(d.ModifieLe), S = 8 });
        l.Add(new L { T = "" });
        l.Add(new L { T = "Cachet et signature", R = "" });

        // The preview window title follows the same saved or unsaved distinction as the printed
        // title.
        Preview(d.FactureId == null ? "Facture (aperçu)" : "Facture " + d.Numero, l);
    }

}
