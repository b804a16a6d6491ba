using System.Text.Json;
using CarrierSIM.Core;

namespace CarrierSIM.Tests;

public class CoreTests
{
    static Sim Sim1(string plmn, string bundle) => new("kOne", plmn, $"com.apple.{bundle}.bundle");
    static Sim Sim2(string plmn, string bundle) => new("kTwo", plmn, $"com.apple.{bundle}.bundle");
    static Device Phone(string product, string ios, params Sim[] sims) =>
        new("00008030-001A2B3C4D5E802E", product, "", ios, "", "RS/A", false, sims);
    static JsonElement Ev(string json) => JsonDocument.Parse(json).RootElement.Clone();

    [Fact]
    public void PlannerRestoresAllAtOnceOrPerSimAndAppliesAllOnlyToRussianPairs()
    {
        var swapped = Phone("iPhone15,2", "18.5", Sim1("25001", "Vodafone_hu"), Sim2("25099", "Vodafone_hu"));
        var restoreAll = Planner.Plan(swapped, new Dictionary<string, string>());
        Assert.Equal(["--udid", swapped.Udid, "--restore"], Assert.Single(restoreAll).Args);
        var restoreOne = Planner.Plan(swapped, new Dictionary<string, string> { ["kTwo"] = "Vodafone_hu" });
        Assert.Equal(["--udid", swapped.Udid, "--restore", "--sims", "1"], Assert.Single(restoreOne).Args);

        var stock = Phone("iPhone15,2", "18.5", Sim1("25001", "MTS_ru"), Sim2("25099", "Beeline_ru"));
        var both = new Dictionary<string, string> { ["kOne"] = "O2_Germany", ["kTwo"] = "O2_Germany" };
        Assert.Equal("all", Assert.Single(Planner.Plan(stock, both)).Args[^1]);
        var mixed = Phone("iPhone15,2", "18.5", Sim1("25001", "MTS_ru"), Sim2("26207", "O2_Germany"));
        var perSim = Planner.Plan(mixed, new Dictionary<string, string> { ["kOne"] = "Swisscom_ch", ["kTwo"] = "Swisscom_ch" });
        Assert.Equal(["1", "2"], perSim.Select(s => s.Args[^1]));
        Assert.Empty(Planner.Plan(stock, new Dictionary<string, string>()));
    }

    [Fact]
    public void SupportLevelsFollowDeviceAndFirmware()
    {
        var ru = Sim1("25001", "MTS_ru");
        Assert.Equal(PatchAnalysis.Support.Supported, PatchAnalysis.SupportFor(Phone("iPhone15,2", "18.5", ru)).Item1);
        Assert.Equal(PatchAnalysis.Support.Unverified, PatchAnalysis.SupportFor(Phone("iPhone13,2", "18.5", ru)).Item1);
        Assert.Equal(PatchAnalysis.Support.NotNeeded, PatchAnalysis.SupportFor(Phone("iPhone12,1", "18.5", ru)).Item1);
        Assert.Equal(PatchAnalysis.Support.NotNeeded, PatchAnalysis.SupportFor(Phone("iPad12,2", "18.5", ru)).Item1);
        Assert.Equal(PatchAnalysis.Support.Supported, PatchAnalysis.SupportFor(Phone("iPad14,2", "18.5", ru)).Item1);
        Assert.Equal(PatchAnalysis.Support.Unverified, PatchAnalysis.SupportFor(Phone("iPad13,19", "18.5", ru)).Item1);
        var (level, message) = PatchAnalysis.SupportFor(Phone("iPhone15,2", "16.7", ru));
        Assert.Equal(PatchAnalysis.Support.Unsupported, level);
        Assert.Contains("16.7", message);
    }

    [Fact]
    public void CapabilitiesNarrowByDeviceAndBundle()
    {
        var ru = Sim1("25001", "MTS_ru");
        var full = PatchAnalysis.CapabilityFor(ru, Phone("iPhone15,2", "18.5", ru));
        Assert.True(full.VoWiFi && full.FiveG && full.Evs);
        Assert.Contains("n7", full.NrBands);
        var no5G = PatchAnalysis.CapabilityFor(ru, Phone("iPhone12,1", "18.5", ru));
        Assert.Equal(Capabilities.None, no5G);
        var pad = PatchAnalysis.CapabilityFor(ru, Phone("iPad14,2", "18.5", ru));
        Assert.False(pad.VoWiFi || pad.Evs);
        Assert.True(pad.FiveG);
        var ua = PatchAnalysis.CapabilityFor(ru, Phone("iPhone15,2", "18.5", ru), "MTS_ua");
        Assert.True(ua.VoWiFi && ua.Evs);
        Assert.False(ua.FiveG);
        Assert.Empty(ua.NrBands);
        Assert.Equal(Capabilities.None, PatchAnalysis.CapabilityFor(ru, Phone("iPhone15,2", "18.5", ru), ""));
    }

    [Fact]
    public void CurrentProfileAgainstTheShippedCatalog()
    {
        Assert.Equal("", Profiles.Current(Sim1("25001", "MTS_ru")));
        Assert.Equal("Vodafone_hu", Profiles.Current(Sim1("25001", "Vodafone_hu")));
        Assert.Equal("MTS_ua", Profiles.Current(Sim1("25701", "MTS_ua")));
        Assert.Equal("Beeline_ru", Profiles.Current(Sim1("25001", "Beeline_ru")));
        Assert.Equal("", Profiles.Current(Sim1("25001", "Unknown_xx")));
        Assert.Equal(["Vodafone_hu", "Vodafone_ro", "Swisscom_ch"], BundleCatalog.Search(" ", true).Select(b => b.Name));
        Assert.Equal("MTS_ru", Assert.Single(BundleCatalog.Search("25001", false)).Name);
    }

    [Fact]
    public void EngineErrorTexts()
    {
        var crash = new EngineResult { Code = unchecked((int)0xC0000005), Events = [Ev("""{"event":"stage","name":"write"}""")] };
        Assert.StartsWith("Движок завершился аварийно (0xC0000005)", crash.Error);
        Assert.StartsWith("engine/native-C0000005;stage=write;native=unknown;", crash.FailureReason);

        var refused = new EngineResult { Code = 1, Events = [Ev("""{"event":"result","ok":false,"error":"Пакет не найден"}""")] };
        Assert.Equal("Пакет не найден", refused.Error);

        var stderr = new EngineResult { Code = 1, Stderr = "Traceback\nRuntimeError: lost 00008030-001A2B3C4D5E802E\n" };
        Assert.Equal("RuntimeError: lost <udid>", stderr.Error);

        var silent = new EngineResult { Code = 1, ProcessExitCode = 1 };
        Assert.Equal("Движок завершился с кодом 1. Итог операции не подтверждён; сохраните копии и журнал.", silent.Error);
        Assert.Equal("engine/result-missing;exit=1;stage=before-stage;rec=unknown;frames=0;cause=unknown", silent.FailureReason);
    }

    [Fact]
    public void FirmwareRangeComparesNumerically()
    {
        Assert.False(FirmwareCompatibility.IsUnsupported(Phone("iPhone15,2", "17.0")));
        Assert.False(FirmwareCompatibility.IsUnsupported(Phone("iPhone15,2", "26.1.1")));
        Assert.True(FirmwareCompatibility.IsUnsupported(Phone("iPhone15,2", "16.7.10")));
        Assert.True(FirmwareCompatibility.IsUnsupported(Phone("iPhone15,2", "26.2")));
        Assert.True(FirmwareCompatibility.IsUnsupported(Phone("iPhone15,2", "26.10")));
        Assert.True(FirmwareCompatibility.IsUnsupported(Phone("iPhone15,2", "")));
    }

    [Fact]
    public void AppendCappedDropsOldestWholeLines()
    {
        var path = Path.GetTempFileName();
        foreach (var line in new[] { "aaaa", "bbbb", "cccc" }) AppData.AppendCapped(path, line, 12);
        Assert.Equal("bbbb\ncccc\n", File.ReadAllText(path));
        AppData.AppendCapped(path, "a line longer than the cap", 12);
        Assert.Equal("a line longer than the cap\n", File.ReadAllText(path));
        File.Delete(path);
    }

    [Fact]
    public void FailureReasonIsOneMaskedLine()
    {
        Assert.Equal("", Telemetry.FailureReason(null));
        Assert.Equal("device <udid> and <udid> gone",
            Telemetry.FailureReason("device 00008030-001A2B3C4D5E802E\r\n and 0123456789abcdef0123456789abcdef01234567 gone"));
        Assert.Equal(300, Telemetry.FailureReason(new string('x', 500)).Length);
    }
}
