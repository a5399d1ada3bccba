/*
 * Describes the inputs of an edit dialog as records whose fluent helpers fill choice lists, chips
 * and suggestions. Extension methods read the dialog's result dictionary back into typed values,
 * keyed by the same field keys.
 */
namespace MelreRia;

public enum FT { Text, Memo, Password, Int, Dec, Date, DateTime, NDate, Combo, Check, Info, Picture, Actions }

/// <summary>Un champ d'EditDialog. Value : valeur initiale (pour Combo : la clé de l'élément choisi).</summary>
public record Field(string Key, string Label, FT Type, object? Value = null, bool Required = false)
{
    /// <summary>Demi-largeur : deux champs consécutifs partagent une ligne.</summary>
    public bool IsHalf { get; init; }
    /// <summary>Titre de section affiché au-dessus du champ.</summary>
    public string? SectionTitle { get; init; }
    /// <summary>
    /// Items holds a Combo's choices. With replaces it with a materialised list and returns the
    /// same record, so calls can be chained while the field list is built.
    /// </summary>
    public List<Item> Items { get; private set; } = new();
    public (string Text, Action<EditDialog> Act)[] ChipList { get; private set; } = Array.Empty<(string, Action<EditDialog>)>();
    public string[]? Suggestions { get; private set; }

    public Field With(IEnumerable<Item> items) { Items = items.ToList(); return this; }
    /// <summary>
    /// Each string is used as both key and text, so the combo's value is the displayed string
    /// itself.
    /// </summary>
    public Field Opts(params string[] values) => With(values.Select(v => new Item { Key = v, Text = v }));
    public Field Chips(params (string, Action<EditDialog>)[] chips) { ChipList = chips; return this; }
    public Field Suggest(string[] values) { Suggestions = values; return this; }
}

/// <summary>Lecture typée des valeurs renvoyées par EditDialog.</summary>
public static class FieldValues
{
    /// <summary>
    /// S and the readers below index the dictionary directly, so an absent key throws. S turns a
    /// null value into "", and N also maps whitespace-only text to null.
    /// </summary>
    public static string S(this Dictionary<string, object?> d, string k) => Convert.ToString(d[k]) ?? "";
    public static string? N(this Dictionary<string, object?> d, string k) => string.IsNullOrWhiteSpace(d.S(k)) ? null : d.S(k);
    public static decimal M(this Dictionary<string, object?> d, string k) => Convert.ToDecimal(d[k] ?? 0m);
    public static int I(this Dictionary<string, object?> d, string k) => Convert.ToInt32(d[k] ?? 0);
    public static int? K(this Dictionary<string, object?> d, string k) => d[k] is null ? null : Convert.ToInt32(d[k]);
    public static bool B(this Dictionary<string, object?> d, string k) => d[k] is true;
    public static DateTime T(this Dictionary<string, object?> d, string k) => (DateTime)d[k]!;
    public static DateTime? NT(this Dictionary<string, object?> d, string k) => d[k] as DateTime?;
}
