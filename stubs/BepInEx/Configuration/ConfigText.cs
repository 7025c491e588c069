// Stand-in for BepInEx's TomlTypeConverter: the plain text a value has in a .cfg file (invariant culture, lower-case bools, enum names).
using System;
using System.Globalization;

namespace BepInEx.Configuration
{
    internal static class ConfigText
    {
        public static string Write(object value) =>
            value is bool flag ? (flag ? "true" : "false") : Convert.ToString(value, CultureInfo.InvariantCulture);

        public static object Read(string text, Type type) =>
            type.IsEnum ? Enum.Parse(type, text, true) : Convert.ChangeType(text, type, CultureInfo.InvariantCulture);
    }
}
