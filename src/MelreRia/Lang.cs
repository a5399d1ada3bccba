/*
 * Translates the program's French interface text into Arabic at run time, and leaves all text
 * untouched unless the stored "langue" setting is exactly "ar". Init must run first: it sets IsAr
 * and Culture and loads the embedded Data table into the static Exact dictionary and the Pat list
 * of placeholder regexes. T, and the private Tr behind it, look a string up exactly, then by
 * pattern, then by cutting it into smaller pieces that are each translated recursively, caching
 * every result. Attach walks a WinForms control tree, translates label-like text, and subscribes
 * to TextChanged, ControlAdded, ComboBox Format and grid events so that text set later is
 * translated when it appears, while input controls keep their values.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Runtime.CompilerServices;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using Guna.UI2.WinForms;

namespace MelreRia
{
    /// <summary>
    /// All state is static and shared by every form, so a single Init per process decides the
    /// language for the whole interface, and every attached control shares one cache and one set of
    /// tables.
    /// </summary>
    public static class Lang
    {
        /// <summary>
        /// False until Init reads "ar" from the settings. While it is false, T and Attach return at
        /// once and DayAbbr uses the French abbreviations, so every caller gets its original text
        /// back.
        /// </summary>
        public static bool IsAr { get; private set; }
        /// <summary>
        /// Same value as IsAr: Arabic is the only right-to-left language this class handles, so
        /// callers can ask for the layout direction without knowing the language code.
        /// </summary>
        public static bool RTL => IsAr;

        /// <summary>
        /// Clés exactes : texte français => arabe.
        /// </summary>
        static readonly Dictionary<string, string> Exact = new Dictionary<string, string>(StringComparer.Ordinal);
        /// <summary>
        /// Motifs composés dont les segments {N} (index 0-based des groupes)
        /// sont eux-mêmes traduits.
        /// </summary>
        static readonly List<(Regex re, string tpl)> Pat = new List<(Regex, string)>();
        /// <summary>
        /// Memo of Tr results keyed by the exact source string. Misses are stored too, with a
        /// string mapped to itself, so text with no translation is not worked out again on every
        /// repaint. Pieces computed at depth above 0 share this same cache.
        /// </summary>
        static readonly Dictionary<string, string> Cache = new Dictionary<string, string>(StringComparer.Ordinal);
        /// <summary>
        /// Strings already written to the missing-text log during this process. When Add returns
        /// false, a second write is skipped. It is only used inside the lock in LogMissing.
        /// </summary>
        static readonly HashSet<string> Seen = new HashSet<string>(StringComparer.Ordinal);
        /// <summary>
        /// Matches numeric placeholders such as {0} or {12}, with the digits in group 1. Load uses
        /// it to detect pattern keys, and Compute uses it to fill the Arabic template. Named braces
        /// like {client} do not match and stay literal text.
        /// </summary>
        static readonly Regex PlaceRe = new Regex(@"\{(\d+)\}", RegexOptions.Compiled);
        /// <summary>
        /// Separator between independent segments: a "|" or "·" with whitespace on both sides, a
        /// hyphen, en dash or em dash with at least two spaces on both sides, or any run of three
        /// or more whitespace characters. The whole pattern is one capturing group, so Regex.Split
        /// keeps each separator in the result at the odd indices. For example, "A  |  B" splits
        /// into "A", "  |  " and "B".
        /// </summary>
        static readonly Regex SepRe = new Regex(@"(\s+[|·]\s+|\s{2,}[-–—]\s{2,}|\s{3,})", RegexOptions.Compiled);
        /// <summary>
        /// Splits a string into leading decoration, core and trailing decoration. Group 1 is any
        /// run of characters that are neither letters nor digits, group 2 is the lazy core, and
        /// group 3 is trailing whitespace, colons, arrows, ellipsis, dashes or pipes. Singleline
        /// lets the core span line breaks. For "Paramètres…" the three groups are "", "Paramètres"
        /// and "…".
        /// </summary>
        static readonly Regex EdgeRe = new Regex(@"^([^\p{L}\p{N}]*)(.*?)([\s:▾▸›‹…\-–—|]*)$", RegexOptions.Compiled | RegexOptions.Singleline);
        /// <summary>
        /// Matches a DA, km or h unit right after a digit, with at most one whitespace character
        /// between them and ending at a word boundary. The lookbehind keeps the digit out of the
        /// match, so only the space and the unit get replaced. "12h30" does not match, because the
        /// "h" is followed by another word character.
        /// </summary>
        static readonly Regex UnitRe = new Regex(@"(?<=\d)\s?(DA|km|h)\b", RegexOptions.Compiled);
        /// <summary>
        /// Indexed by (int)DayOfWeek, which starts at Sunday = 0. Both arrays must therefore keep
        /// seven entries in Sunday-first order and stay in step with each other.
        /// </summary>
        static readonly string[] FrDays = { "dim", "lun", "mar", "mer", "jeu", "ven", "sam" };
        static readonly string[] ArDays = { "أحد", "إثن", "ثلا", "أرب", "خمي", "جمع", "سبت" };
        /// <summary>
        /// Records the controls and tool strip items already walked. ConditionalWeakTable holds its
        /// keys weakly, so a form that is closed and collected drops out of it without any cleanup
        /// here. Mark is the single shared value stored for every key, since only the presence of a
        /// key matters.
        /// </summary>
        static readonly ConditionalWeakTable<object, object> Done = new ConditionalWeakTable<object, object>();
        static readonly object Mark = new object();

        /// <summary>
        /// Turns on LogMissing. It is read only in Arabic mode and is true only when the
        /// "lang_debug" setting is exactly "1".
        /// </summary>
        static bool _debug;

        /// <summary>
        /// Reads the language setting and, for Arabic only, prepares the culture, the debug flag
        /// and the translation tables. It must run before T, Attach or DayAbbr are relied on. In
        /// French mode it returns at once, leaving Culture at fr-FR and both tables empty.
        /// </summary>
        public static void Init()
        {
            // Any value other than exactly "ar" means French, including the "fr" default used when
            // the setting is absent.
            IsAr = Settings.Get("langue", "fr") == "ar";
            if (!IsAr) return;
            // If the ar-DZ culture cannot be created on this machine, the exception is swallowed
            // and Culture stays fr-FR, while translation still goes ahead.
            try { Culture = new System.Globalization.CultureInfo("ar-DZ"); } catch { }
            // The debug flag is only read on this branch, so missing-text logging is off in French
            // mode whatever the setting says.
            _debug = Settings.Get("lang_debug", "") == "1";
            // Parses the whole embedded table. Exact keys overwrite earlier ones, while Pat
            // entries are appended in table order.
            Load(Data);
        }

        /// <summary>Culture de la langue active.</summary>
        public static System.Globalization.CultureInfo Culture { get; private set; } =
            new System.Globalization.CultureInfo("fr-FR");

        /// <summary>Enregistre la langue ; elle est appliquée au prochain démarrage.</summary>
        public static void Set(string code) => Settings.Set("langue", code);
        public static void SetAndRestart(string code) { Set(code); Application.Restart(); Environment.Exit(0); }

        /// <summary>Jour abrégé, en français ou en arabe selon la langue.</summary>
        public static string DayAbbr(DateTime d) => (IsAr ? ArDays : FrDays)[(int)d.DayOfWeek];

        /// <summary>
        /// Parses lines of the form "French =&gt; Arabic". Keys that hold a numeric placeholder
        /// become anchored regexes in Pat; all other keys go to Exact, where a later duplicate
        /// replaces the earlier Arabic.
        /// </summary>
        static void Load(string data)
        {
            // The table is a verbatim literal, so its line breaks are whatever the source file
            // uses. Splitting on \n and trimming \r afterwards handles both LF and CRLF.
            foreach (string row in data.Split('\n'))
            {
                // Removes the \r left by CRLF line endings, so the checks and keys below never
                // carry it.
                string line = row.TrimEnd('\r');
                // Blank lines, and lines starting with # that serve as section headings in the
                // table, are skipped.
                if (line.Length == 0 || line[0] == '#') continue;
                // Only the first " => " separates the two sides, so the Arabic side may contain
                // that sequence but the French side may not.
                int k = line.IndexOf(" => ", StringComparison.Ordinal);
                // A value of -1 means there is no separator and 0 means the French key is empty;
                // both kinds of line are ignored.
                if (k <= 0) continue;
                // In the table, a backslash followed by n stands for a line break, which lets a
                // multi-line message sit on one table line. This applies to both sides.
                string fr = line.Substring(0, k).Replace("\\n", "\n");
                string ar = line.Substring(k + 4).Replace("\\n", "\n");
                // Only {digits} make an entry a pattern. A key containing {client} or similar is
                // stored as exact text.
                if (PlaceRe.IsMatch(fr))
                {
                    // Builds an anchored regex in which literal stretches are escaped and each
                    // placeholder becomes a lazy group needing at least one character. For
                    // example, "Connecté : {0} ({1})" becomes ^Connecté\ :\ (.+?)\ \((.+?)\)$.
                    var sb = new StringBuilder("^");
                    // Marks the end of the previous placeholder, which is where the next literal
                    // stretch starts.
                    int last = 0;
                    foreach (Match m in PlaceRe.Matches(fr))
                    {
                        // Groups are numbered by their position in the French key, while Compute
                        // reads placeholder {N} of the Arabic template from group N+1. The two
                        // agree only when the French key lists its placeholders as {0}, {1} and so
                        // on, in order.
                        sb.Append(Regex.Escape(fr.Substring(last, m.Index - last))).Append("(.+?)");
                        last = m.Index + m.Length;
                    }
                    // Appends the literal tail after the last placeholder, then the end anchor.
                    // Because of the anchor, a key like "{0} élément" does not also match "3
                    // éléments".
                    sb.Append(Regex.Escape(fr.Substring(last))).Append('$');
                    // Singleline lets a captured value span line breaks, as needed for "Export
                    // terminé :\n{0}" when the inserted message has several lines. Patterns are
                    // tried in table order, so when two keys match the same text, the earlier one
                    // wins.
                    Pat.Add((new Regex(sb.ToString(), RegexOptions.Singleline), ar));
                }
                else Exact[fr] = ar;
            }
        }

        /// <summary>Texte affiché : arabe si disponible, sinon le français d'origine.</summary>
        public static string T(string s)
        {
            // Public entry point. Null and empty input, and everything in French mode, come back
            // unchanged. Passing top: true allows a miss to be logged when debug logging is on.
            if (!IsAr || string.IsNullOrEmpty(s)) return s;
            return Tr(s, 0, top: true);
        }

        /// <summary>
        /// Recursive translator with memoization. The depth argument counts how many decomposition
        /// levels deep a call is, and top marks calls whose misses may be logged.
        /// </summary>
        static string Tr(string s, int depth, bool top = false)
        {
            // Whitespace-only text has nothing to translate. A depth above 4 stops the recursion,
            // so a piece reached at depth 5 is returned as it stands.
            if (string.IsNullOrWhiteSpace(s) || depth > 4) return s;
            // A cached entry answers both earlier hits and earlier misses, and it returns before
            // the logging step. A miss is therefore logged at most on its first computation.
            if (Cache.TryGetValue(s, out string hit)) return hit;
            // Compute may call Tr for its pieces, which fills the cache with those pieces before
            // this whole string is stored.
            string r = Compute(s, depth);
            // The whole cache is emptied once it holds more than 5000 strings, rather than
            // evicting single entries. The entry stored next is then the only one.
            if (Cache.Count > 5000) Cache.Clear();
            // The result is stored even when unchanged. An identical result is what marks a miss,
            // both for the logging step below and for every caller that compares input and output.
            Cache[s] = r;
            // Only top-level strings that came back identical are logged. An entry whose French
            // and Arabic sides are the same also counts as a miss here; LogMissing filters
            // further.
            if (top && _debug && r == s) LogMissing(s);
            return r;
        }

        /// <summary>
        /// Tries strategies in a fixed order and returns the first one that changes the text: exact
        /// key, first matching pattern, edge decoration stripped, line by line, separator segments,
        /// "label : value" halves, and finally number units. A decomposition that changes nothing
        /// falls through to the next with the full string. If none applies, the input is returned
        /// unchanged.
        /// </summary>
        static string Compute(string s, int d)
        {
            // An exact key wins over everything, so a whole multi-line or punctuated message
            // listed in Data is never split apart.
            if (Exact.TryGetValue(s, out string ar)) return ar;
            // Each pattern is a regex run, in table order, for every string without an exact key.
            // The cache in Tr keeps this to once per distinct string.
            foreach (var (re, tpl) in Pat)
            {
                Match m = re.Match(s);
                if (m.Success)
                    return PlaceRe.Replace(tpl, x => Tr(m.Groups[int.Parse(x.Groups[1].Value) + 1].Value, d + 1));
            }

            // Ponctuation terminale/initiale retirée avant de chercher.
            Match e = EdgeRe.Match(s);
            // Applies only when something was actually stripped and a core remains. The core then
            // starts with a letter or digit, so the nested call on it does not strip again. For
            // "Paramètres…" the core "Paramètres" is translated and "…" is put back unchanged.
            if (e.Success && (e.Groups[1].Length > 0 || e.Groups[3].Length > 0)
                && e.Groups[2].Length > 0)
            {
                // The core is translated one level deeper. If it comes back unchanged, the whole
                // string moves on to the remaining strategies.
                string core = e.Groups[2].Value, t = Tr(core, d + 1);
                // The prefix and suffix are kept exactly as they were, on their original sides of
                // the translated core.
                if (t != core) return e.Groups[1].Value + t + e.Groups[3].Value;
            }

            // Multi-lignes : chaque ligne à part (observations du contrat, rappels...).
            if (s.Contains('\n'))
            {
                // Reached only when no exact key or pattern covered the whole text. Each line is
                // translated on its own, one level deeper, and the text is rebuilt with plain \n
                // separators only if at least one line changed.
                string[] lines = s.Split('\n');
                bool any = false;
                for (int i = 0; i < lines.Length; i++)
                {
                    // Trimming \r lets CRLF text find the same keys as LF text.
                    string line = lines[i].TrimEnd('\r'), t = Tr(line, d + 1);
                    // A line without a translation keeps its original text, including any trailing
                    // \r.
                    if (t != line) { lines[i] = t; any = true; }
                }
                // If no line changed, the method goes on to try separators on the whole string.
                if (any) return string.Join("\n", lines);
            }

            // Segments séparés par "|", "·", "—" ou de larges espaces : chacun traduit à part.
            string[] parts = SepRe.Split(s);
            // More than one part means at least one separator was found. Text segments sit at even
            // indices and the captured separators at odd ones, which is why the loop steps by 2
            // and the separators are concatenated back untouched. For "Retards | Retours" the
            // parts are "Retards", " | " and "Retours", and both words are translated.
            if (parts.Length > 1)
            {
                bool any = false;
                for (int i = 0; i < parts.Length; i += 2)
                {
                    // An empty segment, left when the text starts or ends with a separator, goes
                    // through Tr unchanged, because empty and whitespace-only text return at once.
                    string t = Tr(parts[i], d + 1);
                    if (t != parts[i]) { parts[i] = t; any = true; }
                }
                if (any) return string.Concat(parts);
            }

            // "Libellé : Valeur" : chaque côté est traduit séparément.
            int ci = s.IndexOf(" : ", StringComparison.Ordinal);
            // Splits only at the first " : ", with a space on each side of the colon. The check ci
            // > 0 requires a non-empty label. "Carburant : Diesel" has no key of its own, but
            // "Carburant" and "Diesel" each do, so both halves are translated and rejoined around
            // " : ".
            if (ci > 0)
            {
                string a = s.Substring(0, ci), b = s.Substring(ci + 3);
                // Both halves are translated one level deeper. A value half containing another " :
                // " is split again in its own call, while a number or a name has no key and comes
                // back as it was.
                string ta = Tr(a, d + 1), tb = Tr(b, d + 1);
                // If either side changed, the pair is rebuilt, and an untranslated side keeps its
                // original text.
                if (ta != a || tb != b)
                    return ta + " : " + tb;
            }

            // Unités collées à un nombre : DA, km, h.
            if (!UnitRe.IsMatch(s)) return s;
            // Last resort, reached only when nothing above changed the text. Each unit match,
            // leading space included, is replaced by a space and the Arabic unit. So "1500 DA"
            // keeps 1500 followed by the Arabic unit, and "5h" gains a space before its unit.
            return UnitRe.Replace(s, m =>
                m.Groups[1].Value == "DA" ? " دج" :
                m.Groups[1].Value == "km" ? " كم" : " سا");
        }

        /// <summary>
        /// Appends an untranslated string to lang_missing.txt in a folder under the user's local
        /// application data directory, so that entries missing from the table can be collected. It
        /// runs only in Arabic mode with debug on, for top-level misses, and writes each string
        /// once per process.
        /// </summary>
        static void LogMissing(string s)
        {
            // Textes sans mot ou déjà en arabe : ignorés.
            if (!Regex.IsMatch(s, @"\p{L}{3}") || Regex.IsMatch(s, @"\p{IsArabic}")) return;
            // The lock makes the duplicate check and the file append happen together as one step.
            lock (Seen)
            {
                // Seen lasts only for this process, so the same text can be appended again in a
                // later run.
                if (!Seen.Add(s)) return;
                // Any failure while creating the folder or writing the file is swallowed by the
                // empty catch. The string stays in Seen, so it is not retried in this process.
                try
                {
                    string dir = System.IO.Path.Combine(Environment.GetFolderPath(
                        Environment.SpecialFolder.LocalApplicationData), "MelreRia");
                    // CreateDirectory returns normally when the folder already exists, so no
                    // existence check is needed first.
                    System.IO.Directory.CreateDirectory(dir);
                    // Line breaks are written as the two characters \n and \r is dropped, matching
                    // the escape Load understands, so a logged line can be used as a table key as
                    // it is. Each entry ends with CRLF, and the file is written as UTF-8.
                    System.IO.File.AppendAllText(System.IO.Path.Combine(dir, "lang_missing.txt"),
                        s.Replace("\r", "").Replace("\n", "\\n") + "\r\n", Encoding.UTF8);
                }
                catch { }
            }
        }

        /// <summary>
        /// Returns false the first time it sees an object and records it; every later call for the
        /// same object returns true. Walk and WalkItem return early on true, which keeps handlers
        /// from being attached twice when Attach runs again on the same tree or ControlAdded
        /// reports a control already visited.
        /// </summary>
        static bool Marked(object o)
        {
            if (Done.TryGetValue(o, out _)) return true;
            Done.Add(o, Mark);
            return false;
        }

        /// <summary>
        /// Parcourt le contrôle et ses descendants ajoutés plus tard. Les champs ordinaires
        /// contiennent des données métier et les contrôles de saisie peuvent être du texte
        /// utilisateur : seuls les libellés sont traduits, jamais les valeurs.
        /// </summary>
        public static void Attach(Control root)
        {
            // Attach must run after Init, since IsAr is false until then and the call would do
            // nothing. Controls present now are translated at once, and those added later under an
            // attached parent are reached through the ControlAdded hook set in Walk.
            if (!IsAr || root == null) return;
            Walk(root);
        }

        /// <summary>
        /// Returns false for controls whose Text is a value rather than a label: text boxes,
        /// Guna2TextBox, lists and combo boxes (ComboBox is also a ListControl), up-down boxes,
        /// date pickers, grids and scroll bars. Their Text is left alone, although Walk still hooks
        /// combo boxes and grids separately. Every other control, including forms, labels, buttons
        /// and panels, has its Text translated.
        /// </summary>
        static bool Translatable(Control c) => c switch
        {
            TextBoxBase or Guna2TextBox or ComboBox or ListControl or UpDownBase
                or DateTimePicker or DataGridView or ScrollBar => false,
            _ => true
        };

        /// <summary>
        /// Translates a control's current Text, with misses allowed to be logged. It assigns only
        /// when the result differs. The assignment raises TextChanged, which calls this method
        /// again; the second pass normally gets the translated text back unchanged, so the r != t
        /// check is what ends the cycle.
        /// </summary>
        static void Fix(Control c)
        {
            string t = c.Text;
            if (string.IsNullOrEmpty(t)) return;
            // Called at depth 0 with top set: a label is a whole string, so its miss may be
            // logged.
            string r = Tr(t, 0, true);
            if (r != t) c.Text = r;
        }

        /// <summary>
        /// Visits one control once. It translates and hooks the control's own text, adds
        /// type-specific hooks, subscribes to ControlAdded for future children, then recurses into
        /// the existing children.
        /// </summary>
        static void Walk(Control c)
        {
            // An already visited control is skipped, together with all of its children.
            if (Marked(c)) return;
            if (Translatable(c))
            {
                Fix(c);
                // Text assigned later by code is translated on every change, going through the
                // same cache.
                c.TextChanged += (s, _) => Fix((Control)s);
            }
            // These cases run for every control type, translatable or not. This is how input
            // controls excluded above still get their placeholder, item or grid handling.
            switch (c)
            {
                case Guna2TextBox gt:
                    // The typed value is never touched, but the placeholder is hint text, so it is
                    // translated here once. A placeholder set after the walk is not translated
                    // again.
                    gt.PlaceholderText = T(gt.PlaceholderText);
                    // Texte saisi aligné à droite.
                    gt.TextAlign = HorizontalAlignment.Right;
                    break;
                case ComboBox cb:
                    // The Format event is raised only when FormattingEnabled is true. The handler
                    // changes only each item's displayed string, built from the item's string form
                    // and translated without logging; the items themselves and the selection are
                    // not changed.
                    cb.FormattingEnabled = true;
                    cb.Format += (_, e) => e.Value = Tr(Convert.ToString(e.ListItem) ?? "", 0);
                    break;
                case DataGridView dg:
                    // Grids get header and cell-value translation instead of Text translation.
                    HookGrid(dg);
                    break;
                case ToolStrip ts:
                    // ToolStrip items are components, not child controls, so they are not reached
                    // through Controls and are walked separately. Only items present when the
                    // strip is walked are visited here.
                    foreach (ToolStripItem it in ts.Items) WalkItem(it);
                    break;
            }
            // Subscribed before the children are visited, so any control added later to this one
            // is walked, with Marked guarding against a second visit.
            c.ControlAdded += (_, e) => Walk(e.Control);
            foreach (Control ch in c.Controls) Walk(ch);
        }

        /// <summary>
        /// The tool strip item counterpart of the control text handler above. The same r != t check
        /// stops the TextChanged round trip.
        /// </summary>
        static void FixItem(ToolStripItem it)
        {
            string t = it.Text;
            if (string.IsNullOrEmpty(t)) return;
            string r = Tr(t, 0, true);
            if (r != t) it.Text = r;
        }

        /// <summary>
        /// Visits an item once, translates it and hooks its TextChanged, then descends into
        /// drop-down items so that nested submenus are covered at any depth.
        /// </summary>
        static void WalkItem(ToolStripItem it)
        {
            if (Marked(it)) return;
            FixItem(it);
            it.TextChanged += (s, _) => FixItem((ToolStripItem)s);
            if (it is ToolStripDropDownItem dd)
                foreach (ToolStripItem si in dd.DropDownItems) WalkItem(si);
        }

        /// <summary>
        /// Headers are translated now and again after every DataBindingComplete, because data
        /// binding can generate columns whose headers come from the bound names. Cell values are
        /// translated only for display, in CellFormatting.
        /// </summary>
        static void HookGrid(DataGridView g)
        {
            TranslateHeaders(g);
            g.DataBindingComplete += (_, _) => TranslateHeaders(g);
            g.CellFormatting += (_, e) =>
            {
                // Valeurs affichées dans les grilles, traduites si elles sont connues.
                if (e.Value is not string s || s.Length <= 1 || e.FormattingApplied) return;
                // Called without top, so data values that have no translation are not logged.
                string r = Tr(s, 0);
                // Setting FormattingApplied tells the grid the displayed value is final, while the
                // underlying data keeps its original text.
                if (r != s) { e.Value = r; e.FormattingApplied = true; }
            };
        }

        /// <summary>
        /// Translates each column header and allows misses to be logged. A header already in Arabic
        /// passes through unchanged, so running this again after each binding does not alter it.
        /// </summary>
        static void TranslateHeaders(DataGridView g)
        {
            foreach (DataGridViewColumn col in g.Columns)
            {
                // The result is compared with the current header, so an unchanged header is not
                // reassigned.
                string r = Tr(col.HeaderText, 0, true);
                if (r != col.HeaderText) col.HeaderText = r;
            }
        }

        /// <summary>
        /// Translation table parsed by Load, with one "French =&gt; Arabic" entry per line. Lines
        /// starting with # and blank lines are ignored, \n is written as two characters for a line
        /// break, and numeric placeholders like {0} turn an entry into a pattern. As this is a
        /// verbatim string, a double quote inside an entry must be doubled, and other backslashes
        /// stay literal. Duplicate exact keys keep the last line's Arabic, while among patterns the
        /// first matching line wins.
        /// </summary>
        const string Data = @"# ---------- Général ----------
MelreRia - Location de voitures => MelreRia - كراء السيارات
Location de voitures => كراء السيارات
Gestion de location de voitures => تسيير وكالة كراء السيارات
Fermer => إغلاق
Annuler => إلغاء
Enregistrer => حفظ
Ouvrir => فتح
Supprimer => حذف
Ajouter => إضافة
Modifier => تعديل
Actualiser => تحديث
Imprimer => طباعة
Copier => نسخ
Activer => تفعيل
Quitter => خروج
Confirmer => تأكيد
Confirmation => التأكيد
Restituer => استرجاع
Aucun => لا شيء
Aucune => لا شيء
Tous => الكل
Toutes => الكل
Toutes les marques => كل العلامات
Tous les statuts => كل الحالات
Tous les véhicules => كل السيارات
Rechercher… => بحث…
Rechercher... => بحث...
Rechercher un véhicule… => البحث عن سيارة…
Exporter CSV => تصدير CSV
Export terminé. => تم التصدير.
Export terminé :\n{0} => تم التصدير :\n{0}
Échec de l'export : {0} => فشل التصدير : {0}
Rien à exporter. => لا يوجد ما يُصدَّر.
Sélectionnez d'abord une ligne dans la liste. => اختر سطراً من القائمة أولاً.
Aucun élément à afficher => لا توجد عناصر للعرض
Aucun résultat pour « {0} » => لا نتائج لـ « {0} »
Aucun résultat => لا توجد نتائج
{0} éléments => {0} عنصر
{0} élément => {0} عنصر
{0} véhicule(s) => {0} سيارة
{0} / {1} véhicules => {0} / {1} سيارة
Oui => نعم
Non => لا
DA => دج
Admin => مدير
Agent => موظف
Comptable => محاسب
Critique => حرج
Critiques => حرجة
Attention => تنبيه
Info => معلومة
À surveiller => للمراقبة
à surveiller => للمراقبة
« {0} » est obligatoire. => « {0} » إجباري.
Enregistrement impossible : cette valeur existe déjà ou une donnée liée est requise. => تعذّر الحفظ : هذه القيمة موجودة مسبقاً أو أن معطى مرتبطاً مطلوب.
Erreur base de données : {0} => خطأ في قاعدة البيانات : {0}
Enregistrement impossible : {0} => تعذّر الحفظ : {0}
Impossible d'ouvrir la base de données :\n{0} => تعذّر فتح قاعدة البيانات :\n{0}
Une erreur inattendue s'est produite :\n{0} => حدث خطأ غير متوقع :\n{0}

# ---------- Menus et navigation ----------
Fichier => ملف
Aide => مساعدة
Location => الكراء
Flotte => الأسطول
Finance => المالية
Administration => الإدارة
Licence => الترخيص
Langue => اللغة
Tableau de bord => لوحة القيادة
Planning => المخطط
Réservations => الحجوزات
Contrats => العقود
Clients => الزبائن
Rappels => التذكيرات
Véhicules => السيارات
Maintenance => الصيانة
Infractions => المخالفات
Alertes => التنبيهات
Paiements => المدفوعات
Factures => الفواتير
Rapports => التقارير
Paramètres => الإعدادات
Mon mot de passe => كلمة مروري
Déconnexion => تسجيل الخروج
Sauvegarder la base… => حفظ نسخة احتياطية من قاعدة البيانات…
Ouvrir le dossier des sauvegardes automatiques => فتح مجلد النسخ الاحتياطية التلقائية
Dossier : {0} => المجلد : {0}
Changer mon mot de passe… => تغيير كلمة مروري…
Changer d'utilisateur => تغيير المستخدم
Activer / prolonger la licence… => تفعيل / تمديد الترخيص…
Copier l'identifiant de l'ordinateur => نسخ معرّف الحاسوب
Identifiant copié :\n{0} => تم نسخ المعرّف :\n{0}
Impossible d'accéder au presse-papiers. => تعذّر الوصول إلى الحافظة.
Site ZENTATIX (zentatix.dz) => موقع ZENTATIX (zentatix.dz)
Impossible d'ouvrir le navigateur.\nAdresse : https://zentatix.dz => تعذّر فتح المتصفح.\nالعنوان : https://zentatix.dz
Rechercher les mises à jour… => البحث عن التحديثات…
À propos de MelreRia => حول MelreRia
Guide d'utilisation => دليل الاستخدام
Mise à jour {0} disponible => التحديث {0} متاح
MelreRia est à jour (version {0}). => MelreRia محدَّث (الإصدار {0}).
Impossible de vérifier les mises à jour. => تعذّر التحقق من التحديثات.
Le fichier version.json est introuvable sur zentatix.dz/melreria/ (aucune version n'y a encore été publiée). => الملف version.json غير موجود على zentatix.dz/melreria/ (لم يُنشر أي إصدار بعد).
Le serveur a répondu avec le code {0}. => ردّ الخادم بالرمز {0}.
Serveur injoignable : vérifiez la connexion Internet. => تعذّر الوصول إلى الخادم : تحقق من اتصال الإنترنت.
Le serveur ne répond pas (délai dépassé). => الخادم لا يستجيب (انتهت المهلة).
Le fichier version.json est invalide : {0} => الملف version.json غير صالح : {0}
Sauvegarde effectuée. => تم الحفظ الاحتياطي بنجاح.
Échec de la sauvegarde : {0} => فشل الحفظ الاحتياطي : {0}
Mot de passe actuel => كلمة المرور الحالية
Nouveau mot de passe => كلمة المرور الجديدة
Nouveau mot de passe (facultatif) => كلمة المرور الجديدة (اختياري)
Changer mon mot de passe => تغيير كلمة مروري
Mot de passe actuel incorrect. => كلمة المرور الحالية غير صحيحة.
Mot de passe trop court (4 caractères minimum). => كلمة المرور قصيرة جداً (4 أحرف على الأقل).
La confirmation ne correspond pas. => التأكيد غير مطابق.
Mot de passe modifié. => تم تغيير كلمة المرور.
Vous utilisez le mot de passe par défaut.\nChangez-le pour continuer. => أنت تستعمل كلمة المرور الافتراضية.\nغيّرها للمتابعة.
Connecté : {0} ({1}) => متصل : {0} ({1})
Le changement de langue sera appliqué après le redémarrage de MelreRia.\nRedémarrer maintenant ? => سيتم تطبيق تغيير اللغة بعد إعادة تشغيل MelreRia.\nهل تريد إعادة التشغيل الآن؟
Français => Français
العربية => العربية

# ---------- Connexion / licence / mise à jour ----------
MelreRia - Connexion => MelreRia - تسجيل الدخول
Identifiant => اسم المستخدم
Mot de passe => كلمة المرور
Afficher le mot de passe => إظهار كلمة المرور
Se connecter => دخول
Identifiant ou mot de passe incorrect. => اسم المستخدم أو كلمة المرور غير صحيحة.
MelreRia - Licence => MelreRia - الترخيص
Licence MelreRia => ترخيص MelreRia
Clé d'activation ou code de prolongation => مفتاح التفعيل أو رمز التمديد
Clé d'activation ou code de prolongation : => مفتاح التفعيل أو رمز التمديد :
Identifiant de cet ordinateur (à communiquer à ZENTATIX) : => معرّف هذا الحاسوب (يُرسل إلى ZENTATIX) :
Pour obtenir une clé : ZENTATIX — zentatix.dz => للحصول على مفتاح : ZENTATIX — zentatix.dz
Licence activée => الترخيص مفعّل
Période d'essai terminée => انتهت فترة التجربة
Licence invalide => ترخيص غير صالح
Licence activée pour cet ordinateur. => تم تفعيل الترخيص لهذا الحاسوب.
Licence activée. Merci d'utiliser MelreRia ! => تم تفعيل الترخيص. شكراً لاستعمالكم MelreRia !
Ce code de prolongation a déjà été utilisé. => رمز التمديد هذا مستعمل من قبل.
Essai prolongé de {0} jour(s). => تم تمديد فترة التجربة بـ {0} يوم.
Saisissez une clé d'activation ou un code de prolongation. => أدخل مفتاح التفعيل أو رمز التمديد.
Clé invalide pour cet ordinateur.\nVérifiez la saisie ou contactez ZENTATIX. => المفتاح غير صالح لهذا الحاسوب.\nتحقق من الإدخال أو اتصل بـ ZENTATIX.
Essai : {0} jour(s) restant(s) => التجربة : {0} يوم متبقٍ
Essai : {0} jour(s) restant(s), jusqu'au {1}. => التجربة : {0} يوم متبقٍ، إلى غاية {1}.
Période d'essai terminée. => انتهت فترة التجربة.
Licence invalide : les données de licence ont été modifiées ou l'horloge a été reculée. => ترخيص غير صالح : تم تعديل بيانات الترخيص أو إرجاع الساعة إلى الوراء.
Contactez ZENTATIX. => اتصلوا بـ ZENTATIX.
MelreRia - Mise à jour => MelreRia - التحديث
Mise à jour disponible => تحديث متاح
Version {0}  (vous utilisez la version {1}) => الإصدار {0}  (أنت تستعمل الإصدار {1})
Nouveautés : => الجديد :
(aucune note) => (لا توجد ملاحظات)
Installer maintenant => التثبيت الآن
Plus tard => لاحقاً
Téléchargement en cours… => جارٍ التنزيل…
Téléchargement vérifié. => تم التحقق من التنزيل.
Téléchargement terminé.\nMelreRia va se fermer, installer la mise à jour (la base est sauvegardée), puis se rouvrir.\n\nContinuer ? => اكتمل التنزيل.\nسيُغلق MelreRia ويثبّت التحديث (تم حفظ قاعدة البيانات احتياطياً) ثم يُعاد فتحه.\n\nمتابعة؟
Échec de la mise à jour : => فشل التحديث :
Numéro de version invalide. => رقم الإصدار غير صالح.
Adresse de téléchargement non autorisée. => عنوان التنزيل غير مسموح به.
Redirection vers un hôte non autorisé. => إعادة توجيه إلى مضيف غير مسموح به.
Empreinte SHA-256 incorrecte : fichier rejeté. => بصمة SHA-256 غير صحيحة : تم رفض الملف.

# ---------- Tableau de bord ----------
Flotte disponible => الأسطول المتاح
Contrats en cours => العقود الجارية
Retours aujourd'hui => إرجاعات اليوم
En retard => متأخرة
CA du mois (hors timbre) => رقم أعمال الشهر (دون الطابع)
Alertes actives => التنبيهات النشطة
Rappels à envoyer => تذكيرات للإرسال
Occupation de la flotte => إشغال الأسطول
Chiffre d'affaires — 6 derniers mois => رقم الأعمال — آخر 6 أشهر
Retours à suivre => إرجاعات للمتابعة
Prochains départs (réservations) => المغادرات القادمة (الحجوزات)
Aujourd'hui => اليوم
Demain => غداً
Dans {0} j => بعد {0} يوم
En retard ({0} j) => متأخر ({0} يوم)
Bonjour => صباح الخير
Bon après-midi => مساء الخير
Bonsoir => مساء الخير
Mis à jour à {0} => آخر تحديث على {0}
Disponible => متاحة
Disponibles => متاحة
Loué => مكتراة
Loués => مكتراة
Loue => مكتراة
Hors service => خارج الخدمة
d'occupation => إشغال
Aucune alerte => لا توجد تنبيهات
{0} au total => {0} في المجموع
{0} en cours => {0} جارٍ
{0} à venir => {0} قادم
Aucun rappel en attente => لا توجد تذكيرات معلّقة
dont {0} retard(s) => منها {0} متأخر
WhatsApp / SMS => واتساب / SMS
{0} loués · {1} en maintenance => {0} مكتراة · {1} في الصيانة
Occupation {0} % => الإشغال {0} %
Aucun retour prévu => لا إرجاعات متوقعة
à réceptionner => للاستلام
Aucun retard => لا تأخيرات
contrats à relancer => عقود للتذكير
{0} % vs mois précédent => {0} % مقارنة بالشهر السابق
Mois précédent : 0 => الشهر السابق : 0
dont {0} critique(s) => منها {0} حرجة
Tout est en ordre => كل شيء على ما يرام

# ---------- Pages communes ----------
Contrats de location => عقود الكراء
Nouveau contrat => عقد جديد
Retour / clôture => إرجاع / إقفال
État des lieux / caution => معاينة الحالة / الضمان
Imprimer contrat => طباعة العقد
Rappel client => تذكير الزبون
Frais en plus => مصاريف إضافية
Facture (éditer) => الفاتورة (تحرير)
Encaisser => تحصيل
Annuler ce contrat en cours ? => إلغاء هذا العقد الجاري؟
Des sommes ont été encaissées (acompte/solde : {0} DA, caution détenue : {1} DA).\n\nOui = les rembourser en espèces (remboursement enregistré)\nNon = l'agence les conserve (ex. pénalité d'annulation) => تم تحصيل مبالغ (عربون/رصيد : {0} دج، ضمان محتجز : {1} دج).\n\nنعم = استرجاعها نقداً (يُسجَّل الاسترجاع)\nلا = تحتفظ بها الوكالة (مثلاً غرامة الإلغاء)
Un rappel n'est possible que pour un contrat en cours. => لا يمكن التذكير إلا لعقد جارٍ.
Un rappel n'est possible que pour une réservation confirmée. => لا يمكن التذكير إلا لحجز مؤكد.
Imprimer / aperçu => طباعة / معاينة
Émettre un avoir => إصدار إشعار دائن
Un avoir ne peut pas être modifié. => لا يمكن تعديل إشعار دائن.
Cette facture est annulée par un avoir : elle ne peut plus être modifiée. => هذه الفاتورة ملغاة بإشعار دائن : لا يمكن تعديلها.
Cette ligne est déjà un avoir. => هذا السطر هو بالفعل إشعار دائن.
Motif de l'avoir => سبب إشعار الدائن
L'avoir annule la facture en totalité. Vous pourrez ensuite refacturer le contrat (bouton Facture de la page Contrats). => يلغي إشعار الدائن الفاتورة بالكامل. يمكنك بعدها إعادة فوترة العقد (زر الفاتورة في صفحة العقود).
Avoir sur la facture {0} => إشعار دائن على الفاتورة {0}
Émettre l'avoir => إصدار الإشعار
Avoir émis. L'imprimer maintenant ? => تم إصدار الإشعار. هل تريد طباعته الآن؟
Infractions et amendes => المخالفات والغرامات
Refacturer => إعادة التحميل
Aucun contrat enregistré. => لا توجد عقود مسجّلة.
Date de l'infraction => تاريخ المخالفة
Nature (excès de vitesse, stationnement...) => طبيعة المخالفة (سرعة مفرطة، توقف...)
Montant (DA) => المبلغ (دج)
Nouvelle infraction => مخالفة جديدة
Cette infraction est déjà refacturée. => هذه المخالفة أُعيد تحميلها بالفعل.
Montant ajouté aux frais supplémentaires du contrat en cours. => تمت إضافة المبلغ إلى المصاريف الإضافية للعقد الجاري.
Infraction marquée refacturée. Le contrat étant clôturé, encaissez le montant via Contrats → Encaisser. => تم وسم المخالفة كمُعاد تحميلها. بما أن العقد مقفل، حصّل المبلغ عبر العقود ← تحصيل.
Supprimer cette infraction ? => حذف هذه المخالفة؟
Fin d'intervention => نهاية التدخل
Ajoutez d'abord un véhicule. => أضف سيارة أولاً.
Type d'intervention => نوع التدخل
Kilométrage => المسافة المقطوعة
Coût (DA) => التكلفة (دج)
Immobiliser le véhicule => إيقاف السيارة
Nouvelle intervention => تدخل جديد
Ce véhicule est actuellement loué : impossible de l'immobiliser. => هذه السيارة مكتراة حالياً : لا يمكن إيقافها.
Le véhicule est de nouveau disponible. => السيارة متاحة من جديد.
Supprimer cette intervention ? => حذف هذا التدخل؟
Encaissé (hors timbre) : {0} DA   |   Timbre perçu : {1} DA   |   Cautions nettes : {2} DA => المحصَّل (دون الطابع) : {0} دج   |   الطابع المقبوض : {1} دج   |   الضمانات الصافية : {2} دج
Paramètres et utilisateurs => الإعدادات والمستخدمون
Ajouter utilisateur => إضافة مستخدم
Infos agence => معلومات الوكالة
Termes du contrat => شروط العقد
Messages clients => رسائل الزبائن
Sauvegarder la base => حفظ قاعدة البيانات
Nom complet => الاسم الكامل
Nouvel utilisateur => مستخدم جديد
Modifier l'utilisateur => تعديل المستخدم
Vous ne pouvez pas retirer votre propre rôle Admin. => لا يمكنك سحب دور المدير من حسابك.
Vous ne pouvez pas supprimer votre propre compte. => لا يمكنك حذف حسابك الخاص.
Supprimer cet utilisateur ? => حذف هذا المستخدم؟
Nom de l'agence => اسم الوكالة
N° Registre de commerce => رقم السجل التجاري
Taux de TVA (%) => نسبة الرسم على القيمة المضافة (%)
Tolérance de retard (heures) => سماحية التأخر (ساعات)
Alertes : préavis documents (jours) => التنبيهات : مهلة الإشعار بالوثائق (أيام)
Vidange tous les (km) => تغيير الزيت كل (كم)
Vidange au plus tard tous les (mois) => تغيير الزيت على الأكثر كل (أشهر)
Exiger le scan du permis pour créer un contrat ou une réservation => اشتراط صورة رخصة السياقة لإنشاء عقد أو حجز
Informations de l'agence => معلومات الوكالة
Logo de l'agence => شعار الوكالة
Imprimer reçu => طباعة الوصل
Paiement enregistré. Imprimer le reçu ? => تم تسجيل الدفعة. طباعة الوصل؟
REÇU DE PAIEMENT => وصل دفع
REÇU DE REMBOURSEMENT => وصل استرجاع
Montant encaissé => المبلغ المقبوض
Montant remboursé => المبلغ المسترجع
Total perçu => المجموع المقبوض
Timbre fiscal perçu => الطابع الجبائي المقبوض
CLIENT => الزبون
CONTRAT => العقد
PAIEMENT => الدفع
SITUATION DU CONTRAT => وضعية العقد
Objet : => الموضوع :
Mode de paiement : => طريقة الدفع :
Référence : => المرجع :
Téléphone : => الهاتف :
Adresse : => العنوان :
Acompte sur location => عربون الكراء
Solde de la location => تسوية الكراء
Dépôt de garantie (caution) => وديعة الضمان (الكفالة)
Remboursement de la caution => استرجاع الكفالة
Remboursement d'acompte => استرجاع العربون
Espèces => نقداً
Chèque => شيك
Carte CIB => بطاقة CIB
Total TTC du contrat (à ce jour) => المجموع مع الرسم للعقد (إلى اليوم)
Total réglé (y compris ce paiement) => المجموع المدفوع (بما فيه هذه الدفعة)
Reste à payer => المتبقي للدفع
La caution est un dépôt de garantie restituable après vérification de l'état du véhicule. => الكفالة وديعة ضمان تُسترجع بعد التحقق من حالة السيارة.
Ce reçu atteste d'un mouvement de caisse ; il ne tient pas lieu de facture. => هذا الوصل يثبت عملية قبض أو دفع ولا يُغني عن الفاتورة.
Le client => الزبون
(signature) => (الإمضاء)
Aperçu => معاينة
Choisir un logo… => اختيار شعار…
Supprimer le logo => حذف الشعار
Aucun logo => لا يوجد شعار
Logo enregistré => الشعار محفوظ
Nouveau logo prêt (cliquez sur Enregistrer) => الشعار الجديد جاهز (انقر على حفظ)
Variables : {client} {vehicule} {plaque} {date} {heure} => المتغيّرات : {client} {vehicule} {plaque} {date} {heure}
{jours} (retard) {agence} {tel} {numero} => {jours} (تأخر) {agence} {tel} {numero}
Modèles de messages clients (WhatsApp / SMS) => نماذج رسائل الزبائن (واتساب / SMS)
Planning des véhicules => مخطط السيارات
14 jours => 14 يوماً
30 jours => 30 يوماً
Double-clic : contrat → état des lieux | réservation → contrat | case libre → nouveau contrat => نقر مزدوج : عقد ← معاينة الحالة | حجز ← عقد | خانة فارغة ← عقد جديد
Occupés sur la période => مشغولة في الفترة
Libres sur la période => شاغرة في الفترة
Afficher : => عرض :
En cours => جارٍ
Terminé => منتهٍ
Réinitialiser => إعادة تعيين
Aucun véhicule enregistré => لا توجد سيارات مسجّلة
Aucun véhicule ne correspond aux filtres => لا توجد سيارة مطابقة للتصفية
Convertir cette réservation en contrat de location ? => تحويل هذا الحجز إلى عقد كراء؟
Retard de {0} h => تأخر {0} ساعة
(terminé) => (منتهٍ)
Rappels clients (WhatsApp / SMS) => تذكيرات الزبائن (واتساب / SMS)
Message… => رسالة…
Envoyé => أُرسلت
Numéro => الرقم
Échéance => الموعد
Dernier rappel => آخر تذكير
Numéro invalide => رقم غير صالح
À envoyer => للإرسال
Rapports - occupation et rentabilité => التقارير - الإشغال والمردودية
Période du => الفترة من
Calculer => احسب
Période invalide. => فترة غير صالحة.
Revenus HT : {0} DA   |   Maintenance : {1} DA   |   Résultat : {2} DA => الإيرادات دون رسم : {0} دج   |   الصيانة : {1} دج   |   النتيجة : {2} دج
→ Contrat => ← عقد
Ajoutez d'abord un client. => أضف زبوناً أولاً.
Acompte (DA) => العربون (دج)
Nouvelle réservation => حجز جديد
Nouvelle => جديد
Aucun véhicule disponible sur cette période. => لا توجد سيارة متاحة في هذه الفترة.
La fin doit être postérieure au début. => يجب أن تكون النهاية لاحقة للبداية.
Véhicule indisponible sur cette période. => السيارة غير متاحة في هذه الفترة.
Seule une réservation confirmée peut être convertie en contrat. => لا يمكن تحويل إلا الحجز المؤكد إلى عقد.
Annuler cette réservation ? (Pensez à rembourser l'acompte éventuel.) => إلغاء هذا الحجز؟ (تذكّر استرجاع العربون إن وُجد.)
Photo => صورة
Logo marque => شعار العلامة
Cliquez d'abord sur la carte d'un véhicule. => انقر أولاً على بطاقة سيارة.
Aucun véhicule à afficher. => لا توجد سيارات للعرض.
Photo du véhicule => صورة السيارة
Image illisible ou inaccessible : {0} => صورة غير قابلة للقراءة أو الوصول : {0}
Remplacer le logo de « {0} » (tous ses véhicules) => استبدال شعار « {0} » (لكل سياراتها)
Immatriculation => رقم التسجيل
Marque => العلامة
Modèle => الطراز
Année => السنة
Couleur => اللون
Carburant => الوقود
Boîte => علبة السرعة
Tarif / jour (DA HT) => السعر / اليوم (دج دون رسم)
Caution (DA) => الضمان (دج)
Assurance expire le => انتهاء التأمين في
Contrôle technique expire le => انتهاء المراقبة التقنية في
Vignette expire le => انتهاء القسيمة في
Nouveau véhicule => سيارة جديدة
Modifier le véhicule => تعديل السيارة
Supprimer ce véhicule ? => حذف هذه السيارة؟
Suppression impossible : ce véhicule est lié à des contrats ou réservations.\nPassez-le plutôt en « Hors service ». => تعذّر الحذف : هذه السيارة مرتبطة بعقود أو حجوزات.\nانقلها بدلاً من ذلك إلى « خارج الخدمة ».
Contrôle tech. => المراقبة التقنية
{0} expirée => {0} منتهية
{0} expire aujourd'hui => {0} تنتهي اليوم
{0} dans {1} j => {0} بعد {1} يوم
DA / jour HT => دج / يوم دون رسم
Caution {0} DA => الضمان {0} دج
Retour prévu {0} => الإرجاع المتوقع {0}
Assurance => التأمين
Contrôle technique => المراقبة التقنية
Vignette => القسيمة

# ---------- Clients ----------
Liste noire => القائمة السوداء
Validité permis => صلاحية الرخصة
Valide => صالحة
Expiré => منتهية
Expire bientôt => تنتهي قريباً
Prénom => الاسم
Nom => اللقب
Téléphone => الهاتف
N° permis => رقم الرخصة
N° de permis => رقم رخصة السياقة
Permis expire => انتهاء الرخصة
Date de naissance => تاريخ الميلاد
Adresse => العنوان
Permis délivré le => تاريخ إصدار الرخصة
Permis expire le => تاريخ انتهاء الرخصة
N° pièce d'identité => رقم وثيقة الهوية
NIF (si entreprise) => NIF (للشركات)
Nouveau client => زبون جديد
Modifier le client => تعديل الزبون
La date d'expiration du permis doit être postérieure à sa date de délivrance. => يجب أن يكون تاريخ انتهاء الرخصة لاحقاً لتاريخ إصدارها.
Client ajouté.\nAjouter maintenant les scans du permis et de la pièce d'identité ? => تمت إضافة الزبون.\nهل تريد إضافة صور الرخصة ووثيقة الهوية الآن؟
Historique => السجل
Historique du client => سجل الزبون
Documents => الوثائق
Supprimer ce client ? => حذف هذا الزبون؟
Suppression impossible : ce client a des contrats ou réservations.\nUtilisez plutôt la liste noire. => تعذّر الحذف : لهذا الزبون عقود أو حجوزات.\nاستعمل القائمة السوداء بدلاً من ذلك.
Scans => الوثائق الممسوحة
Documents - {0} => الوثائق - {0}
Type : => النوع :
Ajouter un fichier… => إضافة ملف…
Coller une image => لصق صورة
Aucun document.\nAjoutez le permis et la pièce d'identité du client. => لا توجد وثائق.\nأضف رخصة السياقة ووثيقة هوية الزبون.
Sélectionnez un document => اختر وثيقة
Aperçu indisponible pour un PDF.\nCliquez sur « Ouvrir ». => المعاينة غير متاحة لملف PDF.\nانقر على « فتح ».
Aperçu impossible. => تعذّرت المعاينة.
Le presse-papiers ne contient pas d'image.\nCopiez d'abord une image (capture, WhatsApp Web, scanner…). => الحافظة لا تحتوي على صورة.\nانسخ صورة أولاً (لقطة شاشة، واتساب ويب، ماسح ضوئي…).
Sélectionnez d'abord un document. => اختر وثيقة أولاً.
Impossible d'ouvrir le document : {0} => تعذّر فتح الوثيقة : {0}
Supprimer ce document ? => حذف هذه الوثيقة؟
Permis - recto => رخصة السياقة - الوجه
Permis - verso => رخصة السياقة - الظهر
Pièce d'identité - recto => وثيقة الهوية - الوجه
Pièce d'identité - verso => وثيقة الهوية - الظهر
Passeport => جواز السفر
Format non pris en charge (JPG, PNG, BMP ou PDF). => صيغة غير مدعومة (JPG أو PNG أو BMP أو PDF).
Fichier trop volumineux (8 Mo maximum). => الملف كبير جداً (8 ميغابايت كحد أقصى).
Le scan du permis de ce client est obligatoire.\nAjoutez-le : Clients > Documents. => صورة رخصة هذا الزبون إجبارية.\nأضفها : الزبائن > الوثائق.
Client introuvable. => الزبون غير موجود.
Ce client est en liste noire. => هذا الزبون في القائمة السوداء.
Le permis du client expire le {0}, avant la fin de la période. => تنتهي رخصة الزبون في {0}، قبل نهاية الفترة.
Aperçu : => معاينة :

# ---------- Contrats : colonnes et statuts ----------
N° => الرقم
Départ => المغادرة
Retour prévu => الإرجاع المتوقع
Retour réel => الإرجاع الفعلي
Véhicule => السيارة
Statut => الحالة
Date => التاريخ
Contrat => العقد
Client => الزبون
Facture => الفاتورة
Total HT => المجموع دون رسم
TVA % => الرسم %
Timbre => الطابع
Total TTC => المجموع شامل الرسم
Payé => المدفوع
Reste => المتبقي
Caution détenue => الضمان المحتجز
Avoir sur => إشعار دائن على
Annulée par => ألغاها
Modifiée le => عُدّلت في
Nature => الطبيعة
Montant => المبلغ
Refacturée => أُعيد تحميلها
Type => النوع
Km => كم
Coût => التكلفة
Description => الوصف
Mode => الطريقة
Référence => المرجع
Rôle => الدور
Contrats clos => العقود المقفلة
Jours loués => أيام الكراء
Occupation % => الإشغال %
Revenus HT => الإيرادات دون رسم
Résultat => النتيجة
Début => البداية
Fin => النهاية
Acompte => العربون
Solde => الرصيد
Caution => الضمان
Fichier => الملف
Ajouté le => أُضيف في
Taille => الحجم
Gravité => الخطورة
Coût estimé => التكلفة المقدّرة
Retenu => المحجوز
Niveau => المستوى
Catégorie => الفئة
Élément => العنصر
Détail => التفاصيل
État => الحالة
Zone => المنطقة
Qté => الكمية
Désignation => البيان
EnCours => جارٍ
EnCours (retard) => جارٍ (متأخر)
Termine => منتهٍ
Annule => ملغى
Annulé => ملغى
Annulée => ملغاة
Annulee => ملغاة
Confirmee => مؤكدة
Confirmée => مؤكدة
Convertie => محوّلة
Facturé => مفوتر
Soldé - à facturer => مسدّد - للفوترة
À solder => للتسوية
Reservation => حجز
Depart => مغادرة
RemboursementCaution => استرجاع الضمان
RemboursementAcompte => استرجاع العربون
Especes => نقداً
Cheque => شيك
Virement => تحويل
CIB => بطاقة CIB
Essence => بنزين
Diesel => ديزل
GPL => غاز البترول المسال
Manuelle => يدوية
Automatique => أوتوماتيكية
Vidange => تغيير الزيت
Pneus => العجلات
Freins => الفرامل
Batterie => البطارية
Courroie => الحزام
Révision => مراجعة
Carrosserie => الهيكل
Réparation mécanique => إصلاح ميكانيكي
Autre => أخرى
Vide => فارغ
Plein => ممتلئ
Non encaissée => غير محصَّلة
Détenue => محتجزة
À restituer => للاسترجاع
Retenue partielle => احتجاز جزئي
Retenue totale => احتجاز كلي
Restituée => مُسترجعة
Retour => الإرجاع
Retard => تأخر
Retards => التأخيرات
Retours => الإرجاعات

# ---------- Formulaires de contrat ----------
Durée rapide => مدة سريعة
1 jour => يوم
2 jours => يومان
3 jours => 3 أيام
1 semaine => أسبوع
2 semaines => أسبوعان
1 mois => شهر
Ajoutez d'abord un client (menu Clients). => أضف زبوناً أولاً (قائمة الزبائن).
(aucun) => (لا أحد)
Conducteur 2 => السائق الثاني
Période et véhicule => الفترة والسيارة
Km au départ => المسافة عند المغادرة
Remise (DA HT) => التخفيض (دج دون رسم)
Remise => التخفيض
Tarification et paiement => التسعير والدفع
Tarification => التسعير
Paiement par => الدفع بواسطة
État du véhicule => حالة السيارة
État au départ => الحالة عند المغادرة
État au retour => الحالة عند الإرجاع
Nouveau contrat de location => عقد كراء جديد
Créer le contrat => إنشاء العقد
Contrat créé. Consigner l'état des lieux de départ (dommages existants, équipements) ? => تم إنشاء العقد. هل تريد تسجيل معاينة الحالة عند المغادرة (الأضرار الموجودة، التجهيزات)؟
Imprimer le contrat maintenant ? => طباعة العقد الآن؟
Tarif / jour (HT) => السعر / اليوم (دون رسم)
Frais suppl. (HT) => مصاريف إضافية (دون رسم)
Caution (verrouillée) => الضمان (مقفل)
Modifier le contrat {0} => تعديل العقد {0}
Contrat modifié. Imprimer la version à jour ? => تم تعديل العقد. هل تريد طباعة النسخة المحدَّثة؟
Km au retour => المسافة عند الإرجاع
Retour du véhicule => إرجاع السيارة
Frais (retard incl.) => المصاريف (مع التأخر)
Modifier le contrat clôturé {0} => تعديل العقد المقفل {0}
Ce contrat est déjà clôturé. => هذا العقد مقفل بالفعل.
Date et heure de retour => تاريخ وساعة الإرجاع
Carburant au retour => الوقود عند الإرجاع
Frais supplémentaires (DA HT) => مصاريف إضافية (دج دون رسم)
Frais supplémentaires => مصاريف إضافية
Dommages constatés (→ maintenance, caution conservée) => أضرار ملاحظة (← صيانة، الضمان محتجز)
Rembourser la caution => استرجاع الضمان
État du véhicule au retour => حالة السيارة عند الإرجاع
Retour du véhicule - {0} => إرجاع السيارة - {0}
Clôturer le contrat => إقفال العقد
Des dommages ont été signalés. Ouvrir l'état des lieux pour les consigner et gérer la caution ? => تم الإبلاغ عن أضرار. هل تريد فتح معاينة الحالة لتسجيلها وتسيير الضمان؟
Reste à payer : {0} DA TTC. Encaisser maintenant ? => المتبقي للدفع : {0} دج شامل الرسم. هل تريد التحصيل الآن؟
Mode de paiement => طريقة الدفع
Référence (n° chèque, virement...) => المرجع (رقم الشيك، التحويل...)
Encaissement - {0} => التحصيل - {0}
Enregistrer le paiement => تسجيل الدفعة
Le contrat est soldé. Ouvrir la facture pour la vérifier et la générer ? => تمت تسوية العقد. هل تريد فتح الفاتورة للتحقق منها وإنشائها؟
Les frais en plus s'ajoutent à un contrat clôturé (retour du véhicule effectué). => تُضاف المصاريف الإضافية إلى عقد مقفل (تم إرجاع السيارة).
Frais supplémentaires - {0} => مصاريف إضافية - {0}
Facture enregistrée. L'imprimer maintenant ? => تم حفظ الفاتورة. هل تريد طباعتها الآن؟
Reste à payer (TTC) : {0} DA  |  Caution détenue : {1} DA => المتبقي للدفع (شامل الرسم) : {0} دج  |  الضمان المحتجز : {1} دج
Retard : {0} DA | TTC : {1} | Reste : {2} DA => التأخر : {0} دج | شامل الرسم : {1} | المتبقي : {2} دج
TTC : {0} DA | Déjà payé : {1} DA => شامل الرسم : {0} دج | المدفوع سابقاً : {1} دج
{0} j × {1} DA  |  HT {2}  |  TVA {3}  |  TTC {4} DA => {0} يوم × {1} دج  |  دون رسم {2}  |  الرسم {3}  |  الإجمالي {4} دج
Déjà payé : {0} DA => المدفوع سابقاً : {0} دج
Caution conservée (dommages) => الضمان محتجز (أضرار)
Timbre : {0} DA → à percevoir {1} DA => الطابع : {0} دج ← المبلغ المقبوض {1} دج
Statut : {0} => الحالة : {0}
Carburant : {0} → {1} => الوقود : {0} ← {1}

# ---------- État des lieux / caution ----------
État des lieux et caution - {0} => معاينة الحالة والضمان - {0}
État des lieux et caution => معاينة الحالة والضمان
État au départ (dommages existants) => الحالة عند المغادرة (الأضرار الموجودة)
Retour (nouveaux dommages constatés) => الإرجاع (الأضرار الجديدة الملاحظة)
Retenir sur la caution => الاحتجاز من الضمان
Restituer la caution => استرجاع الضمان
+ Dommage => + ضرر
Équipements => التجهيزات
Équipements et propreté - {0} => التجهيزات والنظافة - {0}
Propreté du véhicule => نظافة السيارة
Propreté => النظافة
Dommage existant au départ => ضرر موجود عند المغادرة
Nouveau dommage constaté au retour => ضرر جديد ملاحظ عند الإرجاع
Sélectionnez d'abord un dommage dans la liste. => اختر ضرراً من القائمة أولاً.
Supprimer ce dommage ? => حذف هذا الضرر؟
Clôturez d'abord le contrat (retour du véhicule). => أقفل العقد أولاً (إرجاع السيارة).
Aucune caution détenue sur ce contrat. => لا يوجد ضمان محتجز في هذا العقد.
Aucune caution à restituer sur ce contrat. => لا يوجد ضمان للاسترجاع في هذا العقد.
(retenue générale) => (احتجاز عام)
Montant retenu (DA) => المبلغ المحتجز (دج)
Dommages constatés au retour => الأضرار الملاحظة عند الإرجاع
Dommage concerné => الضرر المعني
Caution détenue : {0} DA => الضمان المحتجز : {0} دج
Retenue sur la caution => الاحتجاز من الضمان
Enregistrer la retenue => تسجيل الاحتجاز
Montant à restituer (DA) => المبلغ المسترجع (دج)
Mode de remboursement => طريقة الاسترجاع
Restitution de la caution => استرجاع الضمان
Avant => الأمام
Arrière => الخلف
Côté gauche => الجانب الأيسر
Côté droit => الجانب الأيمن
Toit => السقف
Pare-brise => الزجاج الأمامي
Vitres => النوافذ
Rétroviseurs => المرايا
Pneus / jantes => العجلات / الجنوط
Intérieur => الداخل
Moteur / mécanique => المحرك / الميكانيك
Rayure => خدش
Éraflure => خدش سطحي
Choc / bosse => صدمة / انبعاج
Bris / fissure => كسر / شرخ
Salissure / tache => وسخ / بقعة
Pièce manquante => قطعة ناقصة
Légère => خفيفة
Moyenne => متوسطة
Grave => خطيرة
Roue de secours => العجلة الاحتياطية
Cric et manivelle => الرافعة ومقبضها
Triangle de signalisation => مثلث التشوير
Gilet de sécurité => سترة السلامة
Extincteur => طفاية الحريق
Trousse de secours => حقيبة الإسعاف
Carte grise => البطاقة الرمادية
Attestation d'assurance => شهادة التأمين
Propre => نظيفة
Correcte => مقبولة
Sale => متسخة
Phase invalide. => مرحلة غير صالحة.
Équipements et propreté : non renseignés => التجهيزات والنظافة : غير مسجّلة
Équipements : {0}/{1} => التجهيزات : {0}/{1}
Contrat introuvable. => العقد غير موجود.
Clôturez d'abord le contrat (retour du véhicule) avant de retenir ou restituer la caution. => أقفل العقد أولاً (إرجاع السيارة) قبل احتجاز الضمان أو استرجاعه.
Montant invalide. => مبلغ غير صالح.
Le motif de la retenue est obligatoire. => سبب الاحتجاز إجباري.
La retenue dépasse la caution détenue ({0} DA). => الاحتجاز يتجاوز الضمان المحتجز ({0} دج).
Le montant dépasse la caution détenue ({0} DA). => المبلغ يتجاوز الضمان المحتجز ({0} دج).

# ---------- Services : contrats, paiements, factures ----------
La date de retour doit être postérieure au départ. => يجب أن يكون تاريخ الإرجاع لاحقاً للمغادرة.
Le permis du client expire avant la fin de la location. => تنتهي رخصة الزبون قبل نهاية الكراء.
L'acompte dépasse le total TTC du contrat. => العربون يتجاوز مجموع العقد شامل الرسم.
Contrat déjà clôturé. => العقد مقفل بالفعل.
Le km retour est inférieur au km départ. => مسافة الإرجاع أقل من مسافة المغادرة.
Un contrat annulé ne peut pas être modifié. => لا يمكن تعديل عقد ملغى.
La caution a déjà été encaissée : son montant ne peut plus être modifié ici. => تم تحصيل الضمان بالفعل : لا يمكن تعديل مبلغه هنا.
Seul un contrat en cours peut être annulé. => لا يمكن إلغاء إلا العقد الجاري.
Annulation du contrat => إلغاء العقد
Les frais ne peuvent être ajoutés qu'à un contrat clôturé (retour du véhicule effectué). => لا تُضاف المصاريف إلا إلى عقد مقفل (تم إرجاع السيارة).
Une facture est déjà émise. Émettez d'abord un avoir (page Factures), ajoutez les frais, puis refacturez. => صدرت فاتورة بالفعل. أصدر إشعار دائن أولاً (صفحة الفواتير)، ثم أضف المصاريف وأعد الفوترة.
Type de paiement non autorisé ici. => نوع الدفع غير مسموح به هنا.
Ce contrat est annulé. => هذا العقد ملغى.
Le montant dépasse le reste à payer ({0} DA TTC). => المبلغ يتجاوز المتبقي للدفع ({0} دج شامل الرسم).
Clôturez le contrat (retour du véhicule) avant de facturer. => أقفل العقد (إرجاع السيارة) قبل الفوترة.
Le contrat n'est pas soldé : il reste {0} DA TTC à encaisser avant de facturer. => العقد غير مسدّد : يتبقى {0} دج شامل الرسم للتحصيل قبل الفوترة.
Location {0} {1} du {2} au {3} => كراء {0} {1} من {2} إلى {3}
Frais supplémentaires (retard, carburant, dommages, infractions) => مصاريف إضافية (تأخر، وقود، أضرار، مخالفات)
Une facture existe déjà pour ce contrat. => توجد فاتورة لهذا العقد بالفعل.
Facture introuvable. => الفاتورة غير موجودة.
Ajoutez au moins une ligne à la facture. => أضف سطراً واحداً على الأقل إلى الفاتورة.
Le nom du client facturé est obligatoire. => اسم الزبون المفوتَر إجباري.
Taux de TVA invalide. => نسبة الرسم غير صالحة.
Le timbre ne peut pas être négatif. => لا يمكن أن يكون الطابع سالباً.
Le motif de l'avoir est obligatoire. => سبب إشعار الدائن إجباري.
Impossible d'émettre un avoir sur un avoir. => لا يمكن إصدار إشعار دائن على إشعار دائن.
Cette facture a déjà fait l'objet d'un avoir. => سبق إصدار إشعار دائن لهذه الفاتورة.

# ---------- Alertes ----------
Retard de retour => تأخر في الإرجاع
{0} j {1} h de retard => تأخر {0} يوم و{1} ساعة
Retour prévu aujourd'hui => إرجاع متوقع اليوم
Retour attendu à {0} => الإرجاع المتوقع على الساعة {0}
Expiré depuis {0} j => منتهٍ منذ {0} يوم
Expire aujourd'hui => ينتهي اليوم
Expire dans {0} j => ينتهي بعد {0} يوم
Dépassée de {0} km (dernière à {1} km) => تم تجاوزها بـ {0} كم (آخر مرة عند {1} كم)
À prévoir dans ~{0} km => مُبرمجة بعد ~{0} كم
Dernière vidange il y a {0} mois => آخر تغيير للزيت منذ {0} شهر
Permis client (location en cours) => رخصة الزبون (كراء جارٍ)
Caution à restituer => ضمان للاسترجاع
{0} DA détenus => {0} دج محتجزة
Réservation expirée => حجز منتهٍ
Non convertie en contrat : à annuler => غير محوَّل إلى عقد : للإلغاء
Réservation à convertir => حجز للتحويل
Début dépassé : créer le contrat => تجاوز وقت البداية : أنشئ العقد
Départ prévu sous 24 h => مغادرة متوقعة خلال 24 ساعة
Début à {0} => البداية على الساعة {0}
Réservation à venir => حجز قادم

# ---------- Planning ----------
Maintenance : {0} => الصيانة : {0}
Réservation - {0} => حجز - {0}

# ---------- Termes du contrat ----------
Articles => المواد
Article {0} => المادة {0}
(vide) => (فارغة)
(aucun article) => (لا توجد مواد)
Supprimer l'article {0} ? => حذف المادة {0} ؟
+ Article => + مادة
Clauses suggérées  ▾ => بنود مقترحة  ▾
Insérer une variable : => إدراج متغيّر :
Aperçu tel qu'imprimé (valeurs d'exemple pour les variables) => معاينة كما ستُطبع (قيم تجريبية للمتغيّرات)
Restaurer le texte par défaut => استعادة النص الافتراضي
Remplacer tous les articles par le texte par défaut ? => استبدال جميع المواد بالنص الافتراضي؟
Ajoutez au moins un article. => أضف مادة واحدة على الأقل.
Termes du contrat de location => شروط عقد الكراء
Abandonner les modifications des termes du contrat ? => التخلي عن تعديلات شروط العقد؟
Le locataire s'engage à restituer le véhicule dans l'état où il l'a reçu, à la date et à l'heure convenues. => يلتزم المكتري بإرجاع السيارة بالحالة التي تسلّمها بها، في التاريخ والساعة المتفق عليهما.
Tout retard au-delà de la tolérance est facturé au tarif journalier. => يُفوتَر كل تأخر يتجاوز مدة السماح بالتعريفة اليومية.
Le locataire est seul responsable des amendes et infractions commises pendant la location. => المكتري وحده مسؤول عن الغرامات والمخالفات المرتكبة خلال مدة الكراء.
Il est interdit de sous-louer le véhicule, de le confier à un conducteur non déclaré ou de sortir du territoire national sans autorisation écrite. => يُمنع كراء السيارة من الباطن أو تسليمها لسائق غير مصرَّح به أو مغادرة التراب الوطني دون إذن كتابي.
La caution est restituée au retour après vérification de l'état du véhicule. => يُسترجع الضمان عند الإرجاع بعد التحقق من حالة السيارة.
Retard de restitution => التأخر في الإرجاع
Caution du contrat => ضمان العقد
Tarif journalier HT => التعريفة اليومية دون رسم
Date et heure de retour prévues => تاريخ وساعة الإرجاع المتوقعة
Nom de l'agence => اسم الوكالة
Accident, vol ou panne => حادث أو سرقة أو عطل
Interdictions => الممنوعات
Litiges => النزاعات
Tout retard au-delà de {tolerance} heure(s) de tolérance est facturé au tarif journalier ({tarif}) par jour entamé. => يُفوتَر كل تأخر يتجاوز {tolerance} ساعة سماح بالتعريفة اليومية ({tarif}) عن كل يوم بدأ.
Une caution de {caution} est versée au départ. Elle est restituée au retour, après vérification de l'état du véhicule et déduction des éventuelles sommes dues. => يُدفع ضمان قدره {caution} عند المغادرة، ويُسترجع عند الإرجاع بعد التحقق من حالة السيارة وخصم المبالغ المستحقة إن وُجدت.
Le véhicule est remis avec le niveau de carburant indiqué au contrat et doit être restitué avec le même niveau ; à défaut, le carburant manquant est facturé. => تُسلَّم السيارة بمستوى الوقود المذكور في العقد ويجب إرجاعها بالمستوى نفسه، وإلا يُفوتَر الوقود الناقص.
Le kilométrage journalier autorisé est de 300 km. Au-delà, chaque kilomètre supplémentaire est facturé selon le tarif en vigueur chez {agence}. => المسافة اليومية المسموحة 300 كم. وما زاد عنها يُفوتَر كل كيلومتر إضافي حسب التعريفة المعمول بها لدى {agence}.
En cas d'accident, de vol ou de panne, le locataire prévient {agence} immédiatement et établit un constat amiable. Il reste responsable des dommages non couverts par l'assurance (franchise). => في حالة حادث أو سرقة أو عطل، يُبلغ المكتري {agence} فوراً ويحرّر محضراً ودياً. ويبقى مسؤولاً عن الأضرار غير المغطاة بالتأمين (الاقتطاع).
Le locataire présente un permis de conduire valide et une pièce d'identité. Les papiers du véhicule (carte grise, assurance, contrôle technique) restent à bord. => يقدّم المكتري رخصة سياقة سارية ووثيقة هوية. وتبقى وثائق السيارة (البطاقة الرمادية، التأمين، المراقبة التقنية) على متنها.
Il est interdit de fumer dans le véhicule, de transporter des marchandises dangereuses, ou de l'utiliser pour des courses, des compétitions ou du remorquage. => يُمنع التدخين داخل السيارة ونقل البضائع الخطرة واستعمالها في السباقات أو المنافسات أو الجرّ.
Le véhicule doit être restitué propre ; des frais de nettoyage peuvent être facturés dans le cas contraire. => يجب إرجاع السيارة نظيفة، وإلا يجوز فوترة مصاريف التنظيف.
Tout litige relève de la compétence des tribunaux du lieu du siège de {agence}. => يختص بأي نزاع محاكم مقر {agence}.
l'agence => الوكالة
notre agence => وكالتنا

# ---------- Messages clients (modèles par défaut) ----------
Bonjour {client}, ici {agence}. Rappel : le véhicule {vehicule} ({plaque}) est à restituer le {date} à {heure}. => مرحباً {client}، معكم {agence}. تذكير : يجب إرجاع السيارة {vehicule} ({plaque}) يوم {date} على الساعة {heure}.
Merci de nous prévenir en cas de retard ou de prolongation. {tel} => نرجو إعلامنا في حال التأخر أو التمديد. {tel}
Merci de nous contacter au plus vite : {tel} => نرجو الاتصال بنا في أقرب وقت : {tel}
N'oubliez pas votre permis de conduire et votre pièce d'identité. À bientôt ! {tel} => لا تنسَ رخصة السياقة ووثيقة الهوية. إلى اللقاء! {tel}
Numéro de téléphone manquant ou invalide pour {0}. => رقم الهاتف مفقود أو غير صالح للزبون {0}.
Téléphone du client => هاتف الزبون
Message (modifiable) => الرسالة (قابلة للتعديل)
Message copié. => تم نسخ الرسالة.
Aucune application SMS n'est disponible sur ce PC. => لا يوجد تطبيق SMS على هذا الحاسوب.
Impossible d'ouvrir WhatsApp. => تعذّر فتح واتساب.
Le message a été copié : collez-le dans WhatsApp. => تم نسخ الرسالة : الصقها في واتساب.

# ---------- Facture ----------
Modifier la facture {0} => تعديل الفاتورة {0}
Nouvelle facture - vérification avant génération => فاتورة جديدة - مراجعة قبل الإنشاء
Client facturé => الزبون المفوتَر
Date facture => تاريخ الفاتورة
NIF / RC => NIF / السجل التجاري
TVA (%) => الرسم (%)
Timbre (DA) => الطابع (دج)
Contrat {0}  ·  {1} => العقد {0}  ·  {1}
Prix unitaire HT (DA) => سعر الوحدة دون رسم (دج)
Total HT (DA) => المجموع دون رسم (دج)
Notes / mentions => ملاحظات / إشارات
Enregistrer les modifications => حفظ التعديلات
Générer la facture => إنشاء الفاتورة
Aperçu / imprimer => معاينة / طباعة
Chaque ligne doit avoir une désignation. => يجب أن يكون لكل سطر بيان.
Ajoutez au moins une ligne pour afficher l'aperçu. => أضف سطراً واحداً على الأقل لعرض المعاينة.
Conforme au contrat (total HT {0} DA). => مطابقة للعقد (المجموع دون رسم {0} دج).

# ---------- Impression ----------
AGENCE DE LOCATION DE VOITURES => وكالة كراء السيارات
CONTRAT DE LOCATION DE VÉHICULE => عقد كراء سيارة
LE LOCATAIRE => المكتري
Nom et prénom => الاسم واللقب
Pièce d'identité n° => رقم وثيقة الهوية
Tél => الهاتف
NIS => NIS
RC => السجل التجاري
Permis n° {0}  (délivré le {1}, expire le {2}) => رخصة السياقة رقم {0}  (صادرة في {1}، تنتهي في {2})
CONDUCTEUR SECONDAIRE => السائق الثاني
{0} - permis n° {1} (expire le {2}) => {0} - رخصة رقم {1} (تنتهي في {2})
LE VÉHICULE => السيارة
Couleur => اللون
DÉPART ET RETOUR => المغادرة والإرجاع
Carburant au départ => الوقود عند المغادرة
Km au départ => المسافة عند المغادرة
Retour effectif => الإرجاع الفعلي
CONDITIONS FINANCIÈRES => الشروط المالية
Tarif journalier HT ({0} jour(s)) => التعريفة اليومية دون رسم ({0} يوم)
TVA ({0} %) => الرسم ({0} %)
CONDITIONS GÉNÉRALES => الشروط العامة
Le loueur => المؤجّر
Le locataire => المكتري
(signature et cachet) => (الإمضاء والختم)
(lu et approuvé, signature) => (قرئ وصودق عليه، الإمضاء)
Observations => ملاحظات
Aucun dommage existant signalé. => لا يوجد ضرر موجود مسجّل.
Aucun nouveau dommage constaté. => لا يوجد ضرر جديد ملاحظ.
FICHE D'ÉTAT DES LIEUX DU VÉHICULE => بطاقة معاينة حالة السيارة
Contrat N° {0} => العقد رقم {0}
Locataire => المكتري
ÉTAT AU DÉPART => الحالة عند المغادرة
ÉTAT AU RETOUR => الحالة عند الإرجاع
Coût estimé des nouveaux dommages => التكلفة المقدّرة للأضرار الجديدة
Caution encaissée => الضمان المحصَّل
Caution restituée => الضمان المسترجع
Caution encore détenue => الضمان المحتجز
Retenue du {0} : {1} => احتجاز بتاريخ {0} : {1}
AVOIR N° {0} => إشعار دائن رقم {0}
Avoir sur la facture N° {0} du {1} => إشعار دائن على الفاتورة رقم {0} بتاريخ {1}
Motif => السبب
Annulation de la facture {0} => إلغاء الفاتورة {0}
Droit de timbre => حق الطابع
TOTAL TTC => المجموع شامل الرسم
Arrêté le présent avoir à la somme de : => أُوقف هذا الإشعار عند مبلغ :
Arrêtée la présente facture à la somme de : => أُوقفت هذه الفاتورة عند مبلغ :
Cachet et signature => الختم والإمضاء
FACTURE - APERÇU (NON ENREGISTRÉE) => فاتورة - معاينة (غير مسجّلة)
FACTURE N° {0} => فاتورة رقم {0}
Période : du {0} au {1} => الفترة : من {0} إلى {1}
Facture modifiée le {0} => فاتورة معدَّلة بتاريخ {0}
Facture (aperçu) => فاتورة (معاينة)
dinars algériens => دينار جزائري
dinar algérien => دينار جزائري
centimes => سنتيم
centime => سنتيم
# ---------- Compléments ----------
Gestion d'agence de location de voitures => تسيير وكالة كراء السيارات
Éditeur => الناشر
Vos données sont intactes. Si le problème persiste, envoyez le fichier errors.log à ZENTATIX : => بياناتك سليمة. إذا استمرت المشكلة، أرسل الملف errors.log إلى ZENTATIX :
Bonjour{0} => صباح الخير{0}
Bonsoir{0} => مساء الخير{0}
Bon après-midi{0} => مساء الخير{0}
Prise en main => البداية السريعة
Fiche client et documents => ملف الزبون ووثائقه
Réservation > Contrat => من الحجز إلى العقد
Modifier un contrat => تعديل عقد
Paiements et timbre => المدفوعات والطابع
Factures et avoirs => الفواتير وإشعارات الدائن
Rappels WhatsApp / SMS => تذكيرات واتساب / SMS
Mises à jour => التحديثات
Astuces et raccourcis => نصائح واختصارات
Sauvegarde => النسخ الاحتياطي
Rubrique {0} sur {1} => الفقرة {0} من {1}
MelreRia - Guide d'utilisation => MelreRia - دليل الاستخدام
Support : ZENTATIX — zentatix.dz => الدعم : ZENTATIX — zentatix.dz
‹  Précédent => ›  السابق
Suivant  › => التالي  ‹
Essayez un autre mot-clé. => جرّب كلمة مفتاحية أخرى.
Réservation => حجز
Fermer => إغلاق
Bonjour {client}, ici {agence}. Rappel : le véhicule {vehicule} ({plaque}) est à restituer le {date} à {heure}. Merci de nous prévenir en cas de retard ou de prolongation. {tel} => مرحباً {client}، معكم {agence}. تذكير : يجب إرجاع السيارة {vehicule} ({plaque}) يوم {date} على الساعة {heure}. نرجو إعلامنا في حال التأخر أو التمديد. {tel}
Bonjour {client}, ici {agence}. Le véhicule {vehicule} ({plaque}) devait être restitué le {date} à {heure} ({jours} de retard). Merci de nous contacter au plus vite : {tel} => مرحباً {client}، معكم {agence}. كان يجب إرجاع السيارة {vehicule} ({plaque}) يوم {date} على الساعة {heure} (متأخرة بـ {jours}). نرجو الاتصال بنا في أقرب وقت : {tel}
Bonjour {client}, ici {agence}. Rappel de votre réservation : {vehicule} le {date} à {heure}. N'oubliez pas votre permis de conduire et votre pièce d'identité. À bientôt ! {tel} => مرحباً {client}، معكم {agence}. تذكير بحجزكم : {vehicule} يوم {date} على الساعة {heure}. لا تنسَ رخصة السياقة ووثيقة الهوية. إلى اللقاء! {tel}
Activer en ligne => التفعيل عبر الإنترنت
Votre demande a été envoyée à ZENTATIX.\nDès qu'elle sera traitée, cliquez de nouveau sur « Activer en ligne ». => تم إرسال طلبكم إلى ZENTATIX.\nبمجرد معالجته، انقروا مجدداً على « التفعيل عبر الإنترنت ».
Impossible de joindre le serveur ZENTATIX.\nVérifiez la connexion Internet, ou saisissez la clé reçue de ZENTATIX. => تعذر الاتصال بخادم ZENTATIX.\nتحققوا من الاتصال بالإنترنت أو أدخلوا المفتاح الذي استلمتموه من ZENTATIX.";
    }
}
