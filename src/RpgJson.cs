using System;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;

namespace LethalRPG;

// Kept in the file, never sent over the wire.
[AttributeUsage(AttributeTargets.Field)]
internal sealed class FileOnlyAttribute : Attribute
{
}

// Never sent over the wire.
[AttributeUsage(AttributeTargets.Field)]
internal sealed class HostOnlyAttribute : Attribute
{
}

// How a profile reaches another machine.
internal static class RpgJson
{
    // No extension data, and no field marked FileOnly or HostOnly.
    private sealed class WireResolver : DefaultContractResolver
    {
        protected override JsonObjectContract CreateObjectContract(Type objectType)
        {
            var contract = base.CreateObjectContract(objectType);

            // Without the getter and setter, fields that are not on the type would still be
            // carried across.
            contract.ExtensionDataGetter = null;
            contract.ExtensionDataSetter = null;

            return contract;
        }

        protected override JsonProperty CreateProperty(System.Reflection.MemberInfo member, MemberSerialization memberSerialization)
        {
            var property = base.CreateProperty(member, memberSerialization);

            // The attribute is also looked for on base members, so an inherited marked field stays
            // off the wire too.
            if (member.IsDefined(typeof(FileOnlyAttribute), true) || member.IsDefined(typeof(HostOnlyAttribute), true))
            {
                property.Ignored = true;
            }

            return property;
        }
    }

    /// <summary>
    /// Use these settings for both writing and reading, so the marked fields are skipped in both
    /// directions.
    /// </summary>
    public static readonly JsonSerializerSettings Wire = new() { ContractResolver = new WireResolver() };

    public static string ToWire(object value) => JsonConvert.SerializeObject(value, Wire);
    public static T FromWire<T>(string json) => JsonConvert.DeserializeObject<T>(json, Wire);
}
