namespace CarrierSIM.Core;

/// <summary>Lookups by product type: marketing names, 5G modems and checked band sets.</summary>
public static class DeviceCatalog
{
    /// <summary>
    /// Keys match exactly and case-sensitively, so "iphone14,2" is not found and Name returns it
    /// unchanged. Several product types share a name: iPhone11,4 and iPhone11,6 are both "iPhone XS
    /// Max", and iPad13,5 and iPad13,7 are both the 3rd-generation 11-inch Pro.
    /// </summary>
    static readonly Dictionary<string, string> Names = new()
    {
        ["iPhone11,2"] = "iPhone XS", ["iPhone11,4"] = "iPhone XS Max", ["iPhone11,6"] = "iPhone XS Max",
        ["iPhone11,8"] = "iPhone XR",
        ["iPhone12,1"] = "iPhone 11", ["iPhone12,3"] = "iPhone 11 Pro", ["iPhone12,5"] = "iPhone 11 Pro Max",
        ["iPhone12,8"] = "iPhone SE (2nd generation)",
        ["iPhone13,1"] = "iPhone 12 mini", ["iPhone13,2"] = "iPhone 12", ["iPhone13,3"] = "iPhone 12 Pro",
        ["iPhone13,4"] = "iPhone 12 Pro Max",
        ["iPhone14,4"] = "iPhone 13 mini", ["iPhone14,5"] = "iPhone 13", ["iPhone14,2"] = "iPhone 13 Pro",
        ["iPhone14,3"] = "iPhone 13 Pro Max", ["iPhone14,6"] = "iPhone SE (3rd generation)",
        ["iPhone14,7"] = "iPhone 14", ["iPhone14,8"] = "iPhone 14 Plus",
        ["iPhone15,2"] = "iPhone 14 Pro", ["iPhone15,3"] = "iPhone 14 Pro Max",
        ["iPhone15,4"] = "iPhone 15", ["iPhone15,5"] = "iPhone 15 Plus",
        ["iPhone16,1"] = "iPhone 15 Pro", ["iPhone16,2"] = "iPhone 15 Pro Max",
        ["iPhone17,1"] = "iPhone 16 Pro", ["iPhone17,2"] = "iPhone 16 Pro Max", ["iPhone17,3"] = "iPhone 16",
        ["iPhone17,4"] = "iPhone 16 Plus", ["iPhone17,5"] = "iPhone 16e",
        ["iPhone18,1"] = "iPhone 17 Pro", ["iPhone18,2"] = "iPhone 17 Pro Max", ["iPhone18,3"] = "iPhone 17",
        ["iPhone18,4"] = "iPhone Air",
        ["iPad7,12"] = "iPad (7th generation)", ["iPad11,7"] = "iPad (8th generation)",
        ["iPad12,2"] = "iPad (9th generation)", ["iPad11,2"] = "iPad mini (5th generation)",
        ["iPad11,4"] = "iPad Air (3rd generation)", ["iPad13,2"] = "iPad Air (4th generation)",
        ["iPad13,5"] = "iPad Pro 11\" (3rd generation)", ["iPad13,7"] = "iPad Pro 11\" (3rd generation)",
        ["iPad13,9"] = "iPad Pro 12.9\" (5th generation)", ["iPad13,11"] = "iPad Pro 12.9\" (5th generation)",
        ["iPad13,17"] = "iPad Air (5th generation)", ["iPad13,19"] = "iPad (10th generation)",
        ["iPad14,2"] = "iPad mini (6th generation)",
        ["iPad14,4"] = "iPad Pro 11\" (4th generation)", ["iPad14,6"] = "iPad Pro 12.9\" (6th generation)",
        ["iPad14,9"] = "iPad Air 11\" (M2)", ["iPad14,11"] = "iPad Air 13\" (M2)",
        ["iPad16,2"] = "iPad mini (A17 Pro)", ["iPad16,4"] = "iPad Pro 11\" (M4)", ["iPad16,6"] = "iPad Pro 13\" (M4)",
    };

    // Cellular iPads with a 5G modem.
    static readonly HashSet<string> Pads5G =
    [
        "iPad13,5", "iPad13,7", "iPad13,9", "iPad13,11", "iPad13,17", "iPad13,19", "iPad14,2",
        "iPad14,4", "iPad14,6", "iPad14,9", "iPad14,11", "iPad16,2", "iPad16,4", "iPad16,6",
    ];

    // Models whose band set has been checked; the rest are Unverified.
    static readonly HashSet<string> BandVerified =
    [
        "iPhone14,2", "iPhone14,3", "iPhone14,5", "iPhone14,7", "iPhone15,2", "iPhone15,3",
        "iPhone15,4", "iPhone16,1", "iPhone16,2", "iPhone17,1", "iPhone17,3",
    ];

    /// <summary>
    /// These are the checked iPads, kept apart from the iPhone set BandVerified. A model in neither
    /// set counts as unchecked.
    /// </summary>
    static readonly HashSet<string> PadVerified = ["iPad13,17", "iPad14,2", "iPad16,4"];

    /// <summary>An unknown product type is shown as it is.</summary>
    public static string Name(string productType) => Names.GetValueOrDefault(productType) ?? productType;

    /// <summary>iPhone 12 and newer (iPhone13,x on, the SE 3 being iPhone14,6) and the 5G iPads.</summary>
    public static bool Supports5G(string productType) =>
        productType.StartsWith("iPhone", StringComparison.Ordinal)
            ? int.TryParse(productType["iPhone".Length..].Split(',')[0], out var major) && major >= 13
            : Pads5G.Contains(productType);

    /// <summary>
    /// This is never true for an iPad, because BandVerified lists only iPhones. iPads go through
    /// IsPadVerified instead.
    /// </summary>
    public static bool IsBandVerified(string productType) => BandVerified.Contains(productType);

    /// <summary>
    /// Only the three listed iPads give true. Every iPhone and every other iPad, including the
    /// other 5G ones, gives false.
    /// </summary>
    public static bool IsPadVerified(string productType) => PadVerified.Contains(productType);
}
