/*
 * Shows a borderless login dialog. Connect looks up the user by the trimmed identifier, checks the
 * password against the stored hash, puts the user in Session.User and sets DialogResult to OK,
 * while Escape or the drawn X set Cancel. With no system title bar, a left mouse-down on the
 * header or subtitle is passed to Windows as a caption click so the window can still be dragged,
 * and OnSizeChanged clips the window to a rounded region. The last successful login is saved in
 * Settings and put back into the identifier field on the next opening.
 */
using System.Runtime.InteropServices;
using Guna.UI2.WinForms;

namespace MelreRia;

/// <summary>Fenêtre de connexion</summary>
public class FrmLogin : LForm
{
    // Glisser la fenêtre depuis sa zone supérieure (la WinForms n'a plus de barre de titre système)
    private const int WM_NCLBUTTONDOWN = 0xA1, HTCAPTION = 0x2;
    /// <summary>
    /// ReleaseCapture frees the mouse capture the clicked control took on button down, so the
    /// caption message sent next can start a native window move.
    /// </summary>
    [DllImport("user32.dll")] private static extern bool ReleaseCapture();
    [DllImport("user32.dll")] private static extern IntPtr SendMessage(IntPtr hWnd, int msg, int wParam, int lParam);
    protected override bool Mirror => false;
    /// <summary>
    /// Both fields start at x 40 with width 300, which leaves a 40 pixel margin on each side of the
    /// 380 pixel client width.
    /// </summary>
    readonly Guna2TextBox _login = new() { PlaceholderText = "Identifiant", Width = 300, Height = 42, Left = 40, Top = 168, BorderRadius = 8 };
    readonly Guna2TextBox _pwd = new() { PlaceholderText = "Mot de passe", Width = 300, Height = 42, Left = 40, Top = 220, UseSystemPasswordChar = true, BorderRadius = 8 };
    public FrmLogin()
    {
        Text = "MelreRia - Connexion"; ClientSize = new(380, 414);
        FormBorderStyle = FormBorderStyle.None; // pas de barre de titre système
        StartPosition = FormStartPosition.CenterScreen;
        KeyPreview = true; Font = Ui.F; BackColor = Color.White;
        // KeyPreview lets the form see Escape even while a text box has focus.
        KeyDown += (_, e) => { if (e.KeyCode == Keys.Escape) DialogResult = DialogResult.Cancel; };

        // En-tête (custom : bandes de couleur + X)
        var hdr = new Panel { Left = 0, Top = 0, Width = 380, Height = 138, BackColor = Color.White };
        hdr.Paint += (_, e) =>
        {
            var g = e.Graphics; g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
            // Two 4 pixel stripes of 190 each, 0 to 190 and 190 to 380, span the full header
            // width.
            using (var b = new System.Drawing.SolidBrush(Ui.Primary)) g.FillRectangle(b, 0, 0, 190, 4);
            using (var b = new System.Drawing.SolidBrush(Color.FromArgb(251, 133, 0))) g.FillRectangle(b, 190, 0, 190, 4);
            // logo ; repli texte si la ressource est absente
            if (!BrandLogo.Draw(g, new Rectangle(50, 20, 280, 84)))
                using (var f = new Font("Segoe UI", 22f, FontStyle.Bold))
                    TextRenderer.DrawText(g, "MelreRia", f, new Rectangle(46, 30, 288, 46), Ui.Primary,
                        TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding);
        };
        var sub = new Label { Text = "Gestion de location de voitures", ForeColor = Ui.Muted, AutoSize = false,
            Left = 46, Width = 288, Height = 24, Top = 106, TextAlign = System.Drawing.ContentAlignment.MiddleCenter, BackColor = Color.Transparent };
        var close = new CloseButton { Left = 334, Top = 0 };
        close.Click += (_, _) => DialogResult = DialogResult.Cancel;
        hdr.Controls.AddRange(new Control[] { sub, close });
        close.BringToFront(); // au-dessus du panel pour recevoir le clic

        // Glisser-déplacer : on reproduit la zone de titre manquante
        foreach (Control ct in new Control[] { hdr, sub })
            ct.MouseDown += (_, e) =>
            {
                if (e.Button != MouseButtons.Left) return;
                // HTCAPTION makes Windows treat the press as a title bar click, so the system
                // performs the drag.
                ReleaseCapture(); SendMessage(Handle, WM_NCLBUTTONDOWN, HTCAPTION, 0);
            };

        // Icônes dans les champs
        _login.IconLeft = Icons.Get("user", Ui.Muted, 20); _login.IconLeftSize = new(20, 20);
        _pwd.IconLeft = Icons.Get("lock", Ui.Muted, 20); _pwd.IconLeftSize = new(20, 20);
        _login.BorderColor = Color.FromArgb(203, 213, 225); _pwd.BorderColor = Color.FromArgb(203, 213, 225);
        _login.FocusedState.BorderColor = Ui.Primary; _pwd.FocusedState.BorderColor = Ui.Primary;
        var chk = new CheckBox { Text = "Afficher le mot de passe", Left = 42, Top = 272, AutoSize = true, ForeColor = Color.Gray };
        // Ticking the box turns off the password mask so the text shows in plain characters.
        chk.CheckedChanged += (_, _) => _pwd.UseSystemPasswordChar = !chk.Checked;
        var btn = Ui.Btn("Se connecter", Connect, Ui.Primary, 300); btn.Left = 40; btn.Top = 306; btn.Height = 44; btn.BorderRadius = 8;
        // Defaults to an empty string when no login has been saved yet.
        _login.Text = Settings.Get("dernier_login", "");
        // Focus is chosen once the form is shown: the password field when a login was restored,
        // otherwise the identifier field.
        Shown += (_, _) => { if (_login.Text.Length > 0) _pwd.Focus(); else _login.Focus(); };
        // Bandeau d'état de licence
        var lic = new Label
        {
            Text = LicenseService.StatusText, AutoSize = false, Width = 380, Height = 24, Top = 356,
            TextAlign = System.Drawing.ContentAlignment.MiddleCenter,
            ForeColor = LicenseService.State == LicState.Activated ? Ui.Success : Color.DarkOrange
        };
        // Bascule rapide de langue (sans avoir à se connecter)
        var langLink = new Label
        {
            Text = Lang.IsAr ? "Français" : "العربية", AutoSize = false, Width = 380, Height = 24, Top = 382,
            TextAlign = System.Drawing.ContentAlignment.MiddleCenter, ForeColor = Ui.Primary, Cursor = Cursors.Hand,
            Font = new Font("Segoe UI", 9.5f, FontStyle.Bold)
        };
        // Passes the language code that is not active now, so each click switches between French
        // and Arabic.
        langLink.Click += (_, _) => Lang.SetAndRestart(Lang.IsAr ? "fr" : "ar");
        Controls.AddRange(new Control[] { hdr, _login, _pwd, chk, btn, lic, langLink });
        // Pressing Enter clicks the connect button and runs Connect.
        AcceptButton = btn;
    }

    // Coins arrondis de la fenêtre
    const int Radius = 18;
    protected override void OnSizeChanged(EventArgs e)
    {
        base.OnSizeChanged(e);
        // Zero or negative sizes are skipped so no degenerate region is built.
        if (Width <= 0 || Height <= 0) return;
        // The rectangle is one pixel wider and taller than the form so the right and bottom edges
        // fall inside the rounded outline.
        using var path = Shapes.RoundRect(new Rectangle(0, 0, Width + 1, Height + 1), Radius);
        Region = new Region(path);
    }

    // Bouton de fermeture dessiné (X) → annule la connexion.
    // Custom + double buffering : le repeindre ne déclenche PAS le WM_PAINT du formulaire.
    private sealed class CloseButton : Control
    {
        bool _hover;
        public CloseButton()
        {
            SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.UserPaint | ControlStyles.OptimizedDoubleBuffer, true);
            Size = new Size(46, 34); Cursor = Cursors.Hand;
        }
        /// <summary>
        /// _hover decides the background colour, and Invalidate repaints only this control.
        /// </summary>
        protected override void OnMouseEnter(EventArgs e) { _hover = true; Invalidate(); base.OnMouseEnter(e); }
        protected override void OnMouseLeave(EventArgs e) { _hover = false; Invalidate(); base.OnMouseLeave(e); }
        protected override void OnPaint(PaintEventArgs e)
        {
            var g = e.Graphics; g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
            g.Clear(_hover ? Ui.Line : Color.White);
            using var pen = new Pen(Ui.Muted, 1.8f) { StartCap = System.Drawing.Drawing2D.LineCap.Round, EndCap = System.Drawing.Drawing2D.LineCap.Round };
            float cx = Width / 2f, cy = Height / 2f;
            // Two 10 pixel diagonals cross at the centre; with the 46 by 34 size, from (18,12) to
            // (28,22) and from (18,22) to (28,12).
            g.DrawLine(pen, cx - 5, cy - 5, cx + 5, cy + 5); g.DrawLine(pen, cx - 5, cy + 5, cx + 5, cy - 5);
        }
    }

    void Connect()
    {
        // The login is trimmed and passed as a parameter, while the password is checked untrimmed.
        var u = Db.One<Utilisateur>("SELECT * FROM Utilisateur WHERE Login=@l", new { l = _login.Text.Trim() });
        // An unknown login and a wrong password give the same message.
        if (u == null || !Security.Verify(_pwd.Text, u.MotDePasseHash))
        {
            Ui.Warn("Identifiant ou mot de passe incorrect.");
            return;
        }
        // Session.User is set before the dialog result, so the caller finds the user once the
        // dialog returns OK.
        Session.User = u;
        try
        {
            // A failure to save the last login is swallowed so it cannot block a valid connection.
            Settings.Set("dernier_login", u.Login);
        }
        catch { /* non bloquant */ }
        DialogResult = DialogResult.OK;
    }
}
