/*
 * Converts craft and vessel ConfigNodes between two paint layouts: a master module that holds
 * PIECE child nodes, and separate piece parts, each surface-attached to its host and named in the
 * host's link values. Expand turns readable master modules into piece parts. Merge calls Expand
 * first and then folds every piece part into one master module on the first PART node, so paint
 * ends up in a single module whichever layout it arrived in. Migrate and MigrateVessel move the
 * module off legacy holder parts onto a real host. Migrate finds parts by id in a craft;
 * MigrateVessel finds them by index in a vessel, so it must rewrite every index after each
 * removal. A craft with no paint parts or modules comes through each method unchanged.
 */
using System.Collections.Generic;
using UnityEngine;

namespace LiveryStudio
{
    /// <summary>
    /// The .craft boundary, in both directions.
    ///
    /// A craft containing no paint must come back exactly as it went in.
    /// </summary>
    public static class LiveryMerge
    {
        public const string PieceName = "liverystudio-piece";
        public const string PieceModule = "ModuleLiveryPiece";
        public const string MasterModule = "ModuleLiveryMaster";
        /// <summary>The legacy paint holder part's name.</summary>
        public const string LegacyPartName = "liverystudio-paint";
        private const uint BaseId = 3100000000u;

        /// <summary>True for anything that carries or is a piece of my paint.</summary>
        public static bool IsLiveryPart(Part part)
        {
            // Works on a live Part and matches either the legacy holder name or the second name
            // prefix. The ConfigNode helpers below test the saved "part" value instead.
            if (part == null || part.partInfo == null)
                return false;
            string name = part.partInfo.name;
            return name == LegacyPartName || name.StartsWith("conformaldecals-");
        }

        private static bool IsLegacy(ConfigNode part)
        {
            // A saved "part" value is the part name followed by an underscore and an id, hence the
            // prefix test and not an equality test.
            string id = part.GetValue("part");
            return id != null && id.StartsWith("liverystudio-paint_");
        }

        private static ConfigNode Module(ConfigNode part, string name)
        {
            // Returns the first MODULE with that name, or null. Further modules with the same name
            // are ignored here, which is why RemovePaint loops.
            foreach (ConfigNode module in part.GetNodes("MODULE"))
                if (module.GetValue("name") == name)
                    return module;
            return null;
        }

        private static string Or(string value, string fallback)
        {
            return string.IsNullOrEmpty(value) ? fallback : value;
        }

        /// <summary>Parts that would be removed, by sort.</summary>
        public static void Count(IList<Part> parts, out int decals, out int holders, out int pieces)
        {
            // decals counts piece parts. holders counts parts whose master module holds paint, and
            // pieces sums those modules' piece counts.
            decals = holders = pieces = 0;
            foreach (Part p in parts)
            {
                if (p == null)
                    continue;
                if (p.partInfo != null && p.partInfo.name == PieceName)
                    decals++;
                var master = p.GetComponent<ModuleLiveryMaster>();
                if (master != null && master.Holds)
                {
                    holders++;
                    pieces += master.PieceCount;
                }
            }
        }

        /// <summary>Converts one craft to the current format. Returns the number of decal parts removed.</summary>
        public static int Merge(ConfigNode craft)
        {
            // Expand runs first, so pieces stored in a readable master module become piece parts
            // and are gathered below with all the others.
            Expand(craft);
            ConfigNode[] parts = craft.GetNodes("PART");
            if (parts.Length == 0)
                return 0;

            var byId = new Dictionary<string, ConfigNode>();
            foreach (ConfigNode p in parts)
                byId[p.GetValue("part")] = p;

            var pieces = new List<ConfigNode>();
            foreach (ConfigNode p in parts)
            {
                string id = p.GetValue("part");
                // Only piece parts whose module has a non-empty liveryLayer are folded in. Others
                // stay as parts.
                if (id == null || !id.StartsWith(PieceName))
                    continue;
                ConfigNode module = Module(p, PieceModule);
                if (module != null && !string.IsNullOrEmpty(module.GetValue("liveryLayer")))
                    pieces.Add(p);
            }
            if (pieces.Count == 0)
                return 0;

            // The merged module always goes on the first PART node, whichever parts hosted the
            // pieces.
            ConfigNode root = parts[0];
            var master = new ConfigNode("MODULE");
            master.AddValue("name", MasterModule);
            master.AddValue("isEnabled", "True");
            master.AddValue("paintFormat", "1");
            var merged = new HashSet<string>();
            int count = 0;

            foreach (ConfigNode p in pieces)
            {
                ConfigNode module = Module(p, PieceModule);
                string[] srfN = (p.GetValue("srfN") ?? "").Split(',');
                ConfigNode host;
                // srfN is "attach node, host id, …". A piece with no such field, or whose host id
                // matches no part, is left as a separate part.
                if (srfN.Length < 2 || !byId.TryGetValue(srfN[1], out host))
                    continue;

                ConfigNode piece = master.AddNode("PIECE");
                piece.AddValue("parent", srfN[1]);
                // The host's persistentId is saved next to its id, so Expand can still find the
                // host if ids change. A missing value is stored as "0".
                piece.AddValue("parentPid", Or(host.GetValue("persistentId"), "0"));
                piece.AddValue("pos", p.GetValue("attPos0"));
                piece.AddValue("rot", p.GetValue("attRot0"));
                piece.AddValue("scale", Or(module.GetValue("scale"), "1"));
                piece.AddValue("depth", Or(module.GetValue("depth"), ".1"));
                piece.AddValue("opacity", Or(module.GetValue("opacity"), "1"));
                piece.AddValue("cutoff", Or(module.GetValue("cutoff"), "0"));
                piece.AddValue("wear", Or(module.GetValue("wear"), "0"));
                piece.AddValue("order", Or(module.GetValue("liveryOrder"), "-1"));
                piece.AddValue("layer", module.GetValue("liveryLayer"));
                piece.AddValue("preset", module.GetValue("liveryPreset") ?? "");
                piece.AddValue("element", module.GetValue("liveryElement") ?? "");
                piece.AddValue("hide", module.GetValue("liveryHide") ?? "");
                piece.AddValue("fullSkin", Or(module.GetValue("liveryFullSkin"), "False"));
                piece.AddValue("spec", Or(module.GetValue("matSpec"), "-1"));
                piece.AddValue("gloss", Or(module.GetValue("matGloss"), "0.5"));
                piece.AddValue("metal", Or(module.GetValue("matMetal"), "0"));
                piece.AddValue("tint", Or(module.GetValue("matTint"), "1,1,1"));
                // Values taken straight from the piece module (data, layer, pos, rot) get no
                // fallback, unlike the optional ones that Or fills above.
                piece.AddValue("data", module.GetValue("drawData"));
                merged.Add(p.GetValue("part"));
                count++;
            }
            if (count == 0)
                return 0;

            // Parts are removed only after all were read, and only those actually merged, so
            // skipped pieces stay with their links.
            foreach (ConfigNode p in pieces)
                if (merged.Contains(p.GetValue("part")))
                    craft.RemoveNode(p);
            // Host parts name their pieces in "link" values, which would dangle once the pieces
            // are gone.
            StripLinks(craft, merged);
            root.AddNode(master);
            return count;
        }

        public static void RemovePaint(ConfigNode craft, HashSet<string> removed)
        {
            foreach (ConfigNode p in craft.GetNodes("PART"))
            {
                // Whole legacy holder parts are dropped and their ids are added to the caller's
                // set. Other parts lose every master module, even duplicates.
                if (IsLegacy(p))
                {
                    removed.Add(p.GetValue("part"));
                    craft.RemoveNode(p);
                    continue;
                }
                ConfigNode master;
                while ((master = Module(p, MasterModule)) != null)
                    p.RemoveNode(master);
            }
        }

        public static int Migrate(ConfigNode craft)
        {
            ConfigNode[] parts = craft.GetNodes("PART");
            if (parts.Length == 0)
                return 0;

            var byId = new Dictionary<string, ConfigNode>();
            foreach (ConfigNode p in parts)
            {
                string id = p.GetValue("part");
                if (id != null)
                    byId[id] = p;
            }

            var removed = new HashSet<string>();
            foreach (ConfigNode p in parts)
            {
                if (!IsLegacy(p))
                    continue;
                // The host id is the second srfN field, trimmed. If it is missing, unknown or
                // another legacy holder, the first PART node is used instead.
                string[] srfN = (p.GetValue("srfN") ?? "").Split(',');
                ConfigNode host = null;
                if (srfN.Length > 1)
                    byId.TryGetValue(srfN[1].Trim(), out host);
                if (host == null || IsLegacy(host))
                    host = parts[0];
                // When the first part is itself a legacy holder, or Adopt refuses, the holder
                // stays in place and is not counted.
                if (!IsLegacy(host) && Adopt(host, Module(p, MasterModule)))
                {
                    removed.Add(p.GetValue("part"));
                    craft.RemoveNode(p);
                }
            }
            StripLinks(craft, removed);
            return removed.Count;
        }

        /// <summary>
        /// Vessel parts refer to each other by position in the PART list, so after each removal the
        /// list is read again and every index is shifted. Holders that cannot be moved go into
        /// skipped, so the loop ends when no holder is left that has not been tried.
        /// </summary>
        public static int MigrateVessel(ConfigNode vessel)
        {
            int migrated = 0;
            var skipped = new HashSet<ConfigNode>();
            while (true)
            {
                ConfigNode[] parts = vessel.GetNodes("PART");
                int legacy = -1;
                for (int i = 0; i < parts.Length; i++)
                {
                    if (parts[i].GetValue("name") == LegacyPartName && !skipped.Contains(parts[i]))
                    {
                        legacy = i;
                        break;
                    }
                }
                if (legacy < 0)
                    return migrated;

                // Index rejects legacy holders, so paint never moves onto another holder. When the
                // parent fails, the vessel root is tried instead.
                int host = Index(parts[legacy].GetValue("parent"), parts);
                if (host < 0)
                    host = Index(vessel.GetValue("root"), parts);
                if (host < 0 || host == legacy || !Adopt(parts[host], Module(parts[legacy], MasterModule)))
                {
                    skipped.Add(parts[legacy]);
                    continue;
                }

                // The removed holder's children are re-parented to its own parent before Reindex
                // runs, so the shift below also corrects them.
                string parent = parts[legacy].GetValue("parent") ?? "-1";
                foreach (ConfigNode p in parts)
                {
                    if (p == parts[legacy])
                        continue;
                    if ((p.GetValue("parent") ?? "").Trim() == legacy.ToString())
                        p.SetValue("parent", parent, false);
                }
                vessel.RemoveNode(parts[legacy]);
                // Example: removing index 3 turns a parent of 5 into 4, leaves 1 as it is, and
                // turns any remaining 3 into -1.
                Reindex(vessel, legacy);
                migrated++;
            }
        }

        private static int Index(string value, ConfigNode[] parts)
        {
            int index;
            // Non-numeric values, values out of range and legacy holders all give -1.
            if (!int.TryParse(value, out index) || index < 0 || index >= parts.Length || parts[index].GetValue("name") == LegacyPartName)
                return -1;
            return index;
        }

        private static bool Adopt(ConfigNode host, ConfigNode module)
        {
            // A holder with no master module has nothing to move, so it can still be removed.
            if (module == null)
                return true;
            ConfigNode existing = Module(host, MasterModule);
            if (existing == null)
            {
                host.AddNode(module.CreateCopy());
                return true;
            }
            // Pieces are appended to an existing module only when PaintFormat.Reads accepts both
            // modules. On false, the caller keeps the holder.
            if (!PaintFormat.Reads(existing) || !PaintFormat.Reads(module))
                return false;
            if (!existing.HasValue("paintFormat"))
                existing.AddValue("paintFormat", "1");
            foreach (ConfigNode piece in module.GetNodes("PIECE"))
                existing.AddNode(piece.CreateCopy());
            return true;
        }

        private static void Reindex(ConfigNode vessel, int gone)
        {
            foreach (ConfigNode.Value value in vessel.values)
                if (value.name == "root")
                    value.value = Shift(value.value, gone);

            foreach (ConfigNode part in vessel.GetNodes("PART"))
            {
                foreach (ConfigNode.Value value in part.values)
                {
                    // parent and sym hold plain indices. srfN and attN hold an index in their
                    // second comma field.
                    if (value.name == "parent" || value.name == "sym")
                    {
                        value.value = Shift(value.value, gone);
                    }
                    else if (value.name == "srfN" || value.name == "attN")
                    {
                        int first = value.value.IndexOf(',');
                        if (first < 0)
                            continue;
                        int second = value.value.IndexOf(',', first + 1);
                        // With no second comma, the index runs to the end of the string. Example:
                        // "srfAttach,4" with gone 2 becomes "srfAttach, 3", rewritten with a space
                        // after the comma.
                        if (second < 0)
                            second = value.value.Length;
                        value.value = value.value.Substring(0, first) + ", " + Shift(value.value.Substring(first + 1, second - first - 1), gone) + value.value.Substring(second);
                    }
                }
            }
        }

        private static string Shift(string index, int gone)
        {
            int i;
            // Values that are not numbers are returned unchanged.
            if (!int.TryParse(index.Trim(), out i))
                return index;
            return (i == gone ? -1 : i > gone ? i - 1 : i).ToString();
        }

        private static void StripLinks(ConfigNode craft, HashSet<string> ids)
        {
            foreach (ConfigNode part in craft.GetNodes("PART"))
            {
                // The loop runs backwards, so removing a value does not skip the one after it.
                for (int i = part.values.Count - 1; i >= 0; i--)
                {
                    if (part.values[i].name == "link" && ids.Contains(part.values[i].value))
                        part.values.Remove(part.values[i]);
                }
            }
        }

        public static bool HasPaintModule(ConfigNode part)
        {
            return Module(part, MasterModule) != null;
        }

        /// <summary>
        /// True when a master module is present but PaintFormat.Reads rejects it. Expand leaves
        /// such parts alone.
        /// </summary>
        public static bool IsNewer(ConfigNode part)
        {
            ConfigNode master = Module(part, MasterModule);
            return master != null && !PaintFormat.Reads(master);
        }

        public static int Expand(ConfigNode craft)
        {
            ConfigNode[] parts = craft.GetNodes("PART");
            var hosts = new List<ConfigNode>();
            foreach (ConfigNode p in parts)
                if (HasPaintModule(p) && !IsNewer(p))
                    hosts.Add(p);
            if (hosts.Count == 0)
                return 0;

            var byId = new Dictionary<string, ConfigNode>();
            var byPid = new Dictionary<string, ConfigNode>();
            // claimed holds every existing part id and persistentId, so new pieces cannot collide
            // with existing parts or with each other.
            var claimed = new HashSet<string>();
            foreach (ConfigNode p in parts)
            {
                byId[p.GetValue("part")] = p;
                claimed.Add(p.GetValue("part"));
                string pid = p.GetValue("persistentId");
                if (pid != null)
                {
                    byPid[pid] = p;
                    claimed.Add(pid);
                }
            }

            // Each piece takes two numbers: next for its part id and next + 1 for its
            // persistentId. next moves in steps of 2 until neither is taken, so the first piece
            // tries BaseId + 2 and BaseId + 3.
            uint next = BaseId;
            int written = 0;
            var emptied = new HashSet<string>();

            foreach (ConfigNode holder in hosts)
            {
                ConfigNode master = Module(holder, MasterModule);
                foreach (ConfigNode piece in master.GetNodes("PIECE"))
                {
                    ConfigNode host;
                    // The host is found by part id first and by persistentId second. A piece that
                    // matches neither is not written as a part.
                    if (!byId.TryGetValue(piece.GetValue("parent") ?? "", out host)
                        && !byPid.TryGetValue(piece.GetValue("parentPid") ?? "", out host))
                        continue;
                    string hostId = host.GetValue("part");

                    do
                        next += 2;
                    while (claimed.Contains("liverystudio-piece_" + next) || claimed.Contains((next + 1).ToString()));
                    string id = "liverystudio-piece_" + next;
                    claimed.Add(id);
                    claimed.Add((next + 1).ToString());

                    Vector3 rel = ConfigNode.ParseVector3(piece.GetValue("pos"));       // host-local
                    Quaternion relRot = ConfigNode.ParseQuaternion(piece.GetValue("rot"));
                    Vector3 pos = ConfigNode.ParseVector3(host.GetValue("pos"));
                    Quaternion rot = ConfigNode.ParseQuaternion(host.GetValue("rot"));

                    var part = new ConfigNode("PART");
                    part.AddValue("part", id);
                    part.AddValue("partName", "Part");
                    part.AddValue("persistentId", (next + 1).ToString());
                    // The saved pos and rot are host-local, so the world pose is the host's pose
                    // composed with them: position = host pos + host rot · rel, rotation = host
                    // rot · rel rot.
                    part.AddValue("pos", ConfigNode.WriteVector(pos + rot * rel));
                    part.AddValue("attPos", piece.GetValue("pos"));
                    part.AddValue("attPos0", piece.GetValue("pos"));
                    part.AddValue("rot", ConfigNode.WriteQuaternion(rot * relRot));
                    part.AddValue("attRot", "0,0,0,1");
                    part.AddValue("attRot0", piece.GetValue("rot"));
                    part.AddValue("mir", "1,1,1");
                    part.AddValue("symMethod", "Mirror");
                    part.AddValue("istg", "-1");
                    part.AddValue("dstg", "0");
                    part.AddValue("sidx", "-1");
                    part.AddValue("sqor", "-1");
                    part.AddValue("sepI", "-1");
                    part.AddValue("attm", "1");
                    // Surface-attaches the piece to its host through srfN, which is also what
                    // Merge reads to find the host again.
                    part.AddValue("srfN", "srfAttach," + hostId + ",section,0|0|0.1,0|0|-1,0|0|0.1");

                    ConfigNode module = part.AddNode("MODULE");
                    module.AddValue("name", PieceModule);
                    module.AddValue("isEnabled", "True");
                    module.AddValue("drawData", piece.GetValue("data"));    // the saved string, verbatim
                    module.AddValue("drawWidth", "0");
                    module.AddValue("drawHeight", "0");
                    module.AddValue("scale", piece.GetValue("scale"));
                    module.AddValue("depth", piece.GetValue("depth"));
                    module.AddValue("opacity", Or(piece.GetValue("opacity"), "1"));
                    module.AddValue("cutoff", Or(piece.GetValue("cutoff"), "0"));
                    module.AddValue("wear", Or(piece.GetValue("wear"), "0"));
                    module.AddValue("projectMultiple", "False");
                    module.AddValue("liveryOrder", Or(piece.GetValue("order"), "-1"));
                    module.AddValue("liveryElement", piece.GetValue("element") ?? "");
                    module.AddValue("liveryHide", piece.GetValue("hide") ?? "");
                    module.AddValue("liveryFullSkin", Or(piece.GetValue("fullSkin"), "False"));
                    module.AddValue("liveryLayer", piece.GetValue("layer"));
                    module.AddValue("liveryPreset", piece.GetValue("preset") ?? "");
                    string spec = Or(piece.GetValue("spec"), "-1");
                    // Material values are written only when spec is set. A piece whose spec is
                    // missing or "-1" carries none.
                    if (spec != "-1")
                    {
                        module.AddValue("matSpec", spec);
                        module.AddValue("matGloss", Or(piece.GetValue("gloss"), "0.5"));
                        module.AddValue("matMetal", Or(piece.GetValue("metal"), "0"));
                        module.AddValue("matTint", Or(piece.GetValue("tint"), "1,1,1"));
                    }

                    // The host links to each new piece, which Merge and StripLinks clear again
                    // later.
                    host.AddValue("link", id);

                    craft.AddNode(part);
                    master.RemoveNode(piece);
                    written++;
                }
            }

            // Holders are emptied only after every piece was written, and a holder keeps its
            // module while any piece in it could not be written. Legacy holders are removed
            // whole and their links stripped; other holders just lose the module.
            foreach (ConfigNode holder in hosts)
            {
                if (Module(holder, MasterModule).GetNodes("PIECE").Length > 0)
                    continue;
                if (IsLegacy(holder))
                {
                    craft.RemoveNode(holder);
                    emptied.Add(holder.GetValue("part"));
                }
                else
                {
                    holder.RemoveNode(Module(holder, MasterModule));
                }
            }
            StripLinks(craft, emptied);
            return written;
        }
    }
}
