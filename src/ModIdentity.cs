/// <summary>
/// Constant add-on identity: GUID, display name, version and build fingerprint strings.
/// </summary>
internal static class ModIdentity
{
    internal const string Guid = "belbevan.itemstandmenu";
    internal const string Name = "LorraRa";
    internal const string Version = "1.1.4";
    internal const string BuildFingerprint = "release";
}
