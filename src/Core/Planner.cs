using System.Collections.Generic;
using System.Linq;

namespace CarrierSIM.Core;

public sealed record EngineStep(string Action, IReadOnlyList<string> Args, string Title);

// Что подменить/вернуть: словарь «слот SIM → профиль из каталога» → шаги для движка.
// Слот не в словаре или Оригинал ("") — вернуть штатный; что уже стоит —
// пропускаем. Чистая логика — тестируется без устройства.
public static class Planner
{
    public static List<EngineStep> Plan(Device device, IReadOnlyDictionary<string, string> desired)
    {
        // A slot missing from desired and an explicit "" both mean the stock profile.
        string Want(Sim s) => desired.GetValueOrDefault(s.Slot) ?? "";

        // SIMs already on the wanted profile produce no steps, so an unchanged plan is empty.
        var chosen = device.Sims
            .Where(s => Want(s) != Profiles.Current(s))
            .ToList();
        var steps = new List<EngineStep>();
        if (chosen.Count == 0)
            return steps;

        var udid = new[] { "--udid", device.Udid };

        // Возврат: если штатный нужен всем SIM — один restore без --sims,
        // иначе точечный --restore --sims по каждой.
        var restore = chosen.Where(s => Want(s).Length == 0).ToList();
        // The Count > 0 check stops a device with no restores from getting a full restore.
        if (restore.Count > 0 && restore.Count == device.Sims.Count)
            steps.Add(new("restore", udid.Append("--restore").ToList(), "Возвращаю штатные профили"));
        else
            steps.AddRange(restore.Select(s =>
                new EngineStep("restore", udid.Concat(new[] { "--restore", "--sims", s.SimsArg }).ToList(),
                    "Штатный профиль → " + s.Label)));

        // Подмена: один пакет на все SIM устройства (российские и белорусские) —
        // одним apply с --sims all, иначе — по отдельности на каждую SIM.
        var toApply = chosen.Where(s => Want(s).Length > 0).ToList();
        // SIMs that want the same bundle are grouped, so a shared "all" step can be built per
        // bundle.
        foreach (var group in toApply.GroupBy(s => Want(s)))
        {
            var sims = group.ToList();
            // Count > 1 keeps a single-SIM device on an explicit --sims slot. "all" is used only
            // when every SIM is Russian or Belarusian.
            if (sims.Count == device.Sims.Count && sims.Count > 1 &&
                sims.All(s => s.Mcc is "250" or "257"))
                steps.Add(Apply(udid, group.Key, "all", "все SIM"));
            else
                steps.AddRange(sims.Select(s => Apply(udid, group.Key, s.SimsArg, s.Label)));
        }
        return steps;
    }

    private static EngineStep Apply(string[] udid, string bundle, string sims, string who) =>
        new("apply", udid.Concat(new[] { "--bundle", bundle, "--sims", sims }).ToList(),
            Profiles.Label(bundle) + " → " + who);
}
