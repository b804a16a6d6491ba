using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace CarrierSIM.Core;

/// <summary>
/// Outcomes queued in the data folder and sent to the server named by CARRIERSIM_SERVER; with no
/// server set nothing is sent and the queue waits.
/// </summary>
public static class Telemetry
{
    internal static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(5) };
    static readonly SemaphoreSlim Flushing = new(1, 1);

    internal static string? Server =>
        Environment.GetEnvironmentVariable("CARRIERSIM_SERVER") is { Length: > 0 } s ? s.TrimEnd('/') : null;

    static string QueuePath => Path.Combine(AppData.Directory, "telemetry-queue.jsonl");

    /// <summary>One line for display and sending: UDIDs masked, at most 300 characters.</summary>
    public static string FailureReason(string? text)
    {
        var line = Regex.Replace(text ?? "", @"\s+", " ").Trim();
        line = Regex.Replace(line, @"\b(?:[0-9A-Fa-f]{8}-[0-9A-Fa-f]{16}|[0-9A-Fa-f]{40})\b", "<udid>");
        return line.Length > 300 ? line[..300] : line;
    }

    public static void Enqueue(string action, Device device, bool ok,
        IEnumerable<(string MCC_MNC, string Info)> sims, string reason) =>
        Add(new
        {
            action, ok, product = device.ProductType, ios = device.Ios, build = device.Build,
            region = device.RegionCode, sims = sims.Select(s => new { plmn = s.MCC_MNC, bundle = s.Info }),
            reason = FailureReason(reason),
            version = typeof(Telemetry).Assembly.GetName().Version?.ToString(3), time = DateTime.UtcNow,
        });

    internal static void Add(object record) =>
        AppData.AppendCapped(QueuePath, JsonSerializer.Serialize(record), 1 << 20);

    /// <summary>The server's JSON object at this path; null with no server set or on any failure.</summary>
    internal static async Task<JsonElement?> GetAsync(string path)
    {
        if (Server is not { } server) return null;
        try
        {
            using var doc = JsonDocument.Parse(await Http.GetStringAsync(server + path));
            return doc.RootElement.ValueKind == JsonValueKind.Object ? doc.RootElement.Clone() : null;
        }
        catch (Exception e) when (e is HttpRequestException or TaskCanceledException or JsonException) { return null; }
    }

    /// <summary>
    /// Sends the queue and removes what the server accepted. Flushes run one at a time, so a record
    /// is never sent twice; on a network error the queue stays for the next flush.
    /// </summary>
    public static async Task FlushAsync()
    {
        if (Server is not { } server) return;
        await Flushing.WaitAsync();
        try
        {
            var queue = QueuePath;
            string[] sent;
            lock (AppData.Gate)
                sent = File.Exists(queue) ? File.ReadAllLines(queue).Where(l => l.Length > 0).ToArray() : [];
            if (sent.Length == 0) return;
            using var body = new StringContent("[" + string.Join(",", sent) + "]", Encoding.UTF8, "application/json");
            using var response = await Http.PostAsync(server + "/telemetry", body);
            if (!response.IsSuccessStatusCode) return;
            lock (AppData.Gate)
            {
                var rest = File.ReadAllLines(queue).ToList();
                foreach (var line in sent) rest.Remove(line);
                File.WriteAllText(queue, string.Concat(rest.Select(l => l + "\n")));
            }
        }
        catch (Exception e) when (e is HttpRequestException or TaskCanceledException or IOException) { }
        finally { Flushing.Release(); }
    }
}
