using System.Globalization;

namespace LethalRPG;

// One backup: `Json` is the profile as json, `Time` when it was written (UTC) and `Reason` why it was made.
public class Backup
{
    public string Time;
    public string Reason;
    public string Json;

    public static Backup Of(string json, string reason) => new()
    {
        Time = System.DateTime.UtcNow.ToString("u", CultureInfo.InvariantCulture),
        Reason = reason,
        Json = json,
    };

    /// <summary>
    /// Reads the "u" form back as UTC and shows it in local time; a Time that does not parse shows
    /// "?" instead of throwing.
    /// </summary>
    public string LocalTime() => System.DateTime.TryParseExact(Time, "u", CultureInfo.InvariantCulture,
        DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out var time)
        ? time.ToLocalTime().ToString("yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture) : "?";
}
