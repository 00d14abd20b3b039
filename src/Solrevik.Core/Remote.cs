using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;

namespace Solrevik.Core;

/// <summary>Egy gép a Hub listájából.</summary>
public sealed record Peer(string Id, string Name, string Ip, bool Online);

/// <summary>Távelérés gépek között (Sunshine streamelő ↔ Moonlight kliens): a Sunshine beállításai,
/// a párosítás és a streamelés parancssori paraméterei.</summary>
public static class Remote
{
    /// <summary>A Sunshine helyi REST-API-ja és felhasználója.</summary>
    public const string SunshineApi = "https://localhost:47990";
    public const string SunshineUser = "solrevik";

    /// <summary>A szolgáltatás által beállítandó Sunshine-opciók: tálca-ikon nélkül, a webes
    /// felület csak erről a gépről érhető el.</summary>
    public static readonly IReadOnlyDictionary<string, string> SunshineSettings = new Dictionary<string, string>
    {
        ["system_tray"] = "disabled",
        ["origin_web_ui_allowed"] = "pc",
    };

    /// <summary>A szolgáltatás csak a saját kulcsait írja bele, minden mást érintetlenül hagy (az üres sorokat elhagyja).</summary>
    public static string ApplySettings(string conf)
    {
        var lines = conf.Replace("\r\n", "\n").Split('\n').Where(l => l.Trim().Length > 0).ToList();
        foreach (var (key, value) in SunshineSettings)
        {
            var i = lines.FindIndex(l => l.Split('=', 2)[0].Trim() == key);
            if (i < 0) lines.Add($"{key} = {value}"); else lines[i] = $"{key} = {value}";
        }
        return string.Join("\r\n", lines) + "\r\n";
    }

    /// <summary>Minden SunshineSettings-kulcs szerepel-e pontosan az elvárt értékkel.</summary>
    public static bool HasSettings(string conf)
    {
        var lines = conf.Replace("\r\n", "\n").Split('\n');
        foreach (var (key, value) in SunshineSettings)
            if (!lines.Any(l => l.Split('=', 2) is [var k, var v] && k.Trim() == key && v.Trim() == value))
                return false;
        return true;
    }

    public static string NewPassword() =>
        Convert.ToBase64String(RandomNumberGenerator.GetBytes(24)).Replace('+', 'x').Replace('/', 'y').TrimEnd('=');

    /// <summary>A párosítási PIN: véletlen, pontosan 4 számjegy.</summary>
    public static string NewPin() => RandomNumberGenerator.GetInt32(1000, 10000).ToString();

    /// <summary>A Basic-auth-érték a Sunshine felhasználójával.</summary>
    public static string BasicAuth(string password) =>
        Convert.ToBase64String(Encoding.UTF8.GetBytes(SunshineUser + ":" + password));

    /// <summary>A Hub géplistája: azonosító nélküliek kihagyva, név szerint rendezve.</summary>
    public static IReadOnlyList<Peer> ParsePeers(JsonObject r)
    {
        var machines = r["machines"] as JsonArray ?? [];
        return machines.OfType<JsonObject>()
            .Select(m => new Peer((string?)m["id"] ?? "", (string?)m["name"] ?? "",
                (string?)m["ip"] ?? "", (bool?)m["online"] ?? false))
            .Where(p => p.Id.Length > 0)
            .OrderBy(p => p.Name)
            .ToList();
    }

    /// <summary>A Moonlight párosítási parancsának paraméterei.</summary>
    public static string PairArgs(string ip, string pin) => $"pair {ip} --pin {pin}";

    /// <summary>A Moonlight streamelési paraméterei a megadott felbontással.</summary>
    public static string StreamArgs(string ip, int width, int height) =>
        $"stream {ip} Desktop --resolution {width}x{height} --display-mode borderless " +
        "--absolute-mouse --game-optimization --keep-awake --capture-system-keys fullscreen";

    /// <summary>A Hub párosítási parancsa: pontosan 4 számjegyű PIN és legfeljebb 60 karakteres név;
    /// más parancsra vagy hibás PIN-re <c>null</c>.</summary>
    public static (string Pin, string Name)? PairCommand(JsonObject c)
    {
        if ((string?)c["kind"] != "pair") return null;
        if ((string?)c["pin"] is not { Length: 4 } pin || !pin.All(char.IsAsciiDigit)) return null;
        var name = (string?)c["name"] ?? "Sellerix";
        return (pin, name.Length > 60 ? name[..60] : name);
    }
}
