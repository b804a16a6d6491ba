/*
 * Turns a finished engine run into status flags and readable failure text, built from the exit
 * codes, the parsed JSON event frames and the captured stderr/stdout tails. Most properties find
 * the newest event of a kind through Last, so a later event of the same kind hides an earlier one.
 * Error picks one message by a fixed order of sources and puts a recovery warning in front when
 * recovery is known to have failed. FailureReason builds a compact semicolon-separated diagnostic
 * that ends with the Error text. Every property is recomputed on each access from the init-only
 * data.
 */
namespace CarrierSIM.Core;

using System.Text.Json;

/// <summary>Результат запуска движка. Никакие завершения процесса из него не делаются.</summary>
public sealed class EngineResult
{
    public int Code { get; init; }
    public int? ProcessExitCode { get; init; }
    public string? RunnerErrorType { get; init; }
    /// <summary>
    /// Uses the real process exit code when one is known. Values from 0 to 255 print as decimal,
    /// and anything else prints as its unsigned 32-bit hex pattern, so -1 becomes 0xFFFFFFFF.
    /// </summary>
    string ExitLabel { get { var code = ProcessExitCode ?? Code; return code is >= 0 and <= 255 ? code.ToString() : "0x" + unchecked((uint)code).ToString("X8"); } }
    public int MalformedEvents { get; init; }
    /// <summary>
    /// True when no result event arrived. The texts below then report the outcome as unconfirmed.
    /// </summary>
    bool MissingResult => Last("result") is null;
    public bool Ok => Code == 0;
    /// <summary>Безопасный отказ проверенной сигнатуры: это не авария, хвост восстановления запрещён.</summary>
    public bool IsCompatibilityBlocked => Code == 5 && Last("result")?.Str("outcome") == "incompatible";
    public List<JsonElement> Events { get; init; } = new();
    public string Stderr { get; init; } = "";
    public string Stdout { get; init; } = "";

    /// <summary>
    /// Matches on the string field event. The ValueKind check turns LastOrDefault's default
    /// element, which has an Undefined kind, into null.
    /// </summary>
    public JsonElement? Last(string kind) =>
        Events.LastOrDefault(e => e.Str("event") == kind) is var e && e.ValueKind == JsonValueKind.Object ? e : null;

    /// <summary>Точное описание ошибки: engine → stderr → событие failure → код выхода запуска.</summary>
    public string Error
    {
        // Returns at the first source that gives text: the access-violation code, the result
        // event's error, the last error-looking line of stderr and then of stdout, the last
        // non-empty stderr line that does not start with the stop notice, the last failure event,
        // and finally a plain exit-code message.
        get
        {
            // C0000005 is a Windows access-violation status.
            if (Code == unchecked((int)0xC0000005)) return "Движок завершился аварийно (0xC0000005). Не повторяйте установку несколько раз подряд. Сохраните резервные копии.";
            var summary = Last("result")?.Str("error");
            if (!string.IsNullOrWhiteSpace(summary)) return WithRecoveryHint(summary);
            var stderrLine = ErrorLine(Stderr) ?? ErrorLine(Stdout)
                ?? Stderr.Split('\n').Select(l => l.Trim()).LastOrDefault(l => l.Length > 0 && !l.StartsWith("Операция остановлена", StringComparison.Ordinal));
            if (stderrLine is not null) return WithRecoveryHint(Telemetry.FailureReason(stderrLine));
            if (Last("failure") is { } f)
            {
                // Takes the failure's code when it is non-empty, otherwise its type, otherwise a
                // placeholder.
                string kind = f.Str("code") is { Length: > 0 } ? f.Str("code")! : f.Str("type") ?? "неизвестно";
                return WithRecoveryHint($"Движок завершился без итогового события (код {ProcessExitCode ?? Code}). Последняя ошибка: {kind}. Сохраните журнал операции.");
            }
            return WithRecoveryHint($"Движок завершился с кодом {ProcessExitCode ?? Code}." + (MissingResult ? " Итог операции не подтверждён; сохраните копии и журнал." : ""));
        }
    }

    const string RecoveryFailureHint = "После сбоя не удалось завершить восстановление. Сохраните резервные копии и выполните восстановление после подключения и разблокировки устройства.";

    /// <summary>
    /// A recovery value in Diagnostic takes precedence over the one inferred from events. Only the
    /// exact value "failed" puts the hint before the text, on its own line.
    /// </summary>
    string WithRecoveryHint(string text) =>
        (Diagnostic.Str("recovery") ?? ObservedRecovery) == "failed"
           ? RecoveryFailureHint + "\n" + text
           : text;

    public string? RunPath => Last("result")?.Str("run");

    /// <summary>
    /// Picks the last trimmed line that looks like an error, such as "Error: x", "FATAL: x" (prefix
    /// case ignored) or an identifier ending in Error or Exception followed by a colon, as in
    /// "ValueError: bad" or "a.BadException: x".
    /// </summary>
    static string? ErrorLine(string output) => output.Split('\n').Select(l => l.Trim())
        .LastOrDefault(l => l.StartsWith("Ошибка:", StringComparison.Ordinal) || l.StartsWith("Error:", StringComparison.Ordinal)
            || l.StartsWith("fatal:", StringComparison.OrdinalIgnoreCase)
            || System.Text.RegularExpressions.Regex.IsMatch(l, @"^[A-Za-z_][\w.]*?(?:Error|Exception):"));

    /// <summary>
    /// Reads the recovery state from event order. Events failure then recovered{ok:false} give
    /// "failed". If any attempt, stage or recovering event follows the recovered event, or there is
    /// no recovered event after the last failure, the result is "unknown".
    /// </summary>
    string ObservedRecovery {
        get {
            var lastFailure = Events.FindLastIndex(e => e.Str("event") == "failure");
            var lastRecovery = Events.FindLastIndex(e => e.Str("event") == "recovered");
            if (lastRecovery <= lastFailure || lastRecovery < 0 || Events.Skip(lastRecovery + 1).Any(e => e.Str("event") is "attempt" or "stage" or "recovering")) return "unknown";
            return Events[lastRecovery].TryGetProperty("ok", out var ok) ? ok.ValueKind == JsonValueKind.True ? "ok" : ok.ValueKind == JsonValueKind.False ? "failed" : "unknown" : "unknown";
        }
    }

    /// <summary>
    /// Prefers the result event's diagnostic object. Otherwise it builds {first, last, recovery}
    /// from the first and last failure events, and returns a default (Undefined) element when there
    /// are none, so Str on it yields null.
    /// </summary>
    JsonElement Diagnostic {
        get {
            if (Last("result") is { ValueKind: JsonValueKind.Object } r && r.TryGetProperty("diagnostic", out var d)
                && d.ValueKind == JsonValueKind.Object) return d;
            var failures = Events.Where(e => e.Str("event") == "failure").ToList();
            return failures.Count == 0 ? default : JsonSerializer.SerializeToElement(new { first = failures[0], last = failures[^1], recovery = ObservedRecovery });
        }
    }

    public string FailureReason
    {
        get
        {
            // For access violations, names the last reported stage and native-call function in
            // front of the Error text.
            if (Code == unchecked((int)0xC0000005))
            {
                var crashStage = Last("stage")?.Str("name") ?? "before-stage";
                var native = Last("native-call")?.Str("function") ?? "unknown";
                return $"engine/native-C0000005;stage={crashStage};native={native}; {Error}";
            }
            var policyCode = Last("result")?.Str("policyCode");
            var errorText = !string.IsNullOrEmpty(policyCode) ? $"{policyCode}: {Error}" : Error;
            var d = Diagnostic;
            // Runs only when the diagnostic holds first and last failure objects. It yields text
            // such as "a=2/3;rec=failed;first=s/p:code;last=ctx/p:type;lookup=-; text".
            if (d.ValueKind == JsonValueKind.Object && d.TryGetProperty("first", out var firstFailure) && d.TryGetProperty("last", out var lastFailure)
                && firstFailure.ValueKind == JsonValueKind.Object && lastFailure.ValueKind == JsonValueKind.Object)
            {
                // Host counters from the first failure, for example ";h=5r/0e/300ms/pending".
                var host = firstFailure.TryGetProperty("host", out var hs) && hs.ValueKind == JsonValueKind.Object
                  ? $";h={hs.Int("reads")}r/{hs.Int("empty")}e/{hs.Int("elapsedMs")}ms" + (hs.Bool("pending") ? "/pending" : "") : "";
                var cleanup = firstFailure.Str("books_restore_error") ?? firstFailure.Str("afc_close_error");
                var recoveryAttempt = d.Int("recoveryAttempt") > 0 ? $";r={d.Int("recoveryAttempt")}/{d.Int("recoveryOf")}" : "";
                // With no result event, the exit label replaces the attempt counters. The recovery
                // attempt part is added only when recoveryAttempt is positive.
                var attemptText = MissingResult ? $"exit={ExitLabel};result=missing;rec={d.Str("recovery")}" : $"a={lastFailure.Int("attempt")}/{lastFailure.Int("of")};rec={d.Str("recovery")}"+recoveryAttempt;
                return $"{attemptText}"
                  + $";first={firstFailure.Str("stage")}/{firstFailure.Str("point")}:{(firstFailure.Str("code") is { Length: > 0 } firstCode ? firstCode : firstFailure.Str("type"))}"
                  + $";last={lastFailure.Str("context")}/{lastFailure.Str("point")}:{(lastFailure.Str("code") is { Length: > 0 } lastCode ? lastCode : lastFailure.Str("type") ?? "unknown")}"
                  + (firstFailure.Str("hostPhase") is { Length: > 0 } hp ? ";hp=" + hp : "")
                  + $";lookup={lastFailure.Str("lookup") ?? "-"}" + host
                  + (lastFailure.Str("hostBackend") == "windows-native-atc" ? ";b=native" : "")
                  + (cleanup is { Length: > 0 } ? ";cleanup=" + cleanup : "")+"; "+errorText;
            }
            var stage = Last("stage")?.Str("name");
            // Example:
            // "engine/result-missing;exit=1;stage=flash;rec=unknown;frames=2;cause=PermissionError".
            // The runner's error type, when set, is used as the cause instead of the scanned name.
            if (MissingResult)
                return $"engine/result-missing;exit={ExitLabel};stage={stage ?? "before-stage"}"
                  + $";rec={ObservedRecovery};frames={MalformedEvents}"
                  + $";cause={RunnerErrorType ?? PlainFailureCode}";
            return (stage is { Length: > 0 } ? $"{stage}: " : "")+errorText;
        }
    }

    /// <summary>
    /// Returns the first name in this fixed order whose "Name:" appears anywhere in stderr or
    /// stdout, so PermissionError wins over RuntimeError when both are present.
    /// </summary>
    string PlainFailureCode
    {
        get
        {
            var text = Stderr + "\n" + Stdout;
            foreach (var name in new[] { "PermissionError", "FileNotFoundError", "ConnectionResetError", "ConnectionTerminatedError",
                "PasswordRequiredError", "UnicodeEncodeError", "RuntimeError" })
                if (text.Contains(name + ":", StringComparison.Ordinal)) return name;
            return "unknown";
        }
    }

    /// <summary>
    /// Requires both exit code 3 and a rollback event.
    /// </summary>
    public bool RolledBack => Code == 3 && Last("rollback") is not null;

    public string VerificationReason
    {
        get
        {
            var fallback = RolledBack ? "профиль не выбран, выполнен откат" : "профиль не подтверждён";
            // Uses the latest slot event whose ok is not true. Without one, only the fallback
            // phrase is returned.
            if (Events.LastOrDefault(e => e.Str("event") == "slot" && !e.Bool("ok")) is not { ValueKind: JsonValueKind.Object } e)
                return fallback;
            return $"{fallback}: {e.Str("slot")}; ожидался {e.Str("expected") ?? "штатный"}, " +
                   $"выбран {e.Str("selected") ?? "неизвестно"}, подпись {(e.Bool("verified") ? "принята" : "не подтверждена")}";
        }
    }
}
