using System.Security.Cryptography;
using System.Text.Json.Nodes;

namespace Solrevik.Core;

public static class Update
{
    public const string ManifestUrl = "https://app.sellerix.eu/windows.json";

    /// <summary>
    /// Parses a manifest. Null if the JSON is malformed, the version is no
    /// newer than <paramref name="current"/>, or either the download URL or
    /// the hash are anything other than Solrevik over HTTPS / a 64-hex digest
    /// — the hash comes from the same channel as the URL, so it only earns
    /// its keep if it can't be set to the empty string.
    /// </summary>
    public static UpdateInfo? Newer(string json, Version current)
    {
        try
        {
            var o = JsonNode.Parse(json)!.AsObject();
            var version = Version.Parse((string)o["version"]!);
            var url = new Uri((string)o["url"]!);
            var sha = ((string)o["sha256"]!).ToLowerInvariant();
            if (!Links.IsSolrevik(url) || sha.Length != 64 ||
                !sha.All(Uri.IsHexDigit))
                return null;
            return Full(version) > Full(current)
                ? new UpdateInfo(version, url, sha, (string?)o["notes"] ?? "")
                : null;
        }
        catch (Exception) { return null; }
    }

    // <c>Version.Build/Revision</c> are -1 when unset, which would make 1.4 compare
    // *older* than 1.4.0. Missing components count as 0.
    static Version Full(Version v) =>
        new(v.Major, v.Minor, Math.Max(0, v.Build), Math.Max(0, v.Revision));

    /// <summary>
    /// Downloads the installer into <paramref name="dir"/> and verifies the
    /// SHA-256 before anything runs it. Throws on a checksum mismatch and
    /// removes whatever was written.
    /// </summary>
    public static async Task<string> DownloadAsync(HttpClient http, UpdateInfo u,
        string dir, CancellationToken ct = default)
    {
        Directory.CreateDirectory(dir);
        // Previous installers are dead weight by the time anything here runs
        // — the version gate means a re-download only ever brings a *newer*
        // one. Failures just leave the file behind; never worth aborting the
        // update over, hence the swallow.
        foreach (var old in Directory.GetFiles(dir))
            try { File.Delete(old); } catch (IOException) { } catch (UnauthorizedAccessException) { }
        var file = Path.Combine(dir, $"Sellerix-Setup-{u.Version}.exe");
        var part = file + ".part";
        await using (var src = await http.GetStreamAsync(u.Url, ct))
        await using (var dst = File.Create(part))
            await src.CopyToAsync(dst, ct);
        string sha;
        await using (var fs = File.OpenRead(part))
        {
            sha = Convert.ToHexStringLower(await SHA256.HashDataAsync(fs, ct));
        }
        if (sha != u.Sha256)
        {
            File.Delete(part);
            throw new InvalidDataException("Hibás ellenőrzőösszeg: " + sha);
        }
        File.Move(part, file, true);
        return file;
    }
}
