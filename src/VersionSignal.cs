/*
 * Holds a version string, a protocol number and a build string as plain public fields.
 */
namespace LethalRPG;

public class VersionSignal
{
    public string Version;
    public int Protocol;
    public string Build;
}
