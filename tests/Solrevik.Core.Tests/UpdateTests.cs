using System.Net;
using System.Security.Cryptography;

namespace Solrevik.Core.Tests;

public class UpdateTests
{
    const string Sha = "0123456789abcdef0123456789abcdef0123456789abcdef0123456789abcdef";

    static string Manifest(string version, string url = "https://app.sellerix.example/Setup.exe", string sha = Sha) =>
        new JsonObject { ["version"] = version, ["url"] = url, ["sha256"] = sha, ["notes"] = "javítások" }.ToJsonString();

    [Fact]
    public void Newer_TakesOnlyANewerVersionFromSellerixWithAFullChecksum()
    {
        var current = new Version(1, 4, 0);
        // An uppercase checksum is accepted and stored lowercase.
        var u = Update.Newer(Manifest("1.5", sha: Sha.ToUpperInvariant()), current);
        Assert.Equal(new Version(1, 5), u?.Version);
        Assert.Equal("javítások", u?.Notes);
        Assert.Equal(Sha, u?.Sha256);

        Assert.Null(Update.Newer(Manifest("1.4"), current));
        // 1.4.0 against 1.4 counts as equal, not newer, although System.Version orders 1.4 below
        // 1.4.0.
        Assert.Null(Update.Newer(Manifest("1.4.0"), new Version(1, 4)));
        Assert.Null(Update.Newer(Manifest("1.3.9"), current));
        Assert.Null(Update.Newer(Manifest("1.5.0", url: "http://app.sellerix.example/Setup.exe"), current));
        Assert.Null(Update.Newer(Manifest("1.5.0", url: "https://evil.example/Setup.exe"), current));
        // An empty or non-hex checksum rejects the whole update.
        Assert.Null(Update.Newer(Manifest("1.5.0", sha: ""), current));
        Assert.Null(Update.Newer(Manifest("1.5.0", sha: Sha.Replace('a', 'x')), current));
        Assert.Null(Update.Newer("{ nem json", current));
    }

    /// <summary>
    /// Answers every request with the same body.
    /// </summary>
    sealed class Serve(byte[] body) : HttpMessageHandler
    {
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct) =>
            Task.FromResult(new HttpResponseMessage(HttpStatusCode.OK) { Content = new ByteArrayContent(body) });
    }

    [Fact]
    public async Task DownloadAsync_KeepsOnlyAVerifiedInstaller()
    {
        var body = "telepítő"u8.ToArray();
        var dir = Directory.CreateTempSubdirectory().FullName;
        // An older installer in the folder is removed once a verified download is kept.
        File.WriteAllText(Path.Combine(dir, "Sellerix-Setup-1.4.0.exe"), "régi");
        using var http = new HttpClient(new Serve(body));
        var url = new Uri("https://app.sellerix.example/Setup.exe");

        var file = await Update.DownloadAsync(http, new UpdateInfo(new Version(1, 5, 0), url,
            Convert.ToHexStringLower(SHA256.HashData(body)), ""), dir);
        Assert.Equal(Path.Combine(dir, "Sellerix-Setup-1.5.0.exe"), file);
        Assert.Equal(body, File.ReadAllBytes(file));
        Assert.Single(Directory.GetFiles(dir));

        // On a checksum mismatch the folder ends empty, so neither the bad download nor the
        // earlier 1.5.0 installer is kept.
        await Assert.ThrowsAsync<InvalidDataException>(() =>
            Update.DownloadAsync(http, new UpdateInfo(new Version(1, 6, 0), url, Sha, ""), dir));
        Assert.Empty(Directory.GetFiles(dir));
    }
}
