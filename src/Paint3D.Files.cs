/*
 * The picture picker's place rows, picture reading for thumbnails, stamp loading, and the
 * computer's own fonts. Pictures are read by ReadPictureFile, the same reader placed images use.
 * A stamp is kept as a readable texture with its size in stampW and stampH; a stamp that can't be
 * read leaves stamp null, so the picker stays open for another try. Font names are asked of the
 * system once, until ForgetFonts drops them, and a font is made once per name; font keys that
 * carry FilePrefix are fonts from files, drawn from their glyphs rather than by the engine.
 */
using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;

namespace LiveryStudio
{
    public sealed partial class Paint3D : MonoBehaviour
    {
        /// <summary>The engine's fonts made from the computer's own, by name.</summary>
        private readonly Dictionary<string, Font> engineFonts = new Dictionary<string, Font>();

        /// <summary>The size the font list draws its samples at.</summary>
        private const int SampleSize = 17;

        /// <summary>Reads a picture file into pixels, bottom row first; false when it can't be used.</summary>
        private bool LoadImagePixels(string file, out Color32[] px, out int w, out int h)
        {
            string problem;
            return ReadPictureFile(file, out px, out w, out h, out problem);
        }

        /// <summary>
        /// The picker's left column, as DrawFileDialog lays it out: 190 wide, 12 inside
        /// the centred window and under its header.
        /// </summary>
        private Rect PlacesArea()
        {
            float w = Mathf.Min(1000f, layout.Width - 32f), h = Mathf.Min(700f, layout.Height - 24f);
            return new Rect((layout.Width - w) / 2f + 12f, (layout.Height - h) / 2f + 46f, 190f, h - 104f);
        }

        /// <summary>
        /// One row of the picker's places at y, which moves down a FitRow. The place on screen is
        /// lit, a disabled one dimmed; indent moves the name right. True when the row is clicked,
        /// also when it is lit: a category is lit inside its subfolders too, and a click goes back
        /// to its top.
        /// </summary>
        private bool Place(string label, string hint, bool here, bool enabled, int indent, ref float y)
        {
            Rect area = PlacesArea();
            Rect row = new Rect(area.x + 4f, y, area.width - 8f, 26f);
            y += FitRow;
            if (here)
                Widgets.Fill(row, Theme.AccentSoft);
            else if (enabled && ui.Over(row))
                Widgets.Fill(row, Theme.Hover);
            Widgets.Label(new Rect(row.x + 8f + indent, row.y, row.width - 12f - indent, row.height), label,
                enabled ? Theme.Text : Theme.Dim, 13, here, TextAnchor.MiddleLeft, false);
            ui.Hint(row, hint);
            return ui.Clicked(row, enabled);
        }

        /// <summary>
        /// Loads a picture as the stamp. The old stamp goes first, so a picture that can't be read
        /// leaves none, with the reason in fileError. White art is stamped in the paint colour.
        /// </summary>
        private void LoadStamp(string file)
        {
            if (stamp != null) Destroy(stamp);
            stamp = null;
            stampW = 0;
            stampH = 0f;
            Color32[] px;
            int w, h;
            string problem;
            if (!ReadPictureFile(file, out px, out w, out h, out problem))
            {
                fileError = problem;
                Debug.LogWarning("[Studio] stamp refused: " + Path.GetFileName(file) + ": " + problem);
                return;
            }
            stamp = new Texture2D(w, h, TextureFormat.RGBA32, false) { wrapMode = TextureWrapMode.Clamp };
            stamp.SetPixels32(px);
            stamp.Apply();
            stampW = w;
            stampH = h;
            stampPath = file;
            stampUsesPaint = WhiteArt(px);
            status = "Stamp: " + Path.GetFileName(file) + ". Click the aircraft to stamp it.";
        }

        /// <summary>
        /// True when every pixel that shows is near white, as in a stencil drawn to be coloured;
        /// false for a picture with nothing showing.
        /// </summary>
        private static bool WhiteArt(Color32[] px)
        {
            bool any = false;
            foreach (Color32 c in px)
            {
                if (c.a < 32) continue;
                if (c.r < 235 || c.g < 235 || c.b < 235) return false;
                any = true;
            }
            return any;
        }

        /// <summary>
        /// The computer's installed font names, sorted without regard to case and each listed once.
        /// Asked of the system once, until ForgetFonts clears the list.
        /// </summary>
        private string[] FontNames()
        {
            if (fontNames != null) return fontNames;
            List<string> names = new List<string>();
            try
            {
                HashSet<string> seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                foreach (string name in Font.GetOSInstalledFontNames())
                    if (!string.IsNullOrEmpty(name) && seen.Add(name)) names.Add(name);
                names.Sort(StringComparer.OrdinalIgnoreCase);
            }
            catch (Exception e) { Debug.LogWarning("[Studio] system fonts: " + e.Message); }
            return fontNames = names.ToArray();
        }

        /// <summary>
        /// The engine font for a system font name, made once. Null for a font from a file, whose
        /// key carries FilePrefix, or a name the system can't give, and the style then keeps its
        /// default font.
        /// </summary>
        private Font GetFont(string face)
        {
            if (string.IsNullOrEmpty(face) || face.StartsWith(FilePrefix, StringComparison.Ordinal)) return null;
            Font font;
            if (engineFonts.TryGetValue(face, out font)) return font;
            try { font = Font.CreateDynamicFontFromOSFont(face, SampleSize); }
            catch (Exception e) { Debug.LogWarning("[Studio] font " + face + ": " + e.Message); }
            return engineFonts[face] = font;
        }
    }
}
