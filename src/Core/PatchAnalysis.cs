using System;
using System.Linq;

namespace CarrierSIM.Core;

// Анализ устройства: что патч на нём даст и чего стоит.
// Ничего не знает про окно и про процессы —
// только считает. Так его проверяют тестами, без запуска приложения.
public static class PatchAnalysis
{
    public enum Support { Supported, Unverified, Unsupported, NotNeeded }

    // (уровень, сообщение) — сообщение только для тех, кому оно что-то говорит.
    public static (Support, string) SupportFor(Device d)
    {
        // The firmware check comes first, so its message wins over every device-type result.
        if (FirmwareCompatibility.IsUnsupported(d))
            return (Support.Unsupported, FirmwareCompatibility.MessageFor(d));

        // iPads are handled before the "iPhone" prefix check, or every iPad would come out
        // Unsupported.
        if (d.IsPad)
        {
            if (!DeviceCatalog.Supports5G(d.ProductType))
                return (Support.NotNeeded,
                    "У этого iPad нет 5G-модема, а звонков через сотовую сеть на iPad не бывает — патч ему ничего не добавит.");
            return (DeviceCatalog.IsPadVerified(d.ProductType) ? Support.Supported : Support.Unverified, "");
        }
        if (!d.ProductType.StartsWith("iPhone", StringComparison.Ordinal))
            return (Support.Unsupported, "Тип устройства не поддерживается — нужен iPhone или iPad с SIM.");
        if (!DeviceCatalog.Supports5G(d.ProductType))
            return (Support.NotNeeded,
                "На iPhone 11 и более старых моделях звонки по Wi‑Fi работают и со штатным профилем оператора, а 5G-модема нет — применять патч не нужно.");
        return (DeviceCatalog.IsBandVerified(d.ProductType) ? Support.Supported : Support.Unverified, "");
    }

    /// <summary>
    /// NotNeeded and Unsupported both stop the patch. Only these two levels let it go on.
    /// </summary>
    public static bool CanProceed(Device d)
    {
        var level = SupportFor(d).Item1;
        return level == Support.Supported || level == Support.Unverified;
    }

    // Что патч даст этой SIM: наборы фактов по PLMN, с поправками по устройству.
    public static Capabilities CapabilityFor(Sim sim, Device d)
    {
        // Every device-level refusal collapses to None, so callers need no separate check.
        if (!CanProceed(d))
            return Capabilities.None;
        var (vowifi, fiveg, evs, bands) = Operators.ForMcc(sim.Mcc);
        // On an iPad only 5G can be gained, matching the NotNeeded message above.
        if (d.IsPad)
            vowifi = evs = false;
        // Without a 5G modem the band list is dropped even for a known MCC.
        if (!DeviceCatalog.Supports5G(d.ProductType))
            return new(vowifi, false, evs, Array.Empty<string>());
        return new(vowifi, fiveg, evs, bands);
    }

    // Возможности с учётом выбранного пакета: истинно только то, что умеют
    // и связка, и пакет. Пустой пакет (Оригинал) — ничего.
    public static Capabilities CapabilityFor(Sim sim, Device d, string bundle)
    {
        // The stock profile ("") adds nothing, whatever the device can do.
        if (bundle.Length == 0)
            return Capabilities.None;
        var basic = CapabilityFor(sim, d);
        var carrier = BundleCatalog.Find(bundle);
        // A bundle missing from the catalog is not narrowed and gets the full PLMN set.
        if (carrier == null)
            return basic;
        // The bands are kept only when both sides have 5G. Otherwise the list is emptied so no
        // bands show next to FiveG=false.
        return basic with { VoWiFi = basic.VoWiFi && carrier.VoWiFi, FiveG = basic.FiveG && carrier.FiveG,
                            Evs = basic.Evs && carrier.Evs,
                            NrBands = !basic.FiveG || !carrier.FiveG ? Array.Empty<string>() : basic.NrBands };
    }

    // Патч ничего не добавит: устройство неприменимо, SIM нет или ни одной SIM
    // он не даёт ни Wi‑Fi-звонков, ни 5G, ни EVS.
    public static bool AddsNothing(Device d) =>
        !CanProceed(d) || d.Sims.Count == 0 ||
        d.Sims.All(s => CapabilityFor(s, d) is { VoWiFi: false, FiveG: false, Evs: false });
}
