using System.Diagnostics;
using System.IO.Pipes;
using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.ServiceProcess;
using System.Text.Json;
using System.Text.Json.Nodes;
using Solrevik.Core;

namespace Solrevik;

/// <summary>Háttérszolgáltatás: folyamatosan fut, a géptulajdonos nem lát semmit.
/// Helyi IPC-n (LocalSystem, ugyanazon a gépen) beszél a felhasználói GUI-val,
/// és hatóránként ellenőrzi, hogy van-e új verzió – azt csendben letelepíti.</summary>
sealed class AgentService : ServiceBase
{
    readonly CancellationTokenSource stop = new();
    readonly SemaphoreSlim updating = new(1, 1);
    readonly HttpClient http = new() { Timeout = TimeSpan.FromMinutes(15) };
    string version = "0.0.0";
    Task? run, updates, reports, commands;

    public AgentService()
    {
        ServiceName = "SolrevikAgent";
    }

    protected override void OnStart(string[] args)
    {
        version = Application.ProductVersion.Split('+')[0];
        http.DefaultRequestHeaders.UserAgent.ParseAdd("SolrevikWindows/" + version);
        Log("indul " + version);
        machine = LoadMachine();
        var handlers = new Dictionary<string, Func<JsonObject, Task<JsonObject>>>
        {
            ["machine"] = _ => Task.FromResult(new JsonObject
            {
                ["machineId"] = machine.MachineId, ["registered"] = machine.Token != null,
            }),
            ["register"] = req =>
            {
                var token = (string?)req["token"];
                if (string.IsNullOrWhiteSpace(token) || token.Length > 200)
                    throw new InvalidOperationException("Hibás token");
                machine = machine with { Token = token };
                SaveMachine(machine);
                Log("gép regisztrálva a hubban");
                if (reportNow.CurrentCount == 0) reportNow.Release(); // azonnal felküldünk
                return Task.FromResult(new JsonObject { ["ok"] = true });
            },
            ["peers"] = async _ => await HubAsync(HttpMethod.Get, "/api/machines/peers"),
            ["connect"] = async req => await HubAsync(HttpMethod.Post, "/api/machines/connect",
                new JsonObject { ["target"] = (string?)req["target"], ["pin"] = (string?)req["pin"] }),
        };
        run = Pipe.ServeAsync(CreatePipe, new AgentCore(version, CheckUpdateAsync, handlers).HandleAsync, stop.Token);
        updates = UpdateLoopAsync(stop.Token);
        reports = ReportLoopAsync(stop.Token);
        commands = CommandLoopAsync(stop.Token);
    }

    protected override void OnStop()
    {
        stop.Cancel();
        try { Task.WaitAll([run ?? Task.CompletedTask, updates ?? Task.CompletedTask,
            reports ?? Task.CompletedTask, commands ?? Task.CompletedTask], 5000); }
        catch (AggregateException) { }
        Log("leáll");
    }
    static readonly string LogFile =
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Sellerix", "agent.log");

    static readonly string UpdateDir = Path.Combine(AppContext.BaseDirectory, "update");

    async Task UpdateLoopAsync(CancellationToken ct)
    {
        try
        {
            await Task.Delay(TimeSpan.FromMinutes(1), ct); // bootnál ne mindjárt
            while (true)
            {
                await CheckUpdateAsync();
                await Task.Delay(TimeSpan.FromHours(6), ct);
            }
        }
        catch (OperationCanceledException) { }
    }

    /// <summary>Kézzel is elindítható (Frissítés-gomb); az eredményt állapotként adja vissza.</summary>
    async Task<JsonObject> CheckUpdateAsync()
    {
        if (!await updating.WaitAsync(0)) // már fut egy ellenőrzés/telepítés
            return new JsonObject { ["state"] = "folyamatban", ["version"] = version };
        var handedOff = false;
        try
        {
            var json = await http.GetStringAsync("https://app.sellerix.example/windows.json", stop.Token);
            var u = Update.Newer(json, Version.Parse(version));
            if (u == null)
                return new JsonObject { ["state"] = "naprakesz", ["version"] = version };
            Log($"új verzió: {u.Version}");
            handedOff = true;
            _ = Task.Run(async () =>
            {
                try
                {
                    var setup = await Update.DownloadAsync(http, u, UpdateDir, stop.Token);
                    Log("telepítés: " + setup);
                    Process.Start(new ProcessStartInfo(setup, "/S") { UseShellExecute = false });
                }
                catch (Exception e) { Log("frissítési hiba: " + e.Message); }
                finally { updating.Release(); }
            });
            return new JsonObject { ["state"] = "telepites", ["version"] = version, ["latest"] = u.Version.ToString() };
        }
        catch (Exception e)
        {
            Log("frissítés-ellenőrzési hiba: " + e.Message);
            return new JsonObject { ["state"] = "hiba", ["version"] = version, ["error"] = e.Message };
        }
        finally
        {
            if (!handedOff) updating.Release();
        }
    }

    // ===== hub-kapcsolat: saját machine.json (SYSTEM olvassa), gép-token, jelentkezés =====

    readonly SemaphoreSlim reportNow = new(0, 1);
    MachineState machine = new(Guid.NewGuid().ToString(), null);

    async Task ReportLoopAsync(CancellationToken ct)
    {
        try
        {
            await Task.Delay(TimeSpan.FromSeconds(30), ct); // várjon be a hálózat
            while (true)
            {
                var token = machine.Token;
                if (token != null)
                {
                    try
                    {
                        var host = Environment.MachineName;
                        var os = System.Runtime.InteropServices.RuntimeInformation.OSDescription;
                        var nb = await NetBirdClient.StatusAsync();
                        var body = Machine.Report(host, os, version, nb);
                        using var req = new HttpRequestMessage(HttpMethod.Post, "https://app.sellerix.example/api/machines/report")
                            { Content = JsonContent.Create(body) };
                        req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
                        req.Headers.Add("X-Hub", "1");
                        using var r = await http.SendAsync(req, ct);
                        if (r.StatusCode == HttpStatusCode.Unauthorized) // a hub visszavonta → újra-regisztráció
                        {
                            machine = machine with { Token = null };
                            SaveMachine(machine);
                            Log("a hub visszavonta a gép-tokent");
                        }
                        else if (!r.IsSuccessStatusCode) Log($"jelentés: HTTP {(int)r.StatusCode}");
                    }
                    catch (Exception e) when (e is not OperationCanceledException)
                    {
                        Log("jelentés hiba: " + e.Message);
                    }
                }
                await reportNow.WaitAsync(Machine.ReportEvery, ct); // periodikus, vagy kézi kérésre azonnal
            }
        }
        catch (OperationCanceledException) { }
    }

    async Task<JsonObject> HubAsync(HttpMethod method, string path, JsonObject? body = null)
    {
        var token = machine.Token ?? throw new InvalidOperationException("A gép még nincs regisztrálva – nyisd meg a Geomegát és lépj be.");
        using var req = new HttpRequestMessage(method, "https://app.sellerix.example" + path)
            { Content = body == null ? null : JsonContent.Create(body) };
        req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
        req.Headers.Add("X-Hub", "1");
        using var r = await http.SendAsync(req, stop.Token);
        var json = JsonNode.Parse(await r.Content.ReadAsStringAsync(stop.Token)) as JsonObject ?? [];
        if (!r.IsSuccessStatusCode)
            throw new InvalidOperationException((string?)json["error"] ?? $"HTTP {(int)r.StatusCode}");
        return json;
    }

    async Task CommandLoopAsync(CancellationToken ct)
    {
        try
        {
            await Task.Delay(TimeSpan.FromSeconds(20), ct);
            await EnsureSunshineAsync();
            while (true)
            {
                if (machine.Token == null) { await Task.Delay(TimeSpan.FromSeconds(30), ct); continue; }
                try
                {
                    var r = await HubAsync(HttpMethod.Get, "/api/machines/wait?ms=25000");
                    foreach (var c in (r["commands"] as JsonArray ?? []).OfType<JsonObject>())
                        if (Remote.PairCommand(c) is { } pair)
                            await SunshinePinAsync(pair.Pin, pair.Name);
                }
                catch (Exception e) when (e is not OperationCanceledException)
                {
                    Log("parancsok: " + e.Message);
                    await Task.Delay(TimeSpan.FromSeconds(30), ct);
                }
            }
        }
        catch (OperationCanceledException) { }
    }

    static readonly string StateDir =
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Sellerix", "state");
    static readonly string StateFile = Path.Combine(StateDir, "machine.json");
    static readonly string SunshineDir =
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "Sunshine");
    static readonly string SunshineFile = Path.Combine(StateDir, "sunshine.json");
    readonly HttpClient sunshine = new(new HttpClientHandler
    {
        // a Sunshine saját önaláírt tanúsítványa – csak helyi hívásra fogadjuk
        ServerCertificateCustomValidationCallback = (m, _, _, _) => m.RequestUri?.Host == "localhost",
    }) { Timeout = TimeSpan.FromSeconds(15) };

    record MachineState(string MachineId, string? Token);

    /// <summary>A hub PIN-párosításának továbbítása a helyi Sunshine-ba. A jelszót a védett
    /// állapotkönyvtár sunshine.json fájljából vesszük.</summary>
    async Task SunshinePinAsync(string pin, string name)
    {
        try
        {
            var password = JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(SunshineFile))!["password"];
            using var req = new HttpRequestMessage(HttpMethod.Post, Remote.SunshineApi + "/api/pin");
            req.Content = JsonContent.Create(new { pin, name });
            req.Headers.Authorization = new AuthenticationHeaderValue("Basic", Remote.BasicAuth(password));
            using var r = await sunshine.SendAsync(req, stop.Token);
            Log($"párosítás „{name}”: Sunshine HTTP {(int)r.StatusCode}");
        }
        catch (Exception e) when (e is not OperationCanceledException)
        {
            Log("párosítás hiba: " + e.Message);
        }
    }

    /// <summary>A helyi Sunshine beállítása: szolgáltatás automatikus indítása, konfiguráció és
    /// saját jelszó, ha ezek még nincsenek meg.</summary>
    async Task EnsureSunshineAsync()
    {
        var exe = Path.Combine(SunshineDir, "sunshine.exe");
        var conf = Path.Combine(SunshineDir, "config", "sunshine.conf");
        if (!File.Exists(exe)) return;
        try
        {
            await RunAsync("sc.exe", "config SunshineService start= auto");
            await RunAsync("sc.exe", "start SunshineService");
            var current = File.Exists(conf) ? File.ReadAllText(conf) : "";
            if (File.Exists(SunshineFile) && Remote.HasSettings(current)) return;
            var wanted = Remote.ApplySettings(current);
            var pw = Remote.NewPassword();
            await RunAsync(exe, $"--creds {Remote.SunshineUser} {pw}", SunshineDir);
            Directory.CreateDirectory(Path.GetDirectoryName(conf)!);
            File.WriteAllText(conf, wanted);
            SaveMachine(machine); // a védett állapotkönyvtár létrehozása
            File.WriteAllText(SunshineFile, JsonSerializer.Serialize(new Dictionary<string, string> { ["password"] = pw }));
            await RunAsync("sc.exe", "stop SunshineService");
            await Task.Delay(3000);
            await RunAsync("sc.exe", "start SunshineService");
            Log("Sunshine beállítva");
        }
        catch (Exception e)
        {
            Log("Sunshine-beállítás hiba: " + e.Message);
        }
    }

    static async Task RunAsync(string exe, string args, string? cwd = null)
    {
        using var p = Process.Start(new ProcessStartInfo(exe, args) { UseShellExecute = false, CreateNoWindow = true, WorkingDirectory = cwd ?? "" })!;
        using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(60));
        await p.WaitForExitAsync(cts.Token);
    }

    static MachineState LoadMachine()
    {
        try
        {
            var m = JsonSerializer.Deserialize<MachineState>(File.ReadAllText(StateFile));
            if (m != null && Machine.ValidId(m.MachineId)) return m;
        }
        catch (Exception e) when (e is IOException or System.Text.Json.JsonException or UnauthorizedAccessException) { }
        var fresh = new MachineState(Guid.NewGuid().ToString(), null);
        SaveMachine(fresh);
        return fresh;
    }

    static void SaveMachine(MachineState m)
    {
        // csak SYSTEM és a helyi Administrators férhet az állapotkönyvtárhoz
        var sec = new System.Security.AccessControl.DirectorySecurity();
        sec.SetAccessRuleProtection(true, false);
        foreach (var identity in new[]
            { System.Security.Principal.WellKnownSidType.LocalSystemSid,
              System.Security.Principal.WellKnownSidType.BuiltinAdministratorsSid })
            sec.AddAccessRule(new System.Security.AccessControl.FileSystemAccessRule(
                new System.Security.Principal.SecurityIdentifier(identity, null),
                System.Security.AccessControl.FileSystemRights.FullControl,
                System.Security.AccessControl.InheritanceFlags.ContainerInherit |
                System.Security.AccessControl.InheritanceFlags.ObjectInherit,
                System.Security.AccessControl.PropagationFlags.None,
                System.Security.AccessControl.AccessControlType.Allow));
        var dir = new DirectoryInfo(StateDir);
        if (!dir.Exists) dir.Create(sec); else dir.SetAccessControl(sec);
        File.WriteAllText(StateFile, JsonSerializer.Serialize(m));
    }

    /// <summary>SYSTEM teljes joggal, a hitelesített felhasználók olvasásra és írásra érik el a pipe-ot.</summary>
    static NamedPipeServerStream CreatePipe()
    {
        var sec = new System.IO.Pipes.PipeSecurity();
        sec.AddAccessRule(new System.IO.Pipes.PipeAccessRule(
            new System.Security.Principal.SecurityIdentifier(
                System.Security.Principal.WellKnownSidType.LocalSystemSid, null),
            System.IO.Pipes.PipeAccessRights.FullControl,
            System.Security.AccessControl.AccessControlType.Allow));
        sec.AddAccessRule(new System.IO.Pipes.PipeAccessRule(
            new System.Security.Principal.SecurityIdentifier(
                System.Security.Principal.WellKnownSidType.AuthenticatedUserSid, null),
            System.IO.Pipes.PipeAccessRights.ReadWrite,
            System.Security.AccessControl.AccessControlType.Allow));
        return NamedPipeServerStreamAcl.Create(Pipe.Name,
            PipeDirection.InOut, NamedPipeServerStream.MaxAllowedServerInstances, PipeTransmissionMode.Byte, PipeOptions.Asynchronous, 0, 0, sec);
    }

    static void Log(string msg)
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(LogFile)!);
            if (File.Exists(LogFile) && new FileInfo(LogFile).Length > 1_000_000) File.Delete(LogFile);
            File.AppendAllText(LogFile, $"{DateTimeOffset.Now:o} {msg}{Environment.NewLine}");
        }
        catch (IOException) { }
    }
}
