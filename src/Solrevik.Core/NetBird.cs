/*
 * Reports the NetBird client's state by finding the CLI executable, turning the JSON from its
 * status command into an NbStatus record, and picking a login link out of a line of text output.
 * NbStatus holds the mapped state plus the address, FQDN, peer counts, management URL and a detail
 * string, and its Text property builds a Hungarian status line from them. ParseStatus does not
 * throw: output that cannot be parsed becomes an Error state whose detail is the first non-empty
 * line.
 */
using System.Text.Json.Nodes;

namespace Solrevik.Core;

/// <summary>A NetBird-hálózat állapota, ahogy a <c>netbird status</c> jelenti.</summary>
public sealed record NbStatus(
    NbState State, string Ip = "", string Fqdn = "", int PeersOnline = 0, int Peers = 0,
    string Management = "", string Detail = "")
{
    /// <summary>
    /// Error, and any state without its own arm, falls through to the last arm, which shows Detail.
    /// </summary>
    public string Text => State switch
    {
        NbState.Connected => $"Céges hálózat: kapcsolódva ({Ip})",
        NbState.Connecting => "Céges hálózat: kapcsolódás…",
        NbState.Off => "Céges hálózat: kikapcsolva",
        NbState.NeedsLogin => "Céges hálózat: bejelentkezés szükséges",
        NbState.Missing => "Céges hálózat: a NetBird nincs telepítve",
        _ => $"Céges hálózat: hiba ({Detail})"
    };
}

public static class NetBird
{
    /// <summary>A céges NetBird management-szerver címe.</summary>
    public const string ManagementUrl = "https://netbird.hub.example:443";

    /// <summary>A CLI helye: a Program Files alatti telepítés, különben a program melletti példány.</summary>
    public static string? FindExe(string programFiles, string installDir) =>
        new[] { Path.Combine(programFiles, "NetBird", "netbird.exe"),
                Path.Combine(installDir, "netbird", "netbird.exe") }
            .FirstOrDefault(File.Exists);

    /// <summary>A `netbird status --json` fordítása.</summary>
    public static NbStatus ParseStatus(string output)
    {
        try
        {
            var root = JsonNode.Parse(output)!.AsObject();
            // "Idle" counts as Off, and three login-related values collapse into NeedsLogin. A
            // missing or unknown daemonStatus gives Error.
            NbState state = (string?)root["daemonStatus"] switch
            {
                "Connected" => NbState.Connected,
                "Connecting" => NbState.Connecting,
                "Idle" => NbState.Off,
                "NeedsLogin" or "LoginFailed" or "SessionExpired" => NbState.NeedsLogin,
                _ => NbState.Error
            };
            return new NbStatus(state, ((string?)root["netbirdIp"] ?? "").Split('/')[0],
                (string?)root["fqdn"] ?? "", (int?)root["peers"]?["connected"] ?? 0,
                (int?)root["peers"]?["total"] ?? 0, (string?)root["management"]?["url"] ?? "",
                state == NbState.Error ? (string?)root["daemonStatus"] ?? "" : "");
        }
        catch (Exception)
        {
            // Any parse or cast failure, such as non-JSON text or a root that is not an object,
            // lands here. Empty output gives "nincs válasz".
            var line = output.Split('\n', StringSplitOptions.RemoveEmptyEntries |
                                         StringSplitOptions.TrimEntries).FirstOrDefault() ?? "nincs válasz";
            // A line longer than 80 characters is cut to 80 and followed by an ellipsis.
            return new NbStatus(NbState.Error, Detail: line.Length > 80 ? line[..80] + "…" : line);
        }
    }

    /// <summary>Az első https:// kezdetű szó a kimenet egy sorából (a belépőlink).</summary>
    public static string? LoginUrl(string line) =>
        line.Split(' ', StringSplitOptions.RemoveEmptyEntries)
            .FirstOrDefault(w => w.StartsWith("https://", StringComparison.Ordinal));
}
