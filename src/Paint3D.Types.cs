/*
 * Holds the small data types the painting studio works with: part textures with their users, layer
 * sheets and their saved states, carried tool settings, menu and dialog entries, and DabInk, which
 * writes one brush or eraser dab into pixel and material arrays. PaintHost is created once at
 * startup and kept across scenes. On each ready scene it adds the paint storage module to every
 * part definition. It moves paint onto the root part at three points: a launch from a craft file
 * or node, a vessel loaded from a save, and the editor after a load or edit, where it waits a few
 * frames and then reloads the ship from a migrated copy. ModuleLiveryMaster.Leaving is set when a
 * scene change is requested and cleared when the next scene is ready.
 */
using System;
using System.Collections.Generic;
using System.IO;

using KSP.UI.Screens;

using UnityEngine;
using UnityEngine.UI;

namespace LiveryStudio
{
	public sealed partial class Paint3D : MonoBehaviour
	{
		private sealed class LiveryCard
		{
			public string Path;
			public string Name;
			public string Building;
			public string Craft;
			public string Picture;
			public DateTime Modified;
			public Texture2D Thumbnail;
			public bool Looked;
		}

		private sealed class PartPicture
		{
			public readonly List<Clone> Users = new List<Clone>();
			public Color32[] Under;
			public Color32[] Shown;
			public Color32[] Display;
			public byte[] Materials;
			public byte[] DisplayMaterials;
			public Texture2D Texture;
		}

		private sealed class Carry
		{
			public bool Radial, AdjustImported, CamoOnly;
			public bool Mirror = true;
			public int Count = 4;
			public LiveryPainter.State Baseline;
			public bool Dirty, BaselineDirty;
			public Tool Tool;
			public Color Colour, Second;
			public Dictionary<string, TuState> Recoloured;
		}

		private sealed class Sheet
		{
			public int id;
			public string name;
			public bool linked = false;
			public bool visible = true;
			/// <summary>
			/// Four pixel slots and four material slots, all null until something assigns them, so
			/// code reading a slot must allow for null.
			/// </summary>
			public readonly Color32[][] px = new Color32[4][];
			public readonly byte[][] mi = new byte[4][];
		}

		private sealed class SheetState
		{
			public Sheet Sheet;
			public string Name;
			public bool Visible;
			public bool Linked;
		}

		private sealed class SheetList
		{
			public List<SheetState> Sheets;
			public Sheet Active;
		}

		private sealed class XfCanvas
		{
			public Sheet Sheet;
			public int View;
			public Color32[] Pixels;
			public byte[] Materials;
		}

		private struct Move
		{
			public Clone clone;
			public int view;
			public Vector3 a, b, c;
		}

		private sealed class MenuItem
		{
			public string Label, Shortcut = "";
			public Action Action;
			public bool Checked, Enabled = true, Separator, Slider;
			/// <summary>
			/// Each read builds a new separator item, so no two menus ever share one.
			/// </summary>
			public static MenuItem Line { get { return new MenuItem { Separator = true }; } }
		}

		private sealed class Choice
		{
			public string Label;
			public Action Action;
			public Rgba? Colour;
			public Choice(string label, Action action, Rgba? colour = null)
			{
				Label = label;
				Action = action;
				Colour = colour;
			}
		}

		private sealed class Dialog
		{
			public string Title, Message, Input;
			public Choice[] Choices;
			public Action<string> Entered;
			public int Limit = 64;
		}

		private enum ObjKind { Image, Text, Shape }
		private enum ImageSurface { Auto, Flat, Wrap }
		private enum MaskMode { Wand, Magic, Brush, Erase, Polygon, Piece, Mesh }

		private struct Pick
		{
			public Clone clone;
			public Vector3 point;
			public Vector3 normal;
			public int view;
			public int triangle;
			public Vector2 uv;
		}

		public enum Tool { Brush, Eraser, Fill, FillPart, Picker, Stamp, FillAll, Select, Image, Text, Shape, Line, Gradient, Protect, FreeShape, Band, Camo }

		private struct WrapSpot
		{
			public ImageWrap wrap;
			public Pick anchor;
			public Vector2 offset;
			public bool fromWing;
			public WingFloor wing;
		}

		private enum ColourTarget
		{
			Paint, End, ShapeFill, ShapeOutline, TextFill, TextOutline, Tint,
			Camo1, Camo2, Camo3, Camo4
		}

		private struct Shell
		{
			public bool found;
			public Vector3 centre;
			public float radius;
		}

		private struct FillState
		{
			public Tool tool;
			public MaskMode mask;
			public float detail, tolerance;
			public bool auto, lines, shading;
			public int symmetry, undo, redo;

			/// <summary>
			/// Floats are compared with Equals, so two NaN values count as equal. The undo and redo
			/// counts are part of the comparison, so any undo or redo makes the state differ even
			/// when every setting is unchanged.
			/// </summary>
			public bool Same(FillState o)
			{
				return tool == o.tool && mask == o.mask && detail.Equals(o.detail) &&
					tolerance.Equals(o.tolerance) && auto == o.auto && lines == o.lines &&
					shading == o.shading && symmetry == o.symmetry && undo == o.undo && redo == o.redo;
			}
		}

		private sealed class Explored
		{
			public SurfaceFill.Levels levels;
			public int part;
		}

		// One dab's ink, already on its way to the channels -- what a brush and an eraser write through.
		private readonly struct DabInk
		{
			private readonly Color32[] pixels;
			private readonly Color32[] before;
			private readonly byte[] materials;
			/// <summary>
			/// Strongest coverage written so far at each pixel in this dab; null means samples
			/// simply build on one another.
			/// </summary>
			private readonly float[] cover;
			private readonly Color32 color;
			private readonly bool erase;
			private readonly byte material;

			public DabInk(Color32[] pixels, byte[] materials, Color32[] before, float[] cover,
				Color32 color, bool erase, byte material)
			{
				this.pixels = pixels;
				this.materials = materials;
				this.before = before;
				this.cover = cover;
				this.color = color;
				this.erase = erase;
				this.material = material;
			}

			/// <summary>
			/// With cover present, a weaker or equal sample is ignored. A stronger one first
			/// restores the pixel from before and then applies its own strength. For samples of 0.5
			/// then 0.8 on one pixel, the result is the original blended once at 0.8, not blended
			/// twice.
			/// </summary>
			public void Put(int i, float a)
			{
				if (cover != null)
				{
					if (a <= cover[i]) return;
					cover[i] = a;
					pixels[i] = before[i];
				}
				if (erase)
				{
					// Erasing only scales alpha and leaves colour and material alone; alpha 200 at
					// a = 0.5 becomes 100.
					pixels[i].a = (byte)(pixels[i].a * (1f - a));
					return;
				}
				// Full coverage copies the colour outright; anything less is mixed in by Blend.
				if (a == 1f) pixels[i] = color;
				else Blend(ref pixels[i], color, a);
				// The material changes only above 0.35 coverage, so soft dab edges keep the
				// material underneath.
				if (a > 0.35f) materials[i] = material;
			}
		}
	}

	/// <summary>
	/// Started once at game start; DontDestroyOnLoad in Awake keeps the same instance through every
	/// scene.
	/// </summary>
	[KSPAddon(KSPAddon.Startup.Instantly, true)]
	public sealed class PaintHost : MonoBehaviour
	{
		/// <summary>
		/// Taken from the module type itself, so the name used for Contains and AddModule always
		/// matches that class.
		/// </summary>
		static readonly string ModuleName = typeof(ModuleLiveryMaster).Name;

		/// <summary>
		/// -1 means no editor migration is pending; otherwise it is the earliest frame on which
		/// Update may try one.
		/// </summary>
		int migrateFrame = -1;

		void Awake()
		{
			DontDestroyOnLoad(gameObject);
			GameEvents.onLevelWasLoadedGUIReady.Add(OnScene);
			GameEvents.onGameSceneLoadRequested.Add(OnSceneRequested);
			GameEvents.onProtoVesselLoad.Add(OnProtoVesselLoad);
			GameEvents.onEditorLoad.Add(OnEditorLoad);
			GameEvents.onEditorShipModified.Add(OnShipModified);
			GameEvents.onVesselLoaded.Add(OnVesselLoaded);
		}

		/// <summary>
		/// Removes exactly the handlers Awake added, so none are left pointing at a destroyed
		/// object.
		/// </summary>
		void OnDestroy()
		{
			GameEvents.onLevelWasLoadedGUIReady.Remove(OnScene);
			GameEvents.onGameSceneLoadRequested.Remove(OnSceneRequested);
			GameEvents.onProtoVesselLoad.Remove(OnProtoVesselLoad);
			GameEvents.onEditorLoad.Remove(OnEditorLoad);
			GameEvents.onEditorShipModified.Remove(OnShipModified);
			GameEvents.onVesselLoaded.Remove(OnVesselLoaded);
		}

		// A part that has lost its paint should not keep a module object doing nothing between sessions.
		void OnVesselLoaded(Vessel vessel)
		{
			if (vessel == null || vessel.parts == null) return;
			foreach (Part part in vessel.parts)
			{
				ModuleLiveryMaster m = (part == null || part.Modules == null) ? null : part.Modules.GetModule<ModuleLiveryMaster>();
				if (m != null) m.DropIfEmpty();
			}
		}

		void OnScene(GameScenes scene)
		{
			ModuleLiveryMaster.Leaving = false;
			// Loading scenes are skipped; on every other scene Inject runs again, and its Contains
			// check keeps it from adding a second module.
			if (scene != GameScenes.LOADING && scene != GameScenes.LOADINGBUFFER) Inject();
		}

		// Every part created from here on carries the paint storage.
		static void Inject()
		{
			if (PartLoader.LoadedPartsList == null) return;
			int added = 0;
			foreach (AvailablePart ap in PartLoader.LoadedPartsList)
			{
				Part prefab = ap == null ? null : ap.partPrefab;
				if (prefab == null || prefab.Modules == null || prefab.Modules.Contains(ModuleName)) continue;
				// Only calls that return a module are counted toward the log line.
				if (prefab.AddModule(ModuleName, true) != null) ++added;
			}
			if (added > 0) Debug.Log("[LiveryStudio] paint storage added to " + added + " part definitions");
		}

		// Before a flight starts, the launched craft's paint is moved onto its root part.
		void OnSceneRequested(GameScenes scene)
		{
			// Runs for every requested scene, not just flight; Leaving stays true until OnScene
			// clears it.
			PaintKit.ForgetIslands();
			ModuleLiveryMaster.Leaving = true;
			if (scene != GameScenes.FLIGHT) return;
			try
			{
				// A ship handed over as a craft node rather than a file is migrated in place.
				if (FlightDriver.StartupBehaviour == FlightDriver.StartupBehaviours.NEW_FROM_CRAFT_NODE &&
					ShipConstruction.ShipConfig != null)
					LiveryMerge.Migrate(ShipConstruction.ShipConfig);
				// Only a new launch from an existing craft file goes further; other starts keep
				// whatever the node branch above did.
				if (FlightDriver.StartupBehaviour != FlightDriver.StartupBehaviours.NEW_FROM_FILE ||
					!File.Exists(FlightDriver.newShipToLoadPath))
					return;
				// A craft that has never been painted costs one scan here rather than a parse and a save.
				if (File.ReadAllText(FlightDriver.newShipToLoadPath).IndexOf("liverystudio-paint_", StringComparison.Ordinal) < 0)
					return;
				ConfigNode node = ConfigNode.Load(FlightDriver.newShipToLoadPath);
				// Migrate reports how much it moved; zero leaves the original file to launch
				// unchanged.
				if (node == null || LiveryMerge.Migrate(node) == 0) return;
				// The migrated craft is written as a copy under PluginData; the player's own craft
				// file is never overwritten.
				string path = Path.Combine(Folder, "moved-paint-launch.craft");
				node.Save(path);
				// The launch path is switched only after the copy is saved, so a failed save falls
				// to the catch and launches the original.
				FlightDriver.newShipToLoadPath = path;
				Debug.Log("[LiveryStudio] launching a copy with the paint on the root part");
			}
			catch (Exception ex) { Debug.LogError("[LiveryStudio] could not move the launched craft's paint: " + ex); }
		}

		static string Folder
		{
			// CreateDirectory does nothing when the folder exists, so every read can create it
			// safely.
			get { string folder = Path.Combine(KSPUtil.ApplicationRootPath, "GameData/LiveryStudio/PluginData"); Directory.CreateDirectory(folder); return folder; }
		}

		// Vessels loaded from a save do not pass through the editor, so their paint is moved onto the root part here.
		void OnProtoVesselLoad(GameEvents.FromToAction<ProtoVessel, ConfigNode> e)
		{
			if (e.to == null) return;
			// The count MigrateVessel returns only decides whether to log; nothing else here reads
			// it.
			try { if (LiveryMerge.MigrateVessel(e.to) > 0) Debug.Log("[LiveryStudio] moved paint onto the root part of " + e.to.GetValue("name")); }
			catch (Exception ex) { Debug.LogError("[LiveryStudio] could not move a vessel's paint: " + ex); }
		}

		void OnEditorLoad(ShipConstruct ship, CraftBrowserDialog.LoadType type)
		{
			// The ship the editor hands over may have been through one more pass of normalisation by the
			// time parts are placed, so it is migrated on the first frames the editor is actually running.
			migrateFrame = Time.frameCount + 2;
		}

		// Changing the root part should bring the paint along too.
		void OnShipModified(ShipConstruct ship)
		{
			// Only schedules a pass when none is pending, so a run of quick edits does not keep
			// pushing it back; OnEditorLoad always resets it.
			if (migrateFrame < 0) migrateFrame = Time.frameCount + 2;
		}

		void Update()
		{
			if (migrateFrame < 0 || Time.frameCount < migrateFrame) return;
			// Leaving the editor drops the pending pass instead of waiting for a scene that will
			// not come.
			if (!HighLogic.LoadedSceneIsEditor || EditorLogic.fetch == null) { migrateFrame = -1; return; }
			ShipConstruct ship = EditorLogic.fetch.ship;
			// Wait while a part is held, a job runs or the studio is open.
			if (ship == null || EditorLogic.SelectedPart != null || BusyJob.Active || (Paint3D.Instance != null && Paint3D.Instance.Visible)) return;
			// Cleared before the work, so a failure below is logged once rather than retried every
			// frame.
			migrateFrame = -1;
			// Craft with no part named liverystudio-paint are left alone without saving.
			if (!ship.parts.Exists(p => p != null && p.partInfo != null && p.partInfo.name == "liverystudio-paint")) return;
			try
			{
				ConfigNode node = ship.SaveShip();
				if (LiveryMerge.Migrate(node) == 0) return;
				string path = Path.Combine(Folder, "moved-paint.craft");
				node.Save(path);
				// The editor reloads the migrated copy; the craft file on disk keeps its old
				// layout until the player saves.
				EditorLogic.LoadShipFromFile(path);
				ScreenMessages.PostScreenMessage("Livery Studio moved this craft's paint onto its root part. Save the craft to keep the change.", 6f, ScreenMessageStyle.UPPER_LEFT);
			}
			catch (Exception ex) { Debug.LogError("[LiveryStudio] could not move the craft's paint: " + ex); }
		}
	}
}
