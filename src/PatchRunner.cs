using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx.Logging;
using HarmonyLib;

namespace LethalRPG;

/// <summary>
/// Applies the mod's patch classes one at a time and removes one again when it
/// fails, so one broken patch no longer disables every skill at once.
/// </summary>
/// <remarks>
/// Harmony applies a whole Harmony class atomically, and this mod patches all
/// of its methods from one class: a single failing TargetMethod used to abort
/// them all together with a bare exception in the log. Per-class patching
/// keeps the loaded classes working, names the failed one, and unwinds any
/// patches the class had already put on shared methods.
/// </remarks>
internal static class PatchRunner
{
    /// <summary>
    /// The mod's own classes, minus the ones that could not even be listed:
    /// GetTypes lists all of them or fails on the first class whose signature
    /// names a missing mod or no longer fits the game. The rest still
    /// patches; classes that only need an optional mod that is not installed
    /// go to the debug log, any other cause is a warning.
    /// </summary>
    internal static Type[] ModTypes()
    {
        try
        {
            // GetTypes throws when any one class fails to load; the catch keeps the ones that did
            // load.
            return typeof(Plugin).Assembly.GetTypes();
        }
        catch (ReflectionTypeLoadException exception)
        {
            // Classes that failed to load show up as null entries in Types.
            Type[] types = exception.Types.Where(type => type != null).ToArray();
            int lost = exception.Types.Length - types.Length;
            Exception[] causes = exception.LoaderExceptions.Where(cause => cause != null).ToArray();
            // With no causes at all, the loss is reported as a warning rather than hidden.
            if (causes.Length != 0 && causes.All(NamesSoftDependency))
                Plugin.Log?.LogDebug($"{lost} of LethalRPG's classes need a mod that is not installed; they are left out.");
            else
                Plugin.Log?.LogWarning($"{lost} of LethalRPG's classes could not be loaded and are left out: " +
                                       string.Join(" | ", causes.Select(cause => cause.Message).Distinct()));
            return types;
        }
    }

    /// <summary>Whether a load failure names one of the optional mods.</summary>
    private static bool NamesSoftDependency(Exception cause)
    {
        string[] optional = ["LethalConfig", "LethalCompanyInputUtils"];
        string file = (cause as FileNotFoundException)?.FileName ?? (cause as FileLoadException)?.FileName;
        if (file != null)
        {
            try
            {
                // The AssemblyName constructor throws on a string that is not an assembly name;
                // the catch below then falls back to the message.
                return optional.Contains(new AssemblyName(file).Name, StringComparer.OrdinalIgnoreCase);
            }
            catch (Exception)
            {
                // not an assembly name: judge by the message instead
            }
        }
        // The trailing comma matches the name as it stands in a full assembly name, so a longer
        // name that starts the same does not match.
        return cause.Message != null && optional.Any(name => cause.Message.Contains(name + ","));
    }

    internal sealed class Result
    {
        public Type Class;
        public Exception Error;
        public bool Applied => Error == null;
        public List<MethodInfo> Patched = [];
        public List<MethodBase> Removed = [];
        public Exception CleanupError;
    }

    internal static List<Result> Apply(Harmony harmony, IEnumerable<Type> types)
    {
        List<Result> results = [];
        foreach (Type type in types)
        {
            Result result = new() { Class = type };
            try
            {
                PatchClassProcessor processor = harmony.CreateClassProcessor(type);
                List<MethodInfo> generated = processor.Patch();
                // A class with nothing to patch gets no Result entry.
                if (generated == null) continue; // nothing to patch in this class
                result.Patched = generated;
            }
            catch (Exception error)
            {
                result.Error = error;
                Plugin.Log.LogError($"Could not apply {type.Name}; the skills it handles will not work. {error}");
                // Undo what this class had patched before the exception.
                RemovePatches(harmony, result);
            }
            results.Add(result);
        }
        return results;
    }

    /// <summary>
    /// Pulls one failed class's patches back off the shared game code, so a
    /// team keeps every other skill running. Only this class's own patches
    /// are removed; other patches on the same methods stay.
    /// </summary>
    private static void RemovePatches(Harmony harmony, Result result)
    {
        try
        {
            // The list is copied first, because unpatching changes the set being enumerated.
            foreach (MethodBase original in harmony.GetPatchedMethods().ToList())
            {
                List<MethodInfo> previous = PatchesOf(original, harmony.Id, result.Class);
                if (previous.Count == 0) continue;
                // The outcome is judged by what is still on the method, not by
                // whether an exception appeared somewhere.
                Exception rejected = null;
                foreach (MethodInfo patch in previous)
                {
                    try
                    {
                        harmony.Unpatch(original, patch);
                        // Only the last attempt's error is kept; a later success clears it, and
                        // what remains on the method decides the outcome.
                        rejected = null;
                    }
                    catch (Exception error)
                    {
                        rejected = error;
                    }
                }
                int remaining = PatchesOf(original, harmony.Id, result.Class).Count;
                if (rejected == null && remaining == 0)
                {
                    result.Removed.Add(original);
                    continue;
                }
                InvalidOperationException cause = new(remaining > 0
                    ? $"{remaining} of its {previous.Count} patch(es) are still on {Describe(original)}"
                    : $"{Describe(original)} could not be rebuilt without them", rejected);
                // The first failure stays the recorded one; later ones are still logged.
                result.CleanupError ??= cause;
                Plugin.Log.LogError($"Could not remove the patches of {result.Class.Name} from {Describe(original)}; " +
                                    $"this game method may not work. {cause.Message}." +
                                    $"{(rejected != null ? $" {rejected}" : "")}");
            }
        }
        catch (Exception error)
        {
            result.CleanupError ??= error;
            Plugin.Log.LogError($"Could not remove the patches of {result.Class.Name}; " +
                                $"some game methods may not work. {error}");
        }
        if (result.Removed.Count > 0)
            Plugin.Log.LogInfo($"Removed the patches of {result.Class.Name} again from " +
                               $"{string.Join(", ", result.Removed.Select(Describe))}; " +
                               $"the other patches on these methods stay.");
    }

    /// <summary>Our patch methods of one class currently on the method.</summary>
    private static List<MethodInfo> PatchesOf(MethodBase original, string owner, Type type)
    {
        HarmonyLib.Patches info = Harmony.GetPatchInfo(original);
        if (info == null) return [];
        return
        [
            .. info.Transpilers.Concat(info.ILManipulators).Concat(info.Finalizers)
                .Concat(info.Prefixes).Concat(info.Postfixes)
                .Where(patch => patch.owner == owner && patch.PatchMethod?.DeclaringType == type)
                .Select(patch => patch.PatchMethod).Distinct()
        ];
    }

    private static string Describe(MethodBase method) =>
        $"{method.DeclaringType?.Name}.{method.Name}";
}

/// <summary>Names the skills a patch class provides effects for.</summary>
[AttributeUsage(AttributeTargets.Class)]
internal sealed class PatchSkillsAttribute(params UpgradeType[] skills) : Attribute
{
    /// <summary>The skills this class provides effects for.</summary>
    public UpgradeType[] Skills { get; } = skills;

    /// <summary>The skills a patch class provides, empty when none are declared.</summary>
    internal static UpgradeType[] Of(Type patchClass) =>
        patchClass.GetCustomAttributes(typeof(PatchSkillsAttribute), false)
            .FirstOrDefault() is PatchSkillsAttribute attribute
            ? attribute.Skills
            : [];
}
