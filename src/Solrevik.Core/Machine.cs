using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace Solrevik.Core;

/// <summary>A gép a Hubon: azonosító-ellenőrzés, állapotjelentés és regisztráció a belépett
/// böngészőmunkamenetből.</summary>
public static partial class Machine
{
    public const string Hub = "https://app.hub.example";

    public static readonly TimeSpan ReportEvery = TimeSpan.FromMinutes(5);

    [GeneratedRegex("^[A-Za-z0-9-]{8,64}$")]
    private static partial Regex IdRe();

    /// <summary>A kliens saját azonosítója: 8–64 betű, számjegy vagy kötőjel.</summary>
    public static bool ValidId(string? id) => id != null && IdRe().IsMatch(id);

    /// <summary>Az agent állapotjelentése a Hubnak.</summary>
    public static JsonObject Report(string name, string os, string version, NbStatus nb) => new()
    {
        ["name"] = name,
        ["os"] = os,
        ["appVersion"] = version,
        ["netbird"] = new JsonObject
        {
            ["state"] = nb.State.ToString(),
            ["ip"] = nb.Ip,
            ["fqdn"] = nb.Fqdn
        }
    };

    /// <summary>A WebView2-ben, a belépett Hub-oldalon futó JS: a /register hívás eredményét
    /// (státusz és törzs) "solrevik-machine" üzenetként küldi vissza.</summary>
    public static string RegisterScript(string machineId, string name, string os, string version)
    {
        var body = new JsonObject
        {
            ["machineId"] = machineId, ["name"] = name, ["os"] = os, ["appVersion"] = version
        }.ToJsonString();
        // The body JSON is serialized a second time so that it enters the script as a quoted,
        // escaped JS string. The relative URL means the call only works on the Hub page's own
        // origin. A network failure is reported as status 0 with the error text.
        return "(async () => { const post = (m) => window.chrome.webview.postMessage(" +
               "Object.assign({ kind: 'solrevik-machine' }, m)); try { const r = await fetch(" +
               "'/api/machines/register', { method: 'POST', headers: { 'Content-Type': " +
               "'application/json', 'X-Hub': '1' }, body: " +
               JsonSerializer.Serialize(body) + " }); post({ status: r.status, body: await r.text() }); } " +
               "catch (e) { post({ status: 0, body: String(e) }); } })();";
    }

    /// <summary>A /register eredményéből kiolvassa a gép tokenjét, ha a válasz sikeres és
    /// ugyanerre a gépazonosítóra szól; minden más esetben <c>null</c>.</summary>
    public static string? TokenFromMessage(string json, string machineId)
    {
        // Malformed JSON, a missing body or a non-object body ends in the catch and returns null
        // rather than throwing.
        try
        {
            var msg = JsonNode.Parse(json)!.AsObject();
            // Only the script's own message with HTTP 200 counts. Any other kind or status yields
            // null.
            if ((string?)msg["kind"] != "solrevik-machine" || (int?)msg["status"] != 200) return null;
            var dev = JsonNode.Parse((string)msg["body"]!)!.AsObject();
            // The token is accepted only if the reply names this machineId, so a reply for another
            // machine is ignored.
            return (string?)dev["id"] == machineId ? (string?)dev["token"] : null;
        }
        catch (Exception) { return null; }
    }
}
