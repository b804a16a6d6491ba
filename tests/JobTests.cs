using CarrierSIM.Core;
using static CarrierSIM.Tests.Stands;

namespace CarrierSIM.Tests;

/// <summary>Each job of the program, through a real AppModel and the stand-ins of stubs/.</summary>
public class JobTests
{
    static async Task<AppModel> ReadyModel(Stands stands)
    {
        var model = stands.Model();
        await Until(() => model.Screen == Screen.Ready, "the device read");
        return model;
    }

    [Fact]
    public void StartChecksPrerequisites()
    {
        using var stands = new Stands(usbmux: false);
        var engine = Environment.GetEnvironmentVariable("CARRIERSIM_ENGINE");
        var worker = Environment.GetEnvironmentVariable("CARRIERSIM_IPCC");
        Environment.SetEnvironmentVariable("CARRIERSIM_ENGINE", "/nonexistent/carrier-engine.exe");
        var model = stands.Model();
        Assert.Equal(Screen.Prerequisites, model.Screen);
        Assert.Contains("engine\\carrier-engine.exe", model.PrerequisiteMessage);

        Environment.SetEnvironmentVariable("CARRIERSIM_ENGINE", engine);
        Environment.SetEnvironmentVariable("CARRIERSIM_IPCC", null);
        model.CheckPrerequisites();
        Assert.Equal(Screen.Prerequisites, model.Screen);
        Assert.Contains("компоненты Apple", model.PrerequisiteMessage);

        Environment.SetEnvironmentVariable("CARRIERSIM_IPCC", worker);
        model.CheckPrerequisites();
        Assert.Equal(Screen.Waiting, model.Screen);
    }

    [Fact]
    public async Task DeviceWatchSeesTheServiceAndSeveralDevices()
    {
        using var stands = new Stands(usbmux: false, usb: [Russian, NewFirmware]);
        var model = stands.Model();
        await Until(() => model.ServiceDown && model.Screen == Screen.Waiting, "service down");
        stands.StartUsbmux();
        await Until(() => model.MultipleDevices && !model.ServiceDown, "several devices");
        await Until(() => model.Device?.Udid == Russian, "the first listed device read");
    }

    [Fact]
    public async Task ReadWaitsForUnlockAndShowsFaults()
    {
        using var stands = new Stands();
        var model = await ReadyModel(stands);
        Assert.Equal("iPhone Ольги", model.Device!.Name);
        Assert.Equal(["25001", "25099"], model.Device.Sims.Select(s => s.Plmn));

        stands.Edit(Russian, p => p["locked"] = true);
        _ = model.Retry();
        await Until(() => model.ReadingMessage.StartsWith("Разблокируйте устройство"), "the unlock message");
        stands.Edit(Russian, p => p["locked"] = false);
        await Until(() => model.Screen == Screen.Ready, "the read after unlock");

        stands.Edit(Russian, p => p["fault"] = "lockdownd не отвечает");
        _ = model.Retry();
        await Until(() => model.Screen == Screen.Error, "the error screen");
        Assert.Contains("lockdownd не отвечает", model.ErrorMessage);
        stands.Edit(Russian, p => p.Remove("fault"));
        model.DismissError();
        await Until(() => model.Screen == Screen.Ready, "the re-read");
    }

    [Fact]
    public async Task ApplyRestoreRecoverAndRefusal()
    {
        using var stands = new Stands();
        var model = await ReadyModel(stands);
        model.SetProfile("kOne", "vodafone_hu");
        Assert.True(model.ApplyEnabled);
        await model.RunApply();
        Assert.Equal("com.apple.Vodafone_hu.bundle", stands.Current(Russian, 0));
        Assert.Equal("Заменено: SIM 1: МТС (RU) → Vodafone HU", model.ResultSummary);
        Assert.StartsWith("Перезагрузите iPhone", model.ResultHint);
        Assert.True(model.ShareOffered);
        Assert.Equal(("apply", true, "SIM 1: Vodafone_hu ✓"), (RunLog.Entries[0].Action, RunLog.Entries[0].Ok, RunLog.Entries[0].Slots));
        Assert.Equal("Vodafone_hu", model.DesiredProfile("kOne"));
        Assert.False(model.HasChanges);

        model.SetProfile("kOne", "");
        await model.RunApply();
        Assert.Equal("com.apple.MTS_ru.bundle", stands.Current(Russian, 0));
        Assert.Equal("SIM 1: штатный профиль ✓", RunLog.Entries[0].Slots);

        await model.RunRecovery();
        Assert.Equal("Каталог восстановлен из копии", model.ResultSummary);
        Assert.Equal("com.apple.Vodafone_hu.bundle", stands.Current(Russian, 0));

        stands.Edit(Russian, p => p["selects"] = false);
        model.SetProfile("kTwo", "O2_Germany");
        await model.RunApply();
        Assert.True(model.ResultIsWarning);
        Assert.StartsWith("iOS не выбрала профиль. Прежние настройки возвращены.", model.ResultSummary);
        Assert.Equal("com.apple.Beeline_ru.bundle", stands.Current(Russian, 1));
        Assert.False(RunLog.Entries[0].Ok);
    }

    [Fact]
    public async Task DiagnosisAndCallWatch()
    {
        using var stands = new Stands();
        var model = await ReadyModel(stands);
        await model.RunDiagnosis("diagnose");
        Assert.Equal(["Устройство", "SIM 1", "SIM 2"], model.DiagBlocks.Select(b => b.Title));
        Assert.Contains(("PLMN", "25099"), model.DiagBlocks[2].Items);
        Assert.Equal("AMR-WB, EVS", model.DiagCodecs);
        Assert.True(model.HasDiagnosis);

        var watch = model.RunDiagnosis("call");
        await Until(() => model.DiagCalls.Count == 2, "both calls");
        Assert.Contains("SIM 1 · Исходящий вызов · VoLTE  [EVS 13.2]", model.DiagCalls[0]);
        model.StopDiagnosis();
        await watch;
        Assert.Equal(("", ""), (model.DiagRunning, model.DiagError));
        model.ClearDiagnosis();
        Assert.False(model.HasDiagnosis);
    }

    [Fact]
    public async Task IpccMovesToVodafoneAndBack()
    {
        using var stands = new Stands(usb: [NewFirmware]);
        // The worker's command lines are logged, so the first apply can be seen to carry its operation id.
        var folder = Directory.CreateTempSubdirectory().FullName;
        var worker = Path.Combine(folder, "ipcc-worker");
        File.WriteAllText(worker, $"#!/bin/sh\necho \"$*\" >> '{folder}/calls'\n" +
            $"exec '{Environment.GetEnvironmentVariable("CARRIERSIM_IPCC")}' \"$@\"\n");
        File.SetUnixFileMode(worker, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
        Environment.SetEnvironmentVariable("CARRIERSIM_IPCC", worker);
        var model = await ReadyModel(stands);
        Assert.True(model.UseIpcc);
        Assert.False(model.ApplyEnabled);
        Assert.Equal(("apply", "Vodafone_hu"), (model.IpccAction, model.DesiredProfile("kOne")));

        foreach (var (next, message) in new[] { ("check", "Дождитесь перезагрузки"), ("return", "Vodafone HU 69.1 выбран") })
        {
            Assert.True(model.IpccActionEnabled);
            await model.RunIpcc();
            Assert.Equal(next, model.IpccAction);
            Assert.Contains(message, model.IpccMessage);
        }
        Assert.Equal("com.apple.Vodafone_hu.bundle", stands.Current(NewFirmware, 0));
        Assert.Contains("--transaction", File.ReadLines(Path.Combine(folder, "calls")).First(l => l.StartsWith("apply")));

        Assert.False(model.IpccActionEnabled);
        model.SetProfile("kOne", "");
        foreach (var message in new[] { "Дождитесь перезагрузки", "Возврат завершён" })
        {
            Assert.True(model.IpccActionEnabled);
            await model.RunIpcc();
            Assert.Contains(message, model.IpccMessage);
        }
        Assert.Equal("com.apple.MegaFon_ru.bundle", stands.Current(NewFirmware, 0));
        Assert.False(model.IpccActive);
    }

    [Fact]
    public async Task TelemetryFeedsConfidenceAndUpdateIsOffered()
    {
        using var stands = new Stands(serverVersion: "99.0.0");
        var model = await ReadyModel(stands);
        await Until(() => model.AvailableUpdate is not null, "the update notice");
        Assert.Equal("99.0.0", model.AvailableUpdate!.Version);

        model.SetProfile("kTwo", "Swisscom_ch");
        await model.RunApply();
        await Until(() => model.Confidence == (1, 0), "the shared outcome");
        await Telemetry.FlushAsync();
        await Telemetry.FlushAsync();
        Assert.Equal((1, 0), await CommunityStats.FetchAsync("iPhone15,2", "18.5", "RS"));
    }
}
