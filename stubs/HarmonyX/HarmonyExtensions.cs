// Stand-in for the one member of HarmonyX that the plugin calls and Lib.Harmony lacks.
// It hands on to the real Lib.Harmony package.
using System;
using System.Reflection;

namespace HarmonyLib
{
    public static class HarmonyExtensions
    {
        extension(Harmony)
        {
            /// <summary>Creates a Harmony with a new id and applies every patch in the assembly.</summary>
            public static Harmony CreateAndPatchAll(Assembly assembly)
            {
                var harmony = new Harmony(Guid.NewGuid().ToString());
                harmony.PatchAll(assembly);
                return harmony;
            }
        }
    }
}
