using System.Text.Json;

namespace CarrierSIM.Core;

/// <summary>
/// Reads the IPCC worker's state object: its phase, transaction and eligibility. The phases run
/// forward-restart-requested → forward-profile-observed, and back through
/// revert-restart-requested → revert-profile-observed.
/// </summary>
public static class IpccPolicy
{
    /// <summary>The property, or default when e is not an object or lacks it.</summary>
    public static JsonElement TryGetPropertySafe(JsonElement e, string name) =>
        e.ValueKind == JsonValueKind.Object && e.TryGetProperty(name, out var v) ? v : default;

    /// <summary>iOS 26.2 and newer, where the normal way is closed.</summary>
    public static bool ForFirmware(string ios) =>
        FirmwareCompatibility.Parse(ios) is { } v && v >= new Version(26, 2);

    static string Phase(JsonElement state) => state.Str("phase") ?? "";

    public static bool Active(JsonElement state) => Phase(state) is { Length: > 0 } p && p != "revert-profile-observed";

    public static bool CanCheck(JsonElement state) => Phase(state).EndsWith("-restart-requested", StringComparison.Ordinal);

    public static bool CanApply(JsonElement state) => state.Bool("eligible") && !Active(state);

    public static bool CanReturn(JsonElement state) => Phase(state) == "forward-profile-observed";

    public static string? Transaction(JsonElement state) => state.Str("transaction");

    /// <summary>The state's properties with the command result's laid over them.</summary>
    public static JsonElement AfterCommand(JsonElement result, JsonElement state)
    {
        var merged = new Dictionary<string, JsonElement>();
        foreach (var source in new[] { state, result })
            if (source.ValueKind == JsonValueKind.Object)
                foreach (var p in source.EnumerateObject()) merged[p.Name] = p.Value;
        return JsonSerializer.SerializeToElement(merged);
    }

    /// <summary>The worker can control this very device: eligible, and its product matches.</summary>
    public static bool VerifiedControlFallback(Device device, JsonElement state) =>
        state.Bool("eligible") && TryGetPropertySafe(state, "state").Str("product") == device.ProductType;

    public static string? RecommendFor(Device device, bool useIpcc, JsonElement state) =>
        useIpcc && (CanApply(state) || Active(state)) ? "Vodafone_hu" : null;

    /// <summary>In IPCC mode the recommendation; otherwise the SIM's current profile, so a fresh read shows no change.</summary>
    public static string InitialSelection(Sim sim, string? recommendation, bool useIpcc, JsonElement state) =>
        useIpcc ? recommendation ?? "" : Profiles.Current(sim);
}
