using System.Diagnostics;
using System.Text;
using System.Text.Json;

namespace CarrierSIM.Core;

/// <summary>A refusal or failure of the IPCC worker; the message is the worker's own text.</summary>
public sealed class IpccWorkerException(string message, string code, string? transaction)
    : InvalidOperationException(message)
{
    public string Code { get; } = code;
    public string? Transaction { get; } = transaction;
}

public static class IpccRunner
{
    /// <summary>
    /// A non-empty CARRIERSIM_IPCC overrides the bundled worker path, as CARRIERSIM_ENGINE does for
    /// the engine.
    /// </summary>
    public static string ExePath =>
        Environment.GetEnvironmentVariable("CARRIERSIM_IPCC") is { Length: > 0 } custom
            ? custom
            : Path.Combine(AppContext.BaseDirectory, "engine", "ipcc-worker.exe");

    public static bool Exists => File.Exists(ExePath);

    /// <summary>
    /// Runs ACTION --udid U [--transaction T] [--confirmed] --json. The worker prints one JSON object
    /// on its last stdout line: on exit 0 that object is the result, otherwise it describes the error.
    /// </summary>
    public static async Task<JsonElement> RunAsync(string action, string udid, string? transaction = null, bool confirmed = false)
    {
        var psi = new ProcessStartInfo(ExePath)
        {
            UseShellExecute = false,
            CreateNoWindow = true,
            RedirectStandardOutput = true,
            StandardOutputEncoding = Encoding.UTF8,
            WorkingDirectory = Path.GetDirectoryName(ExePath)
        };
        foreach (var a in new[] { action, "--udid", udid }) psi.ArgumentList.Add(a);
        if (transaction is not null) { psi.ArgumentList.Add("--transaction"); psi.ArgumentList.Add(transaction); }
        if (confirmed) psi.ArgumentList.Add("--confirmed");
        psi.ArgumentList.Add("--json");

        using var proc = Process.Start(psi) ?? throw new InvalidOperationException("Не удалось запустить модуль IPCC.");
        var output = await proc.StandardOutput.ReadToEndAsync();
        await proc.WaitForExitAsync();
        JsonElement result = default;
        if (output.Split('\n').Select(l => l.Trim()).LastOrDefault(l => l.Length > 0) is { } last)
        {
            try { using var doc = JsonDocument.Parse(last); result = doc.RootElement.Clone(); }
            catch (JsonException) { }
        }
        if (proc.ExitCode == 0 && result.ValueKind == JsonValueKind.Object) return result;
        throw new IpccWorkerException(
            result.Str("error") ?? $"Модуль IPCC завершился с кодом {proc.ExitCode} без ответа.",
            result.Str("code") ?? $"exit-{proc.ExitCode}", result.Str("transaction"));
    }
}

public static class IpccTelemetry
{
    /// <summary>Queues one IPCC stage for the same flush as the engine's outcomes.</summary>
    public static void Enqueue(string action, Device device, JsonElement result, string operation, string? code = null) =>
        Telemetry.Add(new
        {
            source = "selector-ipcc", action, operation, phase = result.Str("phase"), transfer = result.Str("transfer"),
            code, product = device.ProductType, ios = device.Ios, build = device.Build, time = DateTime.UtcNow,
        });
}
