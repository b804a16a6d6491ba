using System.Text.Json;

namespace CarrierSIM.Core;

/// <summary>The journal of engine steps, one JSON line per entry in the data folder.</summary>
public static class RunLog
{
    public sealed record Entry(string Time, string Action, bool Ok, string Device, string Ios, string Region,
        string Slots, string Note, string ProductType, string RegionCode);

    static string FilePath => Path.Combine(AppData.Directory, "runlog.jsonl");

    public static void Add(Entry entry) => AppData.AppendCapped(FilePath, JsonSerializer.Serialize(entry), 1 << 20);

    /// <summary>Newest first; unreadable lines are skipped.</summary>
    public static IReadOnlyList<Entry> Entries
    {
        get
        {
            string[] lines;
            lock (AppData.Gate) lines = File.Exists(FilePath) ? File.ReadAllLines(FilePath) : [];
            return lines.Reverse().Select(l =>
            {
                try { return JsonSerializer.Deserialize<Entry>(l); }
                catch (JsonException) { return null; }
            }).OfType<Entry>().ToList();
        }
    }

    /// <summary>Successful and failed apply steps on devices of the same type, iOS and region.</summary>
    public static (int Ok, int Failed) Outcomes(string productType, string ios, string regionCode)
    {
        var same = Entries.Where(e => e.Action == "apply" && e.ProductType == productType && e.Ios == ios
                                      && e.RegionCode == regionCode).ToList();
        return (same.Count(e => e.Ok), same.Count(e => !e.Ok));
    }
}
