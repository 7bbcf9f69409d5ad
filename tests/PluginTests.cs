using BepInEx;
using FloorsLaddersStairsAreRoofs;
using HarmonyLib;
using UnityEngine;
using Xunit;

namespace Tests;

/// <summary>Drives the real plugin as the example joins it. The plugin's settings, patches and config
/// path are process-wide, so the tests stay in this one class and run one at a time.</summary>
public sealed class PluginTests : IDisposable
{
    /// <summary>
    /// One temp folder for the whole run, shared by every test; ConfigFile is the path at which the
    /// tests read and write the plugin's settings.
    /// </summary>
    private static readonly string ConfigFolder = Directory.CreateTempSubdirectory().FullName;
    private static readonly string ConfigFile = Path.Combine(ConfigFolder, "IxriNor.Floors-Stairs-Ladders-Are-Roofs.cfg");
    private readonly TextWriter console = Console.Out;
    private readonly StringWriter log = new();
    private GameObject loader;

    public PluginTests()
    {
        Paths.ConfigPath = ConfigFolder;
        File.Delete(ConfigFile);
        Console.SetOut(log);
    }

    public void Dispose()
    {
        // Harmony's UnpatchAll with no id removes the patches of every Harmony instance, the
        // plugin's included, so no patch carries over into the next test.
        new Harmony("tests").UnpatchAll();
        Console.SetOut(console);
    }

    /// <summary>
    /// The file is written before AddComponent because the plugin's ConfigFile reads it while the
    /// component is constructed; loader is kept so a test can send OnDestroy later.
    /// </summary>
    private FloorsLaddersStairsAreRoofsPlugin Load(string cfg = null)
    {
        if (cfg != null) File.WriteAllText(ConfigFile, cfg);
        loader = new GameObject("BepInEx_Manager");
        var plugin = loader.AddComponent<FloorsLaddersStairsAreRoofsPlugin>();
        loader.SendMessage("Awake");
        return plugin;
    }

    /// <summary>A .cfg in which each setting has its ## description.</summary>
    private static string Settings(params string[] lines) => "[General]\n" + string.Concat(lines.Select(l => "## d\n" + l + "\n\n"));

    /// <summary>
    /// The leaky tag goes on a child object, the way Leaky walks the tree below the prefab.
    /// </summary>
    private static GameObject Prefab(string name, Piece.PieceUsage usage = 0, bool leaky = false)
    {
        var prefab = new GameObject(name);
        prefab.AddComponent<Piece>().m_usage = usage;
        if (leaky) new GameObject("marker") { tag = "leaky" }.transform.SetParent(prefab.transform);
        return prefab;
    }

    /// <summary>
    /// Prefabs must be in m_prefabs before Awake is sent, since that message is what runs
    /// ZNetScene.Awake and any patch on it.
    /// </summary>
    private static void StartScene(params GameObject[] prefabs)
    {
        var scene = new GameObject("_NetScene").AddComponent<ZNetScene>();
        scene.m_prefabs.AddRange(prefabs);
        scene.gameObject.SendMessage("Awake");
    }

    /// <summary>
    /// The prefab's own Transform is among the results, so a tag on the prefab itself counts as
    /// leaky too.
    /// </summary>
    private static bool Leaky(GameObject prefab) => prefab.GetComponentsInChildren<Transform>(true).Any(t => t.gameObject.CompareTag("leaky"));

    [Fact]
    public void LoadAppliesPatchesAndBindsSettingsFromFileElseDefault()
    {
        // The file turns FloorsAreRoofs off, so the floor staying leaky and the log saying off
        // show the file value beats the default of true.
        Load(Settings("FloorsAreRoofs = false"));
        var patched = Harmony.GetAllPatchedMethods().Select(m => m.DeclaringType.Name + "." + m.Name).ToList();
        Assert.Contains("WearNTear.UpdateWear", patched);
        Assert.Contains("ZNetScene.Awake", patched);

        GameObject floor = Prefab("wood_floor", Piece.PieceUsage.Roof, leaky: true);
        StartScene(floor);
        Assert.True(Leaky(floor));
        Assert.Contains("Floors now count as roof: off", log.ToString());
    }

    [Fact]
    public void CleanupRemovesOrphanedEntryLogsItAndReloads()
    {
        Load(Settings("FloorsAreRoofs = false") + "OldKey = 1\n");
        Assert.DoesNotContain("OldKey", File.ReadAllText(ConfigFile));
        Assert.Contains("Cleaned orphaned config: OldKey = 1", log.ToString());
        Assert.Contains("Cleaned 1 orphaned config entr(y/ies)", log.ToString());

        loader.SendMessage("OnDestroy");
        Assert.DoesNotContain("OldKey", File.ReadAllText(ConfigFile));
        Assert.Contains("FloorsAreRoofs = false", File.ReadAllText(ConfigFile));
    }

    [Fact]
    public void CleanupKeepsDescribedKeysAndDropsKeysAfterBlankSectionOrComment()
    {
        // Only Kept sits right under its ## and # lines; each other key is cut off from its ##
        // line by a blank line, a section header or a ';' line and must be dropped, with every
        // other line left where it was.
        Load("[General]\n## a\n# Setting type: Boolean\n# Default value: true\nKept = 1\n## b\n\nAfterBlank = 1\n"
             + "## c\n[Other]\nAfterSection = 1\n## d\n; note\nAfterComment = 1\n");
        Assert.Equal("[General]\n## a\n# Setting type: Boolean\n# Default value: true\nKept = 1\n## b\n\n## c\n[Other]\n## d\n; note\n\n",
            File.ReadAllText(ConfigFile));

        // Clears the first load's messages so the check below sees only the second load.
        log.GetStringBuilder().Clear();
        // With CRLF endings and every key described, this file needs no cleanup and must come back
        // byte for byte, with nothing logged as cleaned.
        string untouched = Settings("FloorsAreRoofs = true").Replace("\n", "\r\n");
        Load(untouched);
        Assert.Equal(untouched, File.ReadAllText(ConfigFile));
        Assert.DoesNotContain("Cleaned", log.ToString());
    }

    [Fact]
    public void CleanupFailureOnlyWarns()
    {
        string cfg = Settings("OldKey = 1") + "Orphan = 1\n";
        File.WriteAllText(ConfigFile, cfg);
        loader = new GameObject("BepInEx_Manager");
        loader.AddComponent<FloorsLaddersStairsAreRoofsPlugin>();
        // The plugin was built, and read the file, before this lock; FileShare.None makes other
        // opens fail while Awake runs, and the test expects only a warning and the file unchanged.
        using (new FileStream(ConfigFile, FileMode.Open, FileAccess.ReadWrite, FileShare.None))
        {
            loader.SendMessage("Awake");
        }
        Assert.Contains("Config cleanup skipped", log.ToString());
        Assert.Equal(cfg, File.ReadAllText(ConfigFile));
    }

    [Fact]
    public void OnDestroySavesEachSettingWithItsDescription()
    {
        Load();
        loader.SendMessage("OnDestroy");
        string saved = File.ReadAllText(ConfigFile);
        foreach (string key in new[] { "FloorsAreRoofs", "FiresOnFloors", "SmeltersOnFloors", "RemoveRainDamage", "StairsLaddersAreRoofs" })
        {
            Assert.Matches("\n## [^\n]+\n# Setting type: Boolean\n# Default value: true\n" + key + " = true\n", saved);
        }
    }

    [Fact]
    public void FloorsLoseLeakyTagsOnEveryObject()
    {
        Load();
        GameObject floor = Prefab("wood_floor", Piece.PieceUsage.Roof);
        // Both the floor itself and a tagged child carry the tag; nothing below the floor may stay
        // leaky, while the wall, with no Roof usage, keeps its tag.
        floor.tag = "leaky";
        GameObject child = Prefab("beam", leaky: true);
        child.transform.SetParent(floor.transform);
        GameObject wall = Prefab("wood_wall", leaky: true);
        StartScene(floor, wall);
        Assert.False(Leaky(floor));
        Assert.True(Leaky(wall));
        Assert.Contains("Floors now count as roof: 1 (wood_floor)", log.ToString());
    }

    [Fact]
    public void StairsLoseLeakyTagsAndAreNotReportedLeaky()
    {
        Load();
        GameObject stair = Prefab("wood_stair", Piece.PieceUsage.StairLadder, leaky: true);
        StartScene(stair);
        Assert.False(Leaky(stair));
        Assert.Contains("count as roof: 1 (wood_stair)", log.ToString());
        Assert.DoesNotContain("still leaky", log.ToString());
    }

    [Fact]
    public void FiresAreFreedForFloors()
    {
        Load();
        GameObject fire = Prefab("fire_pit");
        // The Fireplace sits only on a child object, so the fire has to be found below the piece,
        // not on it.
        Prefab("flames").AddComponent<Fireplace>().transform.SetParent(fire.transform);
        Piece piece = fire.GetComponent<Piece>();
        piece.m_notOnWood = piece.m_groundOnly = piece.m_groundPiece = true;
        StartScene(fire);
        Assert.False(piece.m_notOnWood || piece.m_groundOnly || piece.m_groundPiece);
        Assert.Contains("Fires freed for floor placement: 1 (fire_pit [notOnWood groundOnly groundPiece])", log.ToString());
    }

    [Fact]
    public void FireFoundByComfortGroupAndAlreadyPlaceableFireListed()
    {
        Load();
        // brazier has no Fireplace, only the Fire comfort group; hearth has a Fireplace but no
        // flag to clear, so it is listed as already placeable, not counted as freed.
        GameObject brazier = Prefab("brazier");
        brazier.GetComponent<Piece>().m_comfortGroup = Piece.ComfortGroup.Fire;
        brazier.GetComponent<Piece>().m_groundOnly = true;
        GameObject hearth = Prefab("hearth");
        hearth.AddComponent<Fireplace>();
        StartScene(brazier, hearth);
        Assert.False(brazier.GetComponent<Piece>().m_groundOnly);
        Assert.Contains("Fires freed for floor placement: 1 (brazier [groundOnly])", log.ToString());
        Assert.Contains("Fires can be placed on floors: hearth", log.ToString());
    }

    [Fact]
    public void SmeltersAreFreedAndGetNoSupportWear()
    {
        Load();
        GameObject smelter = Prefab("smelter");
        smelter.AddComponent<Smelter>();
        WearNTear wear = smelter.AddComponent<WearNTear>();
        smelter.GetComponent<Piece>().m_notOnWood = smelter.GetComponent<Piece>().m_groundPiece = true;
        StartScene(smelter);
        Assert.False(smelter.GetComponent<Piece>().m_notOnWood || smelter.GetComponent<Piece>().m_groundPiece);
        // Besides the cleared flags, the smelter's WearNTear must get m_noSupportWear, which the
        // log lists as a third change.
        Assert.True(wear.m_noSupportWear);
        Assert.Contains("smelters and kilns can be placed on wood floors: 1 (smelter [notOnWood groundPiece noSupportWear])", log.ToString());
    }

    [Fact]
    public void RoofsTakeNoRainWearUntilTheSettingIsSwitchedOff()
    {
        FloorsLaddersStairsAreRoofsPlugin plugin = Load();
        GameObject floor = Prefab("wood_floor", Piece.PieceUsage.Roof), wall = Prefab("wood_wall");
        WearNTear floorWear = floor.AddComponent<WearNTear>(), wallWear = wall.AddComponent<WearNTear>();
        StartScene(floor, wall);
        Assert.Contains("floors no longer take rain damage: 1 (wood_floor)", log.ToString());
        floor.SendMessage("Awake");
        wall.SendMessage("Awake");
        for (float time = 1; time <= 300; time++)
        {
            floorWear.UpdateWear(time);
            wallWear.UpdateWear(time);
        }
        Assert.Equal(100f, floorWear.m_health);
        Assert.True(wallWear.m_health < 100f);

        // Once the setting is off, time 400 is at least 100 seconds past the last possible tick at
        // 300, so the wear runs; this shows the patch reads the setting on each call.
        File.WriteAllText(ConfigFile, Settings("RemoveRainDamage = false"));
        plugin.Config.Reload();
        floorWear.UpdateWear(400);
        Assert.True(floorWear.m_health < 100f);
    }

    [Fact]
    public void LeakyNonRoofFloorIsWarnedAbout()
    {
        Load();
        StartScene(Prefab("stone_floor", leaky: true), Prefab("wood_floor", Piece.PieceUsage.Roof, leaky: true), Prefab("rope_ladder", leaky: true));
        Assert.Contains("still leaky, no Floor usage flag: stone_floor", log.ToString());
        // Only the text after the first warning is searched, so the Roof floor must not be named
        // among the warnings, and the ladder with no usage flag must come last.
        Assert.DoesNotContain("wood_floor", log.ToString().Split("still leaky")[1]);
        Assert.EndsWith("still leaky, no usage flag: rope_ladder", log.ToString().TrimEnd());
    }
}
