/*
 * A modal dialog shows an available update's version and release notes next to the running
 * version, and offers to install it now or later. "Plus tard" only sets DialogResult to Cancel,
 * which closes the dialog. "Installer maintenant" starts InstallerAsync, which downloads the
 * update while showing progress, asks for confirmation, hands the file to UpdateService.Installer
 * and closes with OK. If the user declines or the download fails, the form restores its controls
 * so the user can try again.
 */
using System.Drawing;
using System.Windows.Forms;
using Guna.UI2.WinForms;

namespace MelreRia;

// Fenêtre de mise à jour : affiche les notes de version et propose de l'installer.
public class FrmUpdate : LForm
{
    private readonly UpdateInfo _info;
    private readonly Guna2Button _go, _later;
    private readonly ProgressBar _bar = new() { Left = 24, Top = 296, Width = 512, Height = 12, Visible = false };
    private readonly Label _status = new() { Left = 24, Top = 314, Width = 512, Height = 22,
        ForeColor = Color.Gray };

    public FrmUpdate(UpdateInfo info)
    {
        _info = info;
        Text = "MelreRia - Mise à jour";
        ClientSize = new Size(560, 400);
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = false;
        MinimizeBox = false;
        ShowInTaskbar = false;
        StartPosition = FormStartPosition.CenterScreen;
        Font = Ui.F;
        BackColor = Color.White;

        var titre = new Label { Text = "Mise à jour disponible", Left = 24, Top = 16, Width = 512, Height = 32, Font = new Font("Segoe UI", 15, FontStyle.Bold), ForeColor = Ui.Primary };
        var sous = new Label { Text = $"Version {info.Version}  (vous utilisez la version {UpdateService.VersionLocale})", Left = 24, Top = 54, Width = 512, Height = 24, ForeColor = Color.Gray };
        var lblNotes = new Label { Text = "Nouveautés :", Left = 24, Top = 90, Width = 300, Height = 22 };
        // Notes are converted from LF to CRLF because a multiline TextBox only breaks lines on
        // CRLF; without this, bare-LF notes would run together on one line.
        var notes = new TextBox
        {
            Left = 24, Top = 114, Width = 512, Height = 160,
            Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Vertical,
            BackColor = Color.White, Font = new Font("Segoe UI", 10),
            Text = string.IsNullOrWhiteSpace(info.Notes) ? "(aucune note)" : info.Notes.Replace("\n", "\r\n")
        };
        // InstallerAsync is async void, so the click callback starts it and returns at the first
        // await; the method catches its own exceptions.
        _go = Ui.Btn("Installer maintenant", () => InstallerAsync(), Ui.Primary, 190);
        _later = Ui.Btn("Plus tard", () => DialogResult = DialogResult.Cancel, Ui.Slate, 120);
        _go.Left = 24; _go.Top = 348;
        _later.Left = _go.Right + 8; _later.Top = 348;

        Controls.AddRange(new Control[] { titre, sous, lblNotes, notes, _bar, _status, _go, _later });
    }

    private async void InstallerAsync()
    {
        // Both buttons are disabled during the download so that a second download cannot start and
        // the dialog cannot be cancelled mid-transfer.
        _go.Enabled = false;
        _later.Enabled = false;
        _bar.Visible = true;
        _bar.Value = 0;
        _status.Text = "Téléchargement en cours…";

        // Gère ses propres erreurs : sans ça, une exception dans l'async void plante l'app sans trace.
        try
        {
            // Progress created on the UI thread posts its callbacks back to that thread, so the
            // bar can be set directly; the clamp keeps ProgressBar.Value from throwing on
            // out-of-range reports, e.g. 105 becomes 100 and -3 becomes 0.
            string path = await UpdateService.TelechargerAsync(_info, new Progress<int>(p => _bar.Value = Math.Clamp(p, 0, 100)));
            _status.Text = "Téléchargement vérifié.";
            if (Ui.Ask("Téléchargement terminé.\nMelreRia va se fermer, installer la mise à jour (la base est sauvegardée), puis se rouvrir.\n\nContinuer ?"))
            {
                UpdateService.Installer(path);   // l'application se ferme pour céder le fichier .exe
                // Setting DialogResult on a modal form closes it, and the return skips the reset
                // below.
                DialogResult = DialogResult.OK;
                return;
            }
        }
        catch (Exception ex)
        {
            Ui.Warn("Échec de la mise à jour :\n" + ex.Message);
        }
        // This is reached when the user declines the prompt or an exception was caught; the bar is
        // hidden and both buttons are re-enabled for a retry.
        _bar.Visible = false;
        _status.Text = "";
        _go.Enabled = true;
        _later.Enabled = true;
    }
}
