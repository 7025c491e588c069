using System.Collections.Generic;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace LethalRPG;

public class RpgData
{
    // Absent in files written before this switch.
    [FileOnly]
    public int Schema;

    public const int CurrentSchema = 2;

    /// <summary>
    /// The default scope keeps schema 1; any other scope writes CurrentSchema.
    /// </summary>
    public static int SchemaFor(ProgressScope scope) =>
        scope != default ? CurrentSchema : 1;

    public Dictionary<string, PlayerProgress> Players = new();
    public PlayerProgress Team = new() { Name = "Team" };

    /// <summary>
    /// Keys this version does not know are kept and written back.
    /// </summary>
    [JsonExtensionData] public IDictionary<string, JToken> Unknown;

    // What the loaded file declared, and whether budgets were carried into
    // the merged save.
    public UpgradeOwnership ActiveOwnership;
    public bool FullShareBudgets;

    // Which rules shaped the loaded file.
    public ProgressScope ActiveScope;
    public SaveScopedSkills ActiveSaveSkills;
}
