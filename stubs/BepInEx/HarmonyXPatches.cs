// Stand-in for HarmonyX's Patches.ILManipulators (BepInEx ships HarmonyX; Lib.Harmony has no IL manipulators, so the list is empty).
using System.Collections.Generic;
using System.Collections.ObjectModel;

namespace HarmonyLib
{
    public static class HarmonyXPatches
    {
        private static readonly ReadOnlyCollection<Patch> None = new ReadOnlyCollection<Patch>(new List<Patch>());

        extension(Patches patches)
        {
            public ReadOnlyCollection<Patch> ILManipulators => None;
        }
    }
}
