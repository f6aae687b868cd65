/*
 * Pieces of the studio's frame that the panels share: whether material shaders are there, the
 * picture-source buttons on the image and stamp options bars, and taking a part paint preset from
 * the colour panel. Material shaders come with Textures Unlimited, found once by its texture-switch
 * module on the loaded parts; without them the material panel, part recolouring and taking a
 * material with the eyedropper are left out. Picture sources that other plug-ins add through
 * StudioApi get a button each while they fit on the bar; the rest are listed in the Sources menu,
 * which starts at sourcesInline.
 */
using System.Collections.Generic;
using UnityEngine;

namespace LiveryStudio
{
    public sealed partial class Paint3D : MonoBehaviour
    {
        /// <summary>Whether Textures Unlimited is loaded; null until first asked.</summary>
        private static bool? texturesUnlimited;

        /// <summary>The gap after each source button, and the width of the button that opens the Sources menu.</summary>
        private const float SourceGap = 8f, SourcesMenuWidth = 96f;

        /// <summary>
        /// True when Textures Unlimited is loaded, so paint can carry a material and parts can be
        /// recoloured. Its texture-switch module is on a loaded part only when it is; the part list
        /// is read once.
        /// </summary>
        private bool MaterialShaders
        {
            get
            {
                if (!texturesUnlimited.HasValue)
                {
                    texturesUnlimited = false;
                    foreach (AvailablePart part in PartLoader.LoadedPartsList)
                        if (part != null && part.partPrefab != null && part.partPrefab.Modules.Contains("KSPTextureSwitch"))
                        {
                            texturesUnlimited = true;
                            break;
                        }
                }
                return texturesUnlimited.Value;
            }
        }

        /// <summary>
        /// Draws a button from x on the options row at y for each picture source, as many as fit
        /// while reserve is left at the bar's right end for the controls drawn after them. When
        /// they don't all fit, the rest are listed in the Sources menu, opened by a last button.
        /// Choosing a source runs its Open. Returns the x after the buttons.
        /// </summary>
        private float SourceButtons(float x, float y, int reserve)
        {
            List<StudioApi.Source> sources = StudioApi.Sources;
            float room = layout.Options.x + layout.Options.w - reserve - x;
            float[] widths = new float[sources.Count];
            float all = 0f;
            for (int i = 0; i < sources.Count; i++)
            {
                widths[i] = Widgets.TextWidth(sources[i].Label, 13, false) + 24f;
                all += widths[i] + SourceGap;
            }
            // All of them when they fit; otherwise as many as leave room for the menu button.
            int shown = sources.Count;
            if (all > room)
            {
                float used = SourcesMenuWidth + SourceGap;
                shown = 0;
                while (shown < sources.Count && used + widths[shown] + SourceGap <= room)
                    used += widths[shown++] + SourceGap;
            }
            sourcesInline = shown;
            // A menu left open when every source has come onto the bar would be empty.
            if (shown == sources.Count && menu == SourcesMenu) menu = null;
            for (int i = 0; i < shown; i++)
            {
                StudioApi.Source source = sources[i];
                if (ui.Button(new Rect(x, y, widths[i], FitRow), source.Label, source.Tooltip, false))
                {
                    // The source may change the list it came from, so drawing stops here.
                    OpenSource(source);
                    return x + widths[i] + SourceGap;
                }
                x += widths[i] + SourceGap;
            }
            if (shown < sources.Count)
            {
                if (ui.Button(new Rect(x, y, SourcesMenuWidth, FitRow), shown == 0 ? "Sources ▾" : "More ▾",
                        "More places to bring pictures from", menu == SourcesMenu, true))
                    OpenMenu(SourcesMenu, x, y + FitRow + 2f);
                x += SourcesMenuWidth + SourceGap;
            }
            return x;
        }

        /// <summary>
        /// Takes a part paint for the paint colour, with its specular and metallic values as the
        /// material, the way a Textures Unlimited preset colours a part.
        /// </summary>
        private void UsePreset(Preset p)
        {
            SetColour(p.color);
            spec = p.spec;
            metal = p.metal;
            customMaterial = true;
            status = "Paint: " + p.title;
        }
    }
}
