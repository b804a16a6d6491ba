using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Text.Json.Nodes;

namespace CarrierSIM.Tests;

/// <summary>
/// The stand-ins of stubs/ for one test: a copy of phones.json, a fresh data folder, the engine and
/// IPCC worker set, usbmuxd and the server started on request, and the models to stop afterwards.
/// </summary>
sealed class Stands : IDisposable
{
    public const string Russian = "00008120-001A2B3C4D5E801E", NewFirmware = "00008140-000C1D2E3F4A501E";
    static readonly string Stubs = Path.Combine(FindRoot(AppContext.BaseDirectory), "stubs");
    readonly string phonesFile;
    readonly List<Process> running = [];
    readonly List<AppModel> models = [];

    public Stands(bool usbmux = true, string? serverVersion = null, params string[] usb)
    {
        var dir = Directory.CreateTempSubdirectory("carriersim").FullName;
        phonesFile = Path.Combine(dir, "phones.json");
        File.Copy(Path.Combine(Stubs, "phones.json"), phonesFile);
        Environment.SetEnvironmentVariable("CARRIERSIM_PHONES", phonesFile);
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", dir);
        Environment.SetEnvironmentVariable("CARRIERSIM_ENGINE", Path.Combine(Stubs, "carrier-engine"));
        Environment.SetEnvironmentVariable("CARRIERSIM_IPCC", Path.Combine(Stubs, "ipcc-worker"));
        Environment.SetEnvironmentVariable("CARRIERSIM_SERVER", null);
        var phones = Phones();
        foreach (var (udid, phone) in phones) phone!["connection"] = usb.DefaultIfEmpty(Russian).Contains(udid) ? "USB" : "Network";
        Write(phones);
        if (usbmux) StartUsbmux();
        if (serverVersion is not null)
        {
            var free = new TcpListener(IPAddress.Loopback, 0);
            free.Start();
            var port = ((IPEndPoint)free.LocalEndpoint).Port;
            free.Stop();
            Start("server", port.ToString(), serverVersion);
            WaitForPort(port);
            Environment.SetEnvironmentVariable("CARRIERSIM_SERVER", $"http://127.0.0.1:{port}");
        }
    }

    static string FindRoot(string dir) =>
        File.Exists(Path.Combine(dir, "CarrierSIM.slnx")) ? dir : FindRoot(Path.GetDirectoryName(dir)!);

    public void StartUsbmux()
    {
        Start("usbmuxd");
        WaitForPort(27015);
    }

    void Start(string stub, params string[] args)
    {
        var psi = new ProcessStartInfo(Path.Combine(Stubs, stub)) { UseShellExecute = false };
        foreach (var a in args) psi.ArgumentList.Add(a);
        running.Add(Process.Start(psi)!);
    }

    static void WaitForPort(int port)
    {
        for (var deadline = DateTime.UtcNow.AddSeconds(10); ; Thread.Sleep(50))
        {
            try { using var probe = new TcpClient("127.0.0.1", port); return; }
            catch (SocketException) when (DateTime.UtcNow < deadline) { }
        }
    }

    /// <summary>A started model, stopped when the test ends.</summary>
    public AppModel Model()
    {
        var model = new AppModel();
        models.Add(model);
        model.Start();
        return model;
    }

    public JsonObject Phones() => JsonNode.Parse(File.ReadAllText(phonesFile))!.AsObject();

    public string Current(string udid, int sim) => (string)Phones()[udid]!["sims"]![sim]!["current"]!;

    /// <summary>Changes one phone as the user or the phone would; written whole, as the stand-ins write.</summary>
    public void Edit(string udid, Action<JsonObject> change)
    {
        var phones = Phones();
        change(phones[udid]!.AsObject());
        Write(phones);
    }

    void Write(JsonObject phones)
    {
        File.WriteAllText(phonesFile + ".edit", phones.ToJsonString());
        File.Move(phonesFile + ".edit", phonesFile, overwrite: true);
    }

    public static async Task Until(Func<bool> condition, string what)
    {
        for (var deadline = DateTime.UtcNow.AddSeconds(20); !condition(); await Task.Delay(50))
            Assert.True(DateTime.UtcNow < deadline, "timed out waiting for: " + what);
    }

    public void Dispose()
    {
        foreach (var model in models) model.Stop();
        foreach (var process in running)
        {
            process.Kill();
            process.WaitForExit();
        }
    }
}
