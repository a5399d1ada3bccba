/*
 * Shows a modal licence dialog whose layout depends on LicenseService.State, read once when the
 * form is built. An activated licence gets a short screen with the status, its detail and a close
 * button. Any other state gets the detail coloured by state, the read-only machine identifier with
 * a copy button, a key box, and buttons to activate offline or online. Both activation paths close
 * the dialog with OK only on success and leave it open on failure so the user can retry. Closing
 * or quitting returns Cancel.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using Guna.UI2.WinForms;

namespace MelreRia
{
    public class FrmLicense : LForm
    {
        /// <summary>
        /// Kept as a field so Activer can read the typed text, but it is added to Controls only in
        /// the non-activated layout.
        /// </summary>
        private readonly Guna2TextBox _key = new Guna2TextBox { PlaceholderText = "Clé d'activation ou code de prolongation", Left = 30, Top = 252, Width = 460, Height = 40 };

        public FrmLicense(bool obligatoire)
        {
            Text = "MelreRia - Licence";
            ClientSize = new Size(520, 480);
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            MinimizeBox = false;
            ShowInTaskbar = false;
            StartPosition = FormStartPosition.CenterScreen;
            Font = Ui.F;
            BackColor = Color.White;

            // This branch returns early, so _online stays unassigned and neither activation
            // handler is wired on this screen.
            if (LicenseService.State == LicState.Activated)
            {
                // Écran d'information simple.
                ClientSize = new Size(520, 230);
                var lgTitre = new Label { Text = "Licence MelreRia", Font = new Font("Segoe UI", 18, FontStyle.Bold), ForeColor = Ui.Primary, Left = 30, Top = 20, Width = 460, Height = 40 };
                var lgSt = new Label { Text = LicenseService.StatusText, ForeColor = Ui.Success, Font = new Font("Segoe UI", 16, FontStyle.Bold), Left = 30, Top = 76, Width = 460, Height = 44, TextAlign = ContentAlignment.MiddleCenter };
                var lgDet = new Label { Text = LicenseService.Detail, ForeColor = Color.Gray, Left = 30, Top = 124, Width = 460, Height = 28, TextAlign = ContentAlignment.MiddleCenter };
                var lgClose = Ui.Btn("Fermer", () => DialogResult = DialogResult.Cancel, Ui.Slate, 200);
                lgClose.Left = 160; lgClose.Top = 168; lgClose.Height = 42;
                Controls.AddRange(new Control[] { lgTitre, lgSt, lgDet, lgClose });
                AcceptButton = lgClose;
                return;
            }

            // Trial is shown in orange, and any state not matched by an earlier arm falls through
            // to the danger colour.
            var statusColor = LicenseService.State switch
            {
                LicState.Activated => Ui.Success,
                LicState.Trial => Color.DarkOrange,
                _ => Ui.Danger
            };

            var titre = new Label { Text = "Licence MelreRia", Font = new Font("Segoe UI", 18, FontStyle.Bold), ForeColor = Ui.Primary, Left = 30, Top = 20, Width = 460, Height = 40 };
            var statut = new Label { Text = LicenseService.Detail, ForeColor = statusColor, Font = new Font("Segoe UI", 10, FontStyle.Bold), Left = 30, Top = 68, Width = 460, Height = 56 };

            var lblId = new Label { Text = "Identifiant de cet ordinateur (à communiquer à ZENTATIX) :", Left = 30, Top = 132, Width = 460, Height = 22 };
            var id = new Guna2TextBox { Text = LicenseService.MachineIdDisplay, ReadOnly = true, Left = 30, Top = 158, Width = 360, Height = 40, Font = new Font("Consolas", 11, FontStyle.Bold) };
            // Clipboard errors are swallowed, so a failed copy leaves the dialog unchanged.
            var copy = Ui.Btn("Copier", () => { try { Clipboard.SetText(id.Text); } catch { } }, Ui.Slate, 90);
            copy.Left = 400; copy.Top = 160;

            var lblKey = new Label { Text = "Clé d'activation ou code de prolongation :", Left = 30, Top = 226, Width = 460, Height = 22 };

            var actives = Ui.Btn("Activer", Activer, Ui.Primary, 200);
            actives.Left = 30; actives.Top = 312; actives.Height = 42;
            // obligatoire only changes the caption, and both captions return Cancel, leaving any
            // quit to the caller.
            var fermer = Ui.Btn(obligatoire ? "Quitter" : "Fermer", () => DialogResult = DialogResult.Cancel, Ui.Slate, 200);
            fermer.Left = 290; fermer.Top = 312; fermer.Height = 42;

            _online = Ui.Btn("Activer en ligne", ActiverEnLigne, Color.FromArgb(13, 148, 136), 460);
            _online.Left = 30; _online.Top = 366; _online.Height = 42;

            var lblInfo = new Label { Text = "Pour obtenir une clé : ZENTATIX — zentatix.example", ForeColor = Color.Gray, Left = 30, Top = 424, Width = 460, Height = 24 };

            Controls.AddRange(new Control[] { titre, statut, lblId, id, copy, lblKey, _key, actives, fermer, _online, lblInfo });
            AcceptButton = actives;
        }

        /// <summary>
        /// The null-forgiving initializer only silences the nullable warning; the real button is
        /// assigned in the constructor's non-activated path.
        /// </summary>
        private Guna2Button _online = null!;

        /// <summary>
        /// TryActivate supplies a message either way. Setting DialogResult on success closes the
        /// modal dialog, while a failure only warns and keeps the form open.
        /// </summary>
        private void Activer()
        {
            if (LicenseService.TryActivate(_key.Text, out string message))
            {
                Ui.Info(message);
                DialogResult = DialogResult.OK;
            }
            else
            {
                Ui.Warn(message);
            }
        }

        /// <summary>
        /// Disabling the button first blocks a second concurrent request while the await is
        /// pending.
        /// </summary>
        private async void ActiverEnLigne()
        {
            _online.Enabled = false;
            try
            {
                var r = await LicenseOnlineService.ActiverAsync();
                if (!r.Ok) { Ui.Warn(r.Message); return; }
                Ui.Info(r.Message);
                // A success message is shown even when nothing was applied. The dialog closes only
                // if the response was applied and the licence now checks valid.
                if (r.Applied && LicenseService.IsValid) DialogResult = DialogResult.OK;
            }
            finally
            {
                // The finally block re-enables the button after an error or early return, and the
                // IsDisposed check skips it if the form was disposed during the await.
                if (!IsDisposed) _online.Enabled = true;
            }
        }
    }
}
