using System.Text;

namespace Solrevik.Core.Tests;

public class RemoteTests
{
    [Fact]
    public void ApplySettings_WritesOnlyItsOwnKeys()
    {
        // Mixed line endings and a blank line: the result uses CRLF, drops the blank line, keeps
        // port untouched, overwrites system_tray and appends the missing key.
        var conf = "port = 47989\r\n\r\nsystem_tray = enabled\n";
        Assert.False(Remote.HasSettings(conf));
        var applied = Remote.ApplySettings(conf);
        Assert.Equal("port = 47989\r\nsystem_tray = disabled\r\norigin_web_ui_allowed = pc\r\n", applied);
        Assert.True(Remote.HasSettings(applied));
    }

    [Fact]
    public void PairCommand_TakesAPairWithA4DigitPin()
    {
        // The name defaults to "Sellerix" and is cut to 60 characters; the pin must be exactly
        // four digits and the kind "pair".
        Assert.Equal(("1234", "Laptop"), Remote.PairCommand(new JsonObject { ["kind"] = "pair", ["pin"] = "1234", ["name"] = "Laptop" }));
        Assert.Equal(("1234", "Sellerix"), Remote.PairCommand(new JsonObject { ["kind"] = "pair", ["pin"] = "1234" }));
        Assert.Equal(new string('n', 60), Remote.PairCommand(new JsonObject { ["kind"] = "pair", ["pin"] = "1234", ["name"] = new string('n', 70) })?.Name);
        Assert.Null(Remote.PairCommand(new JsonObject { ["kind"] = "unpair", ["pin"] = "1234" }));
        Assert.Null(Remote.PairCommand(new JsonObject { ["kind"] = "pair", ["pin"] = "12a4" }));
        Assert.Null(Remote.PairCommand(new JsonObject { ["kind"] = "pair", ["pin"] = "12345" }));
        Assert.Matches("^[0-9]{4}$", Remote.NewPin());
    }

    [Fact]
    public void ParsePeers_DropsMachinesWithoutIdAndSortsByName()
    {
        var peers = Remote.ParsePeers(JsonNode.Parse("""
            { "machines": [ { "id": "b", "name": "Otthon", "ip": "100.64.0.2", "online": true },
                            { "name": "Névtelen" },
                            { "id": "a", "name": "Iroda" } ] }
            """)!.AsObject());
        // A missing ip becomes "" and a missing online false; Iroda sorts before Otthon although
        // listed later.
        Assert.Equal([new Peer("a", "Iroda", "", false), new Peer("b", "Otthon", "100.64.0.2", true)], peers);
    }

    /// <summary>
    /// The user name is fixed; the password is UTF-8 encoded so accented characters survive.
    /// </summary>
    [Fact]
    public void BasicAuth_IsTheSunshineUserAndPassword() =>
        Assert.Equal("solrevik:jelszó", Encoding.UTF8.GetString(Convert.FromBase64String(Remote.BasicAuth("jelszó"))));
}
