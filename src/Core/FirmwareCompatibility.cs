namespace CarrierSIM.Core;

/// <summary>The engine's normal way works from iOS 17.0 up to 26.1.</summary>
public static class FirmwareCompatibility
{
    static readonly Version First = new(17, 0), Last = new(26, 1);

    /// <summary>
    /// Major and minor version, compared numerically ("26.10" is newer than "26.2"); null when the
    /// text has no number.
    /// </summary>
    internal static Version? Parse(string ios)
    {
        var parts = ios.Split('.');
        return int.TryParse(parts[0], out var major)
            ? new Version(major, parts.Length > 1 && int.TryParse(parts[1], out var minor) ? minor : 0)
            : null;
    }

    public static bool IsUnsupported(Device d) => Parse(d.Ios) is not { } v || v < First || v > Last;

    public static string MessageFor(Device d) =>
        $"iOS {d.Ios} не поддерживается: обычный способ работает на iOS от 17.0 до 26.1 включительно.";
}
