/// <summary>
/// Holds the same GUID, name, version and fingerprint constants as ModIdentity.
/// </summary>
internal static class ModInfo
{
    internal const string Guid = "belbevan.itemstandmenu";
    internal const string Name = "LorraRa";
    internal const string Version = "1.1.4";
    internal const string BuildFingerprint = "release";
}
