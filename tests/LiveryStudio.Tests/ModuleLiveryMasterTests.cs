// Tests of the paint module's storage: pieces saved and loaded with the craft, unreadable pieces
// and a newer paint format kept as they were.
using System.Linq;
using LiveryStudio;
using UnityEngine;
using Xunit;

/// <summary>
/// Runs the paint module's OnLoad and OnSave on ConfigNodes and checks that the written nodes keep
/// what was read.
/// </summary>
public class ModuleLiveryMasterTests
{
    /// <summary>
    /// Starts the world, puts a Part on a fresh GameObject and adds the module by name. The cast
    /// requires AddModule to return a ModuleLiveryMaster.
    /// </summary>
    static ModuleLiveryMaster NewModule()
    {
        World.Start();
        var part = new GameObject("part").AddComponent<Part>();
        return (ModuleLiveryMaster)part.AddModule("ModuleLiveryMaster", true);
    }

    /// <summary>
    /// Runs OnSave into a fresh MODULE node and returns whatever the module wrote.
    /// </summary>
    static ConfigNode Saved(ModuleLiveryMaster m)
    {
        var node = new ConfigNode("MODULE");
        m.OnSave(node);
        return node;
    }

    [Fact]
    public void Pieces_SaveAsTheyWereLoaded_WithDefaultsForMissingValues()
    {
        var node = new ConfigNode("MODULE");
        node.AddValue("name", "ModuleLiveryMaster");
        // Piece a sets every value. Piece b has only a parent and an unreadable order. Piece bad
        // has an unreadable pos.
        var a = node.AddNode("PIECE");
        a.AddValue("parent", "wing_4");
        a.AddValue("parentPid", "77");
        a.AddValue("pos", "1,2,3");
        a.AddValue("rot", "0,0,0,1");
        a.AddValue("scale", "1.5");
        a.AddValue("layer", "top");
        a.AddValue("fullSkin", "True");
        a.AddValue("order", "3");
        a.AddValue("data", "PICTURE");
        var b = node.AddNode("PIECE");
        b.AddValue("parent", "tail_5");
        b.AddValue("order", "x");
        var bad = node.AddNode("PIECE");
        bad.AddValue("parent", "nose_6");
        // Even though this pos cannot be parsed, the piece is still saved and its text is written
        // back unchanged.
        bad.AddValue("pos", "not,a,vector");

        var m = NewModule();
        m.OnLoad(node);
        var saved = Saved(m);
        Assert.Equal("1", saved.GetValue("paintFormat"));
        var pieces = saved.GetNodes("PIECE");
        Assert.Equal(3, pieces.Length);
        Assert.Equal("wing_4", pieces[0].GetValue("parent"));
        Assert.Equal("77", pieces[0].GetValue("parentPid"));
        Assert.Equal(new Vector3(1, 2, 3), ConfigNode.ParseVector3(pieces[0].GetValue("pos")));
        Assert.Equal("1.5", pieces[0].GetValue("scale"));
        Assert.Equal("True", pieces[0].GetValue("fullSkin"));
        Assert.Equal("3", pieces[0].GetValue("order"));
        Assert.Equal("PICTURE", pieces[0].GetValue("data"));
        // Piece b receives defaults: gloss 0.5, spec -1, and order 0 in place of the unparsable
        // "x".
        Assert.Equal("0.5", pieces[1].GetValue("gloss"));
        Assert.Equal("0", pieces[1].GetValue("order"));
        Assert.Equal("-1", pieces[1].GetValue("spec"));
        Assert.Equal("not,a,vector", pieces[2].GetValue("pos"));

        var again = NewModule();
        again.OnLoad(saved);
        // Loading the saved output again must write identical text, so a save and load round trip
        // is stable.
        Assert.Equal(saved.ToString(), Saved(again).ToString());
    }

    [Fact]
    public void ANewerPaintFormat_IsKeptUnread_AndThePlayerIsTold()
    {
        World.Start();
        // The log is emptied so that the check below searches only messages logged after this
        // point.
        World.Log.Clear();
        {
            var node = new ConfigNode("MODULE");
            node.AddValue("name", "ModuleLiveryMaster");
            node.AddValue("paintFormat", "2");
            // SHAPES is a child this format does not read, but it must come back from OnSave
            // unchanged, along with paintFormat 2.
            node.AddNode("SHAPES").AddValue("x", "1");
            var m = NewModule();
            m.OnLoad(node);
            Assert.Contains("[screen] " + PaintFormat.Newer, World.Log);
            var saved = Saved(m);
            Assert.Equal("2", saved.GetValue("paintFormat"));
            Assert.Equal("1", saved.GetNode("SHAPES").GetValue("x"));
        }
    }

    [Fact]
    public void AModuleWithNoPieces_WritesNothing()
    {
        var m = NewModule();
        m.OnLoad(new ConfigNode("MODULE"));
        // Saved runs OnSave into a new node on each call. With no pieces, neither call may write
        // any value or node.
        Assert.Equal(0, Saved(m).CountValues + Saved(m).CountNodes);
    }

    [Fact]
    public void InTheEditor_PaintMovesToTheNewRootPart()
    {
        World.Start();
        EditorLogic.LoadShipFromFile(Game.CraftPath("Painted Plane"));
        Game.Frames(2);
        var parts = EditorLogic.fetch.ship.parts;
        var oldRoot = parts[0];
        var body = parts.Find(p => p.partInfo.name == "ex-fuselage");
        // After the reroot, the two pieces must sit on the new root, the old root must lose its
        // module, and the saved ship must list the new root first.
        EditorLogic.fetch.Reroot(body);
        Game.Frames(2);
        Assert.Equal(2, body.Modules.GetModule<ModuleLiveryMaster>().PieceCount);
        Assert.Null(oldRoot.Modules.GetModule<ModuleLiveryMaster>());
        var saved = EditorLogic.fetch.ship.SaveShip().GetNodes("PART")[0];
        // The saved part value is the part name plus an underscore suffix.
        Assert.StartsWith("ex-fuselage_", saved.GetValue("part"));
        Assert.Equal(2, saved.GetNodes("MODULE").Single(m => m.GetValue("name") == "ModuleLiveryMaster").GetNodes("PIECE").Length);
    }
}
