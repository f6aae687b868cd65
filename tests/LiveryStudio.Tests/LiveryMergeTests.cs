// Tests of the craft layout conversions: merge and expand, removing paint, and moving paint off
// the legacy holder part in crafts and in saved vessels.
using System.Linq;
using LiveryStudio;
using Xunit;

/// <summary>
/// Each test builds craft or vessel ConfigNodes by hand and checks LiveryMerge's counts and the
/// node layout it leaves behind.
/// </summary>
public class LiveryMergeTests
{
    /// <summary>
    /// Adds a PART node to the craft. persistentId is the id's hash masked to its low 16 bits, so
    /// it is a decimal from 0 to 65535. The rotation is always the identity, and srfN is written
    /// only when one is given.
    /// </summary>
    static ConfigNode Part(ConfigNode craft, string id, string pos = "0,0,0", string srfN = null)
    {
        var p = craft.AddNode("PART");
        p.AddValue("part", id);
        p.AddValue("persistentId", (id.GetHashCode() & 0xffff).ToString());
        p.AddValue("pos", pos);
        p.AddValue("rot", "0,0,0,1");
        if (srfN != null) p.AddValue("srfN", srfN);
        return p;
    }

    /// <summary>
    /// Adds a master paint module at paintFormat 1 with one PIECE per layer name. All pieces share
    /// pos 0,1,0, scale 2 and depth 0.2, so they differ only in layer and in data, which is "DATA-"
    /// plus the layer.
    /// </summary>
    static ConfigNode Master(ConfigNode part, params string[] layers)
    {
        var m = part.AddNode("MODULE");
        m.AddValue("name", LiveryMerge.MasterModule);
        m.AddValue("paintFormat", "1");
        foreach (var layer in layers)
        {
            var piece = m.AddNode("PIECE");
            // The parent is the holding part's own "part" value, so every piece is hosted on this
            // part.
            piece.AddValue("parent", part.GetValue("part"));
            piece.AddValue("pos", "0,1,0");
            piece.AddValue("rot", "0,0,0,1");
            piece.AddValue("scale", "2");
            piece.AddValue("depth", "0.2");
            piece.AddValue("layer", layer);
            piece.AddValue("data", "DATA-" + layer);
        }
        return m;
    }

    [Fact]
    public void Expand_ThenMerge_GivesThePiecesBackInOneMasterModuleOnTheFirstPart()
    {
        var craft = new ConfigNode();
        craft.AddValue("ship", "Test");
        Part(craft, "cockpit_1");
        var wing = Part(craft, "wing_2", "3,0,0");
        Master(wing, "top", "left");

        // Expand returns how many pieces became parts: two layers give 2.
        Assert.Equal(2, LiveryMerge.Expand(craft));
        var pieces = craft.GetNodes("PART").Where(p => p.GetValue("part").StartsWith(LiveryMerge.PieceName)).ToArray();
        Assert.Equal(2, pieces.Length);
        Assert.False(LiveryMerge.HasPaintModule(wing));
        // The first piece part sits at the wing's pos 3,0,0 plus the piece's pos 0,1,0.
        Assert.Equal("3,1,0", pieces[0].GetValue("pos"));
        // The wing gains one link value per piece part created from it.
        Assert.Equal(2, wing.GetValues("link").Length);
        Assert.NotEqual(pieces[0].GetValue("persistentId"), pieces[1].GetValue("persistentId"));

        // Merge reports the same 2 pieces, and it removes the piece parts, leaving only cockpit_1
        // and wing_2 in their order.
        Assert.Equal(2, LiveryMerge.Merge(craft));
        var parts = craft.GetNodes("PART");
        Assert.Equal(new[] { "cockpit_1", "wing_2" }, parts.Select(p => p.GetValue("part")));
        Assert.Empty(wing.GetValues("link"));
        // The rebuilt module lands on parts[0], the cockpit, although every piece still names
        // wing_2 as its parent. Layer order and the saved pos, scale and data come back as they
        // were before Expand.
        var master = parts[0].GetNodes("MODULE").Single(m => m.GetValue("name") == LiveryMerge.MasterModule);
        var merged = master.GetNodes("PIECE");
        Assert.Equal(new[] { "top", "left" }, merged.Select(p => p.GetValue("layer")));
        Assert.All(merged, p => Assert.Equal("wing_2", p.GetValue("parent")));
        Assert.Equal("DATA-left", merged[1].GetValue("data"));
        Assert.Equal("0,1,0", merged[1].GetValue("pos"));
        Assert.Equal("2", merged[1].GetValue("scale"));
    }

    [Fact]
    public void Expand_KeepsAPieceWhoseHostIsGone_InItsHoldersModule()
    {
        var craft = new ConfigNode();
        var wing = Part(craft, "wing_2");
        // The second piece now names gone_9, which no PART in the craft has, so only "top" can be
        // expanded.
        Master(wing, "top", "left").GetNodes("PIECE")[1].SetValue("parent", "gone_9");
        Assert.Equal(1, LiveryMerge.Expand(craft));
        var kept = wing.GetNodes("MODULE").Single(m => m.GetValue("name") == LiveryMerge.MasterModule).GetNodes("PIECE");
        Assert.Equal("left", kept.Single().GetValue("layer"));
    }

    [Fact]
    public void ACraftWithoutPaint_ComesThroughEveryConversionUnchanged()
    {
        var craft = new ConfigNode();
        craft.AddValue("ship", "Plain");
        Part(craft, "cockpit_1");
        Part(craft, "wing_2", "1,0,0", "srfAttach,cockpit_1");
        // The whole serialized text is compared, so none of the three calls may add, drop or
        // reorder any value.
        string before = craft.ToString();
        Assert.Equal(0, LiveryMerge.Merge(craft));
        Assert.Equal(0, LiveryMerge.Migrate(craft));
        Assert.Equal(0, LiveryMerge.Expand(craft));
        Assert.Equal(before, craft.ToString());
    }

    [Fact]
    public void ANewerPaintModule_IsNeitherExpandedNorMergedInto()
    {
        var craft = new ConfigNode();
        var root = Part(craft, "cockpit_1");
        // paintFormat 2 marks the module as newer, and IsNewer on its part must then be true.
        Master(root, "top").SetValue("paintFormat", "2");
        Assert.True(LiveryMerge.IsNewer(root));
        Assert.Equal(0, LiveryMerge.Expand(craft));
        // A holder is named LegacyPartName plus a suffix and is attached through srfN to the
        // cockpit, which carries the newer module.
        var holder = Part(craft, LiveryMerge.LegacyPartName + "_9", "0,0,0", "srfAttach,cockpit_1");
        Master(holder, "left");
        // Migrate must not move paint into a newer module, so it reports 0 and both parts stay.
        Assert.Equal(0, LiveryMerge.Migrate(craft));
        Assert.Equal(2, craft.GetNodes("PART").Length);
    }

    [Fact]
    public void RemovePaint_DropsHoldersAndEveryMasterModule()
    {
        var craft = new ConfigNode();
        var root = Part(craft, "cockpit_1");
        Master(root, "top");
        Master(root, "left");
        Part(craft, LiveryMerge.LegacyPartName + "_7");
        // RemovePaint adds the "part" value of each part it deletes to this set.
        var removed = new System.Collections.Generic.HashSet<string>();
        LiveryMerge.RemovePaint(craft, removed);
        Assert.Equal(new[] { LiveryMerge.LegacyPartName + "_7" }, removed);
        // Both master modules on the root go, along with the holder part, leaving one PART.
        Assert.Single(craft.GetNodes("PART"));
        Assert.False(LiveryMerge.HasPaintModule(root));
    }

    [Fact]
    public void Migrate_MovesTheHoldersPaintOntoItsHost_AndStripsTheLinks()
    {
        var craft = new ConfigNode();
        var root = Part(craft, "cockpit_1");
        Master(root, "top");
        var body = Part(craft, "fuselage_2");
        // The space after the comma in srfN must not stop the host fuselage_2 from being found.
        var holder = Part(craft, LiveryMerge.LegacyPartName + "_3", "0,0,0", "srfAttach, fuselage_2");
        Master(holder, "left", "right");
        body.AddValue("link", LiveryMerge.LegacyPartName + "_3");
        // This holder's srfN names a part that does not exist, so its paint is expected to go to
        // the root part.
        var orphan = Part(craft, LiveryMerge.LegacyPartName + "_4", "0,0,0", "srfAttach,nowhere_9");
        Master(orphan, "under");

        // The count is the two holders removed. Their pieces move and the link to the removed
        // holder is dropped.
        Assert.Equal(2, LiveryMerge.Migrate(craft));
        Assert.Equal(new[] { "cockpit_1", "fuselage_2" }, craft.GetNodes("PART").Select(p => p.GetValue("part")));
        Assert.Empty(body.GetValues("link"));
        Assert.Equal(new[] { "left", "right" }, body.GetNode("MODULE").GetNodes("PIECE").Select(p => p.GetValue("layer")));
        // The root keeps its own "top" first, and the orphan's "under" is appended after it.
        Assert.Equal(new[] { "top", "under" }, root.GetNode("MODULE").GetNodes("PIECE").Select(p => p.GetValue("layer")));
    }

    [Fact]
    public void MigrateVessel_MovesPaintToTheParentAndRenumbersEveryIndex()
    {
        // Vessel parts refer to each other by their index in the PART list. Removing the holder at
        // index 1 reattaches its child to the holder's parent and shifts every higher index down
        // by one.
        var vessel = new ConfigNode("VESSEL");
        vessel.AddValue("name", "Ship");
        vessel.AddValue("root", "0");
        ConfigNode Vp(string name, string parent) { var p = vessel.AddNode("PART"); p.AddValue("name", name); p.AddValue("parent", parent); return p; }
        var root = Vp("cockpit", "0");
        var holder = Vp(LiveryMerge.LegacyPartName, "0");
        Master(holder, "top");
        // The wing is at index 2, and its parent 1 is the holder.
        var wing = Vp("wing", "1");
        wing.AddValue("srfN", "srfAttach,0");
        // The tail is at index 3. Both parent and attN name index 3, which must become 2.
        var tail = Vp("tail", "3");
        tail.AddValue("attN", "bottom,3,x");

        Assert.Equal(1, LiveryMerge.MigrateVessel(vessel));
        Assert.Equal(new[] { "cockpit", "wing", "tail" }, vessel.GetNodes("PART").Select(p => p.GetValue("name")));
        Assert.Equal("0", wing.GetValue("parent"));
        // A rewritten srfN or attN gains a space after its first comma, even where the index, like
        // 0 here, is unchanged.
        Assert.Equal("srfAttach, 0", wing.GetValue("srfN"));
        Assert.Equal("2", tail.GetValue("parent"));
        Assert.Equal("bottom, 2,x", tail.GetValue("attN"));
        Assert.Equal("top", root.GetNode("MODULE").GetNode("PIECE").GetValue("layer"));
    }
}
