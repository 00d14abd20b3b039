using System.Diagnostics;
using System.Runtime.InteropServices;
using System.ServiceProcess;
using System.Text.Json.Nodes;
using Solrevik.Core;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

namespace Solrevik;

static class Program
{
    [STAThread]
    static void Main(string[] args)
    {
        if (args.Contains("--service"))
        {
            ServiceBase.Run(new AgentService());
            return;
        }
        // interaktív menet: munkamenetenként egy felület (Local\ mutex);
        // frissítés után ~15 s-ig vár, amíg a régi példány kilép
        using var mine = new Mutex(false, "Local\\SolrevikUI");
        var owned = false;
        try { owned = mine.WaitOne(args.Contains("--after-update") ? 15000 : 0); }
        catch (AbandonedMutexException) { owned = true; }
        if (!owned)
        {
            // már fut egy példány — annak az ablakát hozzuk elő
            try { EventWaitHandle.OpenExisting("Local\\SolrevikShow").Set(); } catch (WaitHandleCannotBeOpenedException) { }
            return;
        }
        using var show = new EventWaitHandle(false, EventResetMode.AutoReset, "Local\\SolrevikShow");
        ApplicationConfiguration.Initialize();
        Application.Run(new TrayContext(args.Contains("--hidden"), show));
    }
}

/// <summary>Belépés: a megadott oldal egy saját ablakban.</summary>
sealed class LoginForm : Form
{
    readonly WebView2 web = new() { Dock = DockStyle.Fill };
    public LoginForm(string url)
    {
        Text = "Sellerix – bejelentkezés a céges hálózatba";
        Icon = TrayContext.AppIcon;
        ClientSize = new(560, 720);
        StartPosition = FormStartPosition.CenterScreen;
        Controls.Add(web);
        Load += async (_, _) =>
        {
            await web.EnsureCoreWebView2Async(await WebEnv.GetAsync());
            web.Source = new Uri(url);
        };
    }
}

/// <summary>Saját ablak a webes felülettel.</summary>
sealed class MainForm : Form
{
    const string Home = "https://app.sellerix.example/";
    readonly WebView2 web = new() { Dock = DockStyle.Fill };
    public bool AllowClose;

    // a WebView előkészítése egyszer fut, akár az ablak megmutatása előtt is
    Task? init;
    bool registering;
    string? machineId;

    public MainForm()
    {
        Text = "Sellerix";
        Icon = TrayContext.AppIcon;
        ClientSize = new(1280, 800);
        StartPosition = FormStartPosition.CenterScreen;
        Controls.Add(web);
    }

    public Task WarmupAsync() { _ = Handle; _ = web.Handle; return init ??= InitAsync(); }
    protected override void OnLoad(EventArgs e) { base.OnLoad(e); WarmupAsync(); }

    async Task InitAsync()
    {
        try { await web.EnsureCoreWebView2Async(await WebEnv.GetAsync()); }
        catch (WebView2RuntimeNotFoundException)
        {
            MessageBox.Show("Hiányzik a Microsoft Edge WebView2 futtatókörnyezet. Telepítsd a Windows Update-ből vagy a microsoft.com-ról, majd indítsd újra a Geomegát.", "Sellerix");
            return;
        }
        var wv = web.CoreWebView2;
        // a külsős linkek a böngészőbe mennek — az appból nem
        wv.NewWindowRequested += (_, e) =>
        {
            if (Links.OpensExternally(e.Uri)) { e.Handled = true; OpenExternal(e.Uri); }
        };
        wv.NavigationStarting += (_, e) =>
        {
            if (Links.OpensExternally(e.Uri)) { e.Cancel = true; OpenExternal(e.Uri); }
        };
        wv.NavigationCompleted += async (_, e) => { if (e.IsSuccess) await TryRegisterAsync(); };
        wv.WebMessageReceived += async (_, e) => await OnMachineMessageAsync(e.Source, e.WebMessageAsJson);
        web.Source = new Uri(Home);
    }

    protected override void OnFormClosing(FormClosingEventArgs e)
    {
        // ✕ = bezárás csak elrejti; a program a tálcán él tovább
        if (!AllowClose && e.CloseReason == CloseReason.UserClosing)
        {
            e.Cancel = true;
            Hide();
            return;
        }
        base.OnFormClosing(e);
    }

    /// Ha a gép még nincs regisztrálva, a betöltött oldalon elindítja a regisztrálást
    public async Task TryRegisterAsync()
    {
        if (registering || web.CoreWebView2 == null || !web.Source.AbsoluteUri.StartsWith(Home, StringComparison.Ordinal)) return;
        try
        {
            var who = await Pipe.AskAsync(new JsonObject { ["cmd"] = "machine" }, 1500, Pipe.Name);
            // a szolgáltatás válaszából: regisztrált-e, és melyik gépként
            if (who["registered"]?.GetValue<bool>() == true || who["machineId"]?.GetValue<string>() is not { } mid) return;
            machineId = mid;
            registering = true;
            await web.CoreWebView2.ExecuteScriptAsync(Machine.RegisterScript(
                mid, Environment.MachineName, RuntimeInformation.OSDescription, Application.ProductVersion.Split('+')[0]));
        }
        catch (Exception) { registering = false; /* nincs fent a szolgáltatás */ }
    }

    /// Üzenet a weboldaltól: a benne kapott tokent továbbküldi a szolgáltatásnak regisztrálásra.
    async Task OnMachineMessageAsync(string source, string json)
    {
        if (!source.StartsWith(Home, StringComparison.Ordinal)) return;
        registering = false;
        if (machineId is not { } mid || Machine.TokenFromMessage(json, mid) is not { } token) return;
        try { await Pipe.AskAsync(new JsonObject { ["cmd"] = "register", ["token"] = token }, 3000, Pipe.Name); }
        catch (Exception) { /* a szolgáltatás nincs fent */ }
    }

    static void OpenExternal(string uri)
    {
        Process.Start(new ProcessStartInfo(uri) { UseShellExecute = true });
    }
}

/// <summary>A NetBird parancssori kliensének hívása.</summary>
static class NetBirdClient
{
    static string? Exe => NetBird.FindExe(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), AppContext.BaseDirectory);

    public static async Task<NbStatus> StatusAsync()
    {
        var exe = Exe;
        if (exe == null) return new NbStatus(NbState.Missing);
        try
        {
            var (_, output) = await RunAsync(exe, "status --json", TimeSpan.FromSeconds(8));
            return NetBird.ParseStatus(output);
        }
        catch (Exception e) { return new NbStatus(NbState.Error, Detail: e.Message); }
    }

    public static async Task DownAsync()
    {
        if (Exe is { } exe) await RunAsync(exe, "down", TimeSpan.FromSeconds(30));
    }

    /// Bejelentkezés: `up` a management-URL-lel, böngésző nélkül (--no-browser). A login-URL-t a kimenetből
    /// olvasva adja tovább. Legfeljebb 5 percig vár. Visszaadott érték: csatlakozott-e.
    public static async Task<bool> UpAsync(Action<string> login, CancellationToken cancel)
    {
        var exe = Exe;
        if (exe == null) return false;
        using var p = Start(exe, "up --management-url https://netbird.sellerix.example:443 --no-browser");
        var connected = false;
        var reading = Task.Run(async () =>
        {
            while (await p.StandardOutput.ReadLineAsync() is { } line)
            {
                if (NetBird.LoginUrl(line) is { } url) login(url);
                if (line.Trim() is "Connected" or "Already connected") connected = true;
            }
        });
        if (!await WaitAsync(p, TimeSpan.FromMinutes(5), cancel))
        {
            try { p.Kill(); } catch (InvalidOperationException) { }
            await p.WaitForExitAsync();
        }
        await reading;
        return connected || (!cancel.IsCancellationRequested && p.ExitCode == 0);
    }

    static Process Start(string exe, string args) => Process.Start(new ProcessStartInfo(exe, args)
    {
        UseShellExecute = false, CreateNoWindow = true,
        RedirectStandardOutput = true, RedirectStandardError = true
    })!;

    static async Task<(int code, string output)> RunAsync(string exe, string args, TimeSpan timeout)
    {
        using var p = Start(exe, args);
        // a kimenetet a várás előtt kezdjük olvasni — a teli pipe-puffer különben blokkolja a folyamatot
        var output = p.StandardOutput.ReadToEndAsync();
        var error = p.StandardError.ReadToEndAsync();
        if (!await WaitAsync(p, timeout))
        {
            try { p.Kill(); } catch (InvalidOperationException) { }
            throw new System.TimeoutException("a NetBird nem válaszolt");
        }
        var text = await output;
        return (p.ExitCode, text.Length > 0 ? text : await error);
    }

    static async Task<bool> WaitAsync(Process p, TimeSpan timeout, CancellationToken cancel = default)
    {
        using var cts = CancellationTokenSource.CreateLinkedTokenSource(cancel);
        cts.CancelAfter(timeout);
        try { await p.WaitForExitAsync(cts.Token); return true; }
        catch (OperationCanceledException) { return false; }
    }
}
