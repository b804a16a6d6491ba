using System;
using System.Linq;

namespace CarrierSIM.Core;

// Подмена carrier-профиля: в CurrentBundleId SIM лежит имя активного пакета.
public static class Profiles
{
    // Пакеты для подмены и их подписи в окне; "" — штатный профиль.
    public static readonly (string, string)[] Options =
    [
        ("", "Оригинал"),
        ("Vodafone_hu", "Vodafone HU"),
        ("Vodafone_ro", "Vodafone RO"),
        ("O2_Germany", "O2 Germany"),
        ("Swisscom_ch", "Swisscom CH"),
    ];

    /// <summary>
    /// With no match, FirstOrDefault on the tuple array yields (null, null), so Item2 is null and
    /// the fallback runs. An unknown name is shown as it is.
    /// </summary>
    public static string Label(string name) =>
        Options.FirstOrDefault(o => o.Item1 == name).Item2 ?? (name.Length == 0 ? "Оригинал" : name);

    // Имя активного пакета без префикса com.apple. и расширения .bundle
    // или "" — если идентификатор не от Apple.
    public static string ActiveBase(Sim sim)
    {
        // A null bundle id is treated like a non-Apple one and gives "".
        var bundle = sim.CurrentBundleId ?? "";
        if (!bundle.StartsWith("com.apple.", StringComparison.Ordinal))
            return "";
        var rest = bundle["com.apple.".Length..];
        // Removes ".bundle" anywhere in the rest: "com.apple.O2_Germany.bundle" gives
        // "O2_Germany".
        return rest.Replace(".bundle", "");
    }

    // Стоящая на SIM подмена: пресет, рекомендованный для PLMN пакет или пакет
    // из каталога, который этот PLMN не обслуживает. Иначе — "" (штатный профиль).
    public static string Current(Sim sim)
    {
        var active = ActiveBase(sim);
        if (active.Length == 0)
            return "";
        // Presets and the PLMN's recommended bundle always count as a swap, even if the catalog
        // says the PLMN serves them.
        if (BundleCatalog.Presets.Contains(active) || active == BundleCatalog.Recommended(sim.Plmn))
            return active;
        var carrier = BundleCatalog.Find(active);
        // A catalog bundle that serves this PLMN, or a bundle not in the catalog, is treated as
        // the stock profile.
        return carrier != null && !carrier.Serves(sim.Plmn) ? active : "";
    }
}
