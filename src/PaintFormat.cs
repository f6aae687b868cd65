/*
 * Marks paint module nodes with a format version and copies extra data from an older node into a
 * newer one.
 */
using System;

namespace LiveryStudio
{
	// The version of the paint's shape on disk, kept under one key.
	public static class PaintFormat
	{
		public const string Key = "paintFormat";
		public const string Current = "1";
		public const string Newer =
			"This craft's paint was saved by a newer Livery Studio. Update the mod to see it; it is kept as it is.";

		// Whether this build can read the paint: older nodes have no key.
		public static bool Reads(ConfigNode module)
		{
			var v = module.GetValue(Key);
			// A missing key or "1" (surrounding spaces ignored) can be read; any other value is
			// refused.
			return v == null || v.Trim() == Current;
		}

		// Copies what the held node has that the new one lacks, bar its events, actions and applied upgrades.
		public static void Keep(ConfigNode held, ConfigNode into)
		{
			// Values the new node already has are kept; only missing names come from the held
			// node.
			foreach (ConfigNode.Value v in held.values)
				if (!into.HasValue(v.name))
					into.AddValue(v.name, v.value);
			foreach (ConfigNode child in held.nodes)
			{
				if (child.name == "EVENTS" || child.name == "ACTIONS" || child.name == "UPGRADESAPPLIED")
					continue;
				// Child nodes are added even when the new node already has ones with the same
				// name.
				into.AddNode(child.CreateCopy());
			}
		}
	}
}
