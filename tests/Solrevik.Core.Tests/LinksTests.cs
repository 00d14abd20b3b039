namespace Solrevik.Core.Tests;

/// <summary>
/// Only https pages on the app host or its subdomains stay in the window; a lookalike host ending
/// in another domain opens outside.
/// </summary>
public class LinksTests
{
    [Theory]
    [InlineData("https://app.sellerix.example/rendelesek", false)]
    [InlineData("https://eu.app.sellerix.example/", false)]
    [InlineData("/relativ/link", false)]
    [InlineData("http://app.sellerix.example/", true)]
    [InlineData("https://app.sellerix.example.evil.com/", true)]
    [InlineData("mailto:info@sellerix.example", true)]
    [InlineData("tel:+3612345678", true)]
    public void OpensExternally_KeepsOnlySellerixPagesInTheWindow(string uri, bool external) =>
        Assert.Equal(external, Links.OpensExternally(uri));
}
