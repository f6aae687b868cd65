/*
 * Runs two steps for fitting an imported livery, lists and loads font files, and draws the brush,
 * stamp or mask outline under the pointer. The paint step lets the user select the whole livery or
 * one imported layer group and toggle its visibility. The markings step lists flagged markings
 * first, then the rest, with previous, next and remove buttons. ShowMarking turns the camera onto
 * whichever marking is chosen. Both steps share fitScroll. Fonts are scanned lazily into the
 * fileFonts cache until ForgetFonts drops it, and the popup queues samples that RenderOneSample
 * draws one per frame.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using UnityEngine;

namespace LiveryStudio
{
	public sealed partial class Paint3D : MonoBehaviour
	{
		/// <summary>
		/// Draws fit step one from y down to the buttons at the bottom of r. A list row selects the
		/// whole livery or one layer group, and an eye toggles that group's visibility.
		/// </summary>
		void PaintStep(Rect r, float y)
		{
			Widgets.Label(new Rect(r.x + 10f, y, r.width - 20f, 88f), "Drag inside the green box to move the whole livery. White corner squares resize it. Yellow side squares change only its length, width or height. Every side follows. Pins then pull single spots into place.", Theme.Text, 12, false, TextAnchor.UpperLeft, true);
			y += 78f;
			Rect area = new Rect(r.x + 2f, y, r.width - 4f, r.yMax - 42f - y);
			// GroupNames is only asked when layers were imported, so otherwise only the
			// whole-livery row shows.
			List<string> groups = importedLayers > 0 ? GroupNames() : new List<string>();
			// The content height must match the rows drawn below. With 3 groups it is FitRow +
			// MaskHeading + 3 × FitRow.
			fitScroll = BeginScroll(area, fitScroll, FitRow + (groups.Count > 0 ? MaskHeading + groups.Count * FitRow : 0f));
			float wy = 0f;
			float w = area.width - 16f;
			Rect allRow = new Rect(6f, wy, w - 8f, 25f);
			// Highlighted only while neither a group nor a marking is selected.
			if (ui.Button(allRow, "Whole livery", "Show the box round the whole livery", group == null && selected == null, true, Theme.Bar))
			{
				selected = null;
				SelectGroup(null);
				SetTool(Tool.Select);
			}
			wy += FitRow;
			if (groups.Count > 0)
			{
				Widgets.Label(new Rect(6f, wy, w, 20f), "One layer at a time", Theme.Dim, 12, true, TextAnchor.MiddleLeft, false);
				wy += MaskHeading;
			}
			foreach (string g in groups)
			{
				// A group counts as shown if any picture in it is visible. Clicking hides them
				// all, or shows them all when every one is hidden.
				bool any = false;
				foreach (LiveryPaintLayer l in Pictures(g))
					any |= l.visible;
				Rect eye = new Rect(6f, wy + 2f, MaskHeading, MaskHeading);
				ui.DrawIcon(new Rect(eye.x + 2f, eye.y + 2f, 18f, 18f), any ? Icon.Eye : Icon.EyeOff, Widgets.C(any ? Theme.Text : Theme.Dim));
				if (ui.Clicked(eye, true))
				{
					gestureOpen = false;
					// The undo point is taken before the visibility change so that undo restores
					// the old state.
					GroupUndoPoint(g);
					gestureOpen = false;
					foreach (LiveryPaintLayer l in Pictures(g))
						l.visible = !any;
					// All four underStale entries are set, not just the one for the group's view.
					for (int i = 0; i < 4; i++)
						underStale[i] = true;
				}
				if (ui.Button(new Rect(32f, wy, w - 34f, 25f), Clip(g, 34), "Select this layer", group == g, true, Theme.Bar))
				{
					SelectGroup(g);
					// FacingView returns a negative value when no view suits, and the camera then
					// stays where it is.
					int face = FacingView(g);
					if (face >= 0)
						LookFrom(frames[face].normal);
				}
				wy += FitRow;
			}
			EndScroll();
			if (FitButton(r.x + 8f, r.yMax - 34f, 56f, "pinstart", "Pins", true))
				StartPins();
			if (FitButton(r.x + 68f, r.yMax - 34f, 96f, "matchstart", "Match points", true))
				StartMatching();
			// The markings step is offered only when paint objects exist. Without any, the fit
			// finishes here.
			bool markings = paintObjects.Count > 0;
			if (FitButton(r.xMax - 158f, r.yMax - 34f, 150f, "fitnext", markings ? "Next: markings" : "Done", true))
			{
				if (markings)
					SetFitStep(2);
				else
					FinishFit();
			}
		}

		/// <summary>
		/// Draws fit step two. The markings are listed flagged first, with navigation, removal and
		/// a both-sides link toggle.
		/// </summary>
		void MarkingStep(Rect r, float y)
		{
			List<PaintObject> order = FitOrder();
			// FitFlagged is skipped when there are no flags at all.
			int flagged = fitFlags.Count == 0 ? 0 : FitFlagged().Count;
			Widgets.Label(new Rect(r.x + 10f, y, r.width - 20f, 40f), (flagged == 0 ? "No marking needs checking. " : flagged + (flagged == 1 ? " marking needs" : " markings need") + " checking. ") + "Drag a marking to move it. Its flag clears once it has moved.", Theme.Text, 12, false, TextAnchor.UpperLeft, true);
			y += 44f;
			Rect mirrorRow = new Rect(r.x + 8f, y, r.width - 16f, 24f);
			if (ui.Button(mirrorRow, "Move both sides together: " + (bothSides ? "On" : "Off"), "Link markings that have a matching copy on the other side", bothSides, true))
				SetBothSides(!bothSides);
			y += FitRow;
			Rect listArea = new Rect(r.x + 2f, y, r.width - 4f, r.yMax - 76f - y);
			// Splitting at flagged relies on FitOrder putting the flagged markings first. It also
			// needs flagged to be no more than order.Count, or GetRange throws.
			List<PaintObject> flaggedList = order.GetRange(0, flagged), clean = order.GetRange(flagged, order.Count - flagged);
			fitScroll = BeginScroll(listArea, fitScroll, (flaggedList.Count > 0 ? MaskHeading + flaggedList.Count * FitRow : 0f) + (clean.Count > 0 ? MaskHeading + clean.Count * FitRow : 0f));
			float wy = 0f, w = listArea.width - 16f;
			FitSection("Check these", flaggedList, ref wy, w, "fitflag");
			FitSection("Markings", clean, ref wy, w, "fitmark");
			EndScroll();
			// now is -1 when nothing is selected or the selection isn't in the list.
			int now = selected == null ? -1 : order.IndexOf(selected);
			float nav = r.yMax - 68f;
			if (FitButton(r.x + 8f, nav, 100f, "fitprev", "Previous", order.Count > 1))
				ShowMarking(order[(now <= 0 ? order.Count : now) - 1]);
			if (FitButton(r.x + 114f, nav, 100f, "fitnextmark", "Next", order.Count > 1))
				ShowMarking(order[(now + 1) % order.Count]);
			if (FitButton(r.x + 220f, nav, 102f, "fitremove", "Remove", selected != null))
			{
				List<PaintObject> twins = Twins(selected);
				// Prefers the first marking after the current one, then any marking, skipping the
				// selected one and its twins. When none is left, nothing is shown after the
				// delete.
				PaintObject next = order.Find(delegate (PaintObject o) { return o != selected && !twins.Contains(o) && order.IndexOf(o) > now; }) ?? order.Find(delegate (PaintObject o) { return o != selected && !twins.Contains(o); });
				DeleteObject(selected);
				if (next != null)
					ShowMarking(next);
			}
			if (FitButton(r.x + 8f, r.yMax - 34f, 120f, "fitback", "Back to paint", true))
				SetFitStep(1);
			if (FitButton(r.xMax - 108f, r.yMax - 34f, 100f, "fitdone", "Done", true))
				FinishFit();
		}

		/// <summary>
		/// Always 26 high, never highlighted and without a hint. The id argument is not passed on.
		/// </summary>
		bool FitButton(float x, float y, float width, string id, string label, bool enabled)
		{
			Rect r = new Rect(x, y, width, 26f);
			return ui.Button(r, label, null, false, enabled);
		}

		/// <summary>A caption, then its markings.</summary>
		void FitSection(string heading, List<PaintObject> list, ref float at, float w, string id)
		{
			// An empty list draws nothing and leaves at unchanged, matching the height worked out
			// in MarkingStep.
			if (list.Count == 0)
				return;
			Widgets.Label(new Rect(6f, at, w, 20f), heading, Theme.Dim, 12, true, TextAnchor.MiddleLeft, false);
			at += MaskHeading;
			for (int i = 0; i < list.Count; i++)
			{
				PaintObject o = list[i];
				Rect eye = new Rect(6f, at + 2f, MaskHeading, MaskHeading);
				ui.DrawIcon(new Rect(eye.x + 2f, eye.y + 2f, 18f, 18f), o.visible ? Icon.Eye : Icon.EyeOff, Widgets.C(o.visible ? Theme.Text : Theme.Dim));
				if (ui.Clicked(eye, true))
				{
					// The undo point comes first, and MarkObject is called on both sides of the
					// visibility flip.
					ObjectUndoPoint();
					MarkObject(o);
					o.visible = !o.visible;
					MarkObject(o);
				}
				Texture2D thumb = Thumb(o);
				// The thumbnail is drawn only on Repaint, since GUI.DrawTexture has no effect on
				// other events.
				if (thumb != null && Event.current.type == EventType.Repaint)
					GUI.DrawTexture(new Rect(32f, at + 1f, 24f, 24f), thumb, ScaleMode.ScaleToFit);
				Rect btn = new Rect(60f, at, w - 62f, 25f);
				string why;
				bool flagged = fitFlags.TryGetValue(o.id, out why);
				// "Image: roundel.png" becomes "roundel": the 7-character prefix goes, then a
				// ".png" ending in any case.
				string label = o.name.StartsWith("Image: ", StringComparison.Ordinal) ? o.name.Substring(7) : o.name;
				if (label.EndsWith(".png", StringComparison.OrdinalIgnoreCase))
					label = label.Substring(0, label.Length - 4);
				// Flagged names are clipped shorter to leave room for the reason. A tick marks
				// markings already shown.
				string text = (fitSeen.Contains(o.id) ? "✓ " : "") + Clip(label, flagged ? 17 : 30) + (flagged ? ", " + why : "");
				// The reason "no surface" gets its own hint. Any other reason is set into a
				// sentence about reaching the aircraft.
				string hint = !flagged ? "Select and look at it" : why == "no surface" ? "Nothing here takes paint. Drag it onto the aircraft, or remove it." : "It was " + why + " to reach the aircraft. Check where it sits.";
				if (ui.Button(btn, text, hint, selected == o, true, Theme.Bar))
					ShowMarking(o);
				at += FitRow;
			}
		}

		/// <summary>
		/// Selects the marking, clears any group and records it as seen. It then aims the camera
		/// from the marking's view, centred on the marking.
		/// </summary>
		void ShowMarking(PaintObject o)
		{
			SetTool(Tool.Select);
			SelectGroup(null);
			selected = o;
			fitSeen.Add(o.id);
			LookFrom(frames[o.view].normal);
			target = CentreOf(o).point + Shift;
			// The distance is the larger of 8 × the marking's longest side and 0.7 × the craft's
			// diagonal, clamped to 4–60. A 0.5 m marking on a craft with a 20 m diagonal gives
			// max(4, 14) = 14.
			dist = Mathf.Clamp(Mathf.Max(Mathf.Max(o.widthM, o.heightM) * 8f, craftBounds.size.magnitude * 0.7f), 4f, 60f);
		}

		void LookFrom(Vector3 n)
		{
			// The yaw looks back along the normal: (1,0,0) gives atan2(-1,-0) = -90°. The pitch is
			// asin of y, capped at ±80°. Where |y| exceeds 0.75 the yaw is set to 0,
			// since x and z are then too small to give a steady angle.
			Look(Mathf.Abs(n.y) > 0.75f ? 0f : Mathf.Atan2(-n.x, -n.z) * Mathf.Rad2Deg, Mathf.Clamp(Mathf.Asin(Mathf.Clamp(n.y, -1f, 1f)) * Mathf.Rad2Deg, -80f, 80f));
		}

		void DrawMatchMarks(Rect view)
		{
			// Drawn only on Repaint, with rt present and a match view chosen.
			if (Event.current.type != EventType.Repaint || rt == null || matchView < 0)
				return;
			// matchFrom and matchTo are paired by index, so matchTo must be at least as long. Each
			// pair is an orange start, a green end and a white line, and it is skipped if either
			// end is off the view.
			for (int i = 0; i < matchFrom.Count; i++)
			{
				Vector2 a, b;
				if (ToView(view, MarkSpot(matchFrom[i]), out a) && ToView(view, MarkSpot(matchTo[i]), out b))
				{
					Line(a, b, Color.white, 1f);
					Dot(a, 6f, new Color(1f, 0.55f, 0f));
					Dot(b, 6f, new Color(0.2f, 1f, 0.4f));
				}
			}
			Vector2 v;
			// A start still waiting for its partner is drawn alone in orange.
			if (pending.HasValue && ToView(view, MarkSpot(pending.Value), out v))
				Dot(v, 6f, new Color(1f, 0.55f, 0f));
		}

		/// <summary>The surface a saved marker should sit on, or its place in the view where no surface is found.</summary>
		Vector3 MarkSpot(P2 at)
		{
			// The 2D point is lifted into the match view, then seated onto the surface along that
			// view's normal.
			Vector3 on = FromView(matchView, at);
			Pick p;
			float d;
			return SeatPick(on, frames[matchView].normal, out p, out d) ? p.point : on;
		}

		static string OwnFontFolder
		{
			// Fonts live in a folder under the game's root path.
			get { return Path.Combine(KSPUtil.ApplicationRootPath, "GameData/LiveryStudio/Fonts"); }
		}

		static SortedDictionary<string, FileFont> FileFonts
		{
			get
			{
				if (fileFonts != null)
					return fileFonts;
				// Built once and cached until ForgetFonts sets it back to null. Keys are
				// FilePrefix plus the font's internal name, compared without case and kept sorted.
				fileFonts = new SortedDictionary<string, FileFont>(StringComparer.OrdinalIgnoreCase);
				int skipped = 0;
				try
				{
					// The folder is created so it exists as a place to drop files. A failure is
					// only logged, and the Exists check below then skips the scan.
					Directory.CreateDirectory(OwnFontFolder);
				}
				catch (Exception e)
				{
					Debug.LogWarning("[Studio] fonts folder: " + e.Message);
				}
				foreach (string folder in new[] { OwnFontFolder })
				{
					if (!Directory.Exists(folder))
						continue;
					foreach (string path in Directory.GetFiles(folder, "*.*", SearchOption.AllDirectories))
					{
						string ext = Path.GetExtension(path).ToLowerInvariant();
						if (ext != ".ttf" && ext != ".otf")
							continue;
						try
						{
							TrueTypeFont font = TrueTypeFont.Load(File.ReadAllBytes(path));
							if (font == null)
							{
								skipped++;
								continue;
							}
							string key = FilePrefix + font.Name;
							// When two files share an internal font name, the first one enumerated
							// keeps the key.
							if (!fileFonts.ContainsKey(key))
								fileFonts[key] = new FileFont { Font = font, Path = path };
						}
						catch (Exception e)
						{
							skipped++;
							Debug.LogWarning("[Studio] font " + path + ": " + e.Message);
						}
					}
				}
				// The skipped count also includes files whose reading threw.
				Debug.Log("[Studio] " + fileFonts.Count + " font files loaded, " + skipped + " in unsupported formats");
				return fileFonts;
			}
		}

		static string FontLabel(string key)
		{
			// Removes FilePrefix for display. Keys without it, and null, come back unchanged.
			return key != null && key.StartsWith(FilePrefix) ? key.Substring(FilePrefix.Length) : key;
		}

		bool HasFont(string name)
		{
			// Prefixed names are looked up among the file fonts. Any other name, null included, is
			// matched against FontNames without regard to case.
			return name != null && name.StartsWith(FilePrefix) ? FileFonts.ContainsKey(name) : Array.Exists(FontNames(), n => string.Equals(n, name, StringComparison.OrdinalIgnoreCase));
		}

		/// <summary>
		/// Uses the computer's own file picker when PickFromComputer reports it took over, with the
		/// import running through the callback. Otherwise it opens the in-studio browser in font
		/// mode.
		/// </summary>
		void OpenFontFiles()
		{
			if (PickFromComputer("Choose a font file", "TrueType fonts|*.ttf", file => ImportFont(file)))
				return;
			// The picture browser's folder and library flag are stored only when the browser isn't
			// already in font or archive mode, so a font or archive location never overwrites
			// them.
			if (!filesForFont && !filesForArchive)
			{
				imageDir = browseDir;
				imagesInLibrary = inLibrary;
			}
			filesForArchive = false;
			filesForFont = true;
			filesForStamp = false;
			filesOpen = true;
			fontsOpen = false;
			menu = null;
			inLibrary = false;
			// The browse starts in the first folder FirstFolder finds from Downloads and the user
			// profile.
			browseDir = FirstFolder("Downloads", Environment.SpecialFolder.UserProfile);
			fileFolderListed = null;
			fileScroll = Vector2.zero;
			fileError = "";
		}

		static bool FontFile(string path)
		{
			// Matches the extensions FileFonts accepts, in any letter case.
			string ext = Path.GetExtension(path).ToLowerInvariant();
			return ext == ".ttf" || ext == ".otf";
		}

		/// <summary>
		/// Drops both name caches so the next FileFonts or FontNames access rescans. Sample
		/// textures are destroyed because Unity textures aren't freed by garbage collection.
		/// </summary>
		void ForgetFonts()
		{
			fileFonts = null;
			fontNames = null;
			foreach (Texture2D t in fontSamples.Values)
				Destroy(t);
			fontSamples.Clear();
		}

		void ImportFont(string file)
		{
			try
			{
				FileInfo info = new FileInfo(file);
				// Files over 30,000,000 bytes are refused before they are read.
				if (info.Length > 30000000L)
				{
					fileError = "That font file is too large.";
					return;
				}
				// The font is parsed before copying, so an unsupported file is never placed in the
				// folder.
				TrueTypeFont font = TrueTypeFont.Load(File.ReadAllBytes(file));
				if (font == null)
				{
					fileError = "That font's format isn't supported. Use a TrueType (.ttf) font.";
					return;
				}
				Directory.CreateDirectory(OwnFontFolder);
				string dest = Path.Combine(OwnFontFolder, info.Name);
				// An existing file with the same file name is left as it is, and the copy is
				// skipped.
				if (!File.Exists(dest))
					File.Copy(file, dest);
				// Clears the caches so FileFonts below rescans the folder with the new file in it.
				ForgetFonts();
				string key = FilePrefix + font.Name;
				// The key is missing when a file of that name was already in the folder and held a
				// different font, so the rescan never met this one.
				if (!FileFonts.ContainsKey(key))
				{
					fileError = "A different font file with that name is already in the Fonts folder.";
					return;
				}
				filesOpen = false;
				PaintObject o = Subject();
				// If a text marking is the current subject, it switches to the new font as an
				// undoable edit.
				if (o != null && o.kind == ObjKind.Text)
				{
					gestureOpen = false;
					Edit(o, delegate { o.font = key; }, true);
				}
				status = "Imported " + font.Name + ". Check its licence before sharing a livery.";
			}
			catch (Exception e)
			{
				// Read, copy and parse failures all end up here as a message in the file browser.
				fileError = "Could not import that font: " + e.Message;
				Debug.LogWarning("[Studio] font import " + file + ": " + e);
			}
		}

		/// <summary>Letters in the text that the font has no glyph for.</summary>
		static string MissingLetters(FileFont font, string text)
		{
			StringBuilder missing = new StringBuilder();
			// Null text is treated as empty. Whitespace is never reported, and each missing
			// character appears once, in order of first use.
			string t = text ?? "";
			for (int i = 0; i < t.Length; i++)
			{
				char c = t[i];
				if (!char.IsWhiteSpace(c) && !font.Font.Has(c) && missing.ToString().IndexOf(c) < 0)
					missing.Append(c);
			}
			return missing.ToString();
		}

		/// <summary>Draws one queued sample a frame, so the list shows real lettering.</summary>
		void RenderOneSample()
		{
			if (!fontsOpen || sampleQueue.Count == 0)
				return;
			string key = sampleQueue.Dequeue();
			// A key may be queued more than once or already drawn, and then it is dropped.
			if (fontSamples.ContainsKey(key))
				return;
			FileFont file;
			// The key may have vanished after a reload, and then nothing is drawn.
			if (!FileFonts.TryGetValue(key, out file))
				return;
			// The fuller sample is used only if the font has every character of "054".
			string sample = MissingLetters(file, "054").Length == 0 ? "AB 054" : "Abc";
			int w, h;
			float[] a = file.Font.Text(new[] { sample }, 22f, 0f, 1f, 0, 2f, false, false, out w, out h);
			Color32[] px = new Color32[w * h];
			// Alpha comes from the glyph coverage over a fixed light grey. Rows are written in
			// reverse because a Texture2D's first row is its bottom.
			for (int y = 0; y < h; y++)
				for (int x = 0; x < w; x++)
					px[(h - 1 - y) * w + x] = new Color32(228, 229, 232, (byte)(a[y * w + x] * 255f));
			// Clamp wrap keeps the edges from wrapping round when the texture is scaled.
			Texture2D t = new Texture2D(w, h, TextureFormat.RGBA32, false) { wrapMode = TextureWrapMode.Clamp };
			t.SetPixels32(px);
			t.Apply();
			fontSamples[key] = t;
		}

		/// <summary>Fonts for the open font list: on the first tab the folder fonts and the featured system fonts, on the other every system font, narrowed by the search text.</summary>
		List<string> ShownFonts()
		{
			List<string> all = new List<string>();
			string[] system = FontNames();
			if (fontTab == 0)
			{
				all.AddRange(FileFonts.Keys);
				// Featured fonts are added only when installed, in featured order after the file
				// fonts and spelled as the system spells them.
				foreach (string name in FeaturedSystemFonts)
					foreach (string f in system)
						if (string.Equals(f, name, StringComparison.OrdinalIgnoreCase))
						{
							all.Add(f);
							break;
						}
			}
			else
			{
				all.AddRange(system);
			}
			if (fontFilter.Length > 0)
				all.RemoveAll(delegate (string n) { return FontLabel(n).IndexOf(fontFilter, StringComparison.OrdinalIgnoreCase) < 0; });
			return all;
		}

		Rect FontPopupRect()
		{
			// The popup is at most 520 high and always 120 shorter than the layout. It sits 388
			// left of the side panel, its top clamped between 92 and the bottom margin.
			float popupHeight = Mathf.Min(520f, layout.Height - 120f);
			return new Rect(layout.Side.x - 388f, Mathf.Clamp(layout.Properties.y - 220f, 92f, layout.Height - popupHeight - 36f), 382f, popupHeight);
		}

		void DrawFontPopup()
		{
			if (!fontsOpen)
				return;
			// The popup closes itself when the subject is no longer a text marking.
			PaintObject o = Subject();
			if (o == null || o.kind != ObjKind.Text)
			{
				fontsOpen = false;
				return;
			}
			Rect popup = FontPopupRect();
			Widgets.Fill(popup, Theme.Header);
			Widgets.Outline(popup, Widgets.C(Theme.Hover));
			int pickTab = ui.Segments(new Rect(popup.x + 8f, popup.y + 8f, popup.width - 14f, 24f), new[] { "Aircraft & stencil", "All fonts" }, fontTab);
			if (pickTab != fontTab)
			{
				fontTab = pickTab;
				// The scroll resets on a tab change so the new list starts at its top.
				fontScroll = Vector2.zero;
			}
			Widgets.Dim(new Rect(popup.x + 8f, popup.y + 38f, 52f, 24f), "Search");
			fontFilter = ui.TextBox("fontSearch", new Rect(popup.x + 62f, popup.y + 38f, popup.width - 70f, 24f), fontFilter, 40, false);
			List<string> all = ShownFonts();
			Rect listArea = new Rect(popup.x + 4f, popup.y + 68f, popup.width - 8f, popup.height - 106f);
			fontScroll = BeginScroll(listArea, fontScroll, all.Count * 34f);
			for (int i = 0; i < all.Count; i++)
			{
				Rect row = new Rect(4f, i * 34f, listArea.width - 22f, 32f);
				// Rows outside the visible scroll window are skipped, so long system lists stay
				// cheap.
				if (row.yMax < fontScroll.y || row.y > fontScroll.y + listArea.height)
					continue;
				string face = all[i];
				if (o.font == face)
					Widgets.Fill(row, Theme.AccentSoft);
				else if (ui.Over(row))
					Widgets.Fill(row, Theme.Hover);
				Widgets.Label(new Rect(10f, row.y, 188f, row.height), FontLabel(face), Theme.Text, 12, false, TextAnchor.MiddleLeft, false);
				Rect sample = new Rect(202f, row.y, row.width - 200f, row.height);
				FileFont file;
				if (FileFonts.TryGetValue(face, out file))
				{
					Texture2D t;
					// Only fonts from files get rendered samples. A missing one is queued once for
					// RenderOneSample and shows up on a later frame.
					if (!fontSamples.TryGetValue(face, out t) && !sampleQueue.Contains(face))
						sampleQueue.Enqueue(face);
					if (t != null)
						GUI.DrawTexture(new Rect(sample.x, row.center.y - 14f, Mathf.Min(sample.width, t.width * FitRow / t.height), FitRow), t, ScaleMode.ScaleToFit, true);
					ui.Hint(row, FontLabel(face) + " from your Fonts folder. Check the font's licence before sharing a livery.");
				}
				else
				{
					// System fonts are drawn live through one shared style, created once and given
					// each row's font.
					if (sampleStyle == null)
						sampleStyle = new GUIStyle { fontSize = 17, alignment = TextAnchor.MiddleLeft, clipping = TextClipping.Clip };
					sampleStyle.font = GetFont(face);
					sampleStyle.normal.textColor = Widgets.C(Theme.Text);
					GUI.Label(sample, "AB 054", sampleStyle);
				}
				if (ui.Clicked(row, true))
				{
					gestureOpen = false;
					// The font change is undoable. Missing letters are reported only for file
					// fonts, since MissingLetters needs glyph data.
					Edit(o, delegate { o.font = face; }, true);
					fontsOpen = false;
					FileFont picked;
					if (FileFonts.TryGetValue(face, out picked))
					{
						string missing = MissingLetters(picked, o.text);
						status = missing.Length > 0 ? FontLabel(face) + " has no letters for: " + missing : "Font: " + FontLabel(face);
					}
				}
			}
			if (all.Count == 0)
				Widgets.Dim(new Rect(10f, 4f, listArea.width - 24f, 24f), "No fonts match.");
			EndScroll();
			Rect actions = new Rect(popup.x + 8f, popup.yMax - 32f, popup.width - 16f, 26f);
			if (ui.Button(new Rect(actions.x, actions.y, 120f, 24f), "Import font...", "Add a .ttf file from your computer"))
			{
				OpenFontFiles();
				// OpenFontFiles closes the popup, so drawing stops here.
				return;
			}
			Widgets.Dim(new Rect(actions.x + 128f, actions.y, actions.width - 224f, actions.height), "or drop files in Fonts");
			ui.Hint(new Rect(actions.x + 128f, actions.y, actions.width - 224f, actions.height), OwnFontFolder);
			if (ui.Button(new Rect(actions.xMax - 88f, actions.y, 88f, 24f), "Reload", "Look for new font files"))
			{
				// Rescans the folder, then reports how many files were found.
				ForgetFonts();
				status = FileFonts.Count + " font files found.";
			}
		}

		/// <summary>
		/// Outlines the current brush, stamp or mask tool under the pointer, plus its symmetry
		/// copies. It draws nothing while orbiting, panning or with a modal or popup open.
		/// </summary>
		void DrawFootprint(Rect view, Vector2 mouse)
		{
			if (Event.current.type != EventType.Repaint || ModalOpen || ui.PopupOpen || orbiting || panning)
				return;
			bool stroking = tool == Tool.Brush || tool == Tool.Eraser || tool == Tool.Line;
			bool stamping = tool == Tool.Stamp && stampW > 0;
			// Only mask modes from Brush through Erase, in enum order, get an outline. The
			// protect outline follows the surface as a ball.
			bool protect = tool == Tool.Protect && maskMode >= MaskMode.Brush && maskMode <= MaskMode.Erase;
			bool ball = protect;
			if (!stroking && !stamping && !protect)
				return;
			// Converts to 0–1 view coordinates with y flipped, since GUI y runs downward. The
			// view's centre gives (0.5, 0.5).
			Vector2 at = new Vector2((mouse.x - view.x) / view.width, 1f - (mouse.y - view.y) / view.height);
			Pick p;
			if (!Raycast(ViewRay(at), out p) || stroking && !CanStroke(p, false))
				return;
			footprintCopies.Clear();
			if (tool != Tool.Protect || protect)
				footprintCopies.AddRange(SymmetryCopies(p));
			// The main outline is white. Copies are cyan with 0.75 as their alpha.
			Footprint(p, ball, stamping, stampRotation, view, new Color(1f, 1f, 1f, 0.85f));
			foreach (Pick q in footprintCopies)
			{
				// A copy is skipped when the stroke couldn't land at that spot.
				if (stroking && !CanStroke(q, false))
					continue;
				// Brush outlines aren't rotated. A stamp copy is turned round the ring when radial
				// symmetry is on, and mirrored otherwise.
				float qr = !stamping ? 0f : RadialOn ? Turned(p.view, stampRotation, q.view, RingAngle(p.point, q.point), null) : MirroredRotation(p.view, stampRotation, q.view, MirrorNormal, true);
				Footprint(q, ball, stamping, qr, view, new Color(0.4f, 0.9f, 1f, 0.75f));
			}
		}

		/// <summary>
		/// Samples 64 points round the outline and projects each onto the craft. A 65th step joins
		/// the last point back to the first.
		/// </summary>
		void Footprint(Pick p, bool ball, bool stamping, float rotation, Rect view, Color colour)
		{
			// Ball outlines never shrink below 0.006, so a tiny brush still shows.
			float reach = ball ? Mathf.Max(0.006f, size * 0.5f) : size * 0.5f;
			bool hadPrev = false, visible = false;
			Vector3 prev = default(Vector3), firstOut = default(Vector3);
			Vector3 facing = p.normal.normalized;
			// Up is swapped for right when the normal is nearly vertical, or the cross product
			// would collapse to zero.
			Vector3 across = Vector3.Cross(facing, Mathf.Abs(facing.y) < 0.9f ? Vector3.up : Vector3.right).normalized;
			Vector3 up = Vector3.Cross(facing, across);
			LiveryFrame frame = frames[p.view];
			float angle = rotation * Mathf.Deg2Rad;
			// Turns the view frame's right and up axes by the stamp rotation.
			Vector3 sideways = frame.right * Mathf.Cos(angle) + frame.up * Mathf.Sin(angle);
			Vector3 rising = frame.up * Mathf.Cos(angle) - frame.right * Mathf.Sin(angle);
			for (int i = 0; i <= 64; i++)
			{
				Vector3 outPoint;
				bool on;
				if (i == 64)
				{
					on = visible;
					outPoint = firstOut;
				}
				else
				{
					float t = i / 64f * Mathf.PI * 2f;
					if (ball)
						on = OnBall(p.point, facing, across * Mathf.Cos(t) + up * Mathf.Sin(t), reach, out outPoint);
					else
					{
						// A stamp is a rectangle keeping its image's proportions: stampSize 1 on a
						// 200 × 100 image gives half-sizes 0.5 and 0.25. Square tips don't apply
						// to the line tool.
						Vector2 dot = stamping ? Perimeter(i / 64f, stampSize * 0.5f, stampSize * stampH / stampW * 0.5f) : tip == BrushTip.Square && tool != Tool.Line ? Perimeter(i / 64f, reach, reach) : new Vector2(Mathf.Cos(t), Mathf.Sin(t)) * reach;
						Vector3 free = stamping ? sideways * dot.x + rising * dot.y : frame.right * dot.x + frame.up * dot.y;
						on = UnderShape(p.point + free, frame.normal, out outPoint);
					}
					if (i == 0)
					{
						visible = on;
						firstOut = outPoint;
					}
				}
				// Neighbours are joined only if both hit, both can be seen and they lie within
				// max(0.01, reach² / 2) squared distance of each other. This leaves jumps across
				// gaps between surfaces unjoined. A dark, wider line goes under the coloured one.
				if (on && WrapPointVisible(outPoint) && hadPrev && (outPoint - prev).sqrMagnitude < Mathf.Max(0.01f, reach * reach * 0.5f))
				{
					GuideLine(prev, outPoint, view, new Color(0f, 0f, 0f, 0.4f), 3.5f);
					GuideLine(prev, outPoint, view, colour, 2f);
				}
				// prev always moves on, but hadPrev only holds after a usable point.
				hadPrev = on && WrapPointVisible(outPoint);
				prev = outPoint;
			}
		}

		/// <summary>A point on the rectangle's edge at `t` of the way round it, starting at a corner, one edge per quarter.</summary>
		static Vector2 Perimeter(float t, float halfWidth, float halfHeight)
		{
			// t = 0.125 gives a = 0.5 and along = 0, the middle of the bottom edge. t = 1 clamps
			// to edge 3 with along = 1, which is the starting corner again.
			float a = t * 4f;
			int edge = Mathf.Min(3, (int)a);
			float along = (a - edge) * 2f - 1f;
			switch (edge)
			{
				case 0: return new Vector2(along * halfWidth, -halfHeight);
				case 1: return new Vector2(halfWidth, along * halfHeight);
				case 2: return new Vector2(-along * halfWidth, halfHeight);
				default: return new Vector2(-halfWidth, -along * halfHeight);
			}
		}

		bool UnderShape(Vector3 spot, Vector3 toViewer, out Vector3 point)
		{
			point = default(Vector3);
			RaycastHit hit;
			// Casts back from 40 units toward the viewer over 80 units, hitting layer-28 colliders
			// only and ignoring triggers. Shift is added for the physics scene and taken off the
			// result.
			if (!Physics.Raycast(spot + toViewer * 40f + Shift, -toViewer, out hit, 80f, 1 << CloneLayer, QueryTriggerInteraction.Ignore))
				return false;
			// The point is lifted 0.006 along the surface normal so the outline sits just above
			// the paint.
			point = hit.point - Shift + hit.normal * 0.006f;
			return true;
		}

		/// <summary>
		/// Finds a surface point about radius from centre in one direction, within four raycasts
		/// down the normal. Each hit rescales the sideways reach by how far off it landed.
		/// </summary>
		bool OnBall(Vector3 centre, Vector3 normal, Vector3 direction, float radius, out Vector3 point)
		{
			point = default(Vector3);
			float reach = radius;
			bool inside = false;
			for (int tries = 0; tries < 4; tries++)
			{
				RaycastHit hit;
				if (!Physics.Raycast(centre + direction * reach + normal * (radius + 0.1f) + Shift, -normal, out hit, radius * 2f + 0.5f, 1 << CloneLayer, QueryTriggerInteraction.Ignore))
				{
					// On a miss, the reach is shrunk by 0.75 before the next try.
					reach *= 0.75f;
					continue;
				}
				Vector3 q = hit.point - Shift;
				float asked = (q - centre).magnitude;
				point = q + hit.normal * 0.006f;
				// Once out of tries, the last hit counts if it lies within 1.3 × radius.
				inside = asked < radius * 1.3f;
				// Within 4% of the radius is close enough.
				if (Mathf.Abs(asked - radius) < radius * 0.04f)
					return true;
				// Radius 0.1 with a hit at 0.125 sets reach to 0.1 × 0.1 / 0.125 = 0.08. The
				// result is kept between 0.15 and 2 times the radius.
				reach = Mathf.Clamp(reach * radius / Mathf.Max(0.0001f, asked), radius * 0.15f, radius * 2f);
			}
			return inside;
		}

		bool PicturesWanted
		{
			// True while the file browser is in neither font nor archive mode.
			get { return !filesForFont && !filesForArchive; }
		}
	}
}
