namespace Solrevik.Core;

/// <summary>Egy frissítés: verzió, letöltési cím, SHA-256 összeg és megjegyzés.</summary>
public sealed record UpdateInfo(Version Version, Uri Url, string Sha256, string Notes);
