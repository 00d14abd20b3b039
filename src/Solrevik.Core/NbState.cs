namespace Solrevik.Core;

/// <summary>
/// The six states of the Secure Internet Access toggle.
/// </summary>
public enum NbState { Missing, Off, Connecting, Connected, NeedsLogin, Error }
