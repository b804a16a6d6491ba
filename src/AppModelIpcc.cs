/*
 * Adds the IPCC worker path to the model. It reads a device through the worker when the engine
 * read fails, takes the worker's state snapshot after each read and action, and runs the worker's
 * check, apply and return actions. IpccState holds the last snapshot, and IpccPolicy derives from
 * it whether IPCC is used, which action comes next and whether it is enabled. RunIpcc always ends
 * by taking a fresh snapshot, keeping the action's own message over the snapshot's reason.
 */
using System.Text.Json;
using CarrierSIM.Core;
namespace CarrierSIM;

public sealed partial class AppModel
{
    /// <summary>False, если обычное чтение устройства не удалось.</summary>
    public bool LegacyReadAvailable { get; private set; } = true;
    /// <summary>
    /// IPCC is used when its state is active, when the firmware calls for it, or when the legacy
    /// read failed and the policy accepts the worker as a fallback.
    /// </summary>
    public bool UseIpcc => Device is not null &&
        (IpccActive || IpccPolicy.ForFirmware(Device.Ios) ||
         (!LegacyReadAvailable && IpccPolicy.VerifiedControlFallback(Device, IpccState)));
    /// <summary>
    /// Stays default until the worker answers; ResetDevice and reads of a new device set it back to
    /// default.
    /// </summary>
    public JsonElement IpccState { get; private set; }
    public string IpccMessage { get; private set; } = "";
    public bool IpccActive => IpccPolicy.Active(IpccState);
    /// <summary>
    /// Apply needs every slot set to the carrier bundle, and return needs every slot set to an
    /// empty string; a pending check is enabled whatever the selection is.
    /// </summary>
    public bool IpccActionEnabled => Screen == Screen.Ready && !Busy && !MultipleDevices && Device is not null
        && !Device.Pending && (IpccPolicy.CanCheck(IpccState)
            || (IpccPolicy.CanApply(IpccState) && Device.Sims.All(s => DesiredProfile(s.Slot) == "Vodafone_hu"))
            || (IpccPolicy.CanReturn(IpccState) && Device.Sims.All(s => DesiredProfile(s.Slot) == "")));
    /// <summary>
    /// A pending check takes precedence; otherwise the state chooses between return and apply.
    /// </summary>
    public string IpccAction => !IpccPolicy.CanCheck(IpccState)
        ? (IpccPolicy.CanReturn(IpccState) ? "return" : "apply") : "check";
    public string IpccActionTitle => IpccAction == "check"
        ? "Перезагрузился и разблокирован" : "Применить";

    /// <summary>
    /// Builds a device from the worker's "state" lines; region is left empty and pending is false.
    /// It returns null when the worker is missing, when a newer read has begun, or when no product
    /// is reported.
    /// </summary>
    async Task<Device?> TryReadIpccDevice(string udid)
    {
        if (!IpccRunner.Exists) return null;
        try
        {
            var state = await IpccRunner.RunAsync("status", udid);
            var device = IpccPolicy.TryGetPropertySafe(state, "state");
            if (readUdid != udid || device.Str("product") is null) return null;
            IpccState = state;
            return new Device(udid, device.Str("product")!, device.Str("hardware") ?? "",
                device.Str("version") ?? "", device.Str("build") ?? "", "", false,
                device.Arr("lines").Select(x => new Sim(x.Str("slot") ?? "",
                    x.Str("plmn") ?? "", x.Str("bundle_id"))).ToList(), null, null, false);
        }
        catch (Exception ex)
        {
            // An InvalidOperationException message is shown as given; any other failure gets a
            // generic unlock hint.
            IpccMessage = ex is InvalidOperationException message ? message.Message :
                "Разблокируйте телефон кодом и повторите чтение. Состояние IPCC пока не подтверждено.";
            return null;
        }
    }

    /// <summary>
    /// Replaces IpccState and the Device's SIM list with the worker snapshot. A failure only sets a
    /// message and keeps the old state.
    /// </summary>
    async Task RefreshIpcc(Device device)
    {
        if (!IpccRunner.Exists) return;
        try
        {
            var state = await IpccRunner.RunAsync("status", device.Udid);
            if (readUdid != device.Udid) return;
            IpccState = state;
            IpccMessage = state.Str("reason") ?? "";
            if (Device?.Udid == device.Udid)
            {
                Device = device with
                {
                    Sims = IpccPolicy.TryGetPropertySafe(state, "state").Arr("lines").Select(x =>
                    new Sim(x.Str("slot") ?? "", x.Str("plmn") ?? "", x.Str("bundle_id"))).ToList()
                };
            }
            // A non-empty reason from the worker marks the result as a warning.
            if (IpccMessage.Length > 0) ResultIsWarning = true;
        }
        catch (Exception)
        {
            IpccMessage = "Не удалось прочитать состояние IPCC. Переподключите и разблокируйте телефон.";
        }
    }

    public async Task RunIpcc()
    {
        if (!UseIpcc || !IpccActionEnabled || Device is not { } device) return;
        var action = IpccAction;
        // The transaction already in the state is reused; a new one gets a GUID as 32 hex digits.
        var operation = IpccPolicy.Transaction(IpccState) ?? Guid.NewGuid().ToString("N");
        Busy = true;
        CurrentStep = action == "check" ? "IPCC · Проверяю профиль…" : "IPCC · Передаю профиль. Не отключайте телефон…";
        IpccMessage = ""; ResultSummary = ""; ShareOffered = false;
        Notify();
        try
        {
            var result = await IpccRunner.RunAsync(action, device.Udid, operation, action == "check");
            // AfterCommand merges the result into the state before the phase is read, so
            // IpccAction follows the new state.
            IpccState = IpccPolicy.AfterCommand(result, IpccState);
            var phase = result.Str("phase") ?? "";
            operation = result.Str("transaction") ?? operation;
            IpccTelemetry.Enqueue(action, device, result, operation);
            // После подтверждённого возврата выбор сбрасывается на исходный профиль.
            if (phase == "revert-profile-observed")
                foreach (var s in device.Sims) desired[s.Slot] = "";
            // Only the two "observed" phases count as finished; restart requests and unknown
            // phases leave a warning.
            var done = phase is "forward-profile-observed" or "revert-profile-observed";
            ResultIsWarning = !done;
            IpccMessage = "IPCC · " + phase switch
            {
                "forward-profile-observed" => "Vodafone HU 69.1 выбран телефоном. Проверьте связь; исходный профиль сохранён для возврата.",
                "revert-profile-observed" => "Исходный профиль снова выбран телефоном. Возврат завершён.",
                "forward-restart-requested" or "revert-restart-requested" =>
                    "Дождитесь перезагрузки, разблокируйте телефон кодом и подтвердите её кнопкой ниже.",
                _ => "Результат этапа пока не подтверждён. Повторная отправка заблокирована; сохранён журнал операции.",
            };
            // Each action adds one line to a log capped at 262,144 bytes; status is "observed"
            // only for a confirmed return.
            AppData.AppendCapped(Path.Combine(AppData.Directory, "selector-outcomes.jsonl"),
                JsonSerializer.Serialize(new
                {
                    source = "selector-ipcc", action, phase,
                    transfer = result.Str("transfer"),
                    status = phase == "revert-profile-observed" ? "observed" : "pending",
                }), 262_144);
        }
        catch (Exception ex)
        {
            // A failure is reported with the worker's transaction and code when it provides them,
            // otherwise with the local id and a generic code.
            IpccTelemetry.Enqueue(action, device, default,
                (ex as IpccWorkerException)?.Transaction ?? operation,
                (ex as IpccWorkerException)?.Code ?? "worker-unconfirmed");
            ResultIsWarning = true;
            IpccMessage = ex is InvalidOperationException message ? message.Message
                : "Не удалось завершить этап IPCC. Проверьте подключение и состояние телефона.";
        }
        finally
        {
            // RefreshIpcc replaces IpccMessage with the snapshot's reason, so the action's message
            // is saved here and put back after it.
            var message = IpccMessage;
            await RefreshIpcc(device);
            IpccMessage = message;   // сообщение этапа остаётся поверх ответа снимка
            Busy = false; CurrentStep = "";
            Notify();
            Telemetry.FlushAsync();
        }
    }
}
