/*
 * Makes floor, stair and ladder pieces count as roof cover, lets fire and smelter pieces be built
 * on floors, and stops rain wear on roof pieces. On load, the plugin binds its settings, prunes
 * stray keys from its own .cfg file and applies the two nested Harmony patches. The
 * ZNetScene.Awake postfix edits each registered piece prefab once, reading the settings only at
 * that moment. The UpdateWear prefix checks RemoveRainDamage on every call, so that setting
 * applies without a restart. Both patches read the static ConfigEntry fields, which are bound in
 * Awake after patching.
 */
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using UnityEngine;

namespace FloorsLaddersStairsAreRoofs
{
    /// <summary>
    /// Floors-Stairs-Ladders-Are-Roofs
    /// Floor tiles become roof - they shelter the room below from rain - and Stairs /
    /// Ladders count as roof too. Fires, smelters and kilns can be placed on floor
    /// tiles, and floors stop taking rain wear.
    ///
    ///   Floors and Stairs/Ladders: the "leaky" tag is stripped from their prefabs
    ///   when ZNetScene starts, so they count as roof coverage.
    ///
    ///   Smelters and fireplaces: the notOnWood, groundOnly and groundPiece flags are
    ///   cleared so they can be placed on floors.
    /// </summary>
    [BepInPlugin(ModGUID, ModName, ModVersion)]
    [BepInDependency("com.jotunn.jotunn", BepInDependency.DependencyFlags.HardDependency)]
    public class FloorsLaddersStairsAreRoofsPlugin : BaseUnityPlugin
    {
        public const string ModVersion = "1.0.1";
        public const string ModName = "Floors-Stairs-Ladders-Are-Roofs";
        /// <summary>
        /// The GUID names both the plugin and the .cfg file that CleanConfig rewrites, which is the
        /// file BepInEx backs this plugin's Config with.
        /// </summary>
        private const string ModGUID = "IxriNor.Floors-Stairs-Ladders-Are-Roofs";

        private const string Author = "IxriNor";
        private static string ConfigFileName = ModGUID + ".cfg";
        /// <summary>
        /// Joined as config folder, separator, then "&lt;GUID&gt;.cfg".
        /// </summary>
        private static string ConfigFileFullPath = BepInEx.Paths.ConfigPath + Path.DirectorySeparatorChar + ConfigFileName;

        internal static ManualLogSource Log;
        internal static ConfigEntry<bool> FloorsAreRoofs;
        internal static ConfigEntry<bool> FiresOnFloors;
        internal static ConfigEntry<bool> SmeltersOnFloors;
        internal static ConfigEntry<bool> FloorsDontDecay;
        internal static ConfigEntry<bool> RemoveRainDamage;
        internal static ConfigEntry<bool> StairsLaddersAreRoofs;

        private Harmony _Harmony;

        /// <summary>
        /// A second log source under the mod name, separate from the plugin's own Logger that Log
        /// holds; CleanConfig writes through this one.
        /// </summary>
        public static readonly ManualLogSource FloorsLaddersStairsAreRoofsLogger =
            BepInEx.Logging.Logger.CreateLogSource(ModName);

        private void Awake()
        {
            Log = Logger;
            // CreateAndPatchAll applies every [HarmonyPatch] class in this assembly, here the
            // UpdateWear and ZNetScene.Awake patches.
            _Harmony = Harmony.CreateAndPatchAll(Assembly.GetExecutingAssembly());

            // ---- Config ----
            FloorsAreRoofs = Config.Bind("General", "FloorsAreRoofs", true,
                "Floor tiles count as roof - they shelter the room below from rain. Restart the game after changing.");
            FiresOnFloors = Config.Bind("General", "FiresOnFloors", true,
                "Fires and other fireplace pieces can be placed on floor tiles instead of bare ground. Restart the game after changing.");
            SmeltersOnFloors = Config.Bind("General", "SmeltersOnFloors", true,
                "Smelters, charcoal kilns, blast furnaces and the other Smelter-driven stations can be placed on floor tiles instead of bare ground. Restart the game after changing.");
            RemoveRainDamage = Config.Bind("General", "RemoveRainDamage", true,
                "Prevent the floor pieces from taking wear and tear damage from rain.");
            StairsLaddersAreRoofs = Config.Bind("General", "StairsLaddersAreRoofs", true,
                "Stairs and Ladders count as roof - they allow shelter and do not leak rain.");
            // Runs after all Bind calls, so the entries bound here already have their ##
            // description lines in the file and are kept.
            CleanConfig();
        }

        private void OnDestroy()
        {
            // Writes the current entry values back to the .cfg.
            Config.Save();
        }

        // ============================================================
        // Config cleanup - scans the .cfg for "Key = value" lines and removes any
        // entry that is not preceded by a ## description line. Section headers,
        // comments and ## description lines are preserved.
        // ============================================================
        private void CleanConfig()
        {
            if (!File.Exists(ConfigFileFullPath)) return;
            try
            {
                string content = File.ReadAllText(ConfigFileFullPath);
                // An empty file has nothing to prune and is left untouched.
                if (string.IsNullOrEmpty(content)) return;

                // Splitting on '\n' alone leaves a trailing '\r' on CRLF lines, which the loop
                // strips before testing.
                string[] lines = content.Split('\n');
                var newLines = new List<string>();
                // True from a ## line until the next key, blank line, section header or other
                // non-# line; the plain # lines in between do not reset it.
                bool inLeadingBlock = false;
                int removed = 0;
                for (int i = 0; i < lines.Length; i++)
                {
                    string raw = lines[i];
                    if (raw.EndsWith("\r")) raw = raw.Substring(0, raw.Length - 1);
                    string trimmed = raw.Trim();
                    if (string.IsNullOrEmpty(trimmed) || trimmed.StartsWith("[") || trimmed.StartsWith(";"))
                    {
                        newLines.Add(raw);
                        inLeadingBlock = false;
                    }
                    else if (trimmed.StartsWith("##"))
                    {
                        inLeadingBlock = true;
                        newLines.Add(raw);
                    }
                    else if (trimmed.StartsWith("#"))
                    {
                        newLines.Add(raw);
                    }
                    else if (trimmed.Contains("="))
                    {
                        // For example, a "Old = 1" line right after a blank line or a section
                        // header is dropped, while a bound key under its ## block is kept.
                        bool isOrphan = !inLeadingBlock;
                        if (isOrphan) { removed++; FloorsLaddersStairsAreRoofsLogger.LogInfo("[AutoFuel] Cleaned orphaned config: " + trimmed); }
                        else newLines.Add(raw);
                        inLeadingBlock = false;
                    }
                    else { newLines.Add(raw); inLeadingBlock = false; }
                }

                // The file is rewritten only when at least one line was dropped.
                if (removed > 0)
                {
                    File.WriteAllLines(ConfigFileFullPath, newLines);
                    FloorsLaddersStairsAreRoofsLogger.LogInfo(string.Format("[AutoFuel] Cleaned {0} orphaned config entr(y/ies)", removed));
                    // Reload rereads the trimmed file into Config.
                    Config.Reload();
                }
            }
            catch (Exception ex)
            {
                // Any read or write failure leaves the file as it was and only logs a warning.
                FloorsLaddersStairsAreRoofsLogger.LogWarning("[AutoFuel] Config cleanup skipped (" + ex.Message + ")");
            }
        }

        // ============================================================
        // WearNTear.UpdateWear(float time) -> while RemoveRainDamage is on, the
        // rain timer of roof pieces is reset to the current time on every wear
        // update, so they no longer take rain damage.
        // ============================================================
        [HarmonyPatch(typeof(WearNTear), "UpdateWear")]
        internal static class WearNTear_UpdateWear_Patch
        {
            /// <summary>
            /// Harmony injects private fields by the triple-underscore names: ___m_piece reads
            /// m_piece, and the ref ___m_rainTimer writes m_rainTimer back.
            /// </summary>
            private static void Prefix(float time, Piece ___m_piece, ref float ___m_rainTimer)
            {
                // Checked on every call, so changing RemoveRainDamage takes effect without a
                // restart; wear objects without a Piece are left to the game.
                if (!RemoveRainDamage.Value || ___m_piece == null) return;
                if ((___m_piece.m_usage & Piece.PieceUsage.Roof) != 0)
                {
                    // Keeps the rain timer pinned to the time of the current wear update for every
                    // piece with the Roof usage flag.
                    ___m_rainTimer = time;
                }
            }
        }

        // ============================================================
        // ZNetScene.Awake - a single pass over the registered prefabs patches the
        // pieces by prefab.
        // ============================================================
        [HarmonyPatch(typeof(ZNetScene), "Awake")]
        internal static class ZNetScene_Awake_Patch
        {
            /// <summary>
            /// Runs after the game's ZNetScene.Awake, editing the prefab templates so later spawned
            /// pieces inherit the changes; settings are read once here, hence the restart notes.
            /// </summary>
            private static void Postfix(ZNetScene __instance)
            {
                bool floorsAreRoofs = FloorsAreRoofs.Value;
                bool stairsLaddersAreRoofs = StairsLaddersAreRoofs.Value;
                bool firesOnFloors = FiresOnFloors.Value;
                bool smeltersOnFloors = SmeltersOnFloors.Value;
                bool removeRainDamage = RemoveRainDamage.Value;

                // These lists only collect prefab names for the summary logs after the loop.
                var floorsPatched = new List<string>();
                var rainPatched = new List<string>();
                var firesFreed = new List<string>();
                var firesPlaceable = new List<string>();
                var smeltersPlaceable = new List<string>();
                var smeltersFreed = new List<string>();
                var stillLeaky = new List<string>();
                var stillLeakyStair = new List<string>();

                foreach (GameObject prefab in __instance.m_prefabs)
                {
                    if (prefab == null) continue;
                    Piece piece = prefab.GetComponent<Piece>();
                    // Prefabs without a Piece component are not buildable pieces and are skipped.
                    if (piece == null) continue;

                    // Floors count as roof.
                    // ClearLeakyTags strips the leak marker so the floor covers the
                    // room below.
                    bool isRoof = (piece.m_usage & Piece.PieceUsage.Roof) > 0;
                    // ClearLeakyTags runs only when the first two tests pass, and the name is
                    // listed only when a tag was actually removed.
                    if (floorsAreRoofs && isRoof && ClearLeakyTags(prefab))
                    {
                        floorsPatched.Add(prefab.name);
                    }

                    // Stairs / Ladders count as roof.
                    bool isStairLadder = (piece.m_usage & Piece.PieceUsage.StairLadder) > 0;
                    if (stairsLaddersAreRoofs && isStairLadder && ClearLeakyTags(prefab))
                    {
                        // Stairs share the floorsPatched list; a piece flagged both Roof and
                        // StairLadder is listed once, since the second ClearLeakyTags finds no tag
                        // left.
                        floorsPatched.Add(prefab.name);
                    }

                    // Only records names for the log; the rain behaviour itself comes from the
                    // UpdateWear prefix, which tests the same Roof flag.
                    if (removeRainDamage && isRoof && prefab.GetComponent<WearNTear>() != null)
                    {
                        rainPatched.Add(prefab.name);
                    }

                    // Fireplaces and fire comfort pieces may go on a floor instead
                    // of bare ground.
                    bool isFireplaceLike = prefab.GetComponentInChildren<Fireplace>(true) != null
                                           || piece.m_comfortGroup == Piece.ComfortGroup.Fire;
                    if (firesOnFloors && isFireplaceLike)
                    {
                        string freed = FreeForFloors(piece);
                        // A non-empty result names the flags that were cleared; empty means the
                        // piece was already floor-placeable.
                        if (freed.Length > 0)
                        {
                            firesFreed.Add(prefab.name + " [" + freed + "]");
                        }
                        else
                        {
                            firesPlaceable.Add(prefab.name);
                        }
                    }

                    // Pieces with a Smelter may go on a floor; their support wear
                    // is turned off.
                    if (smeltersOnFloors && prefab.GetComponentInChildren<Smelter>(true) != null)
                    {
                        // A prefab that is both fire-like and a smelter reaches here already
                        // cleared, so freed is empty and only noSupportWear is reported.
                        string freed = FreeForFloors(piece);
                        WearNTear wear = prefab.GetComponent<WearNTear>();
                        if (wear != null)
                        {
                            wear.m_noSupportWear = true;
                            // For example, "groundOnly" becomes "groundOnly noSupportWear", and an
                            // empty result becomes "noSupportWear".
                            freed = (freed.Length > 0 ? freed + " " : "") + "noSupportWear";
                        }
                        if (freed.Length > 0)
                        {
                            smeltersFreed.Add(prefab.name + " [" + freed + "]");
                        }
                        else
                        {
                            smeltersPlaceable.Add(prefab.name);
                        }
                    }

                    // Report floor-like pieces still leaky after the fix.
                    if (floorsAreRoofs && !isRoof
                        && prefab.name.IndexOf("floor", StringComparison.OrdinalIgnoreCase) >= 0
                        && HasLeakyTag(prefab))
                    {
                        stillLeaky.Add(prefab.name);
                    }

                    // Same check for names containing "stair" or "ladder" that lack the
                    // StairLadder flag.
                    if (stairsLaddersAreRoofs && !isStairLadder
                        && (prefab.name.IndexOf("stair", StringComparison.OrdinalIgnoreCase) >= 0
                            || prefab.name.IndexOf("ladder", StringComparison.OrdinalIgnoreCase) >= 0)
                        && HasLeakyTag(prefab))
                    {
                        stillLeakyStair.Add(prefab.name);
                    }
                }

                // When a feature is off, its part of the summary reads "off" instead of a count.
                FloorsLaddersStairsAreRoofsPlugin.Log.LogInfo("loaded. Floors now count as roof: " +
                      (floorsAreRoofs ? floorsPatched.Count + " (" + string.Join(", ", floorsPatched.ToArray()) + ")" : "off") +
                      ". Fires freed for floor placement: " +
                      (firesOnFloors ? firesFreed.Count + " (" + string.Join(", ", firesFreed.ToArray()) + ")" : "off") + ".");
                if (removeRainDamage)
                    FloorsLaddersStairsAreRoofsPlugin.Log.LogInfo(string.Format("{0}: floors no longer take rain damage: {1} ({2})",
                        "FloorsStairsLaddersAreRoofs", rainPatched.Count, string.Join(", ", rainPatched.ToArray())));
                if (smeltersOnFloors)
                    FloorsLaddersStairsAreRoofsPlugin.Log.LogInfo(string.Format("{0}: smelters and kilns can be placed on wood floors: {1} ({2})",
                        "FloorsStairsLaddersAreRoofs", smeltersFreed.Count, string.Join(", ", smeltersFreed.ToArray())));
                if (smeltersOnFloors && smeltersPlaceable.Count > 0)
                    FloorsLaddersStairsAreRoofsPlugin.Log.LogInfo("FloorsStairsLaddersAreRoofs: Smelters and Variants can be placed on floors: " +
                          string.Join(", ", smeltersPlaceable.ToArray()));
                if (firesOnFloors && firesPlaceable.Count > 0)
                    FloorsLaddersStairsAreRoofsPlugin.Log.LogInfo("FloorsStairsLaddersAreRoofs: Fires can be placed on floors: " + string.Join(", ", firesPlaceable.ToArray()));
                if (floorsAreRoofs && stillLeaky.Count > 0)
                    FloorsLaddersStairsAreRoofsPlugin.Log.LogWarning("FloorsStairsLaddersAreRoofs: still leaky, no Floor usage flag: " + string.Join(", ", stillLeaky.ToArray()));
                if (stairsLaddersAreRoofs && stillLeakyStair.Count > 0)
                    FloorsLaddersStairsAreRoofsPlugin.Log.LogWarning("FloorsStairsLaddersAreRoofs: still leaky, no usage flag: " + string.Join(", ", stillLeakyStair.ToArray()));
            }

            /// <summary>Clears notOnWood, groundOnly and groundPiece from the given
            /// piece, reporting which of them were set.</summary>
            private static string FreeForFloors(Piece piece)
            {
                // Example: with notOnWood and groundPiece set this yields "notOnWood groundPiece";
                // with only notOnWood it is "notOnWood " until trimmed.
                string freed = (piece.m_notOnWood ? "notOnWood " : "") + (piece.m_groundOnly ? "groundOnly " : "") + (piece.m_groundPiece ? "groundPiece" : "");
                piece.m_notOnWood = false;
                piece.m_groundOnly = false;
                piece.m_groundPiece = false;
                return freed.Trim();
            }

            /// <summary>Strips the "leaky" tag from any transform in the prefab,
            /// including child objects. Returns true if any tag was found and
            /// cleared.</summary>
            private static bool ClearLeakyTags(GameObject prefab)
            {
                bool found = false;
                // GetComponentsInChildren<Transform>(true) includes the root object and inactive
                // children, so nested colliders are covered too.
                foreach (Transform t in prefab.GetComponentsInChildren<Transform>(true))
                {
                    if (t.gameObject.CompareTag("leaky"))
                    {
                        // Every tagged object is cleared, not just the first match.
                        t.gameObject.tag = "Untagged";
                        found = true;
                    }
                }
                return found;
            }

            /// <summary>
            /// Read-only counterpart of ClearLeakyTags, returning at the first tagged object in the
            /// same root-and-children search.
            /// </summary>
            private static bool HasLeakyTag(GameObject prefab)
            {
                foreach (Transform t in prefab.GetComponentsInChildren<Transform>(true))
                {
                    if (t.gameObject.CompareTag("leaky")) return true;
                }
                return false;
            }
        }
    }
}
