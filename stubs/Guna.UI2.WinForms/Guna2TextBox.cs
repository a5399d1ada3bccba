// Stand-in for Guna.UI2.WinForms (a commercial control library that no package registry serves):
// a Windows Forms TextBox that shows its placeholder while empty. Only the members MelreRia uses.
using System.Drawing;
using System.Windows.Forms;

namespace Guna.UI2.WinForms
{
    public class Guna2TextBox : TextBox
    {
        readonly Label _placeholder = new Label { AutoSize = false, BackColor = Color.Transparent, Cursor = Cursors.IBeam };

        public Guna2TextBox()
        {
            AutoSize = false;
            _placeholder.ForeColor = Color.Gray;
            _placeholder.MouseDown += (_, _) => Focus();
            Controls.Add(_placeholder);
        }

        public string PlaceholderText { get => _placeholder.Text; set { _placeholder.Text = value; Place(); } }
        public Color PlaceholderForeColor { get => _placeholder.ForeColor; set => _placeholder.ForeColor = value; }
        /// <summary>
        /// BorderRadius, BorderColor, IconLeft and IconLeftSize are only stored in this stub and
        /// never drawn, whereas Guna draws the rounded border and the left icon from them.
        /// </summary>
        public int BorderRadius { get; set; }
        public Color BorderColor { get; set; }
        public Color FillColor { get => BackColor; set => BackColor = value; }
        public ButtonState FocusedState { get; } = new ButtonState();
        public Image? IconLeft { get; set; }
        public Size IconLeftSize { get; set; }

        void Place()
        {
            _placeholder.Visible = TextLength == 0 && PlaceholderText.Length > 0;
            _placeholder.Font = Font;
            bool right = TextAlign == HorizontalAlignment.Right || RightToLeft == RightToLeft.Yes;
            _placeholder.TextAlign = Multiline ? (right ? ContentAlignment.TopRight : ContentAlignment.TopLeft)
                                               : (right ? ContentAlignment.MiddleRight : ContentAlignment.MiddleLeft);
            _placeholder.Bounds = new Rectangle(1, 0, Math.Max(0, ClientSize.Width - 2), ClientSize.Height);
        }

        protected override void OnTextChanged(EventArgs e) { Place(); base.OnTextChanged(e); }
        protected override void OnResize(EventArgs e) { Place(); base.OnResize(e); }
        protected override void OnFontChanged(EventArgs e) { Place(); base.OnFontChanged(e); }
        protected override void OnRightToLeftChanged(EventArgs e) { Place(); base.OnRightToLeftChanged(e); }
        protected override void OnTextAlignChanged(EventArgs e) { Place(); base.OnTextAlignChanged(e); }
    }

    public class Guna2ComboBox : ComboBox { }
}
