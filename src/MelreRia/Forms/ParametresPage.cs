/*
 * Lists application users in a grid and offers toolbar buttons to add, edit and delete users, edit
 * agency details and operating parameters, edit contract terms and client message templates, and
 * back up the database. Each editor builds a list of Field descriptors and hands it to an
 * EditDialog, whose Save callback writes the values through Db or Settings. User edits reload the
 * grid only when the dialog returns OK. Logo changes are staged in local variables captured by the
 * chip callbacks and are written only when Save runs.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.Windows.Forms;

namespace MelreRia
{
    public class ParametresPage : PageBase
    {
        public ParametresPage() : base("Paramètres et utilisateurs", false)
        {
            AddBtn("Ajouter utilisateur", () => EditUser(null), null, 170);
            // Edits only when Need yields a selected id; otherwise nothing happens.
            AddBtn("Modifier", () => { int id; if (Need(out id)) EditUser(id); }, null, 100);
            AddBtn("Supprimer", DeleteUser, Ui.Danger, 110);
            AddBtn("Infos agence", EditAgence, Ui.Slate, 130);
            AddBtn("Termes du contrat", () => FrmConditions.Editer(), Ui.Slate, 160);
            AddBtn("Messages clients", EditMessages, Ui.Slate, 150);
            AddBtn("Sauvegarder la base", Sauvegarder, Ui.Success, 170);
            // Filled at construction so the grid shows users before any button is pressed.
            LoadData();
        }

        public override void LoadData()
        {
            // Users are ordered by name, and the aliases set the headers shown in the grid.
            Ui.Bind(Grid, Db.Table(@"SELECT Id, Nom, Login AS ""Identifiant"", Role AS ""Rôle"" FROM Utilisateur ORDER BY Nom"));
        }

        private void EditUser(int? id)
        {
            // A new user starts with the Agent role; an existing one is reloaded from the
            // database.
            var u = id == null ? new Utilisateur { Role = "Agent" } : Db.One<Utilisateur>("SELECT * FROM Utilisateur WHERE Id=@id", new { id });
            // The row may have been deleted since the grid was loaded, in which case the edit is
            // abandoned.
            if (u == null) return;
            var fields = new List<Field>
            {
                new Field("nom","Nom complet", FT.Text, u.Nom, true),
                new Field("login","Identifiant", FT.Text, u.Login, true),
                new Field("role","Rôle", FT.Combo, u.Role).Opts("Admin","Agent","Comptable"),
                new Field("pwd", id == null ? "Mot de passe" : "Nouveau mot de passe (facultatif)", FT.Password, "", id == null)
            };
            var d = new EditDialog(id == null ? "Nouvel utilisateur" : "Modifier l'utilisateur", fields, "Enregistrer")
            {
                Save = v => {
                    string pwd = v.S("pwd");
                    // Stops the signed-in user from demoting themselves, which could leave the
                    // agency with no administrator. Throwing from Save rejects the whole save.
                    if (id != null && id == Session.User.Id && v.S("role") != "Admin")
                        throw new InvalidOperationException("Vous ne pouvez pas retirer votre propre rôle Admin.");
                    // Empty is allowed, but lengths 1 to 3 are refused: "abc" is rejected and
                    // "abcd" is accepted.
                    if (pwd.Length > 0 && pwd.Length < 4) throw new InvalidOperationException("Mot de passe trop court (4 caractères minimum).");
                    if (id == null)
                        Db.Exec("INSERT INTO Utilisateur (Nom, Login, MotDePasseHash, Role) VALUES (@nom, @login, @h, @role)",
                            new { nom = v.S("nom"), login = v.S("login"), h = Security.Hash(pwd), role = v.S("role") });
                    else
                    {
                        // The hash is left out here so that an empty password field cannot
                        // overwrite it.
                        Db.Exec("UPDATE Utilisateur SET Nom=@nom, Login=@login, Role=@role WHERE Id=@id",
                            new { id, nom = v.S("nom"), login = v.S("login"), role = v.S("role") });
                        // Rehashed only when a new password was typed.
                        if (pwd.Length > 0) Db.Exec("UPDATE Utilisateur SET MotDePasseHash=@h WHERE Id=@id", new { id, h = Security.Hash(pwd) });
                    }
                }
            };
            if (d.ShowDialog() == DialogResult.OK) LoadData();
        }

        private void DeleteUser()
        {
            int id; if (!Need(out id)) return;
            // Self-deletion is refused before the confirmation prompt is shown.
            if (id == Session.User.Id) { Ui.Warn("Vous ne pouvez pas supprimer votre propre compte."); return; }
            if (!Ui.Ask("Supprimer cet utilisateur ?")) return;
            Db.Exec("DELETE FROM Utilisateur WHERE Id=@id", new { id }); LoadData();
        }

        private void EditAgence()
        {
            // Encoded image chosen in this dialog, or null if none was chosen.
            string logoNouveau = null;
            // Set when the user asks to remove the logo. Choosing a logo and removing it each
            // reset the other's state.
            bool logoSupprime = false;

            var fields = new List<Field>
            {
                new Field("nom","Nom de l'agence", FT.Text, Settings.Get("agence_nom","")),
                new Field("adr","Adresse", FT.Text, Settings.Get("agence_adresse","")),
                new Field("tel","Téléphone", FT.Text, Settings.Get("agence_tel","")),
                new Field("nif","NIF", FT.Text, Settings.Get("agence_nif","")),
                new Field("rc","N° Registre de commerce", FT.Text, Settings.Get("agence_rc","")),
                new Field("nis","NIS", FT.Text, Settings.Get("agence_nis","")),
                new Field("logo","Logo de l'agence", FT.Actions).Chips(
                    ("Choisir un logo…", ed => {
                        using var dlg = new OpenFileDialog { Title = "Logo de l'agence", Filter = "Images (*.png;*.jpg;*.jpeg;*.bmp)|*.png;*.jpg;*.jpeg;*.bmp" };
                        if (dlg.ShowDialog() != DialogResult.OK) return;
                        // If encoding fails, the previous staged state is kept and only a warning
                        // is shown.
                        try { logoNouveau = AgenceLogo.Encode(dlg.FileName); logoSupprime = false; }
                        catch { Ui.Warn("Image illisible ou inaccessible : " + dlg.FileName); return; }
                        // The preview is decoded from the encoded string, so it shows exactly what
                        // would be saved.
                        ed.SetPicture("logo_apercu", AgenceLogo.Decode(logoNouveau));
                        ed.SetInfo("logo_info", Lang.T(EtatLogo()));
                    }),
                    ("Supprimer le logo", ed => { logoNouveau = null; logoSupprime = true; ed.SetPicture("logo_apercu", null); ed.SetInfo("logo_info", Lang.T(EtatLogo())); })),
                new Field("logo_apercu","Aperçu", FT.Picture, AgenceLogo.Get()),
                new Field("logo_info","", FT.Info, Lang.T(EtatLogo())),
                new Field("tva","Taux de TVA (%)", FT.Dec, Settings.Tva),
                new Field("tol","Tolérance de retard (heures)", FT.Int, Settings.Tolerance),
                new Field("alj","Alertes : préavis documents (jours)", FT.Int, Settings.AlerteJours),
                new Field("vkm","Vidange tous les (km)", FT.Int, Settings.VidangeKm),
                new Field("vmo","Vidange au plus tard tous les (mois)", FT.Int, Settings.VidangeMois),
                new Field("scan","Exiger le scan du permis pour créer un contrat ou une réservation", FT.Check, Settings.Get("exiger_scan","")=="1")
            };
            // The dialog result is ignored because all persistence happens inside Save.
            new EditDialog("Informations de l'agence", fields, "Enregistrer")
            {
                Save = d => {
                    Settings.Set("agence_nom", d.S("nom")); Settings.Set("agence_adresse", d.S("adr")); Settings.Set("agence_tel", d.S("tel"));
                    Settings.Set("agence_nif", d.S("nif")); Settings.Set("agence_rc", d.S("rc")); Settings.Set("agence_nis", d.S("nis"));
                    // An empty string is saved to remove the logo. If the logo was neither changed
                    // nor removed, it is left untouched.
                    if (logoNouveau != null) AgenceLogo.Save(logoNouveau);
                    else if (logoSupprime) AgenceLogo.Save("");
                    // Invariant culture keeps a dot separator whatever the locale, so 19.5 is
                    // stored as "19.5", not "19,5".
                    Settings.Set("tva", d.M("tva").ToString(CultureInfo.InvariantCulture));
                    Settings.Set("tolerance", d.I("tol").ToString(CultureInfo.InvariantCulture));
                    Settings.Set("alerte_jours", d.I("alj").ToString(CultureInfo.InvariantCulture));
                    Settings.Set("vidange_km", d.I("vkm").ToString(CultureInfo.InvariantCulture));
                    Settings.Set("vidange_mois", d.I("vmo").ToString(CultureInfo.InvariantCulture));
                    // Stored as "1" or "0", matching the == "1" test used when the form is filled.
                    Settings.Set("exiger_scan", d.B("scan") ? "1" : "0");
                }
            }.ShowDialog();

            // A staged deletion takes priority, then a staged new logo, and only then the logo
            // already stored.
            string EtatLogo() => logoSupprime ? "Aucun logo" : (logoNouveau != null ? "Nouveau logo prêt (cliquez sur Enregistrer)" : (AgenceLogo.Get() != null ? "Logo enregistré" : "Aucun logo"));
        }

        private void EditMessages()
        {
            var fields = new List<Field>
            {
                new Field("i1","", FT.Info, "Variables : {client} {vehicule} {plaque} {date} {heure}"),
                new Field("i2","", FT.Info, "{jours} (retard) {agence} {tel} {numero}"),
                new Field("retour","Retour prévu", FT.Memo, Settings.Get("msg_retour", MessageService.DefRetour)),
                new Field("retard","Retard", FT.Memo, Settings.Get("msg_retard", MessageService.DefRetard)),
                new Field("resa","Réservation", FT.Memo, Settings.Get("msg_resa", MessageService.DefResa))
            };
            new EditDialog("Modèles de messages clients (WhatsApp / SMS)", fields, "Enregistrer")
            {
                Save = d => {
                    Settings.Set("msg_retour", d.S("retour")); Settings.Set("msg_retard", d.S("retard")); Settings.Set("msg_resa", d.S("resa"));
                }
            }.ShowDialog();
        }

        private void Sauvegarder()
        {
            // The suggested file name embeds today's date in yyyyMMdd form.
            using var d = new SaveFileDialog { Filter = "Base SQLite (*.db)|*.db", FileName = $"melreria_{DateTime.Today:yyyyMMdd}.db" };
            if (d.ShowDialog() != DialogResult.OK) return;
            // A backup failure is reported to the user with the exception message instead of
            // propagating.
            try
            {
                Db.Backup(d.FileName);
                Ui.Info("Sauvegarde effectuée.");
            }
            catch (Exception ex) { Ui.Warn("Échec de la sauvegarde : " + ex.Message); }
        }
    }
}
