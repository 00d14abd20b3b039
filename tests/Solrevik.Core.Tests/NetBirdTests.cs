namespace Solrevik.Core.Tests;

public class NetBirdTests
{
    static NbStatus Parse(string daemonStatus) =>
        NetBird.ParseStatus(new JsonObject { ["daemonStatus"] = daemonStatus }.ToJsonString());

    [Fact]
    public void ParseStatus_TranslatesTheDaemonStatus()
    {
        // The "/16" prefix length is dropped from the address.
        var s = NetBird.ParseStatus("""
            { "daemonStatus": "Connected", "netbirdIp": "100.64.0.7/16", "fqdn": "iroda.netbird.cloud",
              "peers": { "connected": 2, "total": 5 }, "management": { "url": "https://nb.example:443" } }
            """);
        Assert.Equal(new NbStatus(NbState.Connected, "100.64.0.7", "iroda.netbird.cloud", 2, 5, "https://nb.example:443"), s);
        Assert.Equal("Céges hálózat: kapcsolódva (100.64.0.7)", s.Text);

        // Idle means Off, the three login states all become NeedsLogin, and any other value
        // becomes Error with the raw value as detail.
        Assert.Equal(NbState.Off, Parse("Idle").State);
        Assert.All(new[] { "NeedsLogin", "LoginFailed", "SessionExpired" },
            d => Assert.Equal(NbState.NeedsLogin, Parse(d).State));
        var unknown = Parse("Valami");
        Assert.Equal((NbState.Error, "Valami"), (unknown.State, unknown.Detail));
        Assert.Equal("Céges hálózat: hiba (Valami)", unknown.Text);
    }

    [Fact]
    public void ParseStatus_GivesTheFirstLineOfOutputThatIsNotJson()
    {
        // Output that is not JSON gives its first non-blank line, trimmed, as the error detail.
        var s = NetBird.ParseStatus("\n  daemon not running  \nmásodik sor");
        Assert.Equal((NbState.Error, "daemon not running"), (s.State, s.Detail));
        // Detail is cut to 80 characters plus an ellipsis, so 100 x's give 81 characters.
        Assert.Equal(new string('x', 80) + "…", NetBird.ParseStatus(new string('x', 100)).Detail);
    }

    [Fact]
    public void LoginUrl_PicksTheFirstHttpsWord()
    {
        // Plain http words are skipped even when they come first.
        Assert.Equal("https://login.example/a",
            NetBird.LoginUrl("Please visit http://x.example https://login.example/a https://b.example"));
        Assert.Null(NetBird.LoginUrl("Connected"));
    }

    [Fact]
    public void FindExe_PrefersProgramFilesOverTheAppFolder()
    {
        // Empty folders give null; once both copies exist, the Program Files one wins.
        var programFiles = Directory.CreateTempSubdirectory().FullName;
        var app = Directory.CreateTempSubdirectory().FullName;
        Assert.Null(NetBird.FindExe(programFiles, app));

        var local = Path.Combine(app, "netbird", "netbird.exe");
        Directory.CreateDirectory(Path.GetDirectoryName(local)!);
        File.WriteAllText(local, "");
        Assert.Equal(local, NetBird.FindExe(programFiles, app));

        var installed = Path.Combine(programFiles, "NetBird", "netbird.exe");
        Directory.CreateDirectory(Path.GetDirectoryName(installed)!);
        File.WriteAllText(installed, "");
        Assert.Equal(installed, NetBird.FindExe(programFiles, app));
    }
}
