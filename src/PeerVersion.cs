namespace LethalRPG;

/// <summary>Who a player is: the mod version and which protocol it speaks.</summary>
internal readonly struct PeerVersion(
    string version,
    int protocol,
    string build = "",
    string inventoryMod = "",
    bool gzip = false)
{
    /// <summary>The build this mod was made from.</summary>
    private const string OwnBuild = "9a70785";

    /// <summary>The mod version of the player, as the other mods print theirs.</summary>
    public readonly string Version = version ?? "";

    /// <summary>The protocol; two players talk only when it is the same.</summary>
    public readonly int Protocol = protocol;

    /// <summary>The part of the build stamp that follows the version, without the dash.</summary>
    public readonly string Build = build ?? "";

    /// <summary>The describe-all name of the installed inventory mod, empty without one.</summary>
    public readonly string InventoryMod = inventoryMod ?? "";

    /// <summary>Whether the share archives may be gzip-compressed.</summary>
    public readonly bool Gzip = gzip;

    /// <summary>
    /// Whether this player may take part at all: the same protocol and the
    /// same minor version, so 0.10.0 and 0.10.7 play together and 0.9.0 and
    /// 0.10.0 do not.
    /// </summary>
    public bool Compatible => CompatibleWith(Plugin.Version);

    /// <summary>The same rule for a version other than this mod's own.</summary>
    public bool CompatibleWith(string version) =>
        Protocol == RpgNetwork.Protocol && RpgNetwork.SameMinorVersion(Version, version);

    /// <summary>Whether the player runs this version but a different build.</summary>
    public bool OtherBuild =>
        Version == Plugin.Version && Build != "" && Build != OwnBuild;

    /// <summary>Whether the player runs exactly the same build as this mod.</summary>
    public bool Same => Compatible && Version == Plugin.Version && !OtherBuild;

    /// <summary>Version and build together, or the bare version when the build is unknown.</summary>
    public string Text => OtherBuild ? $"{Version}+{Build}" : Version;

    /// <summary>
    /// The mod as the player knows it: "LethalRPG 0.9.0" for an older one,
    /// and a plain "an older LethalRPG version" for a player that sent no version.
    /// </summary>
    public string Name => string.IsNullOrEmpty(Version) ? "an older LethalRPG version" : $"LethalRPG {Text}";

    /// <summary>
    /// The full version: "0.10.3+9a70785" for a copy with a known build,
    /// the name alone for one without.
    /// </summary>
    public string FullName => string.IsNullOrEmpty(Version) || Build == ""
        ? Name
        : $"LethalRPG {Version}+{Build}";

    /// <summary>
    /// This mod as it prints itself to this player: with its build stamp when
    /// the player runs the same version from a different build, so a warning
    /// can tell the two copies apart.
    /// </summary>
    public string OwnText => OtherBuild
        ? $"{Plugin.Version}+{OwnBuild}"
        : Plugin.Version;
}
