using System.Text.Json;

namespace Solrevik.Core.Tests;

public class MachineTests
{
    const string Id = "gep-0001-abcd";

    /// <summary>
    /// Wraps a body in the message envelope; kind defaults to "solrevik-machine", the only kind
    /// whose token is accepted.
    /// </summary>
    static string Message(int status, string body, string kind = "solrevik-machine") =>
        new JsonObject { ["kind"] = kind, ["status"] = status, ["body"] = body }.ToJsonString();

    [Fact]
    public void TokenFromMessage_TakesTheTokenOnlyOfASuccessfulRegistrationOfThisMachine()
    {
        var body = new JsonObject { ["id"] = Id, ["token"] = "tok" }.ToJsonString();
        // A token needs status 200, the machine kind and a matching id; text that is not JSON
        // gives null rather than an exception.
        Assert.Equal("tok", Machine.TokenFromMessage(Message(200, body), Id));
        Assert.Null(Machine.TokenFromMessage(Message(200, body), "mas-gep-0002"));
        Assert.Null(Machine.TokenFromMessage(Message(403, body), Id));
        Assert.Null(Machine.TokenFromMessage(Message(200, body, "pair"), Id));
        Assert.Null(Machine.TokenFromMessage("nem json", Id));
    }

    [Fact]
    public void ValidId_Takes8To64LettersDigitsOrDashes()
    {
        // A GUID string is 36 hex digits and dashes, inside the 8–64 range; "abc-123" is 7
        // characters, one too short.
        Assert.True(Machine.ValidId(Guid.NewGuid().ToString()));
        Assert.True(Machine.ValidId(new string('a', 64)));
        Assert.False(Machine.ValidId("abc-123"));
        Assert.False(Machine.ValidId(new string('a', 65)));
        Assert.False(Machine.ValidId("gep_0001_abcd"));
        Assert.False(Machine.ValidId(null));
    }

    [Fact]
    public void RegisterScript_PostsTheMachineAsSolrevikMachine()
    {
        var js = Machine.RegisterScript(Id, "IRODA-PC", "Windows 11", "1.4.0");
        Assert.Contains("kind: 'solrevik-machine'", js);
        Assert.Contains("/api/machines/register", js);
        // "body: \"" is 7 characters, so +6 lands on the opening quote and the slice is a quoted
        // JSON string literal, decoded before the inner JSON is parsed.
        var start = js.IndexOf("body: \"", StringComparison.Ordinal) + 6;
        var body = JsonNode.Parse(JsonSerializer.Deserialize<string>(js[start..(js.IndexOf("\" })", start) + 1)])!)!;
        Assert.Equal(new JsonObject { ["machineId"] = Id, ["name"] = "IRODA-PC", ["os"] = "Windows 11", ["appVersion"] = "1.4.0" }
            .ToJsonString(), body.ToJsonString());
    }

    [Fact]
    public void Report_CarriesTheNetBirdState()
    {
        var nb = Machine.Report("IRODA-PC", "Windows 11", "1.4.0",
            new NbStatus(NbState.Connected, "100.64.0.7", "iroda.netbird.cloud"))["netbird"]!;
        Assert.Equal("Connected", (string?)nb["state"]);
        Assert.Equal("100.64.0.7", (string?)nb["ip"]);
        Assert.Equal("iroda.netbird.cloud", (string?)nb["fqdn"]);
    }
}
