using Microsoft.Web.WebView2.Core;

namespace Solrevik;

/// <summary>Egy közös WebView2-környezet a Solrevik egészére: egyszer jön létre, és minden
/// ablak ugyanezt a környezetet kapja.</summary>
internal static class WebEnv
{
    static readonly string Data = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Sellerix", "WebView2");
    static Task<CoreWebView2Environment>? env;

    /// <summary>
    /// The task is cached, so later callers share one creation, and a failed creation stays cached
    /// too.
    /// </summary>
    public static Task<CoreWebView2Environment> GetAsync()
        => env ??= CoreWebView2Environment.CreateAsync(null, Data);
}
