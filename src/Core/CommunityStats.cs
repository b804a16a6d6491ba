using System.Text.Json;

namespace CarrierSIM.Core;

public sealed record AppUpdate(string Version, string Url);

/// <summary>Outcomes of other users on devices of the same type, iOS and region, from the server.</summary>
public static class CommunityStats
{
    public static async Task<(int Ok, int Failed)?> FetchAsync(string productType, string ios, string regionCode) =>
        await Telemetry.GetAsync($"/stats?product={Uri.EscapeDataString(productType)}&ios={Uri.EscapeDataString(ios)}" +
                                 $"&region={Uri.EscapeDataString(regionCode)}") is { } counts
            ? (counts.Int("ok"), counts.Int("failed"))
            : null;
}

public static class UpdateChecker
{
    /// <summary>The server's offered version, only when it is newer than this program.</summary>
    public static async Task<AppUpdate?> CheckAsync() =>
        await Telemetry.GetAsync("/update") is { } offer && offer.Str("version") is { } version &&
        offer.Str("url") is { } url && Version.TryParse(version, out var offered) &&
        offered > typeof(UpdateChecker).Assembly.GetName().Version
            ? new AppUpdate(version, url)
            : null;
}
