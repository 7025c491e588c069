using System.Collections.Generic;

namespace LethalRPG;

using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

public class PlayerProgress
{
    // Host-only: the host knows every name already and writes the file.
    [HostOnly]
    public string Name = "";

    public int Budget;
    public int Xp;
    public int SpentMoney;
    public int SpentXp;
    public int Contribution;
    public bool ProfileLoaded;

    [FileOnly]
    public int PendingXp;

    public bool AutoRebuy;

    public Dictionary<string, int> Levels = new();

    /// <summary>
    /// A skill with no entry reads as level 0; levels are keyed by the upgrade's Id.
    /// </summary>
    public int GetLevel(UpgradeType type) =>
        Levels.TryGetValue(Upgrades.Get(type).Id, out var v) ? v : 0;

    public void SetLevel(UpgradeType type, int level) =>
        Levels[Upgrades.Get(type).Id] = level;

    // Host-only: never shipped with the mirror.
    [HostOnly]
    public List<string> BuildOrder = new();

    public List<string> LastBuild = new();

    // One player's retired state, kept between lives. Host only.
    [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
    [HostOnly]
    public ShelvedProgress Shelf;

    // Each object we write keeps what we cannot understand and puts it
    // straight back.
    [JsonExtensionData] public IDictionary<string, JToken> Unknown;
}

public class ShelvedProgress
{
    public int Xp;
    public int SpentXp;
    public bool AutoRebuy;
    public int PendingXp;

    // Same pass-through as PlayerProgress.
    [JsonExtensionData] public IDictionary<string, JToken> Unknown;

    /// <summary>
    /// Pass-through data counts as content, so a shelf holding only unknown keys is not empty; null
    /// collections count as empty.
    /// </summary>
    public bool HoldsNothing() =>
        Xp == 0 && SpentXp == 0 && (Skills == null || Skills.Count == 0) &&
        (LastBuild == null || LastBuild.Count == 0) && !AutoRebuy &&
        PendingXp == 0 && (Unknown == null || Unknown.Count == 0);

    public Dictionary<string, int> Skills = new();
    public List<string> LastBuild = new();
}
