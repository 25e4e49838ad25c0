namespace BridaLor.Pitwall;

/// <summary>
/// The keys that pair a phone with the Pitwall page for mobile publishing. The page holds none until
/// a phone is paired; this build has no pairing and no known mobile host, so nothing is published.
/// </summary>
public sealed class PitwallMobileKeys;
