using System.Reflection;
using System.Windows.Forms;

namespace MelreRia.Tests;

/// <summary>Drives the program's own windows as a user would: clicks a button, then answers each
/// modal window that opens (dialog, message box) with the next handler, in order.</summary>
static class UiDriver
{
    const BindingFlags Any = BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public;

    public static T Find<T>(Control root, string text) where T : Control =>
        All(root).OfType<T>().FirstOrDefault(c => c.Text == text) ?? throw new InvalidOperationException($"« {text} » introuvable");

    public static IEnumerable<Control> All(Control root) =>
        root.Controls.Cast<Control>().SelectMany(c => new[] { c }.Concat(All(c)));

    /// <summary>Shows a page in a window of its own, as FrmMain hosts it.</summary>
    public static Form Host(Control page)
    {
        var f = new Form { Width = 1280, Height = 760 };
        f.Controls.Add(page);
        f.Show();
        Application.DoEvents();
        return f;
    }

    public static void Click(Control root, string button, params Action<Form>[] handlers) =>
        Run(() => Find<Button>(root, button).PerformClick(), handlers);

    public static void Run(Action act, params Action<Form>[] handlers)
    {
        var queue = new Queue<Action<Form>>(handlers);
        // Windows already open before act are never taken for one it opened.
        var seen = new HashSet<Form>(Application.OpenForms.Cast<Form>());
        Exception? err = null;
        var limit = DateTime.Now.AddSeconds(30);
        // A WinForms timer ticks on the UI thread, and it keeps ticking inside the modal loop that
        // act opens. This is how the handlers can answer a dialog that blocks act.
        using var t = new System.Windows.Forms.Timer { Interval = 100 };
        t.Tick += (_, _) =>
        {
            if (DateTime.Now > limit)   // a window left open would hang the test run
            {
                err ??= new TimeoutException("Fenêtre restée ouverte");
                // New or modal windows are closed so that a blocked act returns and the error can
                // be thrown.
                foreach (var o in Application.OpenForms.Cast<Form>().Where(x => !seen.Contains(x) || x.Modal).ToList()) o.Close();
                return;
            }
            // The most recently opened visible window not yet handled.
            var f = Application.OpenForms.Cast<Form>().LastOrDefault(x => x.Visible && !seen.Contains(x));
            if (f == null) return;
            seen.Add(f);
            // Only the first error is kept. The window is closed so that act can return.
            if (queue.Count == 0) { err ??= new InvalidOperationException("Fenêtre inattendue : " + f.Text + " " + Message(f)); f.Close(); return; }
            try { queue.Dequeue()(f); }
            catch (Exception e) { err ??= e; f.Close(); }
        };
        t.Start();
        act();
        // Handlers still queued after act has returned wait up to one second past the limit for
        // windows opened asynchronously.
        while (queue.Count > 0 && err == null && DateTime.Now < limit.AddSeconds(1)) { Application.DoEvents(); Thread.Sleep(20); }   // asynchronous windows
        Application.DoEvents();
        t.Stop();
        if (err != null) throw err;
        Assert.True(queue.Count == 0, queue.Count + " fenêtre(s) attendue(s) ne se sont pas ouvertes");
    }

    /// <summary>Text of a message box.</summary>
    public static string Message(Form f) => f.GetType().GetField("msgbox_text", Any)?.GetValue(f) as string ?? "";

    /// <summary>Answers a message box with the button of that text (Yes / No / OK) after checking its text.</summary>
    public static Action<Form> Answer(string button, string? contains = null) => f =>
    {
        if (contains != null) Assert.Contains(contains, Message(f));
        // BeginInvoke runs the click after this Tick handler has returned, inside the window's own
        // message loop.
        f.BeginInvoke(new Action(() => Find<Button>(f, button).PerformClick()));
    };

    /// <summary>Fills an EditDialog's fields by key, then presses its OK button.</summary>
    public static Action<Form> Fill(params (string Key, object? Value)[] values) => f =>
    {
        // Private field of EditDialog. The keys are those the dialog gave its fields.
        var ctl = (Dictionary<string, Control>)typeof(EditDialog).GetField("_c", Any)!.GetValue(f)!;
        foreach (var (k, v) in values) Set(ctl[k], v);
        f.BeginInvoke(new Action(() => typeof(EditDialog).GetMethod("Ok", Any)!.Invoke(f, null)));
    };

    public static void Set(Control c, object? v)
    {
        switch (c)
        {
            case NumericUpDown n: n.Value = Convert.ToDecimal(v); break;
            // Any value other than a DateTime unchecks the picker, leaving the date empty.
            case DateTimePicker d: if (v is DateTime dt) { d.Value = dt; d.Checked = true; } else d.Checked = false; break;
            // Matches an item by key or by text. First throws if none matches.
            case ComboBox cb: cb.SelectedItem = cb.Items.Cast<Item>().First(i => Equals(i.Key, v) || i.Text == Convert.ToString(v)); break;
            case CheckBox ch: ch.Checked = (bool)v!; break;
            default: c.Text = Convert.ToString(v); break;
        }
    }

    /// <summary>Selects the grid row whose Id is given, as a click on it does.</summary>
    public static void Select(DataGridView g, int id) =>
        g.CurrentCell = g.Rows.Cast<DataGridViewRow>().First(r => Convert.ToInt32(r.Cells["Id"].Value) == id).Cells.Cast<DataGridViewCell>().First(c => c.Visible);

    /// <summary>Checks a print preview (its document, whose title starts so, is laid out in full), then closes it.</summary>
    public static Action<Form> Printed(string title) => f =>
    {
        var doc = Assert.IsType<PrintPreviewDialog>(f).Document;
        Assert.StartsWith(title, doc.DocumentName);
        var pc = new System.Drawing.Printing.PreviewPrintController();
        // PreviewPrintController lays the pages out in memory. Nothing is sent to a printer.
        doc.PrintController = pc; doc.Print();
        Assert.NotEmpty(pc.GetPreviewPageInfo());
        f.BeginInvoke(new Action(f.Close));
    };

    /// <summary>Presses a button of a window once the current event is over.</summary>
    public static Action<Form> Press(string button) => f => f.BeginInvoke(new Action(() => Find<Button>(f, button).PerformClick()));

    public static List<string> Column(DataGridView g, string col) =>
        g.Rows.Cast<DataGridViewRow>().Select(r => Convert.ToString(r.Cells[col].Value) ?? "").ToList();
}
