/*
 * Runs the app as a tray icon with a context menu, and shows the main form only on request: from
 * the menu, a left click, or the named event set by another process. Each time the menu opens it
 * asks the background service for its status and peer list, and NetBirdClient for the company
 * network state. A one-minute timer restarts the app when the service reports a newer version,
 * then refreshes the network state and the form's registration. The fields nb, nbBusy and
 * connecting are shared between the menu handlers, the timer and the async tasks, and keep the
 * toggle and peer items consistent while work is in progress.
 */
using System.Diagnostics;
using System.Text.Json.Nodes;
using Solrevik.Core;

namespace Solrevik;

/// <summary>A Sellerix alkalmazás: egyetlen folyamat menürendszerrel – nem ablak-központú. Az
/// ablak csak akkor látszik, ha felhívják, minden más háttérben, a tálcáról vezérelhető.</summary>
internal sealed class TrayContext : ApplicationContext
{
    /// <summary>
    /// Loaded once from the embedded resource and exposed statically, so other windows can reuse
    /// the same icon.
    /// </summary>
    public static Icon AppIcon { get; } = new(typeof(TrayContext).Assembly.GetManifestResourceStream("solrevik.ico")!);

    /// <summary>
    /// ProductVersion may carry a "+suffix"; only the part before it is parsed, so "1.4.2+abc"
    /// becomes 1.4.2, which the timer compares against the service's version.
    /// </summary>
    static readonly Version Own = Version.Parse(Application.ProductVersion.Split('+')[0]);

    readonly NotifyIcon icon;
    readonly MainForm form;
    readonly System.Windows.Forms.Timer watch;

    readonly ToolStripMenuItem nbItem, nbToggle;
    /// <summary>
    /// Starting in Error means the first real status cannot trigger the re-login balloon, which
    /// needs a previous Connected or Connecting state.
    /// </summary>
    NbStatus nb = new(NbState.Error);
    /// <summary>
    /// True while ToggleNetBirdAsync runs, so a status refresh arriving in between does not
    /// re-enable the toggle.
    /// </summary>
    bool nbBusy;

    readonly ToolStripMenuItem remoteItem;
    /// <summary>
    /// Blocks a second ConnectAsync and disables peer items built while a connection is in
    /// progress.
    /// </summary>
    bool connecting;

    public TrayContext(bool hidden, EventWaitHandle show)
    {
        form = new MainForm();

        nbItem = new ToolStripMenuItem("Céges hálózat: …") { Enabled = false };
        nbToggle = new ToolStripMenuItem("Bekapcsolás");
        remoteItem = new ToolStripMenuItem("Irodai gépem");
        var agentItem = new ToolStripMenuItem($"Sellerix {Own.ToString(3)}") { Enabled = false };
        var menu = new ContextMenuStrip();
        menu.Items.Add("Sellerix megnyitása", null, (_, _) => ShowMain());
        menu.Items.Add(new ToolStripSeparator());
        menu.Items.Add(nbItem);
        menu.Items.Add(nbToggle);
        menu.Items.Add(new ToolStripSeparator());
        menu.Items.Add(remoteItem);
        menu.Items.Add(new ToolStripSeparator());
        menu.Items.Add(agentItem);
        menu.Items.Add("Frissítés keresése", null, async (_, _) => await CheckUpdateAsync());
        menu.Items.Add(new ToolStripSeparator());
        menu.Items.Add("Kilépés", null, (_, _) => Exit());
        // The handler returns at its first await, so the menu is already visible while these three
        // items update in turn.
        menu.Opening += async (_, _) =>
        {
            agentItem.Text = $"Sellerix {Own.ToString(3)} · {await AgentStatusAsync()}";
            ShowNetBird(await NetBirdClient.StatusAsync());
            await FillPeersAsync();                            // a saját gépek: online → csatlakozás
        };
        nbToggle.Click += async (_, _) => await ToggleNetBirdAsync();

        icon = new NotifyIcon { Icon = AppIcon, Text = "Sellerix", ContextMenuStrip = menu, Visible = true };
        icon.MouseClick += (_, e) => { if (e.Button == MouseButtons.Left) ShowMain(); };

        // Más folyamatból is felhívható.
        var ui = SynchronizationContext.Current!;
        // The wait callback runs on a thread-pool thread, so ShowMain is posted to the captured UI
        // context; the registration is not one-shot, so every signal shows the window again.
        ThreadPool.RegisterWaitForSingleObject(show, (_, _) => ui.Post(_ => ShowMain(), null), null, Timeout.Infinite, executeOnlyOnce: false);

        // Percenként: ha a háttérszolgáltatás újabb verziójú, az app újraindul az új verzióval.
        watch = new System.Windows.Forms.Timer { Interval = 60000 };
        // A null version (service not answering) does not compare greater than Own, so a missing
        // service never triggers a restart.
        watch.Tick += async (_, _) =>
        {
            if (await AgentVersionAsync() > Own) { RestartForUpdate(); return; }
            ShowNetBird(await NetBirdClient.StatusAsync());   // a rendszersorban is jelezzen, ha leesik
            await form.TryRegisterAsync();
        };
        watch.Start();

        // When started hidden, the form still warms up in the background so it is ready when first
        // shown.
        if (!hidden)
            ShowMain();
        else                                                   // indításkor az oldaltöltődés is a háttérben
            ui.Post(async _ => await form.WarmupAsync(), null);  // történjen, hogy hívásra azonnal készen legyen

        // A céges hálózat állapota induláskor.
        ui.Post(async _ => ShowNetBird(await NetBirdClient.StatusAsync()), null);
    }

    /// <summary>
    /// The old nb is checked before it is overwritten, so the balloon fires only on a transition
    /// into NeedsLogin.
    /// </summary>
    void ShowNetBird(NbStatus s)
    {
        // Ha eddig be volt kapcsolva, és most be kell jelentkezni: ütközzön szemet.
        if (s.State == NbState.NeedsLogin && nb.State is NbState.Connected or NbState.Connecting)
            icon.ShowBalloonTip(10000, "Sellerix", "Jelentkezz be újra a céges hálózatba: tálca → Bejelentkezés.", ToolTipIcon.Warning);

        nb = s;
        nbItem.Text = s.Text;
        icon.Text = s.State == NbState.Connected ? "Sellerix – céges hálózat: kapcsolódva" : "Sellerix";

        nbToggle.Text = s.State switch
        {
            NbState.Connected or NbState.Connecting => "Kikapcsolás",
            NbState.NeedsLogin => "Bejelentkezés…",
            _ => "Bekapcsolás",
        };
        // Stays disabled while a toggle is in progress, and whenever the client is reported as
        // missing.
        nbToggle.Enabled = !nbBusy && s.State != NbState.Missing;
    }

    async Task ToggleNetBirdAsync()
    {
        nbBusy = true;
        nbToggle.Enabled = false;
        LoginForm? login = null;
        // Cancelled when the login window closes, which ends the wait inside UpAsync.
        using var cancel = new CancellationTokenSource();
        try
        {
            if (nb.State is NbState.Connected or NbState.Connecting)
            {
                await NetBirdClient.DownAsync();
                return;
            }
            // Itt jelentkezik be a gép, ablakban – nem konzol fut.
            var ui = SynchronizationContext.Current!;
            // The URL callback may arrive off the UI thread, so the login form is created via
            // Post; a failure balloon is skipped when the user closed the window.
            if (!await NetBirdClient.UpAsync(url => ui.Post(_ =>
                {
                    login = new LoginForm(url);
                    login.FormClosed += (_, _) => cancel.Cancel();   // bezáródott az ablak: a várakozás is álljon le
                    login.Show();
                }, null), cancel.Token) && !cancel.IsCancellationRequested)
                icon.ShowBalloonTip(8000, "Sellerix", "Nem sikerült csatlakozni a céges hálózathoz.", ToolTipIcon.Warning);
        }
        catch (Exception e) { icon.ShowBalloonTip(8000, "Sellerix", "NetBird-hiba: " + e.Message, ToolTipIcon.Error); }
        finally
        {
            // Closes a still-open login window, clears the busy flag, then refreshes the status,
            // which re-enables the toggle.
            if (login is { IsDisposed: false }) login.Close();
            nbBusy = false;
            ShowNetBird(await NetBirdClient.StatusAsync());
        }
    }

    /// <summary>A saját gépek listája a háttérszolgáltatástól, online jelzővel; az elérhetőkre
    /// kattintva Moonlighttal csatlakozik a céges hálózaton.</summary>
    async Task FillPeersAsync()
    {
        // Rebuilt from scratch on every menu open.
        remoteItem.DropDownItems.Clear();
        try
        {
            var peers = Remote.ParsePeers(await Pipe.AskAsync(new JsonObject { ["cmd"] = "peers" }));
            foreach (var p in peers)
            {
                // Clickable only if the peer is online, has a non-empty IP and no connection is
                // running.
                var item = new ToolStripMenuItem(p.Online ? p.Name : $"{p.Name} (nem elérhető)") { Enabled = p.Online && p.Ip.Length > 0 && !connecting };
                item.Click += async (_, _) => await ConnectAsync(p);
                remoteItem.DropDownItems.Add(item);
            }
            // An empty list gets a disabled placeholder, so the submenu is never empty.
            if (peers.Count == 0)
                remoteItem.DropDownItems.Add(new ToolStripMenuItem("Nincs másik géped a Geomegában") { Enabled = false });
        }
        catch (Exception e)
        {
            // Any failure, whether in the request or in parsing, becomes a single disabled item
            // showing the message.
            remoteItem.DropDownItems.Add(new ToolStripMenuItem("Nem elérhető: " + e.Message) { Enabled = false });
        }
    }

    async Task ConnectAsync(Peer peer)
    {
        if (connecting) return;
        connecting = true;
        try
        {
            // Relies on the last status stored by ShowNetBird, not on a fresh query.
            if (nb.State != NbState.Connected)
            {
                icon.ShowBalloonTip(8000, "Sellerix", "Előbb kapcsold be a céges hálózatot.", ToolTipIcon.Warning);
                return;
            }
            var moonlight = Path.Combine(AppContext.BaseDirectory, "moonlight", "Moonlight.exe");
            if (!File.Exists(moonlight))
            {
                icon.ShowBalloonTip(8000, "Sellerix", "A távoli asztal kliense (Moonlight) nincs telepítve.", ToolTipIcon.Error);
                return;
            }

            icon.ShowBalloonTip(5000, "Sellerix", $"Csatlakozás: {peer.Name}…", ToolTipIcon.Info);
            // The same PIN goes to the service in the connect request and to the local pairing
            // run, so both sides expect it; the service gets 15 seconds to answer.
            var pin = Remote.NewPin();
            var res = await Pipe.AskAsync(new JsonObject { ["cmd"] = "connect", ["target"] = peer.Id, ["pin"] = pin }, timeoutMs: 15000);
            // An error field becomes an exception, which the catch below turns into a balloon.
            if (res["error"] is { } err) throw new InvalidOperationException((string)err!);
            // Falls back to the IP from the peer list when the response has none.
            var ip = (string?)res["ip"] ?? peer.Ip;

            // Párosítás a Moonlighttal az előre megadott PIN-nel, legfeljebb 90 másodpercig.
            using var pair = Process.Start(new ProcessStartInfo(moonlight, Remote.PairArgs(ip, pin)) { UseShellExecute = false, CreateNoWindow = true })!;
            // If pairing does not exit within 90 seconds, the process is killed and a
            // TimeoutException reports it through the same balloon.
            using (var to = new CancellationTokenSource(TimeSpan.FromSeconds(90)))
            {
                try { await pair.WaitForExitAsync(to.Token); }
                catch (OperationCanceledException) { pair.Kill(); throw new TimeoutException("a párosítás nem fejeződött be"); }
            }

            // The stream is started at the primary screen's resolution and is not awaited.
            var b = Screen.PrimaryScreen!.Bounds;
            Process.Start(new ProcessStartInfo(moonlight, Remote.StreamArgs(ip, b.Width, b.Height)) { UseShellExecute = false });
        }
        catch (Exception e)
        {
            icon.ShowBalloonTip(10000, "Sellerix", "Nem sikerült csatlakozni: " + e.Message, ToolTipIcon.Error);
        }
        finally { connecting = false; }
    }

    /// <summary>
    /// Restores a minimized window before activating it, since Activate alone would leave it
    /// minimized.
    /// </summary>
    void ShowMain()
    {
        form.Show();
        if (form.WindowState == FormWindowState.Minimized) form.WindowState = FormWindowState.Normal;
        form.Activate();
    }

    /// <summary>
    /// The timer is stopped first so no tick runs during shutdown; AllowClose is set before Close,
    /// and ExitThread ends the tray's message loop.
    /// </summary>
    void Exit()
    {
        watch.Stop();
        icon.Visible = false;
        form.AllowClose = true;
        form.Close();
        ExitThread();
    }

    /// <summary>A háttérszolgáltatás újabb verziójú: elindítja a telepített Solrevik.exe-t,
    /// majd kilép.</summary>
    void RestartForUpdate()
    {
        watch.Stop();
        // Passes --hidden when the form is not visible, so the restarted app keeps the same
        // visibility.
        var args = form.Visible ? "--after-update" : "--after-update --hidden";
        Process.Start(new ProcessStartInfo(Path.Combine(AppContext.BaseDirectory, "Solrevik.exe"), args)
        {
            UseShellExecute = false
        });
        // Exits only after the new instance has been started.
        Exit();
    }

    async Task CheckUpdateAsync()
    {
        string text;
        try
        {
            var res = await Pipe.AskAsync(new JsonObject { ["cmd"] = "update-check" }, timeoutMs: 30000);
            // Any unknown or missing state falls through to the error text.
            text = (string?)res["state"] switch
            {
                "naprakesz" => $"A Sellerix naprakész ({res["version"]}).",
                "telepites" => $"Új verzió: {res["latest"]} – letöltés és telepítés a háttérben, utána a Sellerix magától újraindul.",
                "folyamatban" => "A frissítés már folyamatban van.",
                _ => $"Nem sikerült ellenőrizni: {res["error"]}",
            };
        }
        catch { text = "A háttérszolgáltatás nem fut – a frissítéshez telepítsd újra a Geomegát."; }
        // Any outcome, including an unreachable service, ends in one information balloon.
        icon.ShowBalloonTip(8000, "Sellerix frissítés", text, ToolTipIcon.Info);
    }

    /// <summary>A háttérszolgáltatás verziója, vagy null, ha nem fut.</summary>
    static async Task<Version?> AgentVersionAsync()
    {
        // Rövid időkorlát, hogy a tálca ne akadjon meg – a következő ütemben újra próbálkozik.
        try { return Version.Parse((string)(await Pipe.AskAsync(new JsonObject { ["cmd"] = "status" }, timeoutMs: 800))["version"]!); }
        catch { return null; }
    }

    /// <summary>
    /// A null version, meaning no answer within the short timeout, is reported as the service not
    /// running.
    /// </summary>
    static async Task<string> AgentStatusAsync()
        => await AgentVersionAsync() is { } v ? $"háttérszolgáltatás fut ({v.ToString(3)})" : "háttérszolgáltatás nem fut";
}
