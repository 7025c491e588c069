using BepInEx.Configuration;
using GameNetcodeStuff;
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.AI;
using UnityEngine.Rendering.HighDefinition;

namespace LethalRPG
{
    internal static class IlTools
    {
        /// <summary>
        /// Wraps every read of <paramref name="field"/> that directly follows a load of <c>this</c> in a call
        /// to <paramref name="adjust"/>, which gets the value and the player. Other reads are replaced by a
        /// call to <paramref name="replaceOther"/> when one is given. Warns when no read was changed.
        /// </summary>
        public static IEnumerable<CodeInstruction> WrapFieldReads(IEnumerable<CodeInstruction> instructions, FieldInfo field,
            MethodInfo adjust, MethodInfo replaceOther, UpgradeType skill, MethodBase original, string context)
        {
            // Counts every read that was changed, wrapped or replaced; zero at the end marks the
            // skill as degraded.
            int wrapped = 0;
            CodeInstruction previous = null;

            foreach (CodeInstruction instruction in instructions)
            {
                if (instruction.LoadsField(field))
                {
                    // Only a read whose object is the method's own instance gets the player passed
                    // to the adjuster; a read through another reference has no player to hand
                    // over.
                    if (previous != null && previous.opcode == OpCodes.Ldarg_0)
                    {
                        // The field value stays on the stack, then the player is pushed, so the
                        // adjuster is called as adjust(value, player) and leaves one value in its
                        // place.
                        yield return instruction;
                        yield return new CodeInstruction(OpCodes.Ldarg_0); // self: PlayerControllerB
                        yield return new CodeInstruction(OpCodes.Call, adjust);
                        wrapped++;
                    }
                    else if (replaceOther != null)
                    {
                        // The replacing call takes the place of the field load itself, so the
                        // object reference pushed before it is still on the stack and becomes its
                        // argument.
                        CodeInstruction call = new CodeInstruction(OpCodes.Call, replaceOther);
                        // The labels and exception blocks move to the new call so that jumps and
                        // try regions that pointed at the old load still land on it.
                        call.labels.AddRange(instruction.labels);
                        call.blocks.AddRange(instruction.blocks);

                        yield return call;
                        wrapped++;
                    }
                    else
                    {
                        yield return instruction;
                    }
                }
                else
                {
                    yield return instruction;
                }

                // Set after every instruction, so only the instruction right before the load
                // counts, not any earlier one.
                previous = instruction;
            }

            // This check runs only once the caller has enumerated every instruction, because the
            // method is a lazy iterator.
            if (wrapped == 0)
            {
                Missing(skill, original, "no reads of " + field.Name,
                    context + ": no reads of " + field.Name +
                    " found; the game or another mod may have changed this code.");
            }
            else
            {
                Found(skill, original);
            }
        }

        /// <summary>
        /// Multiplies every listed float constant load by <paramref name="factor"/> of the player (<c>this</c>).
        /// Several instructions load the same number, so listing the value once is enough.
        /// </summary>
        public static IEnumerable<CodeInstruction> ScaleConstants(IEnumerable<CodeInstruction> instructions,
            MethodInfo factor, UpgradeType skill, MethodBase original, params float[] constants)
        {
            HashSet<float> found = new HashSet<float>();

            foreach (CodeInstruction instruction in instructions)
            {
                // The constant is pushed first, then the player's factor, and the multiply leaves
                // constant × factor; e.g. 5 with a factor of 1.2 becomes 6.
                yield return instruction;

                if (instruction.opcode == OpCodes.Ldc_R4 && instruction.operand is float value && constants.Contains(value))
                {
                    // A set, so a constant loaded several times is counted once when compared with
                    // the listed constants.
                    found.Add(value);
                    yield return new CodeInstruction(OpCodes.Ldarg_0);
                    yield return new CodeInstruction(OpCodes.Call, factor);
                    yield return new CodeInstruction(OpCodes.Mul);
                }
            }

            // Any listed constant that never appeared marks the skill as degraded, even when the
            // others were scaled.
            if (found.Count < constants.Length)
            {
                string missing = string.Join(", ", constants.Where(c => !found.Contains(c)).Select(c => c.ToString(System.Globalization.CultureInfo.InvariantCulture)));
                Missing(skill, original, "constant(s) " + missing + " not found",
                    Upgrades.Get(skill).DisplayName + ": expected constants not found; the game may have changed.");
            }
            else
            {
                Found(skill, original);
            }
        }

        /// <summary>
        /// A readable name of a patched method. For a method of a compiler-generated type (named
        /// <c>&lt;Method&gt;d__n</c> and the like) it is the declaring type and the method it was made for.
        /// </summary>
        public static string Where(MethodBase method)
        {
            if (method == null)
            {
                return "an unknown method";
            }

            Type type = method.DeclaringType;
            // A generated type's name looks like "<Method>d__3"; the second test requires at least
            // one character between '<' and '>'.
            if (type != null && type.DeclaringType != null && type.Name.StartsWith("<", StringComparison.Ordinal) && type.Name.IndexOf('>') > 1)
            {
                // Takes the text between '<' and '>', e.g. "<Update>d__5" nested in Foo becomes
                // "Foo.Update".
                return type.DeclaringType.Name + "." + type.Name.Substring(1, type.Name.IndexOf('>') - 1);
            }

            return type?.Name + "." + method.Name;
        }

        public static void Missing(UpgradeType skill, MethodBase original, string reason, string warning)
        {
            Missing(skill, Where(original), reason + " in " + Where(original), warning);
        }

        public static void Missing(UpgradeType skill, string where, string reason, string warning)
        {
            // Keyed by skill and place, so one skill can be degraded in several methods at once
            // and each lifts on its own.
            Plugin.DegradedSkills[(skill, where)] = reason;
            Plugin.Log.LogWarning(warning);
        }

        public static void Found(UpgradeType skill, MethodBase original)
        {
            Found(skill, Where(original));
        }

        /// <summary>A later successful patch lifts the warning again.</summary>
        public static void Found(UpgradeType skill, string where)
        {
            // Remove returns false when nothing was degraded there, so the message appears only
            // when a warning is actually lifted.
            if (Plugin.DegradedSkills.Remove((skill, where)))
            {
                Plugin.Log.LogInfo(Upgrades.Get(skill).DisplayName + ": found what it changes in " + where + " again.");
            }
        }

        /// <summary>
        /// Whether an instruction is a call to a static method that takes one float and returns one float.
        /// </summary>
        public static bool IsFloatToFloatCall(this CodeInstruction instruction)
        {
            // Callvirt is accepted too, but the next test still requires a static method.
            if (instruction.opcode != OpCodes.Call && instruction.opcode != OpCodes.Callvirt)
            {
                return false;
            }

            if (!(instruction.operand is MethodInfo method) || !method.IsStatic || method.ReturnType != typeof(float))
            {
                return false;
            }

            ParameterInfo[] parameters = method.GetParameters();
            return parameters != null && parameters.Length == 1 && parameters[0].ParameterType == typeof(float);
        }
    }
}
