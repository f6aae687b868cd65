// Tests of what the game starts: paint storage added to every part definition, and paint moved
// onto the root part in the editor, at launch and when a saved vessel loads.
using System.IO;
using System.Linq;
using LiveryStudio;
using Xunit;

/// <summary>
/// Loads part definitions, craft files and a saved game, and checks where the paint module ends up
/// on each.
/// </summary>
public class PaintHostTests
{
    /// <summary>
    /// Moved copies of legacy crafts are expected in this folder under the game root.
    /// </summary>
    static string PluginData => Path.Combine(KSPUtil.ApplicationRootPath, "GameData/LiveryStudio/PluginData");

    [Fact]
    public void EveryPartDefinition_CarriesThePaintModule_AndPartsWithoutPaintDropIt()
    {
        World.Start();
        // The startup log must report the module added to exactly 5 part definitions.
        Assert.Contains("[LiveryStudio] paint storage added to 5 part definitions", World.StartLog);
        Assert.All(PartLoader.LoadedPartsList, ap => Assert.True(ap.partPrefab.Modules.Contains("ModuleLiveryMaster"), ap.name));

        EditorLogic.LoadShipFromFile(Game.CraftPath("Painted Plane"));
        Assert.All(EditorLogic.fetch.ship.parts, p => Assert.NotNull(p.Modules.GetModule<ModuleLiveryMaster>()));
        Game.Frames(2);
        var parts = EditorLogic.fetch.ship.parts;
        // After two frames only the root part holds paint, and every other part has dropped the
        // module entirely.
        Assert.True(parts[0].Modules.GetModule<ModuleLiveryMaster>().Holds);
        Assert.All(parts.Skip(1), p => Assert.Null(p.Modules.GetModule<ModuleLiveryMaster>()));
    }

    [Fact]
    public void ALegacyCraftInTheEditor_IsSavedMovedAndReloaded()
    {
        World.Start();
        World.Log.Clear();
        EditorLogic.LoadShipFromFile(Game.CraftPath("Old Paint Plane"));
        Assert.Contains(EditorLogic.fetch.ship.parts, p => p.partInfo.name == LiveryMerge.LegacyPartName);
        // After three frames the legacy part is gone, a moved copy has been written, the player
        // sees a screen message, and some part holds the paint.
        Game.Frames(3);
        Assert.DoesNotContain(EditorLogic.fetch.ship.parts, p => p.partInfo.name == LiveryMerge.LegacyPartName);
        Assert.True(File.Exists(Path.Combine(PluginData, "moved-paint.craft")));
        Assert.Contains(World.Log, l => l.StartsWith("[screen] Livery Studio moved this craft's paint onto its root part."));
        Assert.Contains(EditorLogic.fetch.ship.parts, p => p.Modules.GetModule<ModuleLiveryMaster>()?.Holds == true);
    }

    [Fact]
    public void LaunchingALegacyCraft_LaunchesAMovedCopy_AndASavedVesselIsMovedOnLoad()
    {
        World.Start();
        try
        {
            World.Log.Clear();
            EditorLogic.LoadShipFromFile(Game.CraftPath("Old Paint Plane"));
            EditorLogic.fetch.launchVessel();
            Game.Frames(3);
            // The launch loads the moved copy's path in place of the loaded craft.
            Assert.Equal(Path.Combine(PluginData, "moved-paint-launch.craft"), FlightDriver.newShipToLoadPath);
            Assert.DoesNotContain(FlightGlobals.ActiveVessel.parts, p => p.partInfo.name == LiveryMerge.LegacyPartName);

            World.Log.Clear();
            // The saved game loads vessel index 0, which must be moved on load and logged.
            FlightDriver.StartAndFocusVessel(Path.Combine(Game.Root, "saves", "default", "old-paint.sfs"), 0);
            Game.Frames(3);
            Assert.Contains(World.Log, l => l.StartsWith("[LiveryStudio] moved paint onto the root part of"));
            Assert.DoesNotContain(FlightGlobals.ActiveVessel.parts, p => p.partInfo.name == LiveryMerge.LegacyPartName);
            Assert.Contains(FlightGlobals.ActiveVessel.parts, p => p.Modules.GetModule<ModuleLiveryMaster>()?.Holds == true);
        }
        finally
        {
            // Whatever the asserts did, the game returns to the SPH editor with the sample craft.
            EditorDriver.StartAndLoadVessel(Game.CraftPath(Game.SampleCraft), EditorFacility.SPH);
            Game.Frames(3);
        }
    }
}
