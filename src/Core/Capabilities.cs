using System.Collections.Generic;

namespace CarrierSIM.Core;

// Возможности профиля глазами Apple. Не «у оператора есть Wi‑Fi-звонки», а
// «настроенная связка умеет Wi‑Fi-звонки». Выводятся только из двух источников:
// справочник операторов по PLMN и проверки устройства.
public sealed record Capabilities(
    bool VoWiFi,
    bool FiveG,
    bool Evs,
    IReadOnlyList<string> NrBands)
{
    // Пустой набор для «патч неприменим».
    public static readonly Capabilities None =
        new(false, false, false, System.Array.Empty<string>());
}

/// <summary>
/// Display lookups by PLMN and region code. A code missing from a table is shown as it is, never as
/// a guessed name.
/// </summary>
public static class Operators
{
    // Операторы, по которым чинили профили. Остальные — «PLMN …», а не ложь.
    static readonly Dictionary<string, string> Names = new()
    {
        ["25001"] = "МТС (RU)", ["25002"] = "МегаФон (RU)", ["25099"] = "Билайн (RU)",
        ["25020"] = "Tele2 (RU)", ["25011"] = "Yota (RU)",
        ["25701"] = "A1 (BY)", ["25702"] = "MTS (BY)", ["25704"] = "life:) (BY)",
    };

    static readonly Dictionary<string, string> Regions = new()
    {
        ["LL"] = "USA", ["C"] = "Canada", ["VC"] = "Canada", ["B"] = "UK",
        ["ZD"] = "Europe", ["DN"] = "Germany", ["F"] = "France", ["NF"] = "France",
        ["FS"] = "Finland", ["IP"] = "Italy", ["TU"] = "Turkey",
        ["RU"] = "Russia", ["RS"] = "Russia", ["RM"] = "Russia",
        ["AA"] = "UAE", ["AB"] = "UAE", ["AE"] = "UAE", ["AH"] = "UAE", ["HN"] = "India",
        ["CH"] = "China", ["ZP"] = "Hong Kong", ["TA"] = "Taiwan",
        ["J"] = "Japan", ["KH"] = "Korea", ["ZA"] = "Singapore", ["X"] = "Australia",
    };

    /// <summary>
    /// An unlisted PLMN gives "PLMN 25050", so the UI never names an operator it has no entry for.
    /// </summary>
    public static string Name(string plmn) =>
        Names.GetValueOrDefault(plmn) ?? "PLMN " + plmn;

    /// <summary>
    /// Cuts at the first " (": "МТС (RU)" becomes "МТС". "PLMN 25050" has no such part and stays
    /// whole.
    /// </summary>
    public static string ShortName(string plmn) => Name(plmn).Split(" (")[0];

    /// <summary>
    /// A null or empty code shows "—". An unknown code is shown raw rather than dropped.
    /// </summary>
    public static string RegionName(string code) =>
        string.IsNullOrEmpty(code) ? "—" : Regions.GetValueOrDefault(code, code);

    // Бэнды 5G у операторов, по которым проверяли.
    static readonly Dictionary<string, string[]> NrBandsByMcc = new()
    {
        ["250"] = ["n1", "n3", "n7", "n8", "n20", "n38", "n40"],   // Россия
        ["257"] = ["n1", "n3", "n7", "n8", "n20", "n28", "n38", "n40"], // Беларусь
    };

    // Всё, что становится истиной при настроенном PLMN по минимуму:
    // Wi‑Fi-звонки (поддержан оператором) и EVS.
    public static Capabilities ForMcc(string mcc)
    {
        // Only MCCs with a band list count as known. bands is null when the lookup fails.
        var known = NrBandsByMcc.TryGetValue(mcc, out var bands);
        // A known MCC always turns on VoWiFi and EVS. FiveG also needs a non-empty list. An
        // unknown MCC gives all false and an empty list, never null.
        return new Capabilities(known, known && bands.Length > 0, known, bands ?? System.Array.Empty<string>());
    }
}
