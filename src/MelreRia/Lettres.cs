/*
 * Turns an amount into words, in French or in Arabic depending on Lang.IsAr, for the invoice-style
 * "dinars and centimes" wording. Montant splits the decimal into whole dinars and rounded centimes
 * and passes each part to De or DeAr. De cuts the number into millions, thousands and a remainder,
 * each spelled by Moins1000 and Moins100. DeAr cuts into billions, millions, thousands and a
 * remainder, spelled by ArScale and Ar999. Only the static word tables are shared.
 */
using Dapper;
using Guna.UI2.WinForms;
using Microsoft.Data.Sqlite;
using System.Linq;

namespace MelreRia;

/// <summary>
/// Montant en lettres (français ou arabe).
/// 2 750 → « deux mille sept cent cinquante dinars algériens ».
/// </summary>
public static class Lettres
{
    private static readonly string[] U = { "zéro","un","deux","trois","quatre","cinq","six","sept","huit","neuf","dix","onze","douze","treize","quatorze","quinze","seize","dix-sept","dix-huit","dix-neuf" };
    /// <summary>
    /// Indexed by the tens digit; slots 0 and 1 stay empty because Moins100 answers below 20 from
    /// U, and 70–99 never read this table.
    /// </summary>
    private static readonly string[] D = { "", "", "vingt","trente","quarante","cinquante","soixante" };

    private static string Moins100(int n)
    {
        if (n < 20) return U[n];
        int d = n / 10, u = n % 10;
        // Seventies and nineties are built on a base plus 10–19, e.g. 93 gives reste 13, so
        // "quatre-vingt-treize", and 71 gives "soixante et onze".
        if (d == 7 || d == 9)
        {
            string baseW = d == 7 ? "soixante" : "quatre-vingt";
            int reste = n - (d == 7 ? 60 : 80);
            if (d == 7 && reste == 11) return baseW + " et onze";
            return baseW + "-" + U[reste];
        }
        // Only a bare 80 keeps the s; 81 becomes "quatre-vingt-un", with no "et".
        if (d == 8) return u == 0 ? "quatre-vingts" : "quatre-vingt-" + U[u];
        if (u == 0) return D[d];
        if (u == 1) return D[d] + " et un";
        return D[d] + "-" + U[u];
    }

    private static string Moins1000(int n)
    {
        if (n < 100) return Moins100(n);
        int c = n / 100, r = n % 100;
        string cent = c == 1 ? "cent" : U[c] + " cent";
        // Exact multiples of one hundred above one take "cents", e.g. 300 gives "trois cents", but
        // with a remainder it stays "cent": 320 gives "trois cent vingt".
        if (r == 0) return c == 1 ? "cent" : U[c] + " cents";
        return cent + " " + Moins100(r);
    }

    public static string De(long n)
    {
        if (n == 0) return "zéro";
        var parts = new List<string>();
        // For example, 2 750 gives millions 0, milliers 2 and reste 750.
        long millions = n / 1_000_000, milliers = (n % 1_000_000) / 1000, reste = n % 1000;
        if (millions > 0) parts.Add(Moins1000((int)millions) + (millions > 1 ? " millions" : " million"));
        // A thousand alone is "mille", never "un mille". Before "mille" a final s is dropped: 200
        // 000 gives "deux cent mille".
        if (milliers > 0)
        {
            if (milliers == 1) parts.Add("mille");
            else { string m = Moins1000((int)milliers); if (m.EndsWith("cents") || m.EndsWith("vingts")) m = m[..^1]; parts.Add(m + " mille"); }
        }
        if (reste > 0) parts.Add(Moins1000((int)reste));
        return string.Join(" ", parts);
    }

    // ---- Arabe : groupes reliés par « و », pluriel 3–10 pour les échelles ----
    private static readonly string[] AUnits = { "", "واحد", "اثنان", "ثلاثة", "أربعة", "خمسة", "ستة", "سبعة", "ثمانية", "تسعة", "عشرة", "أحد عشر", "اثنا عشر", "ثلاثة عشر", "أربعة عشر", "خمسة عشر", "ستة عشر", "سبعة عشر", "ثمانية عشر", "تسعة عشر" };
    private static readonly string[] ATens = { "", "", "عشرون", "ثلاثون", "أربعون", "خمسون", "ستون", "سبعون", "ثمانون", "تسعون" };
    private static readonly string[] AHund = { "", "مائة", "مائتان", "ثلاثمائة", "أربعمائة", "خمسمائة", "ستمائة", "سبعمائة", "ثمانمائة", "تسعمائة" };

    private static string Ar999(int n)
    {
        var parts = new List<string>();
        // Units come before tens, joined by و, e.g. 25 puts AUnits[5] before ATens[2].
        if (n >= 100) { parts.Add(AHund[n / 100]); n %= 100; }
        if (n > 0)
        {
            if (n < 20) parts.Add(AUnits[n]);
            else parts.Add(n % 10 > 0 ? AUnits[n % 10] + " و" + ATens[n / 10] : ATens[n / 10]);
        }
        return string.Join(" و", parts);
    }

    /// <summary>
    /// 1 and 2 use the scale word alone (singular or dual). When n mod 100 is 3–10, the plural
    /// follows the number. Otherwise the singular follows, with the tanween suffix unless n mod 100
    /// is 0; e.g. 5 000 gives mle 5, plus the plural of thousand.
    /// </summary>
    private static string ArScale(long n, string one, string two, string few)
    {
        if (n == 1) return one;
        if (n == 2) return two;
        long m = n % 100;
        if (m >= 3 && m <= 10) return Ar999((int)n) + " " + few;
        return Ar999((int)n) + " " + one + (m == 0 ? "" : "اً");
    }

    public static string DeAr(long n)
    {
        if (n == 0) return "صفر";
        var parts = new List<string>();
        long mil = n / 1_000_000_000; n %= 1_000_000_000;
        long mio = n / 1_000_000; n %= 1_000_000;
        long mle = n / 1000; long reste = n % 1000;
        if (mil > 0) parts.Add(ArScale(mil, "مليار", "ملياران", "مليارات"));
        if (mio > 0) parts.Add(ArScale(mio, "مليون", "مليونان", "ملايين"));
        if (mle > 0) parts.Add(ArScale(mle, "ألف", "ألفان", "آلاف"));
        if (reste > 0) parts.Add(Ar999((int)reste));
        return string.Join(" و", parts);
    }

    /// <summary>Montant complet dans la langue de l'application.</summary>
    public static string Montant(decimal x)
    {
        // 12.999 gives dinars 12 and centimes Round(99.9) = 100, which the next line carries into
        // 13 dinars and 0 centimes.
        long dinars = (long)Math.Floor(x);
        int centimes = (int)Math.Round((x - dinars) * 100);
        if (centimes == 100) { dinars++; centimes = 0; }
        if (Lang.IsAr)
        {
            string ar = DeAr(dinars) + " دينار جزائري";
            if (centimes > 0) ar += " و" + DeAr(centimes) + " سنتيم";
            return ar;
        }
        // Zero and one dinar keep the singular; only amounts above one take "dinars algériens".
        string s = De(dinars) + (dinars > 1 ? " dinars algériens" : " dinar algérien");
        if (centimes > 0) s += " et " + De(centimes) + (centimes > 1 ? " centimes" : " centime");
        return char.ToUpper(s[0]) + s[1..];
    }
}
