/*
 * Starts the engine executable with the caller's arguments plus --json and streams its stdout line
 * by line into an EngineOutputCapture. Parsed event frames go to onEvent and other text lines go
 * to onText, while stderr is drained in parallel into a bounded tail. Once the process exits, the
 * exit code, the events and both tails are packed into an EngineResult. The stop token asks the
 * engine to stop politely through stdin, and the cancel token kills the whole process tree.
 */
namespace CarrierSIM.Core;

using System.Diagnostics;
using System.Text;
using System.Text.Json;

public static class EngineRunner
{
    /// <summary>
    /// A non-empty CARRIERSIM_ENGINE variable replaces the bundled path beside the application.
    /// </summary>
    public static string ExePath =>
        Environment.GetEnvironmentVariable("CARRIERSIM_ENGINE") is { Length: > 0 } custom
            ? custom
            : Path.Combine(AppContext.BaseDirectory, "engine", "carrier-engine.exe");

    public static bool Exists => File.Exists(ExePath);

    public static async Task<EngineResult> RunAsync(
        IEnumerable<string> args,
        Action<JsonElement>? onEvent = null,
        Action<string>? onText = null,
        CancellationToken cancel = default,
        CancellationToken stop = default)
    {
        var psi = new ProcessStartInfo(ExePath)
        {
            UseShellExecute = false,
            CreateNoWindow = true,
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            StandardOutputEncoding = Encoding.UTF8,
            StandardErrorEncoding = Encoding.UTF8,
            WorkingDirectory = Path.GetDirectoryName(ExePath)
        };
        foreach (var a in args) psi.ArgumentList.Add(a);
        // Added after the caller's arguments, so it is always the last argument.
        psi.ArgumentList.Add("--json");
        // Requests Python's UTF-8 mode, matching the UTF-8 decoding configured for both output
        // streams.
        psi.Environment["PYTHONUTF8"] = "1";

        using var proc = Process.Start(psi) ?? throw new InvalidOperationException("Не удалось запустить движок.");
        // Cancelling stop writes a STOP line to stdin. Write errors are ignored because the
        // process may already have exited or closed the pipe.
        using var stopRegistration = stop.CanBeCanceled
            ? stop.Register(() => {
                try { proc.StandardInput.WriteLine("STOP"); proc.StandardInput.Flush(); }
                catch (Exception ex) when (ex is IOException or InvalidOperationException) { }
            })
            : default;
        // With no stop token, stdin is closed at once so the engine sees end of input instead of
        // waiting.
        if (!stop.CanBeCanceled) proc.StandardInput.Close();
        using var cancelRegistration = cancel.Register(() => { try { proc.Kill(entireProcessTree: true); } catch (InvalidOperationException) { } });
        // Started before stdout is read so that a full stderr pipe cannot block the child while
        // this loop waits on stdout.
        var stderrTask = DrainStderrTailAsync(proc.StandardError);
        var capture = new EngineOutputCapture();
        while (true)
        {
            var line = await proc.StandardOutput.ReadLineAsync();
            if (line is null) break;
            var ev = capture.Add(line);
            if (ev is { } parsed)
            {
                onEvent?.Invoke(parsed);
                continue;
            }
            // Malformed prefixed lines reach neither callback. Only non-empty plain lines go to
            // onText.
            if (line.Length > 0 && !line.StartsWith(EngineOutputCapture.Prefix, StringComparison.Ordinal)) onText?.Invoke(line);
        }
        // Stdout end-of-stream comes first, and the wait is still needed before ExitCode can be
        // read.
        await proc.WaitForExitAsync();
        var result = capture.Events.LastOrDefault(e => e.Str("event") == "result");
        // An exit code of 0 without a result event carrying ok:true becomes 1. Any non-zero exit
        // code is kept as it is.
        int code = proc.ExitCode == 0 && !result.Bool("ok") ? 1 : proc.ExitCode;
        var stderr = await stderrTask;
        return new EngineResult { Code = code, ProcessExitCode = proc.ExitCode, Events = capture.Events, Stderr = stderr, Stdout = capture.Text, MalformedEvents = capture.MalformedEvents };
    }

    static async Task<string> DrainStderrTailAsync(StreamReader reader)
    {
        var tail = new StringBuilder();
        while (await reader.ReadLineAsync() is { } line) EngineOutputCapture.AppendTail(tail, line);
        return tail.ToString();
    }
}
