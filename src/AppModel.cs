/*
 * Keeps the app's UI state for one connected device and moves it through the Screen values. A loop
 * lists USB devices every 1.5 s and picks one to read. The read goes through the external engine,
 * or through the IPCC worker when the engine read fails, and then sets a desired profile for each
 * SIM slot. Apply and recovery run engine steps in order, log each one and re-read the device.
 * Diagnosis streams engine events into the Diag properties. Busy keeps these actions from
 * overlapping, and after each await a read checks readUdid and its token and drops its result if a
 * newer read has begun.
 */
using System.Text.Json;
using CarrierSIM.Core;

namespace CarrierSIM;

/// <summary>
/// Prerequisites pauses device polling; Ready is the only screen on which apply and IPCC actions
/// are enabled.
/// </summary>
public enum Screen { Prerequisites, Waiting, Reading, Ready, Error }

public sealed partial class AppModel
{
    /// <summary>
    /// Engine exit code that RunSteps and Record treat as "written but not verified": it gives a
    /// warning instead of an error, and VerificationReason is reported instead of FailureReason.
    /// </summary>
    private const int Unconfirmed = 3;
    /// <summary>
    /// Cancellation source for the diagnosis that is running; RunDiagnosis sets it to null when
    /// done, and StopDiagnosis and Stop cancel it.
    /// </summary>
    CancellationTokenSource? diagStop;

    public Screen Screen { get; private set; } = Screen.Waiting;
    public string ReadingMessage { get; private set; } = "";
    public string ErrorMessage { get; private set; } = "";
    public string PrerequisiteMessage { get; private set; } = "";
    public string CurrentStep { get; private set; } = "";
    public string ResultSummary { get; private set; } = "";
    public string ResultHint { get; private set; } = "";

    public string DiagRunning { get; private set; } = "";   // "" или вид запущенной диагностики
    public string DiagStatus { get; private set; } = "";    // куда нажимать
    public string DiagError { get; private set; } = "";
    public IReadOnlyList<DiagBlock> DiagBlocks { get; private set; } = Array.Empty<DiagBlock>();
    public IReadOnlyList<string> DiagCalls { get; private set; } = Array.Empty<string>();
    public string DiagCodecs { get; private set; } = "";

    /// <summary>
    /// The last device that was read successfully; ResetDevice sets it to null, and RefreshIpcc may
    /// replace it with a copy whose Sims come from the worker.
    /// </summary>
    public Device? Device { get; private set; }
    /// <summary>
    /// Set when the device listing returns null, meaning the listing service could not be reached;
    /// cleared on the next non-null listing.
    /// </summary>
    public bool ServiceDown { get; private set; }
    public bool MultipleDevices { get; private set; }
    /// <summary>
    /// Shared guard for apply, recovery, diagnosis and IPCC actions; while it is set the poll loop
    /// skips listing and SetProfile ignores input.
    /// </summary>
    public bool Busy { get; private set; }
    public bool ResultIsWarning { get; private set; }
    public bool ShareOffered { get; private set; }
    /// <summary>Сколько совпало из известных исходов для устройств такого же типа, iOS и страны.</summary>
    public (int Ok, int Failed) Confidence { get; private set; }
    public AppUpdate? AvailableUpdate { get; private set; }
    /// <summary>
    /// Makes Start run only once, and is the exit condition of PollLoop.
    /// </summary>
    bool started;
    /// <summary>
    /// UDID of the device being read or shown; every await in ReadDevice is followed by a
    /// comparison with it, so a result for a device that was replaced is dropped.
    /// </summary>
    string? readUdid;
    CancellationTokenSource? readCancel;
    /// <summary>
    /// Slot to bundle name selected by the user or by IpccPolicy; an empty string means the SIM's
    /// own operator profile, as ProfileName shows.
    /// </summary>
    readonly Dictionary<string, string> desired = new();

    public event Action? Changed;
    /// <summary>
    /// Every state change ends with this call, so the view re-renders from the public properties.
    /// </summary>
    void Notify() => Changed?.Invoke();

    public sealed record DiagBlock(string Title, IReadOnlyList<(string Name, string Value)> Items);

    /// <summary>
    /// Start can be called more than once but does its work only once; the update check and the
    /// poll loop are started without awaiting them.
    /// </summary>
    public void Start()
    {
        if (started) return;
        started = true;
        Telemetry.FlushAsync();
        _ = CheckForUpdate();
        CheckPrerequisites();
        _ = PollLoop();
    }

    async Task CheckForUpdate()
    {
        AvailableUpdate = await UpdateChecker.CheckAsync();
        if (AvailableUpdate is not null) Notify();
    }

    /// <summary>
    /// The engine executable is always required. The device support DLL and the service registry
    /// key are required only when the IPCC worker is missing: with the worker present, a machine
    /// that lacks both still passes.
    /// </summary>
    public void CheckPrerequisites()
    {
        // CommonProgramW6432 points to the 64-bit Common Files folder even from a 32-bit process;
        // when it is unset, the special-folder path is used.
        var cpw = Environment.GetEnvironmentVariable("CommonProgramW6432")
                  ?? Environment.GetFolderPath(Environment.SpecialFolder.CommonProgramFiles);
        var airTraffic = Path.Combine(cpw, "Apple", "Mobile Device Support", "AirTrafficHost.dll");
        bool service;
        // Only the presence of the service key is checked, not whether the service is running.
        using (var key = Microsoft.Win32.Registry.LocalMachine?.OpenSubKey(
            @"SYSTEM\CurrentControlSet\Services\Apple Mobile Device Service"))
            service = key != null;

        if (!EngineRunner.Exists)
            PrerequisiteMessage = "Не найден движок CarrierSIM (engine\\carrier-engine.exe). "
                                + "Переустановите приложение.";
        else if ((!File.Exists(airTraffic) || !service) && !IpccRunner.Exists)
            PrerequisiteMessage = "Не найдены компоненты Apple (служба Apple Mobile Device). "
                                + "Установите «Устройства Apple» или iTunes и проверьте снова.";
        else
        {
            // Screen changes only when it was on Prerequisites, so a recheck passes without
            // resetting Reading, Ready or Error.
            if (Screen == Screen.Prerequisites) Screen = Screen.Waiting;   // идёт опрос
            Notify();
            return;
        }
        Screen = Screen.Prerequisites;
        Notify();
    }

    /// <summary>
    /// Runs until Stop. Busy is checked again after the listing, because an action may start while
    /// the listing is being awaited, and its result must not reset the device in the middle of the
    /// action.
    /// </summary>
    async Task PollLoop()
    {
        while (started)
        {
            if (Screen != Screen.Prerequisites && !Busy)
            {
                var devices = await Usbmux.ListUsbDevicesAsync();
                if (!Busy && started) OnDevices(devices);
            }
            await Task.Delay(1500);
        }
    }

    /// <summary>
    /// The loop ends on its next pass, after the current delay; cancelling readCancel makes any
    /// read in progress drop its result.
    /// </summary>
    public void Stop()
    {
        started = false;
        readCancel?.Cancel();
        diagStop?.Cancel();
    }

    /// <summary>
    /// Notify is raised only when a flag really changes, so a steady state does not re-render every
    /// 1.5 s.
    /// </summary>
    void OnDevices(List<string>? devices)
    {
        if (devices is null)
        {
            if (!ServiceDown || Screen != Screen.Waiting)
            {
                ResetDevice();
                ServiceDown = true;
                Notify();
            }
            return;
        }
        if (ServiceDown) { ServiceDown = false; Notify(); }
        if (MultipleDevices != (devices.Count > 1))
        {
            MultipleDevices = devices.Count > 1;
            Notify();
        }

        // The device already chosen is kept while it stays plugged in. Example: with [A, B] listed
        // and readUdid = B, B stays the target; if B is unplugged, the next poll reads A.
        var target = readUdid is not null && devices.Contains(readUdid)
            ? readUdid : devices.FirstOrDefault();
        if (target is null)
        {
            // Resets only when something is being shown, which avoids a Notify on every empty
            // poll.
            if (readUdid is not null || Screen != Screen.Waiting) { ResetDevice(); Notify(); }
            return;
        }
        // Reads start only when the target changes, so a connected device is not read again on
        // every poll.
        if (target != readUdid) _ = ReadDevice(target);
    }

    /// <summary>
    /// Does not call Notify; every caller does that itself.
    /// </summary>
    void ResetDevice()
    {
        readCancel?.Cancel();
        readUdid = null;
        Device = null;
        IpccState = default;
        IpccMessage = "";
        desired.Clear();
        ResultSummary = "";
        ResultHint = "";
        Screen = Screen.Waiting;
    }

    public Task Retry()
    {
        return readUdid is null ? Task.CompletedTask : ReadDevice(readUdid);
    }

    /// <summary>
    /// Reads the device with the engine, falls back to the IPCC worker, refreshes the IPCC state,
    /// then computes the initial selection and shows Ready. keepResult leaves the summary from a
    /// previous apply in place.
    /// </summary>
    async Task ReadDevice(string udid, bool keepResult = false)
    {
        // IPCC state is kept when the same device is read again, such as after an apply, so the
        // action phase survives the re-read.
        if (Device?.Udid != udid)
        {
            IpccState = default;
            IpccMessage = "";
        }
        readCancel?.Cancel();
        // The local copy of the token lets the event callback and the later checks tell whether
        // this read was replaced.
        var cancel = readCancel = new CancellationTokenSource();
        readUdid = udid;
        Screen = Screen.Reading;
        ReadingMessage = "Читаю устройство…";
        if (!keepResult) { ResultSummary = ""; ResultHint = ""; }
        Notify();

        EngineResult result;
        try
        {
            result = await EngineRunner.RunAsync(
                new[] { "--status", "--udid", udid, "--wait-seconds", "300" },
                e =>
                {
                    if (e.Str("event") != "waiting" || cancel.IsCancellationRequested) return;
                    // The unlock hint gets the reconnect advice and the device's answer only when
                    // detail is present and does not start with PasswordRequired.
                    ReadingMessage = e.Str("reason") switch
                    {
                        "trust" => "На устройстве нажмите «Доверять» и введите код-пароль.",
                        "unlock" => "Разблокируйте устройство и подтвердите доверие компьютеру." +
                            (!string.IsNullOrEmpty(e.Str("detail")) &&
                                !(e.Str("detail") ?? "").StartsWith("PasswordRequired", StringComparison.Ordinal) ?
                                "\nЕсли оно разблокировано и доверие уже подтверждено — " +
                                "переподключите кабель и закройте iTunes." +
                                $"\nОтвет устройства: {Telemetry.FailureReason(e.Str("detail"))}" : ""),
                        _ => "Подключите iPhone или iPad кабелем.",
                    };
                    Notify();
                },
                null, cancel.Token);
        }
        catch (Exception ex) when (ex is IOException or InvalidOperationException
            or System.ComponentModel.Win32Exception)
        {
            // Launch failures become a failed result with code 1, so the IPCC fallback still runs
            // below.
            result = new EngineResult { Code = 1, Stderr = ex.Message,
                RunnerErrorType = ex.GetType().Name };
        }

        if (cancel.IsCancellationRequested || readUdid != udid) return;

        var parsed = ParseDevice(udid, result);
        // The legacy path counts as available only when the engine succeeded and both the device
        // and sims events parsed; otherwise the worker is asked.
        LegacyReadAvailable = result.Ok && parsed is not null;
        var device = LegacyReadAvailable ? parsed : await TryReadIpccDevice(udid);

        if (cancel.IsCancellationRequested || readUdid != udid) return;
        if (device is null)
        {
            // The worker's message is preferred when the worker exists and has set one; otherwise
            // the engine's error is shown.
            ErrorMessage = IpccRunner.Exists && IpccMessage.Length > 0 ? IpccMessage : result.Error;
            Screen = Screen.Error;
            Notify();
            return;
        }

        Device = device;
        await RefreshIpcc(device);

        if (cancel.IsCancellationRequested || readUdid != udid) return;
        // RefreshIpcc may have replaced Device with worker SIM data, so the selection below is
        // based on that version.
        device = Device ?? device;
        if (!LegacyReadAvailable && !UseIpcc)
        {
            ResultSummary = "Для этой прошивки используется обычный способ. "
                          + "На компьютере недоступны необходимые компоненты Apple.";
            ResultIsWarning = true;
        }

        // desired is rebuilt for every slot from the policy, so selections for slots that no
        // longer exist are dropped.
        desired.Clear();
        var recommendation = IpccPolicy.RecommendFor(device, UseIpcc, IpccState);
        foreach (var sim in device.Sims)
            desired[sim.Slot] = IpccPolicy.InitialSelection(sim, recommendation, UseIpcc, IpccState);

        Screen = Screen.Ready;
        Notify();
        // Started without awaiting, so Ready shows before the confidence counts arrive.
        _ = RefreshConfidence(device);
    }

    /// <summary>
    /// Uses the last device and sims events. Slots other than kOne and kTwo are dropped, and kOne
    /// is ordered first. When sims reports a problem, the device has no SIMs; the engine's no-SIM
    /// text is replaced with advice that names iPad or iPhone from productType.
    /// </summary>
    static Device? ParseDevice(string udid, EngineResult result)
    {
        if (result.Last("device") is not { } d || result.Last("sims") is not { } sims) return null;
        var list = sims.Arr("sims").Concat(sims.Arr("other"))
            .Select(x => new Sim(x.Str("slot") ?? "", x.Str("plmn") ?? "", x.Str("current")))
            .Where(x => x.Slot is "kOne" or "kTwo")
            .OrderBy(x => x.Slot == "kOne" ? 0 : 1).ToList();
        var problem = sims.Str("problem");
        if (problem is not null && problem.Contains("ни одной SIM"))
            problem = "SIM не обнаружены. Вставьте SIM или включите линию и разблокируйте " +
                      (((d.Str("productType") ?? "").StartsWith("iPad", StringComparison.Ordinal)) ? "iPad." : "iPhone.");
        return new Device(udid, d.Str("productType") ?? "?", d.Str("hardware") ?? "",
            d.Str("ios") ?? "", d.Str("build") ?? "", d.Str("region") ?? "",
            d.Bool("pending"), problem is null ? list : Array.Empty<Sim>(), problem, d.Str("name"),
            d.Bool("cloudBackupEnabled"));
    }

    /// <summary>
    /// Shows local run-log counts first, then replaces them with community counts only if those
    /// arrive while the same device is still shown.
    /// </summary>
    async Task RefreshConfidence(Device device)
    {
        Confidence = RunLog.Outcomes(device.ProductType, device.Ios, device.RegionCode);
        Notify();
        if (await CommunityStats.FetchAsync(device.ProductType, device.Ios, device.RegionCode)
            is { } counts && Device?.Udid == device.Udid)
        {
            Confidence = counts;
            Notify();
        }
    }

    /// <summary>Активный или только что выбранный профиль слота — bundle_id.</summary>
    public string DesiredProfile(string slot) => desired.GetValueOrDefault(slot) ?? "";
    /// <summary>
    /// A slot is changed when its desired bundle differs from the profile the SIM currently uses.
    /// </summary>
    public bool IsChanged(Sim sim) => DesiredProfile(sim.Slot) != Profiles.Current(sim);
    public bool HasChanges => Device is not null && Device.Sims.Any(IsChanged);
    /// <summary>
    /// Applies only to the legacy engine path: IPCC mode, a pending device, more than one device or
    /// a block from the patch analysis all disable it.
    /// </summary>
    public bool ApplyEnabled =>
        Screen == Screen.Ready && LegacyReadAvailable && !UseIpcc && !IpccActive && Device is not null && !Device.Pending && !Busy &&
        !MultipleDevices && HasChanges && PatchAnalysis.CanProceed(Device);

    /// <summary>
    /// In IPCC mode only two choices are accepted: an empty string, or the one carrier bundle the
    /// worker applies. The device must be eligible and no check may be pending. On the legacy path,
    /// unsupported firmware blocks changes. A name matching a catalog entry, ignoring case, is
    /// stored with the catalog's casing; any other name is stored as given.
    /// </summary>
    public void SetProfile(string slot, string name)
    {
        if (Busy) return;
        if (UseIpcc)
        {
            var isCarrierChoice = name is "" or "Vodafone_hu";
            if (!IpccState.Bool("eligible") || IpccPolicy.CanCheck(IpccState) || !isCarrierChoice)
                return;
        }
        else
        {
            if (Device is { } selectedDevice &&
                FirmwareCompatibility.IsUnsupported(selectedDevice))
                return;
        }
        desired[slot] = BundleCatalog.All
            .FirstOrDefault(b => string.Equals(b.Name, name, StringComparison.OrdinalIgnoreCase))?.Name ?? name;
        ResultSummary = ""; ResultHint = "";
        Notify();
    }

    /// <summary>
    /// Leaving the error either reads the known device again or returns to Waiting when no device
    /// has been chosen.
    /// </summary>
    public void DismissError()
    {
        if (Screen != Screen.Error) return;
        _ = readUdid != null ? ReadDevice(readUdid) : Task.CompletedTask;
        if (readUdid is null) { Screen = Screen.Waiting; Notify(); }
    }

    public async Task RunApply()
    {
        if (!ApplyEnabled || Device is not { } device) return;
        // Profiles are captured before the run for the summary text, such as "SIM 1: old → new".
        var before = device.Sims.ToDictionary(s => s.Slot, s => Profiles.Current(s));
        var changed = device.Sims.Where(IsChanged).Select(s =>
            $"{s.Label}: {ProfileName(before[s.Slot], s)} → {ProfileName(DesiredProfile(s.Slot), s)}").ToList();
        var steps = Planner.Plan(device, desired);
        await RunSteps(device, steps, "Заменено: " + string.Join("; ", changed));
    }

    public async Task RunRecovery()
    {
        // Recovery skips ApplyEnabled; it needs only a device, no running action and an inactive
        // IPCC state.
        if (Device is not { } device || Busy || IpccActive) return;
        var steps = new List<EngineStep>
        {
            new("recover", new[] { "--udid", device.Udid, "--recover" }, "Восстановление"),
        };
        await RunSteps(device, steps, "Каталог восстановлен из копии");
    }

    static string ProfileName(string name, Sim sim)
        => name == "" ? Operators.Name(sim.Plmn) : Profiles.Label(name);

    /// <summary>
    /// Runs steps in order and stops at the first failure or unverified result. Example: with three
    /// steps where step 2 returns 3, step 3 never runs and the summary becomes a warning. A
    /// compatibility block stops the run without logging and re-reads the device.
    /// </summary>
    async Task RunSteps(Device device, List<EngineStep> steps, string summary)
    {
        Busy = true;
        ResultSummary = ""; ResultHint = "";
        ResultIsWarning = false; ShareOffered = false;
        Notify();

        string? error = null;
        var warning = false; var rolledBack = false; var incompatible = false;
        for (var i = 0; i < steps.Count && error is null && !warning; i++)
        {
            var step = steps[i];
            // The counter appears only for several steps: step 2 of 3 gives "2/3 · ".
            var prefix = steps.Count > 1 ? $"{i + 1}/{steps.Count} · " : "";
            CurrentStep = $"Обычный способ · {prefix}{step.Title}…";
            Notify();
            EngineResult result;
            try
            {
                result = await EngineRunner.RunAsync(step.Args, e =>
                {
                    if (StepText(e, step.Action, device.Kind) is { } text)
                    {
                        CurrentStep = $"Обычный способ · {prefix}{text}";
                        Notify();
                    }
                });
            }
            catch (Exception ex) when (ex is IOException or InvalidOperationException
                or System.ComponentModel.Win32Exception)
            {
                result = new EngineResult { Code = 1, Stderr = ex.Message,
                    RunnerErrorType = ex.GetType().Name };
            }
            var ok = result.Code == 0;
            // Checked before Record and telemetry, so a blocked step leaves no entry in either.
            if (result.IsCompatibilityBlocked) { incompatible = true; break; }
            Record(step, device, result);
            // Пишем на каждом шаге автономно, но каждый раз с полным набором бандлов:
            // исход позволено привязать к SIM, только если записан каждый слот.
            Telemetry.Enqueue(step.Action, device, ok, SimBindings(device, result),
                result.Code == Unconfirmed ? result.VerificationReason : result.FailureReason);
            if (result.Code == Unconfirmed)
            {
                warning = true;
                rolledBack = result.RolledBack;
            }
            else if (!ok)
            {
                error = FriendlyError(result.Error, device.Kind);
            }
        }
        // Busy is cleared before the re-read, because ReadDevice and polling need it cleared.
        Busy = false;
        CurrentStep = "";
        Telemetry.FlushAsync();

        if (incompatible)
        {
            await ReadDevice(device.Udid, keepResult: true);
            return;
        }
        if (error is not null)
        {
            ErrorMessage = error;
            Screen = Screen.Error;
            Notify();
            return;
        }

        ResultIsWarning = warning;
        // Sharing is offered only when at least one apply step succeeded with no warning; recovery
        // alone never offers it.
        ShareOffered = !warning && steps.Any(s => s.Action == "apply");
        ResultSummary = warning
            ? rolledBack
                ? "iOS не выбрала профиль. Прежние настройки возвращены. Подробности — в журнале."
                : "Записано, но iOS не подтвердила выбор профиля. Подробности — в журнале."
            : summary;
        ResultHint = warning ? "" : $"Перезагрузите {device.Kind}, чтобы профиль применился полностью, "
            + (device.IsPad ? "затем проверьте связь и 5G в Настройках → Сотовые данные."
                            : "затем проверьте связь и «Вызовы по Wi‑Fi» в Настройках → Сотовая связь.");
        // keepResult keeps the summary and hint just set while the device is read again.
        await ReadDevice(device.Udid, keepResult: true);
    }

    /// <summary>
    /// The "call" kind watches calls for up to 180 s; any other kind runs a 90 s diagnosis. Busy
    /// blocks apply and polling while it runs.
    /// </summary>
    public async Task RunDiagnosis(string kind)
    {
        if (Device is not { } device || Busy) return;
        Busy = true;
        DiagRunning = kind; DiagError = "";
        DiagBlocks = Array.Empty<DiagBlock>(); DiagCalls = Array.Empty<string>(); DiagCodecs = "";
        DiagStatus = $"Подключаюсь к журналу {device.Kind}…";
        Notify();

        var stop = diagStop = new CancellationTokenSource();
        var calls = new List<string>();
        EngineResult result;
        try
        {
            result = await EngineRunner.RunAsync(
                new[] { kind == "call" ? "--watch-call" : "--diagnose",
                        "--udid", device.Udid, "--seconds", kind == "call" ? "180" : "90" },
                e =>
                {
                    switch (e.Str("event"))
                    {
                        case "waiting":
                            DiagStatus = e.Str("reason") == "trust"
                                ? $"Нажмите «Доверять» на {device.Kind}…"
                                : $"Разблокируйте {device.Kind}…";
                            break;
                        case "listening":
                            DiagStatus = kind == "call"
                                ? "Сделайте тестовый звонок. Для VoWiFi — авиарежим + Wi‑Fi, " +
                                  "для VoLTE — Wi‑Fi выключен. После звонка нажмите «Завершить»."
                                : "Включите авиарежим, через 10 секунд выключите (Wi‑Fi не трогайте)." +
                                  " Сбор закончится сам, когда SIM снова зарегистрируются.";
                            break;
                        case "call":
                        {
                            // Example line: "12:01  SIM 1 · text  [detail]"; the slot label is
                            // dropped for other slots, and the brackets when detail is empty.
                            var line = $"{e.Str("time")}  {(e.Str("slot") == "kOne" ? "SIM 1 · " : e.Str("slot") == "kTwo" ? "SIM 2 · " : "")}" +
                                       $"{e.Str("text")}{(e.Str("detail") is { Length: > 0 } d ? $"  [{d}]" : "")}";
                            calls.Add(line);
                            // Only the last 8 call lines are shown, while calls keeps them all.
                            DiagCalls = calls.TakeLast(8).ToList();
                            break;
                        }
                        case "diagnosis":
                            DiagBlocks = e.Arr("blocks").Select(b => new DiagBlock(
                                b.Str("title") ?? "",
                                b.Arr("items").Select(i => (i.Str("name") ?? "", i.Str("value") ?? "")).ToList())).ToList();
                            DiagCodecs = string.Join(", ", e.Arr("codecs").Select(c => c.GetString()));
                            break;
                        default:
                            // Events not listed here skip Notify.
                            return;
                    }
                    Notify();
                },
                null, default, stop.Token);
        }
        catch (Exception ex) when (ex is IOException or InvalidOperationException
            or System.ComponentModel.Win32Exception)
        {
            result = new EngineResult { Code = 1, Stderr = ex.Message,
                RunnerErrorType = ex.GetType().Name };
        }
        // A stopped or failed run keeps the blocks it received and sets DiagError beside them.
        if (!result.Ok) DiagError = result.Error;
        diagStop = null;
        DiagRunning = ""; DiagStatus = ""; Busy = false;
        Notify();
    }

    public void StopDiagnosis() => diagStop?.Cancel();

    /// <summary>
    /// True when there is something to show: blocks, or an error without blocks.
    /// </summary>
    public bool HasDiagnosis => DiagBlocks.Count > 0 || DiagError.Length > 0;

    public void ClearDiagnosis()
    {
        DiagBlocks = Array.Empty<DiagBlock>(); DiagCalls = Array.Empty<string>();
        DiagCodecs = ""; DiagError = "";
        Notify();
    }

    /// <summary>
    /// Wraps mux errors in advice. The regex takes the number after "'Number':", so "'Number': 12"
    /// adds "(код 12)". Other errors are returned unchanged.
    /// </summary>
    static string FriendlyError(string error, string kind)
    {
        if (error.Contains("got an error message", StringComparison.Ordinal)
            || error.Contains("MuxException", StringComparison.Ordinal))
        {
            var code = System.Text.RegularExpressions.Regex.Match(error, @"'Number':\s*(\d+)");
            return "Служба Apple Mobile Device не смогла связаться с " + kind +
                   (code.Success ? $" (код {code.Groups[1].Value})" : "") +
                   ". Разблокируйте " + kind + ", переподключите кабель и повторите; " +
                   "если ошибка повторяется — перезагрузите компьютер.";
        }
        return error;
    }

    /// <summary>Текст прогресса внутри этапа — по событиям движка.</summary>
    static string? StepText(System.Text.Json.JsonElement e, string action, string kind) => e.Str("event") switch
    {
        "waiting" => e.Str("reason") == "trust"
            ? $"Нажмите «Доверять» на {kind}…" : $"Разблокируйте {kind}…",
        "attempt" when e.Int("n", 0) > 1 => $"Повторная попытка {e.Int("n", 0)} из {e.Int("of", 0)}…",
        "stage" => e.Str("name") switch
        {
            "trigger" => "Шаг 1/4: подготавливаю пересканирование…",
            "snapshot" => "Шаг 2/4: сохраняю текущие настройки…",
            "write" => action == "restore" ? "Шаг 3/4: удаляю ссылки по IMSI…" : "Шаг 3/4: записываю профиль…",
            "verify" => "Шаг 4/4: жду применения профиля и проверки подписи…",
            _ => null,
        },
        "rollback" => "iOS не выбрала профиль — возвращаю прежние настройки…",
        "recovering" => "Сбой записи — возвращаю исходное состояние…",
        "recovery-attempt" when e.Int("n", 0) > 1 =>
            $"Восстановление: попытка {e.Int("n", 0)} из {e.Int("of", 0)}…",
        _ => null,
    };

    static IEnumerable<(string MCC_MNC, string Info)> SimBindings(Device device, EngineResult result)
    {
        // For each slot, takes the selected bundle of the last successful slot event, without
        // ".bundle"; slots with no such event fall back to the active base profile, and "Unknown"
        // becomes empty.
        var touched = result.Events.Where(e => e.Str("event") == "slot" && e.Bool("ok"))
            .GroupBy(e => e.Str("slot") ?? "")
            .ToDictionary(g => g.Key, g => (g.Last().Str("selected") ?? "").Replace(".bundle", ""));
        return device.Sims.Select(sim =>
        {
            var info = touched.TryGetValue(sim.Slot, out var bundle) ? bundle : Profiles.ActiveBase(sim);
            return (sim.Plmn, info == "Unknown" ? "" : info);
        });
    }

    /// <summary>
    /// Appends one run-log line per step: a status for each slot event, and a note built from the
    /// title plus the verification reason or the error.
    /// </summary>
    static void Record(EngineStep step, Device device, EngineResult result)
    {
        var slots = result.Events.Where(e => e.Str("event") == "slot")
            .Select(e => (e.Str("slot") == "kOne" ? "SIM 1" : "SIM 2") + ": " +
                (!e.Bool("ok") ? "не подтверждено"
                    : step.Action == "restore" ? "штатный профиль ✓"
                    : (e.Str("selected") ?? "").Replace(".bundle", "") + " ✓")).ToList();
        var note = result.Code switch
        {
            0 => step.Title,
            Unconfirmed => $"{step.Title} — {result.VerificationReason}",
            _ => $"{step.Title} — {result.Error}",
        };
        RunLog.Add(new RunLog.Entry(DateTime.Now.ToString("dd.MM.yyyy HH:mm"), step.Action,
            result.Code == 0, device.Name, device.Ios, device.RegionName,
            string.Join(" · ", slots), note, device.ProductType, device.RegionCode));
    }
}
