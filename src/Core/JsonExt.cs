/*
 * Provides tolerant JSON accessors and the parser that splits engine stdout into event frames and
 * a bounded text tail. Str, Bool and Arr return null, false or an empty sequence when the element
 * is not an object or the property is missing or of another kind.
 */
namespace CarrierSIM.Core;

using System.Text.Json;

public static class JsonExt
{
    public static string? Str(this JsonElement e, string name) =>
        e.ValueKind == JsonValueKind.Object && e.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() : null;
    public static bool Bool(this JsonElement e, string name) =>
        e.ValueKind == JsonValueKind.Object && e.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.True;
    /// <summary>
    /// Returns the fallback when the property is missing or not representable as an Int32.
    /// </summary>
    public static int Int(this JsonElement e, string name, int fallback = 0) =>
        e.ValueKind == JsonValueKind.Object && e.TryGetProperty(name, out var v) && v.TryGetInt32(out var n) ? n : fallback;
    public static IEnumerable<JsonElement> Arr(this JsonElement e, string name) =>
        e.ValueKind == JsonValueKind.Object && e.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.Array ? v.EnumerateArray() : Enumerable.Empty<JsonElement>();
}

/// <summary>Deterministic contract frames with a bounded human/native tail.</summary>
public sealed class EngineOutputCapture
{
    public const string Prefix = "CARRIER_SWAP_JSON:";
    public const int TextLimit = 16_384;

    public List<JsonElement> Events { get; } = new();
    public int MalformedEvents { get; private set; }
    readonly System.Text.StringBuilder text = new();
    public string Text => text.ToString();

    /// <summary>
    /// Keeps only the last 16,384 characters by cutting from the front. A buffer that reaches
    /// 16,400 loses its first 16 characters.
    /// </summary>
    internal static void AppendTail(System.Text.StringBuilder buffer, string line) {
        buffer.AppendLine(line);
        if (buffer.Length > TextLimit) buffer.Remove(0, buffer.Length - TextLimit);
    }

    public JsonElement? Add(string line)
    {
        // Plain lines go only to the tail. Prefixed lines never enter it, whether or not they
        // parse.
        if (!line.StartsWith(Prefix, StringComparison.Ordinal)) { AppendTail(text, line); return null; }
        try
        {
            using var doc = JsonDocument.Parse(line.AsMemory(Prefix.Length));
            // A prefixed line counts as malformed when its JSON does not parse, its root is not an
            // object, or it lacks a string event field. The count goes up and null is returned.
            if (doc.RootElement.ValueKind != JsonValueKind.Object || doc.RootElement.Str("event") is null) throw new JsonException();
            // Cloned because the JsonDocument is disposed when this block ends.
            var clone = doc.RootElement.Clone();
            Events.Add(clone);
            return clone;
        }
        catch (JsonException) { MalformedEvents++; return null; }
    }
}
