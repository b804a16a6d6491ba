/*
 * Describes carrier bundles, SIM slots and devices, and the catalog that serves bundles to the
 * rest of the program. BundleCatalog reads Assets/bundles.json only on first access to All and
 * turns each entry into a CarrierBundle. Find, Search and Recommended all read that cached list.
 * Sim and Device are plain records whose computed properties derive labels and codes from their
 * stored strings.
 */
using System.Text.Json;

namespace CarrierSIM.Core;

/// <summary>A carrier bundle the device can be switched to.</summary>
public sealed record CarrierBundle(
    string Name, IReadOnlyList<string> Sims, bool VoWiFi, bool FiveG, bool Evs)
{
    public string Country { get; init; } = "";
    public string Badge { get; init; } = "";
    public bool VolteSwitch { get; init; } = true;
    public string WifiPreference { get; init; } = "";
    public string WifiName { get; init; } = "";
    public string IMessage { get; init; } = "";

    public bool HasAllFeatures => VoWiFi && FiveG && Evs;

    /// <summary>
    /// With pad set, only the badge line is yielded. Otherwise two lines are yielded, plus a third
    /// when IMessage is exactly "local". An empty Badge is shown as "LTE".
    /// </summary>
    public IEnumerable<string> PassportLines(bool pad = false)
    {
        if (pad)
        {
            yield return "Значок сети: " + (Badge.Length > 0 ? Badge : "LTE");
            yield break;
        }
        yield return "Значок сети: " + (Badge.Length > 0 ? Badge : "LTE") +
                     " · VoLTE: " + (VolteSwitch ? "с переключателем" : "включён всегда, переключателя нет");
        // "wifi" and "ims" give the same text, and any other value, including empty, falls to "not
        // set".
        var pref = WifiPreference switch
        {
            "wifi" or "ims" => "приоритет у Wi‑Fi",
            "cellular" => "приоритет у сотовой сети (Wi‑Fi — при слабом сигнале)",
            _ => "приоритет не задан",
        };
        yield return "VoWiFi дома: " + pref +
                     (WifiName.Length > 0 ? " · подпись «" + WifiName + "»" : "");
        if (IMessage == "local")
            yield return "iMessage/FaceTime: местный номер другой страны — повторная активация по номеру может не пройти";
    }

    /// <summary>
    /// A SIM entry matches on the exact code or on the code plus an underscore suffix, so "25001"
    /// matches "25001_x" but not "250011".
    /// </summary>
    public bool Serves(string plmn) => Sims.Any(s => s == plmn || s.StartsWith(plmn + "_", StringComparison.Ordinal));
}

public static class BundleCatalog
{
    /// <summary>
    /// Load runs once. An empty result from a failed read stays cached for the rest of the process.
    /// </summary>
    private static readonly Lazy<IReadOnlyList<CarrierBundle>> AllLazy = new(Load);
    public static IReadOnlyList<CarrierBundle> All => AllLazy.Value;

    private static IReadOnlyList<CarrierBundle> Load()
    {
        try
        {
            var raw = File.ReadAllBytes(Path.Combine(AppContext.BaseDirectory, "Assets", "bundles.json"));
            using var doc = JsonDocument.Parse(raw);
            var list = doc.RootElement.GetProperty("bundles");
            // Entries without a non-empty "b" are skipped, non-string "sims" items are dropped,
            // and missing text fields become "".
            return list.EnumerateArray().Where(b => JsonExt.Str(b, "b")?.Length > 0).Select(b => new CarrierBundle(
                JsonExt.Str(b, "b")!,
                JsonExt.Arr(b, "sims").Where(x => x.ValueKind == JsonValueKind.String).Select(x => x.GetString()!).ToList(),
                JsonExt.Bool(b, "vowifi"), JsonExt.Bool(b, "g5"), JsonExt.Bool(b, "evs"))
            { Country = JsonExt.Str(b, "c") ?? "", Badge = JsonExt.Str(b, "lte") ?? "",
              VolteSwitch = !b.TryGetProperty("vs", out var v) || v.ValueKind != JsonValueKind.False,
              WifiPreference = JsonExt.Str(b, "ih") ?? "", WifiName = JsonExt.Str(b, "wn") ?? "",
              IMessage = JsonExt.Str(b, "im") ?? "" }).ToList();
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or JsonException or KeyNotFoundException)
        {
            return [];
        }
    }

    public static CarrierBundle? Find(string name) => All.FirstOrDefault(b => b.Name == name);

    public static readonly string[] Presets = ["Vodafone_hu", "Vodafone_ro", "O2_Germany", "Swisscom_ch"];

    /// <summary>
    /// Arms are tried in order, so the exact codes win before the "250" prefix rule. For example,
    /// "25001" gives Vodafone_ro, "25099" gives Vodafone_hu, and "26201" gives null.
    /// </summary>
    public static string? Recommended(string plmn) => plmn switch
    {
        "25001" => "Vodafone_ro",
        "25701" or "25702" or "25704" or "25705" or "25706" => "MTS_ua",
        _ when plmn.StartsWith("250", StringComparison.Ordinal) => "Vodafone_hu",
        _ => null,
    };

    /// <summary>
    /// The trimmed, lowercased query matches as a substring of the name or of any SIM entry, and an
    /// empty query keeps every bundle. Presets come first in their array order, then the rest
    /// sorted alphabetically ignoring case.
    /// </summary>
    public static List<CarrierBundle> Search(string query, bool featureOnly)
    {
        var q = query.Trim().ToLowerInvariant();
        return All
            .Where(b => (!featureOnly || b.HasAllFeatures) &&
                        (q.Length == 0 || b.Name.ToLowerInvariant().Contains(q) ||
                         b.Sims.Any(s => s.ToLowerInvariant().Contains(q))))
            .OrderBy(b => { var i = Array.IndexOf(Presets, b.Name); return i < 0 ? int.MaxValue : i; })
            .ThenBy(b => b.Name, StringComparer.OrdinalIgnoreCase).ToList();
    }

    /// <summary>
    /// The c &lt; 128 check rejects non-ASCII letters that char.IsLetterOrDigit would otherwise
    /// accept.
    /// </summary>
    public static bool IsValidName(string name) => name.Length is > 0 and <= 40 &&
        name.All(c => c < 128 && (char.IsLetterOrDigit(c) || c == '_'));
}

/// <summary>One SIM slot and what the phone reports about it now.</summary>
public sealed record Sim(
    string Slot,
    string Plmn,
    string CurrentBundleId)
{
    /// <summary>
    /// The first three characters are used, or the whole string when it is shorter.
    /// </summary>
    public string Mcc => Plmn.Length >= 3 ? Plmn[..3] : Plmn;
    /// <summary>
    /// Any slot other than "kOne", including unexpected values, is treated as the second SIM.
    /// </summary>
    public string Label => Slot switch { "kOne" => "SIM 1", _ => "SIM 2" };
    public string SimsArg => Slot switch { "kOne" => "1", _ => "2" };
}

/// <summary>One reachable device.</summary>
public sealed record Device(
    string Udid, string ProductType, string Hardware, string Ios, string Build,
    string Region, bool Pending, IReadOnlyList<Sim> Sims, string? Problem = null,
    string? EngineName = null, bool CloudBackupEnabled = false)
{
    /// <summary>
    /// A non-empty EngineName takes precedence over the product-type lookup.
    /// </summary>
    public string Name => EngineName is { Length: > 0 } ? EngineName : DeviceCatalog.Name(ProductType);
    public bool IsPad => ProductType.StartsWith("iPad", StringComparison.Ordinal);
    public string Kind => IsPad ? "iPad" : "iPhone";

    /// <summary>
    /// Takes the text before the first '/', or the whole Region when there is no slash.
    /// </summary>
    public string RegionCode => Region.Split('/')[0];
    public string RegionName => Operators.RegionName(RegionCode);
}
