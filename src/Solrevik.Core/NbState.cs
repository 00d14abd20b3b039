namespace Solrevik.Core;

/// <summary>
/// A céges hálózat (NetBird) kapcsolójának hat állapota.
/// </summary>
public enum NbState { Missing, Off, Connecting, Connected, NeedsLogin, Error }
