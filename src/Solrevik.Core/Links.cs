namespace Solrevik.Core;

/// <summary>Where a link or popup goes: the Solrevik's own domains stay in the window, other
/// web links and mailto/tel links open externally.</summary>
public static class Links
{
    /// <summary>
    /// Only https counts as own. The leading dot admits real subdomains only. Plain http to the
    /// same host opens externally; relative or unparsable URIs never do.
    /// </summary>
    public static bool IsSolrevik(Uri u) =>
        u.Scheme == Uri.UriSchemeHttps &&
        (u.Host.Equals("app.sellerix.example", StringComparison.OrdinalIgnoreCase) ||
         u.Host.EndsWith(".app.sellerix.example", StringComparison.OrdinalIgnoreCase));

    /// <summary>Igaz, ha a hivatkozást a rendszer nyitja meg: nem Solrevik-oldalra mutató
    /// http(s)-cím, vagy mailto:/tel: hivatkozás.</summary>
    public static bool OpensExternally(string uri)
        => Uri.TryCreate(uri, UriKind.Absolute, out var u) &&
           ((u.Scheme is "http" or "https" && !IsSolrevik(u)) || u.Scheme is "mailto" or "tel");
}
