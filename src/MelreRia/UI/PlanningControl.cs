/*
 * Draws a vehicle-by-day schedule and maps mouse positions back to bars and cells. SetData
 * replaces the rows and bars and sets the scroll height. Painting converts dates to x through
 * Start and the column width, and rows to y through the scroll offset. Hovering shows a bar's tip
 * and outline. A double-click, or a call to Activer, raises BarActivated for a bar or
 * SlotActivated for an empty cell.
 */
using System.Drawing.Drawing2D;

namespace MelreRia;

/// <summary>Ligne du planning : un véhicule.</summary>
public class PlanRow
{
    public int VehiculeId { get; set; }
    public string Libelle { get; set; } = "";
    public string Statut { get; set; } = "";
}

/// <summary>Barre du planning sur la ligne Row : Contrat, Retard, Reservation, Termine ou Maintenance.</summary>
public class PlanBar
{
    /// <summary>
    /// Row is an index into the row list passed together with the bars to SetData.
    /// </summary>
    public int Row { get; set; }
    public DateTime From { get; set; }
    public DateTime To { get; set; }
    public string Kind { get; set; } = "";
    public int Id { get; set; }
    public string Label { get; set; } = "";
    public string Tip { get; set; } = "";
}

/// <summary>Diagramme de Gantt : une ligne par véhicule, une colonne par jour.
/// Double-clic sur une barre → BarActivated ; sur une case libre → SlotActivated.</summary>
public class PlanningControl : Panel
{
    /// <summary>
    /// Pixel sizes of the label column, the day header and each vehicle row.
    /// </summary>
    const int LabelW = 230, HeadH = 46, RowH = 36;
    /// <summary>
    /// Bar colour by Kind; any other kind is drawn in slate.
    /// </summary>
    static readonly Dictionary<string, Color> Couleurs = new()
    {
        ["Contrat"] = Ui.Primary, ["Retard"] = Ui.Danger, ["Reservation"] = Color.FromArgb(245, 158, 11),
        ["Termine"] = Color.FromArgb(148, 163, 184), ["Maintenance"] = Ui.Muted,
    };
    List<PlanRow> _rows = new();
    List<PlanBar> _bars = new();
    /// <summary>
    /// Two weeks are shown by default.
    /// </summary>
    int _days = 14;
    readonly ToolTip _tip = new();
    PlanBar? _hover;

    public event Action<PlanBar>? BarActivated;
    public event Action<PlanRow, DateTime>? SlotActivated;

    public PlanningControl()
    {
        DoubleBuffered = true; AutoScroll = true; BackColor = Color.White; Font = Ui.F;
        ResizeRedraw = true;
        GoToday();
    }

    /// <summary>Premier jour affiché.</summary>
    public DateTime Start { get; set; }
    /// <summary>
    /// Setting Days repaints. Setting Start, as Shift and GoToday do, does not call Invalidate
    /// here.
    /// </summary>
    public int Days { get => _days; set { _days = value; Invalidate(); } }
    public string EmptyMessage { get; set; } = "";

    public void Shift(int days) => Start = Start.AddDays(days);
    /// <summary>
    /// Today's view starts two days back, at midnight, so today is the third column.
    /// </summary>
    public void GoToday() => Start = DateTime.Today.AddDays(-2);

    public void SetData(List<PlanRow> rows, List<PlanBar> bars)
    {
        _rows = rows; _bars = bars; _hover = null;
        // The scroll height covers the header, every row and one pixel for the last separator. The
        // width of 0 leaves horizontal scrolling out of it.
        AutoScrollMinSize = new Size(0, HeadH + rows.Count * RowH + 1);
        Invalidate();
    }

    /// <summary>
    /// Day columns share the width left after the label column and are never narrower than 24 px.
    /// Example: 930 px wide with 14 days gives (930 - 230) / 14 = 50 px.
    /// </summary>
    float ColW => Math.Max(24f, (ClientSize.Width - LabelW) / (float)_days);
    /// <summary>
    /// X is fractional, so a time of day falls inside its column. Example: 2.5 days after Start at
    /// 50 px gives 230 + 125 = 355.
    /// </summary>
    float X(DateTime t) => LabelW + (float)(t - Start).TotalDays * ColW;
    /// <summary>
    /// AutoScrollPosition.Y is zero or negative, so scrolling down moves rows up.
    /// </summary>
    int Y(int row) => HeadH + row * RowH + AutoScrollPosition.Y;

    RectangleF Rect(PlanBar b)
    {
        // Bars are clipped to the visible days: the left edge stops at the label column and the
        // right edge at the end of the last day. A bar wholly outside gets zero width and is
        // neither drawn nor hit.
        float x1 = Math.Max(LabelW, X(b.From)), x2 = Math.Min(X(Start.AddDays(_days)), X(b.To));
        return new RectangleF(x1, Y(b.Row) + 6, Math.Max(0, x2 - x1), RowH - 12);
    }

    /// <summary>
    /// When bars overlap, LastOrDefault picks the one painted last, which is the one on top.
    /// </summary>
    PlanBar? BarAt(Point p) => _bars.LastOrDefault(b => Rect(b) is var r && r.Width > 0 && r.Contains(p));

    protected override void OnPaint(PaintEventArgs e)
    {
        var g = e.Graphics;
        g.SmoothingMode = SmoothingMode.AntiAlias;
        float cw = ColW;
        using var line = new Pen(Ui.Line);
        using var fBold = new Font(Font, FontStyle.Bold);
        using var fSmall = new Font("Segoe UI", 8f);
        var today = DateTime.Today;
        // lignes (véhicules)
        for (int r = 0; r < _rows.Count; r++)
        {
            int y = Y(r);
            // Rows scrolled above the header or below the view are skipped.
            if (y + RowH < HeadH || y > ClientSize.Height) continue;
            if (r % 2 == 1) using (var b = new SolidBrush(Ui.Bg)) g.FillRectangle(b, 0, y, ClientSize.Width, RowH);
            TextRenderer.DrawText(g, _rows[r].Libelle, Font, new Rectangle(10, y + 2, LabelW - 14, RowH / 2 + 2), Ui.Slate,
                TextFormatFlags.EndEllipsis | TextFormatFlags.Bottom | TextFormatFlags.NoPrefix);
            // The status "Loue" is displayed with its accent; other statuses are translated as
            // they are.
            TextRenderer.DrawText(g, Lang.T(_rows[r].Statut == "Loue" ? "Loué" : _rows[r].Statut), fSmall, new Rectangle(10, y + RowH / 2 + 1, LabelW - 14, RowH / 2 - 2),
                Ui.Muted, TextFormatFlags.EndEllipsis | TextFormatFlags.Top);
            g.DrawLine(line, 0, y + RowH - 1, ClientSize.Width, y + RowH - 1);
        }
        // colonnes (jours)
        for (int i = 0; i < _days; i++)
        {
            var d = Start.AddDays(i);
            float x = LabelW + i * cw;
            // d == today matches only when Start is at midnight, as GoToday sets it. Friday and
            // Saturday columns get their own tint.
            if (d == today) using (var b = new SolidBrush(Color.FromArgb(40, Ui.Primary))) g.FillRectangle(b, x, HeadH, cw, ClientSize.Height);
            else if (d.DayOfWeek is DayOfWeek.Friday or DayOfWeek.Saturday) using (var b = new SolidBrush(Color.FromArgb(120, Ui.Soft))) g.FillRectangle(b, x, HeadH, cw, ClientSize.Height);
            g.DrawLine(line, x, HeadH, x, ClientSize.Height);
        }
        // barres
        foreach (var b in _bars)
        {
            var r = Rect(b);
            if (r.Width <= 0) continue;
            using (var p = Shapes.RoundRect(Rectangle.Round(r), 6))
            using (var br = new SolidBrush(Couleurs.TryGetValue(b.Kind, out var c) ? c : Ui.Slate)) g.FillPath(br, p);
            if (b == _hover) using (var pen = new Pen(Ui.Slate, 2)) g.DrawRectangle(pen, Rectangle.Round(r));
            TextRenderer.DrawText(g, Lang.T(b.Label), fSmall, Rectangle.Round(RectangleF.Inflate(r, -4, 0)), Color.White,
                TextFormatFlags.VerticalCenter | TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine);
        }
        // en-tête des jours (fixe)
        g.FillRectangle(Brushes.White, 0, 0, ClientSize.Width, HeadH);
        // Each day cell shows the day's abbreviation above its dd/MM date. Today's cell uses the
        // primary colour, with its date in bold.
        for (int i = 0; i < _days; i++)
        {
            var d = Start.AddDays(i);
            var rc = new Rectangle((int)(LabelW + i * cw), 4, (int)cw, HeadH - 8);
            var col = d == today ? Ui.Primary : Ui.Muted;
            TextRenderer.DrawText(g, Lang.DayAbbr(d), fSmall, new Rectangle(rc.X, rc.Y, rc.Width, rc.Height / 2), col, TextFormatFlags.HorizontalCenter | TextFormatFlags.Bottom);
            TextRenderer.DrawText(g, d.ToString("dd/MM"), d == today ? fBold : fSmall, new Rectangle(rc.X, rc.Y + rc.Height / 2, rc.Width, rc.Height / 2), col, TextFormatFlags.HorizontalCenter | TextFormatFlags.Top);
        }
        TextRenderer.DrawText(g, Lang.T("Véhicule"), fBold, new Rectangle(10, 0, LabelW - 14, HeadH), Ui.Slate, TextFormatFlags.VerticalCenter);
        g.DrawLine(line, 0, HeadH - 1, ClientSize.Width, HeadH - 1);
        g.DrawLine(line, LabelW, 0, LabelW, ClientSize.Height);
        // With no rows, the empty message is centred under the header.
        if (_rows.Count == 0)
            TextRenderer.DrawText(g, Lang.T(EmptyMessage), Font, new Rectangle(0, HeadH, ClientSize.Width, ClientSize.Height - HeadH), Ui.Muted,
                TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
    }

    protected override void OnMouseMove(MouseEventArgs e)
    {
        base.OnMouseMove(e);
        var b = BarAt(e.Location);
        // The tip and the repaint happen only when the hovered bar changes, not on every mouse
        // move.
        if (b == _hover) return;
        _hover = b;
        if (b == null) _tip.Hide(this); else _tip.Show(Lang.T(b.Tip), this, e.X + 14, e.Y + 14);
        Invalidate();
    }

    protected override void OnMouseDoubleClick(MouseEventArgs e)
    {
        base.OnMouseDoubleClick(e);
        Activer(e.Location);
    }

    /// <summary>Double-clic à cet endroit : la barre, sinon la case (véhicule, jour).</summary>
    public void Activer(Point p)
    {
        if (BarAt(p) is { } b) { BarActivated?.Invoke(b); return; }
        // The row comes from y after the scroll offset is undone. Example: y = 120 without
        // scrolling gives (120 - 46) / 36 = 2. Division truncates toward zero, so points just
        // above the header would also give 0; the next line rejects them.
        int row = (p.Y - HeadH - AutoScrollPosition.Y) / RowH;
        if (p.X < LabelW || p.Y < HeadH || row < 0 || row >= _rows.Count) return;
        // The day index is truncated. Example: x = 355 at 50 px gives 2.5, so day 2, with the same
        // time of day as Start.
        SlotActivated?.Invoke(_rows[row], Start.AddDays((int)((p.X - LabelW) / ColW)));
    }

    /// <summary>
    /// Rows are drawn at scroll-dependent positions, so the whole control is repainted after each
    /// scroll.
    /// </summary>
    protected override void OnScroll(ScrollEventArgs se) { base.OnScroll(se); Invalidate(); }
}
