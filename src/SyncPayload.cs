/*
 * Data holder of version, protocol, settings and data for JSON serialization.
 */
using Newtonsoft.Json;

namespace LethalRPG;

public class SyncPayload
{
    public string Version;
    public int Protocol;
    public RpgSettings Settings;
    public RpgData Data;
}
