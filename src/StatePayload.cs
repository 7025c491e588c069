namespace LethalRPG;

using Newtonsoft.Json;

public class StatePayload
{
    public int Seq;

    // Monotonic settings generation: a member only ever adopts a strictly newer
    // revision, so a stale or duplicate broadcast can never roll the config back.
    public int SettingsRevision;

    // Settings travel as the typed object, not a JSON string.
    [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
    public RpgSettings Settings;

    public RpgData Data;
}
