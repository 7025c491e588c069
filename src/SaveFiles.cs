/*
 * Replaceable delegates that read and write one string under a key in an ES3 file; Read gives null
 * when the key is absent.
 */
namespace LethalRPG;

internal static class SaveFiles
{
    internal static System.Func<string, string, string> Read = (file, key) =>
        ES3.KeyExists(key, file) ? ES3.Load<string>(key, file) : null;

    internal static System.Action<string, string, string> Write = (file, key, value) =>
        ES3.Save(key, value, file);
}
