using System.Text.Json.Nodes;

namespace Solrevik.Core;

/// <summary>A helyi szolgáltatás alapműveletei: a verzió lekérdezése, a frissítés ellenőrzése
/// és további parancsok továbbítása a megadott kezelőknek.</summary>
public sealed class AgentCore
{
    readonly string version;
    readonly Func<Task<JsonObject>>? updateCheck;
    readonly IReadOnlyDictionary<string, Func<JsonObject, Task<JsonObject>>>? handlers;
    /// <summary>
    /// Fixed at construction; "status" reports it in round-trip format.
    /// </summary>
    readonly DateTimeOffset started = DateTimeOffset.UtcNow;

    /// <summary>
    /// Both are optional. Without checkUpdate, "update-check" is looked up in extra and otherwise
    /// rejected. A request without "cmd" is always rejected.
    /// </summary>
    public AgentCore(string version, Func<Task<JsonObject>>? checkUpdate = null,
        IReadOnlyDictionary<string, Func<JsonObject, Task<JsonObject>>>? extra = null)
    {
        this.version = version;
        updateCheck = checkUpdate;
        handlers = extra;
    }

    /// <summary>Answers "status" and "update-check"; any other command goes to the extra
    /// handlers, and an unknown one throws.</summary>
    public Task<JsonObject> HandleAsync(JsonObject request) => ((string?)request["cmd"]) switch
    {
        "status" => Task.FromResult(new JsonObject { ["ok"] = true, ["version"] = version, ["started"] = started.ToString("o") }),
        "update-check" when updateCheck is not null => updateCheck(),
        var c when c is not null && handlers is not null && handlers.TryGetValue(c, out var handler) => handler(request),
        var c => throw new InvalidOperationException($"Ismeretlen parancs: {c}"),
    };
}
