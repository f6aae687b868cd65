/*
 * Runs a single paint window in the vehicle editor that edits a texture in place. The pixels live
 * in the managed array px; the mouse, key and button handlers change that array, Flush copies it
 * into the texture, and Commit also hands the texture to the caller's callback. OpenCanvas creates
 * the one live instance on a new GameObject. Update takes and releases the editor input lock as
 * the mouse enters or leaves the window, and OnGUI lays out the toolbar, viewport and sidebar each
 * frame. Nearly every edit runs Drop, then PushUndo, then the change, then Commit, or Replace when
 * the canvas size changes. Drawings are saved to and loaded from PNG files in a folder under
 * GameData.
 */
using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;

namespace LiveryStudio
{
    public class DrawWindow : MonoBehaviour
    {
        /// <summary>
        /// The one open window. OpenCanvas closes any previous window before replacing it, and
        /// OnDestroy clears this field only if it still points at the object being destroyed.
        /// </summary>
        static DrawWindow instance;
        /// <summary>
        /// Scales only the alpha the canvas is drawn with in the viewport; the stored pixels are
        /// never multiplied by it.
        /// </summary>
        float canvasOpacity = 1f;

        public static DrawWindow Instance => instance;

        /// <summary>Opens the paint window on the given texture, which is painted on
        /// in place. After each change the callback receives the texture itself,
        /// for the caller to apply back to the models.</summary>
        public static void OpenCanvas(Texture2D canvas, Texture background, Action<Texture2D> onChange, Texture overlay = null, float alpha = 1f, string layerName = null)
        {
            // Outside the editor scene no window is created at all.
            if (!HighLogic.LoadedSceneIsEditor)
                return;
            // Closing the old window runs its Drop and Commit first, so its pending edits reach
            // its own callback before the fields are handed to a new object.
            if (instance != null)
                instance.Close();
            instance = new GameObject("LiveryPaintCanvas").AddComponent<DrawWindow>();
            instance.standalone = canvas;
            instance.underlay = background;
            instance.changed = onChange;
            instance.foreground = overlay;
            instance.canvasOpacity = alpha;
            instance.canvasTitle = layerName;
            // px starts as a copy of the texture's current pixels, so editing continues from
            // whatever the caller passed in.
            instance.px = FromColor32(canvas.GetPixels32());
            instance.RefreshFiles();
            // The starting size is at most 940 by 700 but shrinks on small screens; OnGUI then
            // enforces its 760 by 570 minimum and keeps the window on screen.
            instance.window = new Rect(510, 45,
                Mathf.Min(940, Screen.width - 520), Mathf.Min(700, Screen.height - 60));
        }

        public void Dismiss() => Close();

        void Begin()
        {
            standalone = null;
            underlay = null;
            foreground = null;
            canvasOpacity = 1f;
            canvasTitle = null;
            changed = null;
            zoom = 1f;
            pan = Vector2.zero;
            undo.Clear();
            redo.Clear();
            stroking = false;
            hasSel = floating = false;
            px = FromColor32(Canvas.GetPixels32());
            RefreshFiles();
            enabled = true;
        }

        /// <summary>
        /// Resolves to GameData/LiveryStudio/Drawings under the game root, because LockId doubles
        /// as the folder name.
        /// </summary>
        static string DrawingsDir => Path.Combine(Path.Combine(KSPUtil.ApplicationRootPath, "GameData"),
            Path.Combine(LockId, "Drawings"));

        void RefreshFiles()
        {
            // Creating the folder first keeps GetFiles from throwing on first use. On any IO error
            // the list is emptied and the exception message is shown in the status line.
            try
            {
                Directory.CreateDirectory(DrawingsDir);
                files = Directory.GetFiles(DrawingsDir, "*.png");
                Array.Sort(files);
            }
            catch (Exception e)
            {
                files = new string[0];
                status = e.Message;
            }
        }

        /// <summary>
        /// The caller's texture, edited in place. Canvas is another name for it, and once it is
        /// null or destroyed, Update closes the window.
        /// </summary>
        Texture2D standalone;
        Texture underlay;
        Texture foreground;
        string canvasTitle;
        Texture2D Canvas => standalone;
        /// <summary>
        /// Receives the same texture after each committed edit; it is not called for intermediate
        /// Flush updates during a drag.
        /// </summary>
        Action<Texture2D> changed;
        /// <summary>
        /// Multiplies the fit-to-viewport scale; 1 shows the whole canvas. pan is the offset, in
        /// GUI pixels, of the image centre from the viewport centre.
        /// </summary>
        float zoom = 1f;
        Vector2 pan;
        /// <summary>
        /// Both are recomputed in every Draw call, in window coordinates, and are used by mouse
        /// handling and by the pixel readout.
        /// </summary>
        Rect viewport;
        Rect imageRect;
        bool panning, resizing;

        bool plain, tiled;
        /// <summary>
        /// The grip drag start is kept in screen coordinates, together with the window size at that
        /// moment.
        /// </summary>
        Vector2 resizeStart, originalSize;
        Rect window = new Rect(60, 40, 940, 660);

        Tool tool;
        ShapeKind shape = ShapeKind.Rectangle;
        FillMode fillMode = FillMode.Outline;
        enum FillMode { Outline, Filled, Both }
        /// <summary>
        /// The first seven values follow ToolNames, so a toolbar index casts straight to Tool.
        /// Shape has no toolbar button and is chosen from the shapes grid instead.
        /// </summary>
        enum Tool { Brush, Pencil, Spray, Eraser, Fill, Picker, Select, Shape }
        /// <summary>
        /// size is a diameter in canvas pixels, and hardness and opacity run from 0 to 1. The
        /// sidebar keeps opacity at 0.02 or more.
        /// </summary>
        float size = 8f, hardness = 0.8f, opacity = 1f;
        int tolerance = 40;
        Color primary = new Color(0.1f, 0.1f, 0.1f, 1f);
        Color secondary = Color.white;

        /// <summary>
        /// Selects which of the two colours the sliders, hex field and palette edit.
        /// </summary>
        bool editSecondary;
        bool mirrorX, mirrorY;
        bool grid;
        Vector2 sideScroll, listScroll;

        /// <summary>
        /// checker is a 2 by 2 tile repeated behind the canvas. white is a 1 by 1 texture tinted
        /// through GUI.color to draw solid lines and fills.
        /// </summary>
        Texture2D checker, white;

        static readonly string[] ToolNames = { "Brush", "Pencil", "Spray", "Eraser", "Fill", "Picker", "Select" };
        static readonly string[] ShapeNames =
        {
            "Line", "Rect", "Round", "Ellipse", "Triangle", "R-tri", "Diamond", "Penta",
            "Hexa", "Octa", "Star", "Star 6", "Arrow", "Cross", "Heart", "Bolt"
        };
        static readonly string[] FillNames = { "Outline", "Filled", "Both" };

        static readonly Color[] Swatches =
        {
            Color.black, Color.white, new Color(.5f, .5f, .5f),
            new Color(.8f, .1f, .1f), new Color(.95f, .5f, .1f), new Color(.95f, .85f, .2f),
            new Color(.2f, .6f, .2f), new Color(.1f, .5f, .8f), new Color(.1f, .2f, .6f),
            new Color(.5f, .2f, .6f), new Color(.35f, .22f, .1f), new Color(.75f, .75f, .65f),
        };

        /// <summary>
        /// The six-digit RGB text of the colour being edited, without alpha. Colours, Palette and
        /// the Picker keep it in step with that colour.
        /// </summary>
        string hex = "1A1A1A";
        string exportName = "my-decal";
        string[] files = new string[0];
        string status = "";

        /// <summary>
        /// Static, so a copy survives closing one canvas and opening another. clipW and clipH give
        /// its size, and the array length is clipW times clipH.
        /// </summary>
        static Rgba[] clipboard;
        static int clipW, clipH;
        readonly System.Random rnd = new System.Random();

        /// <summary>
        /// Each snapshot stores its width and height because rotations, resizes and imports change
        /// the canvas size.
        /// </summary>
        class Snap { public int w, h; public Rgba[] px; }
        readonly List<Snap> undo = new List<Snap>();
        readonly List<Snap> redo = new List<Snap>();

        /// <summary>
        /// The toolbar Close button only sets requestClose, and Update performs the close. closing
        /// makes a second Close call return early, since Destroy does not take effect until later
        /// in the frame.
        /// </summary>
        bool requestClose, closing;
        void Awake()
        {
            // Point filtering with repeat wrapping keeps the tiled squares sharp. Draw repeats the
            // tile CW/8 times across the canvas, so each square covers 4 canvas pixels.
            checker = new Texture2D(2, 2, TextureFormat.RGBA32, false)
            {
                filterMode = FilterMode.Point,
                wrapMode = TextureWrapMode.Repeat
            };
            checker.SetPixels32(new[]
            {
                new Color32(70, 70, 70, 255), new Color32(110, 110, 110, 255),
                new Color32(110, 110, 110, 255), new Color32(70, 70, 70, 255)
            });
            checker.Apply(false);
            white = new Texture2D(1, 1, TextureFormat.RGBA32, false);
            white.SetPixel(0, 0, Color.white);
            white.Apply(false);
        }

        void OnDestroy()
        {
            // Releases the input lock and destroys the two helper textures this object created.
            // The caller's canvas is left alone.
            Unlock();
            if (checker != null)
                Destroy(checker);
            if (white != null)
                Destroy(white);
            if (instance == this)
                instance = null;
        }

        const string LockId = "LiveryStudio";

        void Update()
        {
            // A pending close request is handled before anything else, so no lock is taken in the
            // frame the window closes.
            if (requestClose)
            {
                Close();
                return;
            }
            // Leaving the editor, or losing the texture (Unity treats a destroyed object as null),
            // ends the window and commits what was drawn.
            if (!HighLogic.LoadedSceneIsEditor || Canvas == null)
            {
                Close();
                return;
            }
            // Input.mousePosition counts y from the bottom of the screen, while window is in GUI
            // space, which counts from the top; the flip puts both in the same space.
            Vector2 mouse = new Vector2(Input.mousePosition.x, Screen.height - Input.mousePosition.y);
            bool over = window.Contains(mouse);
            // The editor and toolbar are locked while the cursor is over the window. The lock is
            // kept during a stroke even after the cursor leaves, so a drag off the window does not
            // click parts behind it.
            if (over && !locked)
            {
                InputLockManager.SetControlLock(ControlTypes.EDITOR_LOCK | ControlTypes.TOOLBAR, LockId);
                locked = true;
            }
            else if (!over && locked && !stroking)
            {
                Unlock();
            }
        }

        /// <summary>
        /// Safe to call repeatedly; the lock is removed only if this object took it.
        /// </summary>
        void Unlock()
        {
            if (locked)
            {
                InputLockManager.RemoveControlLock(LockId);
                locked = false;
            }
        }

        void Close()
        {
            if (closing)
                return;
            closing = true;
            // The instance field is cleared first, so a new OpenCanvas during the deferred destroy
            // does not see a closing window.
            if (instance == this)
                instance = null;
            if (Canvas != null)
            {
                // Drop forgets the lifted buffers, but px already holds the last rendered position
                // of a floating paste, so Commit keeps it there.
                Drop();
                Commit();
            }
            Unlock();
            Destroy(gameObject);
        }

        void OnGUI()
        {
            if (Canvas == null)
                return;
            GUI.skin = HighLogic.Skin;
            // Clamps to the 760 by 570 minimum and then keeps the window on screen. The Max calls
            // give a valid range when the screen is smaller than the minimum; x then pins to 0.
            window.width = Mathf.Clamp(window.width, 760, Mathf.Max(760, Screen.width - 20));
            window.height = Mathf.Clamp(window.height, 570, Mathf.Max(570, Screen.height - 20));
            window.x = Mathf.Clamp(window.x, 0, Mathf.Max(0, Screen.width - window.width));
            window.y = Mathf.Clamp(window.y, 0, Mathf.Max(0, Screen.height - window.height));
            // The title shows whether the canvas has a background model underlay and, if so, which
            // layer is being painted.
            window = GUI.Window(731991, window, Draw,
                underlay == null ? "Livery paint" :
                string.IsNullOrEmpty(canvasTitle) ? "Livery canvas - paint on the aircraft" :
                "Paint layer: " + canvasTitle);
        }

        /// <summary>
        /// Read live from the texture, so they follow Resize and Replace.
        /// </summary>
        int CW => Canvas.width;
        int CH => Canvas.height;

        /// <summary>
        /// The window function. It lays out the toolbar, draws the canvas stack on Repaint, routes
        /// mouse and key input, then builds the sidebar, status lines, resize grip and drag strip,
        /// in that order.
        /// </summary>
        void Draw(int id)
        {
            const float sideWidth = 265f;
            GUILayout.BeginArea(new Rect(10, 24, window.width - 20, 84));
            GUILayout.BeginHorizontal();
            var tools = new GUIContent[ToolNames.Length];
            string[] tips = { "Brush (B)", "Pencil (P)", "Spray (S)", "Eraser (E)", "Fill (G)", "Picker (I)", "Select (M)" };
            for (int i = 0; i < tools.Length; i++)
                tools[i] = new GUIContent(ToolNames[i], tips[i]);
            // Shows -1 (no button highlighted) while the Shape tool is active. A real click
            // returns 0 to 6, and only a different tool is passed to SetTool.
            int nt = GUILayout.SelectionGrid(tool == Tool.Shape ? -1 : (int)tool, tools, 7, GUILayout.Height(26));
            if (nt >= 0 && nt != (int)tool)
                SetTool((Tool)nt);
            if (GUILayout.Button(new GUIContent("Undo", "Undo (Ctrl+Z)"), GUILayout.Width(58)))
                Undo();
            if (GUILayout.Button("Redo", GUILayout.Width(58)))
                Redo();
            if (GUILayout.Button("Close", GUILayout.Width(60)))
                requestClose = true;
            GUILayout.EndHorizontal();
            GUILayout.BeginHorizontal();
            GUILayout.Label(new GUIContent("Size " + size.ToString("0"), "Brush diameter in pixels ([ / ])"), GUILayout.Width(70));
            // This slider tops out at 128. The sidebar slider can go higher on big canvases, and
            // both write the same field.
            size = GUILayout.HorizontalSlider(size, 1f, 128f, GUILayout.Width(145));
            if (SwatchButton(primary, !editSecondary, "Primary"))
            {
                editSecondary = false;
                hex = ColorUtility.ToHtmlStringRGB(primary);
            }
            if (SwatchButton(secondary, editSecondary, "Secondary"))
            {
                editSecondary = true;
                hex = ColorUtility.ToHtmlStringRGB(secondary);
            }
            if (GUILayout.Button("Fit", GUILayout.Width(45)))
            {
                zoom = 1f;
                pan = Vector2.zero;
            }
            GUILayout.Label((zoom * 100).ToString("0") + "%", GUILayout.Width(52));
            GUILayout.EndHorizontal();
            GUILayout.EndArea();

            // The viewport takes the window width minus the sidebar and margins, and leaves 56
            // pixels at the bottom for the two status lines.
            viewport = new Rect(12, 110, window.width - sideWidth - 32, window.height - 166);
            // Fits the whole canvas into the viewport and then applies zoom. Example: a 600 by 500
            // viewport with a 512 canvas gives min(1.17, 0.98) = 0.98, so the image is about 500
            // pixels square with 50 pixels spare on each side.
            float scale = Mathf.Min(viewport.width / CW, viewport.height / CH) * zoom;
            imageRect = new Rect(viewport.x + (viewport.width - CW * scale) / 2 + pan.x,
                viewport.y + (viewport.height - CH * scale) / 2 + pan.y,
                CW * scale, CH * scale);
            // Navigation changes zoom and pan after imageRect has already been computed, so the
            // new view shows from the next GUI event.
            Navigation(imageRect);

            // The group makes coordinates relative to the viewport and clips drawing to it, so img
            // is imageRect shifted into that space.
            GUI.BeginGroup(viewport);
            Rect img = new Rect(imageRect.x - viewport.x, imageRect.y - viewport.y, imageRect.width, imageRect.height);
            // Drawn from back to front: checker or plain white, the underlay, the canvas at
            // canvasOpacity, the overlay, then the grid, marquee, cursor and a chip of the primary
            // colour.
            if (Event.current.type == EventType.Repaint)
            {
                GUI.DrawTextureWithTexCoords(img, plain ? white : checker,
                    new Rect(0, 0, CW / 8f, CH / 8f));
                if (underlay != null) GUI.DrawTexture(img, underlay, ScaleMode.StretchToFill);
                Color was = GUI.color;
                GUI.color = new Color(was.r, was.g, was.b, was.a * canvasOpacity);
                GUI.DrawTexture(img, Canvas, ScaleMode.StretchToFill, true);
                GUI.color = was;
                if (foreground != null) GUI.DrawTexture(img, foreground, ScaleMode.StretchToFill, true);
                if (grid)
                    DrawGrid(img, scale);
                if (hasSel)
                    DrawSelection(img, scale);
                DrawCursor(img, scale);
                Color was2 = GUI.color;
                GUI.color = primary;
                GUI.DrawTexture(new Rect(8, 8, 28, 18), white);
                GUI.color = was2;
                GUI.Label(new Rect(42, 5, 165, 25), "#" + ColorUtility.ToHtmlStringRGBA(primary));
            }
            GUI.EndGroup();

            // Input is also routed while a stroke is active, so releasing the button outside the
            // viewport still ends the stroke; ToPixel clamps the position to the canvas edge.
            if (viewport.Contains(Event.current.mousePosition) || stroking)
                HandleMouse(imageRect);
            // Shortcuts are handled only while the cursor is over the window, measured in flipped
            // screen coordinates as in Update.
            if (window.Contains(new Vector2(Input.mousePosition.x, Screen.height - Input.mousePosition.y)))
                HandleKeys();

            // Everything else is in a side column, so the picture never loses
            // width or moves around as modes change.
            GUILayout.BeginArea(new Rect(window.width - sideWidth - 10, 110, sideWidth, window.height - 150));
            sideScroll = GUILayout.BeginScrollView(sideScroll);
            Sidebar();
            GUILayout.EndScrollView();
            GUILayout.EndArea();

            Vector2 hp = Event.current.mousePosition;
            string readout = "";
            // ToPixel can return exactly CW or CH at the right or top edge, so the indices are
            // clamped before the px lookup. The y shown counts from the bottom row, in px order.
            if (viewport.Contains(hp) && imageRect.Contains(hp))
            {
                P2 pp = ToPixel(imageRect, hp);
                int ix = Mathf.Clamp((int)pp.x, 0, CW - 1), iy = Mathf.Clamp((int)pp.y, 0, CH - 1);
                Rgba u = px[iy * CW + ix];
                readout = "  x " + ix + " y " + iy + " RGBA " + u.r + "," + u.g + "," + u.b + "," + u.a;
            }
            GUI.Label(new Rect(12, window.height - 50, window.width - 28, 24),
                CW + " x " + CH + readout + "  " + status);
            GUI.Label(new Rect(12, window.height - 28, window.width - 35, 23),
                "Wheel: zoom | Middle drag: pan | Shift: constrain | B E G I | [ ] size | Ctrl+Z undo");
            Rect grip = new Rect(window.width - 22, window.height - 22, 20, 20);
            GUI.Label(grip, "//");
            Event ge = Event.current;
            // The grip starts a resize only on a left press inside it. Sizes are measured in
            // screen space, so the delta is the mouse travel since the press.
            if (ge.type == EventType.MouseDown && ge.button == 0 && grip.Contains(ge.mousePosition))
            {
                resizing = true;
                resizeStart = GUIUtility.GUIToScreenPoint(ge.mousePosition);
                originalSize = window.size;
                ge.Use();
            }
            if (resizing && ge.type == EventType.MouseDrag)
            {
                window.size = originalSize + GUIUtility.GUIToScreenPoint(ge.mousePosition) - resizeStart;
                ge.Use();
            }
            // Any button release ends a resize, wherever it happens. The next OnGUI clamps the new
            // size.
            if (ge.type == EventType.MouseUp)
                resizing = false;
            if (!string.IsNullOrEmpty(GUI.tooltip))
                GUI.Label(new Rect(12, window.height - 74, 420, 24), GUI.tooltip);
            // The 22-pixel title strip is registered last, so buttons drawn earlier take their
            // clicks first.
            GUI.DragWindow(new Rect(0, 0, window.width, 22));
        }

        void Navigation(Rect img)
        {
            Event e = Event.current;
            if (e.type == EventType.ScrollWheel && viewport.Contains(e.mousePosition))
            {
                float was = zoom;
                // Each wheel notch multiplies zoom by 1.15 or divides it, clamped to 0.25 to 12
                // times the fit size.
                zoom = Mathf.Clamp(zoom * Mathf.Pow(1.15f, -e.delta.y), 0.25f, 12f);
                Vector2 center = viewport.center;
                // Keeps the canvas point under the cursor fixed. Example: was = 1, zoom = 1.15,
                // pan = 0 and the mouse 100 right of centre gives pan = 100 - 115 = -15; that
                // point then sits at -15 + 115 = 100 again.
                pan = e.mousePosition - center - (e.mousePosition - center - pan) * (zoom / was);
                e.Use();
            }
            // The middle button pans. Consuming the event and returning keeps drawing and resizing
            // from seeing the same press.
            if (e.type == EventType.MouseDown && e.button == 2 && viewport.Contains(e.mousePosition))
            {
                panning = true;
                e.Use();
                return;
            }
            if (e.type == EventType.MouseDrag && panning)
            {
                // The drag delta is in GUI pixels and pan is too, so the image follows the cursor
                // one to one.
                pan += e.delta;
                e.Use();
                return;
            }
            if (e.type == EventType.MouseUp && e.button == 2)
            {
                panning = false;
                e.Use();
            }
        }

        // Photoshop-style cursor: a circle the size of the brush, and a plus for
        // the pixel tools. Drawn as outlined lines so it shows over any colour
        // underneath.
        void DrawCursor(Rect img, float scale)
        {
            Vector2 m = Event.current.mousePosition;
            if (!img.Contains(m))
                return;
            // The diameter matches what StampAt paints: spray covers 1.5 times size and pencil a
            // single pixel. The radius is then converted to screen pixels by the view scale.
            float d = tool == Tool.Spray ? size * 1.5f : tool == Tool.Pencil ? 1f : size;
            float r = d * scale * 0.5f;
            // Single-pixel tools show a 14-pixel cross instead of a circle.
            if (tool == Tool.Pencil || tool == Tool.Fill || tool == Tool.Picker || tool == Tool.Select)
            {
                OverlayLine(m + Vector2.left * 7, m + Vector2.right * 7, Color.white);
                OverlayLine(m + Vector2.up * 7, m + Vector2.down * 7, Color.white);
                return;
            }
            // The circle is a 64-sided polygon of overlay lines.
            const int seg = 64;
            for (int i = 0; i < seg; i++)
            {
                float a = i * Mathf.PI * 2 / seg, b = (i + 1) * Mathf.PI * 2 / seg;
                OverlayLine(m + new Vector2(Mathf.Cos(a), Mathf.Sin(a)) * r,
                    m + new Vector2(Mathf.Cos(b), Mathf.Sin(b)) * r, Color.white);
            }
        }

        // Two textures overlapped, black underneath and the colour above, so the
        // line is readable on any colour of texture. A rotated quad per segment,
        // which is how Unity GUI draws anything tilted.
        void OverlayLine(Vector2 a, Vector2 b, Color color)
        {
            // RotateAroundPivot changes GUI.matrix, so the matrix and colour are saved and
            // restored around each segment.
            Matrix4x4 old = GUI.matrix;
            Color oldColor = GUI.color;
            GUI.color = Color.black;
            Vector2 d = b - a;
            GUIUtility.RotateAroundPivot(Mathf.Atan2(d.y, d.x) * Mathf.Rad2Deg, a);
            // The black bar is 3 pixels thick and centred on the line, and the 1-pixel coloured
            // bar on top leaves a dark edge on each side. Rotating about a turns a horizontal rect
            // starting at a into the segment.
            GUI.DrawTexture(new Rect(a.x, a.y - 1f, d.magnitude, 3f), white);
            GUI.color = color;
            GUI.DrawTexture(new Rect(a.x, a.y, d.magnitude, 1f), white);
            GUI.matrix = old;
            GUI.color = oldColor;
        }

        void Sidebar()
        {
            GUILayout.Label("Shapes");
            // Highlights the current shape only while the Shape tool is active. The grid index is
            // cast straight to ShapeKind, so ShapeNames must keep that enum's order.
            int ns = GUILayout.SelectionGrid(tool == Tool.Shape ? (int)shape : -1, ShapeNames, 4);
            if (ns >= 0)
            {
                if (tool != Tool.Shape || ns != (int)shape)
                    SetTool(Tool.Shape);
                shape = (ShapeKind)ns;
            }
            GUILayout.Space(2);

            GUILayout.Label((tool == Tool.Shape || tool == Tool.Brush || tool == Tool.Spray || tool == Tool.Eraser ? "Size / outline width " : "Size ") + size.ToString("0"));
            // The upper bound grows with the canvas: 64 up to 512 wide, then CW/8, so 128 at 1024
            // and 192 at 1536.
            size = GUILayout.HorizontalSlider(size, 1f, Mathf.Max(64f, CW / 8f));
            if (tool == Tool.Brush || tool == Tool.Eraser)
            {
                GUILayout.Label("Hardness " + hardness.ToString("0.00"));
                hardness = GUILayout.HorizontalSlider(hardness, 0f, 1f);
            }
            if (tool == Tool.Fill)
            {
                GUILayout.Label("Tolerance " + tolerance.ToString());
                // The slider gives a float that is rounded into the integer range 0 to 300 passed
                // to the flood fill.
                tolerance = Mathf.RoundToInt(GUILayout.HorizontalSlider(tolerance, 0f, 300f));
            }
            GUILayout.Label("Opacity " + opacity.ToString("0.00"));
            opacity = GUILayout.HorizontalSlider(opacity, 0.02f, 1f);

            // Lines take no fill style, so the choice appears only for closed shapes.
            if (tool == Tool.Shape && shape != ShapeKind.Line)
            {
                GUILayout.Label("Shape style");
                fillMode = (FillMode)GUILayout.SelectionGrid((int)fillMode, FillNames, 3);
            }
            if (tool == Tool.Brush || tool == Tool.Pencil || tool == Tool.Spray || tool == Tool.Eraser)
            {
                mirrorX = GUILayout.Toggle(mirrorX, "Mirror left-right");
                mirrorY = GUILayout.Toggle(mirrorY, "Mirror top-bottom");
            }
            grid = GUILayout.Toggle(grid, "Grid");
            plain = GUILayout.Toggle(plain, "Plain background");
            tiled = GUILayout.Toggle(tiled, "Tiled preview");
            // Draws four copies of the canvas in a 2 by 2 block over a checker, so edges that
            // should meet when tiled can be compared.
            if (tiled)
            {
                Rect tr = GUILayoutUtility.GetRect(160, 105);
                GUI.DrawTextureWithTexCoords(tr, checker, new Rect(0, 0, 10, 7));
                for (int j = 0; j < 2; j++)
                for (int i = 0; i < 2; i++)
                    GUI.DrawTexture(new Rect(tr.x + i * tr.width / 2, tr.y + j * tr.height / 2,
                        tr.width / 2, tr.height / 2), Canvas);
            }

            GUILayout.Space(4);
            Colours();

            GUILayout.Space(4);
            GUILayout.Label("Edit");
            GUILayout.BeginHorizontal();
            if (GUILayout.Button("Undo")) Undo();
            if (GUILayout.Button("Redo")) Redo();
            // Drop comes first so no lifted buffer outlives the change, and PushUndo comes before
            // FillAll so the snapshot holds the old pixels. Commit then updates the texture and
            // calls back.
            if (GUILayout.Button("Clear")) { Drop(); PushUndo(); FillAll(Rgba.Clear); Commit(); }
            if (GUILayout.Button("Fill all"))
            {
                Drop();
                PushUndo();
                FillAll(ToRgba(primary));
                Commit();
            }
            GUILayout.EndHorizontal();
            GUILayout.BeginHorizontal();
            // The codes are 0 flip horizontal, 1 flip vertical, 2 rotate left, 3 rotate right and
            // 4 invert, as handled by Transform.
            if (GUILayout.Button("Flip H")) Transform(0);
            if (GUILayout.Button("Flip V")) Transform(1);
            if (GUILayout.Button("Rot L")) Transform(2);
            if (GUILayout.Button("Rot R")) Transform(3);
            if (GUILayout.Button("Invert")) Transform(4);
            GUILayout.EndHorizontal();
            GUILayout.BeginHorizontal();
            if (GUILayout.Button("Copy")) CopySel(false);
            if (GUILayout.Button("Cut")) CopySel(true);
            if (GUILayout.Button("Paste")) Paste();
            if (GUILayout.Button("Delete")) DeleteSel();
            GUILayout.EndHorizontal();
            GUILayout.Label("Canvas size");
            GUILayout.BeginHorizontal();
            // Every preset makes a square canvas through Resample, which can be undone.
            foreach (int n in new[] { 64, 128, 256, 512, 1024 })
                if (GUILayout.Button(n.ToString())) Resize(n);
            GUILayout.EndHorizontal();

            GUILayout.Space(4);
            GUILayout.Label("Save as PNG");
            GUILayout.BeginHorizontal();
            // The field allows 40 characters. Export strips characters that are invalid in file
            // names.
            exportName = GUILayout.TextField(exportName, 40);
            if (GUILayout.Button("Save", GUILayout.Width(50))) Export();
            GUILayout.EndHorizontal();
            GUILayout.Label("File: saved drawings");
            listScroll = GUILayout.BeginScrollView(listScroll, GUILayout.Height(80));
            foreach (var f in files)
                if (GUILayout.Button(Path.GetFileNameWithoutExtension(f))) Import(f);
            GUILayout.EndScrollView();
            if (GUILayout.Button("Refresh list")) RefreshFiles();
            if (GUILayout.Button("Close")) Close();
        }

        void SetTool(Tool t)
        {
            // Leaving the Select tool settles any floating paste where it was last drawn and
            // removes the marquee. The pixels themselves are not changed.
            if (tool == Tool.Select && t != Tool.Select)
            {
                Drop();
                hasSel = false;
            }
            tool = t;
        }

        void Colours()
        {
            GUILayout.Label("Colour (click a swatch to edit it)");
            GUILayout.BeginHorizontal();
            if (SwatchButton(primary, !editSecondary, "Primary"))
            {
                editSecondary = false;
                hex = ColorUtility.ToHtmlStringRGB(primary);
            }
            if (SwatchButton(secondary, editSecondary, "Secondary"))
            {
                editSecondary = true;
                hex = ColorUtility.ToHtmlStringRGB(secondary);
            }
            if (GUILayout.Button("Swap", GUILayout.Width(50)))
            {
                Color t = primary;
                primary = secondary;
                secondary = t;
                hex = ColorUtility.ToHtmlStringRGB(editSecondary ? secondary : primary);
            }
            GUILayout.EndHorizontal();
            // Edits a copy of the active colour, and the copy is written back only when a slider,
            // the hex field or Transparent reports a change.
            Color c = editSecondary ? secondary : primary;
            bool changed = false;
            changed |= Slider("R", ref c.r);
            changed |= Slider("G", ref c.g);
            changed |= Slider("B", ref c.b);
            changed |= Slider("A", ref c.a);
            GUILayout.BeginHorizontal();
            string typed = GUILayout.TextField(hex, 6, GUILayout.Width(85));
            // Partial text is kept in hex as typed. Only an exact six-digit value that parses
            // changes the colour, and it keeps the current alpha.
            if (typed != hex)
            {
                hex = typed;
                if (hex.Length == 6 && ColorUtility.TryParseHtmlString("#" + hex, out Color parsed))
                {
                    c = new Color(parsed.r, parsed.g, parsed.b, c.a);
                    changed = true;
                }
            }
            if (GUILayout.Button("Transparent"))
            {
                c.a = 0;
                changed = true;
            }
            GUILayout.EndHorizontal();
            // On any change the active colour is replaced and hex is rewritten from it, so typing
            // ff0000 becomes FF0000.
            if (changed)
            {
                if (editSecondary)
                    secondary = c;
                else
                    primary = c;
                if (typed == hex)
                    hex = ColorUtility.ToHtmlStringRGB(c);
            }
            Palette();
        }

        static bool SwatchButton(Color c, bool selected, string label)
        {
            Color prev = GUI.backgroundColor;
            // The button is tinted with the colour at full alpha, so a transparent colour stays
            // visible. The label adds the alpha as a percentage below 0.99, for example "Primary
            // (50%)".
            GUI.backgroundColor = new Color(c.r, c.g, c.b, 1f);
            bool pressed = GUILayout.Button((selected ? "> " : "") + label + (c.a < 0.99f ? " (" + Mathf.RoundToInt(c.a * 100) + "%)" : ""), GUILayout.Height(24));
            GUI.backgroundColor = prev;
            return pressed;
        }

        void Palette()
        {
            GUILayout.BeginHorizontal();
            for (int i = 0; i < Swatches.Length; i++)
            {
                Color prev = GUI.backgroundColor;
                GUI.backgroundColor = Swatches[i];
                if (GUILayout.Button("", GUILayout.Width(26), GUILayout.Height(18)))
                {
                    Color cur = editSecondary ? secondary : primary;
                    // Takes the swatch's RGB but keeps the current alpha, raised to at least 0.02,
                    // so a fully transparent colour gets a little coverage.
                    Color set = new Color(Swatches[i].r, Swatches[i].g, Swatches[i].b, Mathf.Max(cur.a, 0.02f));
                    if (editSecondary)
                        secondary = set;
                    else
                        primary = set;
                    hex = ColorUtility.ToHtmlStringRGB(set);
                }
                GUI.backgroundColor = prev;
                // Ends the first row after the sixth swatch, so the twelve swatches form two rows
                // of six.
                if (i == 5)
                {
                    GUILayout.EndHorizontal();
                    GUILayout.BeginHorizontal();
                }
            }
            GUILayout.EndHorizontal();
        }

        static bool Slider(string label, ref float v)
        {
            GUILayout.BeginHorizontal();
            GUILayout.Label(label, GUILayout.Width(14));
            float nv = GUILayout.HorizontalSlider(v, 0f, 1f);
            GUILayout.EndHorizontal();
            // Reports a change only when the slider actually moved, so merely drawing the sliders
            // does not rewrite the colour or hex.
            bool changed = !Mathf.Approximately(nv, v);
            v = nv;
            return changed;
        }

        void DrawGrid(Rect img, float scale)
        {
            // Lines are drawn every pixel up to 64 wide, otherwise every CW/32 pixels, but at
            // least 4: 128 gives 4, 256 gives 8 and 512 gives 16. The same step is used for rows.
            int every = CW <= 64 ? 1 : Mathf.Max(4, CW / 32);
            Color prev = GUI.color;
            GUI.color = new Color(1f, 1f, 1f, every == 1 ? 0.12f : 0.2f);
            for (int x = 0; x <= CW; x += every)
                GUI.DrawTexture(new Rect(img.x + x * scale, img.y, 1, img.height), white);
            for (int y = 0; y <= CH; y += every)
                GUI.DrawTexture(new Rect(img.x, img.y + y * scale, img.width, 1), white);
            GUI.color = prev;
        }

        void DrawSelection(Rect img, float scale)
        {
            // Selection rows count from the bottom, so the top edge on screen is at row CH - selY
            // - selH. Example: CH 256, selY 0 and selH 10 put it 246 rows down.
            float x = img.x + selX * scale, y = img.y + (CH - selY - selH) * scale;
            float w = selW * scale, h = selH * scale;
            Color prev = GUI.color;
            GUI.color = new Color(0.2f, 0.9f, 1f, 1f);
            GUI.DrawTexture(new Rect(x, y, w, 1), white);
            GUI.DrawTexture(new Rect(x, y + h - 1, w, 1), white);
            GUI.DrawTexture(new Rect(x, y, 1, h), white);
            GUI.DrawTexture(new Rect(x + w - 1, y, 1, h), white);
            GUI.color = prev;
        }

        // ------------------------------------------------------------ keyboard

        void HandleKeys()
        {
            Event e = Event.current;
            // A nonzero keyboardControl means a text field has focus, so typing a hex value or
            // file name never switches tools.
            if (e.type != EventType.KeyDown || GUIUtility.keyboardControl != 0)
                return;
            if (!e.control && !e.command)
            {
                Tool next = tool;
                if (e.keyCode == KeyCode.B) next = Tool.Brush;
                else if (e.keyCode == KeyCode.P) next = Tool.Pencil;
                else if (e.keyCode == KeyCode.S) next = Tool.Spray;
                else if (e.keyCode == KeyCode.E) next = Tool.Eraser;
                else if (e.keyCode == KeyCode.G) next = Tool.Fill;
                else if (e.keyCode == KeyCode.I) next = Tool.Picker;
                else if (e.keyCode == KeyCode.M) next = Tool.Select;
                else if (e.keyCode == KeyCode.LeftBracket) { size = Mathf.Max(1, size / 1.2f); e.Use(); }
                else if (e.keyCode == KeyCode.RightBracket) { size = Mathf.Min(128, size * 1.2f); e.Use(); }
                if (next != tool)
                {
                    SetTool(next);
                    e.Use();
                }
            }
            // Ctrl or Command combinations give undo, redo, copy, cut and paste. Delete acts only
            // when a selection exists.
            bool mod = e.control || e.command;
            if (mod && e.keyCode == KeyCode.Z) { Undo(); e.Use(); }
            else if (mod && e.keyCode == KeyCode.Y) { Redo(); e.Use(); }
            else if (mod && e.keyCode == KeyCode.C) { CopySel(false); e.Use(); }
            else if (mod && e.keyCode == KeyCode.X) { CopySel(true); e.Use(); }
            else if (mod && e.keyCode == KeyCode.V) { Paste(); e.Use(); }
            else if (e.keyCode == KeyCode.Delete && hasSel) { DeleteSel(); e.Use(); }
        }

        // --------------------------------------------------------------- drawing

        void HandleMouse(Rect img)
        {
            Event e = Event.current;
            // Left paints with primary and right with secondary. A press starts something only
            // inside the image, but drag and release are followed while stroking, wherever the
            // cursor is.
            if ((e.type == EventType.MouseDown) && (e.button == 0 || e.button == 1))
            {
                if (img.Contains(e.mousePosition))
                {
                    MouseDown(e.button, ToPixel(img, e.mousePosition), e.shift);
                    e.Use();
                }
                return;
            }
            if (e.type == EventType.MouseDrag && stroking)
            {
                MouseDrag(ToPixel(img, e.mousePosition), e.shift);
                e.Use();
                return;
            }
            if (e.type == EventType.MouseUp && stroking)
            {
                MouseUp(ToPixel(img, e.mousePosition), e.shift);
                e.Use();
            }
        }

        P2 ToPixel(Rect img, Vector2 mouse)
        {
            // Positions outside the image are clamped to its edge, and v is flipped so y = 0 is
            // the bottom row, as in px. The image centre maps to (CW/2, CH/2), and the right edge
            // gives exactly CW.
            float u = Mathf.Clamp01((mouse.x - img.x) / img.width);
            float v = 1f - Mathf.Clamp01((mouse.y - img.y) / img.height);
            return new P2(u * CW, v * CH);
        }

        /// <summary>
        /// The working copy of the canvas: CW times CH entries in rows from the bottom. The texture
        /// sees it only through Flush.
        /// </summary>
        Rgba[] px;
        /// <summary>
        /// True from a press until its release for painting, shapes and selection. Update also
        /// keeps the input lock while it is set.
        /// </summary>
        bool stroking;
        bool locked;
        int strokeButton;
        P2 startP, lastP;
        /// <summary>
        /// The image as it was when a shape drag began. Every drag frame redraws the shape onto a
        /// fresh copy of it.
        /// </summary>
        Rgba[] baseline;

        /// <summary>
        /// hasSel means a marquee exists, and floating means its pixels are held in floatBuf over
        /// liftBase. definingSel and movingSel tell a new marquee drag from a drag that moves the
        /// pixels. selX and selY are the bottom-left corner in canvas pixels.
        /// </summary>
        bool hasSel, floating, definingSel, movingSel;
        int selX, selY, selW, selH;
        int selStartX, selStartY;
        int grabDX, grabDY;
        Rgba[] floatBuf;
        Rgba[] liftBase;

        void MouseDown(int button, P2 p, bool shift)
        {
            strokeButton = button;
            Rgba main = ToRgba(button == 0 ? primary : secondary);
            switch (tool)
            {
                case Tool.Picker:
                    // The Picker samples px without an undo step, and the button used decides
                    // which colour is set and then edited.
                    Rgba picked = px[Mathf.Clamp((int)p.y, 0, CH - 1) * CW + Mathf.Clamp((int)p.x, 0, CW - 1)];
                    Color sample = new Color(picked.r / 255f, picked.g / 255f, picked.b / 255f, picked.a / 255f);
                    if (button == 0) primary = sample; else secondary = sample;
                    editSecondary = button == 1;
                    hex = ColorUtility.ToHtmlStringRGB(sample);
                    return;
                case Tool.Fill:
                    // Fill is a single action with its own undo step and commit, using the integer
                    // pixel under the cursor.
                    Drop();
                    PushUndo();
                    Raster.FloodFill(px, CW, CH, (int)p.x, (int)p.y, main, tolerance);
                    Commit();
                    return;
                case Tool.Select:
                    SelectDown(p);
                    stroking = true;
                    return;
            }
            Drop();
            // One snapshot per stroke, so a whole stroke undoes as a single step.
            PushUndo();
            stroking = true;
            lastP = p;
            startP = p;
            // A shape draws nothing on the press. Its start point and baseline are kept for the
            // drags that follow.
            if (tool == Tool.Shape)
            {
                baseline = (Rgba[])px.Clone();
                return;
            }
            Stamp(p, main);
            // Flush without the callback. The caller is notified once, by Commit on release.
            Flush();
        }

        void MouseDrag(P2 p, bool shift)
        {
            Rgba main = ToRgba(strokeButton == 0 ? primary : secondary);
            if (tool == Tool.Select)
            {
                SelectDrag(p);
                return;
            }
            if (tool == Tool.Shape)
            {
                // Restoring the baseline first leaves only the latest shape outline, not a trail
                // of every drag frame.
                System.Array.Copy(baseline, px, px.Length);
                RenderShape(p, shift);
                Flush();
                return;
            }
            double d = Math.Sqrt((p.x - lastP.x) * (p.x - lastP.x) + (p.y - lastP.y) * (p.y - lastP.y));
            // Stamps are placed every quarter of the brush size, at least 1 pixel apart. Example:
            // size 8 gives spacing 2, so a 10-pixel move gives 5 stamps at 2, 4, 6, 8 and 10;
            // starting from i = 1 avoids repeating the stamp at lastP.
            float spacing = Mathf.Max(1f, (tool == Tool.Pencil ? 1f : size) * 0.25f);
            int steps = Mathf.Max(1, Mathf.CeilToInt((float)d / spacing));
            for (int i = 1; i <= steps; i++)
                Stamp(new P2(lastP.x + (p.x - lastP.x) * i / steps, lastP.y + (p.y - lastP.y) * i / steps), main);
            lastP = p;
            Flush();
        }

        void MouseUp(P2 p, bool shift)
        {
            stroking = false;
            if (tool == Tool.Select)
            {
                SelectUp();
                return;
            }
            if (tool == Tool.Shape)
            {
                // The shape is redrawn once more at the release point before the commit.
                System.Array.Copy(baseline, px, px.Length);
                RenderShape(p, shift);
            }
            Commit();
        }

        void RenderShape(P2 p, bool constrain)
        {
            // The button's own colour draws the outline. With Both, the other colour fills; with
            // Filled, the button's colour fills. Example: a left click with Both gives a primary
            // outline and a secondary fill.
            Rgba a = ToRgba(strokeButton == 0 ? primary : secondary);
            Rgba b = ToRgba(strokeButton == 0 ? secondary : primary);
            bool outline = fillMode != FillMode.Filled;
            bool fill = fillMode != FillMode.Outline;
            Rgba fillColor = fillMode == FillMode.Filled ? a : b;
            Raster.DrawShape(px, CW, CH, shape, startP, p, constrain, size, a, fillColor, outline, fill, opacity);
        }

        void Stamp(P2 p, Rgba main)
        {
            StampAt(p.x, p.y, main);
            // Mirrors about the canvas centre, so with CW 256, x = 40 is also stamped at 216. With
            // both mirrors on, the diagonal copy completes four-way symmetry.
            if (mirrorX) StampAt(CW - p.x, p.y, main);
            if (mirrorY) StampAt(p.x, CH - p.y, main);
            if (mirrorX && mirrorY) StampAt(CW - p.x, CH - p.y, main);
        }

        void StampAt(float x, float y, Rgba main)
        {
            switch (tool)
            {
                // The pencil uses a size-1, hardness-1 stamp. Spray covers 1.5 times size at 0.6
                // times opacity, the eraser passes the erase flag, and everything else paints as
                // the brush.
                case Tool.Pencil:
                    Raster.Stamp(px, CW, CH, x, y, 1f, 1f, main, opacity, false);
                    break;
                case Tool.Spray:
                    Raster.Spray(px, CW, CH, x, y, size * 1.5f, main, opacity * 0.6f, rnd);
                    break;
                case Tool.Eraser:
                    Raster.Stamp(px, CW, CH, x, y, size, hardness, main, opacity, true);
                    break;
                default:
                    Raster.Stamp(px, CW, CH, x, y, size, hardness, main, opacity, false);
                    break;
            }
        }

        void SelectDown(P2 p)
        {
            int x = Mathf.Clamp((int)p.x, 0, CW - 1);
            int y = Mathf.Clamp((int)p.y, 0, CH - 1);
            // A press inside the existing marquee starts a move. The first such press lifts the
            // pixels: it pushes an undo step, copies them out, clears the hole, and keeps the
            // holed image as liftBase.
            if (hasSel && x >= selX && x < selX + selW && y >= selY && y < selY + selH)
            {
                if (!floating) // lift the pixels out, leaving a hole behind
                {
                    PushUndo();
                    floatBuf = Raster.CopyRect(px, CW, selX, selY, selW, selH);
                    ClearRect(selX, selY, selW, selH);
                    liftBase = (Rgba[])px.Clone();
                    floating = true;
                }
                movingSel = true;
                definingSel = false;
                // The grab offset keeps the same part of the selection under the cursor while it
                // moves.
                grabDX = x - selX;
                grabDY = y - selY;
                return;
            }
            // A press outside starts a new marquee, settling any floating paste first. The marquee
            // begins as the single clicked pixel.
            Drop();
            hasSel = false;
            movingSel = false;
            definingSel = true;
            selStartX = x;
            selStartY = y;
            selX = x;
            selY = y;
            selW = 1;
            selH = 1;
            hasSel = true;
        }

        void SelectDrag(P2 p)
        {
            int x = Mathf.Clamp((int)p.x, 0, CW - 1);
            int y = Mathf.Clamp((int)p.y, 0, CH - 1);
            if (definingSel)
            {
                // The corners are inclusive. Dragging from x 10 back to x 4 gives selX 4 and selW
                // 7.
                selX = Math.Min(selStartX, x);
                selY = Math.Min(selStartY, y);
                selW = Math.Abs(x - selStartX) + 1;
                selH = Math.Abs(y - selStartY) + 1;
                return;
            }
            if (movingSel)
            {
                // The position is not clamped, so the paste can be dragged partly off the canvas.
                // It is redrawn over liftBase on every drag frame, and the callback waits for the
                // release.
                selX = x - grabDX;
                selY = y - grabDY;
                RenderFloating();
                Flush();
            }
        }

        void SelectUp()
        {
            // A click that never grew past 1 by 1 clears the marquee instead of leaving a
            // single-pixel selection.
            if (definingSel && selW < 2 && selH < 2)
                hasSel = false;
            definingSel = false;
            if (movingSel)
            {
                movingSel = false;
                RenderFloating();
                Commit();
            }
        }

        // Paints the paste back at its current position over the lifted image,
        // the same way a shape is drawn over its baseline.
        void RenderFloating()
        {
            System.Array.Copy(liftBase, px, px.Length);
            Raster.PasteRect(px, CW, CH, floatBuf, selW, selH, selX, selY);
        }

        void Drop()
        {
            // Forgets the lifted buffers and keeps the marquee. px keeps the last rendered
            // position, so the pixels stay stamped where they were.
            if (floating)
            {
                floating = false;
                floatBuf = null;
                liftBase = null;
            }
        }

        void ClearRect(int x0, int y0, int w, int h)
        {
            // Bounds are checked per pixel, so a rectangle partly off the canvas clears only its
            // on-canvas part.
            for (int y = y0; y < y0 + h; y++)
                for (int x = x0; x < x0 + w; x++)
                    if (x >= 0 && y >= 0 && x < CW && y < CH)
                        px[y * CW + x] = Rgba.Clear;
        }

        void CopySel(bool cut)
        {
            if (!hasSel)
            {
                status = "select an area first";
                return;
            }
            // A floating selection copies its whole lifted buffer. Otherwise the rectangle is
            // clipped to the canvas: with selX 250, selW 10 and CW 256, only 6 columns are copied.
            if (floating)
            {
                clipboard = (Rgba[])floatBuf.Clone();
                clipW = selW;
                clipH = selH;
            }
            else
            {
                int w = Math.Min(selW, CW - selX), h = Math.Min(selH, CH - selY);
                clipboard = Raster.CopyRect(px, CW, selX, selY, w, h);
                clipW = w;
                clipH = h;
            }
            if (cut)
                DeleteSel();
        }

        void Paste()
        {
            if (clipboard == null)
            {
                status = "nothing copied";
                return;
            }
            Drop();
            PushUndo();
            // The tool is set directly rather than through SetTool, because the new float must not
            // be dropped. The paste is then committed at once and can be moved by pressing inside
            // it.
            tool = Tool.Select;
            liftBase = (Rgba[])px.Clone();
            floatBuf = (Rgba[])clipboard.Clone();
            selW = clipW;
            selH = clipH;
            selX = 0;
            // The paste lands at the top-left, because rows count from the bottom: with CH 256 and
            // clipH 40, selY is 216. Taller clips start at row 0.
            selY = Math.Max(0, CH - clipH);
            floating = true;
            hasSel = true;
            RenderFloating();
            Commit();
        }

        void DeleteSel()
        {
            if (!hasSel)
                return;
            PushUndo();
            // Restoring liftBase removes the floating pixels. For pixels lifted from the canvas,
            // the cleared hole remains.
            if (floating) // discard the paste that is being moved
            {
                System.Array.Copy(liftBase, px, px.Length);
                Drop();
            }
            else
                ClearRect(selX, selY, selW, selH);
            hasSel = false;
            Commit();
        }

        void FillAll(Rgba c)
        {
            for (int i = 0; i < px.Length; i++)
                px[i] = c;
        }

        void Transform(int kind)
        {
            Drop();
            hasSel = false;
            PushUndo();
            int w = CW, h = CH;
            switch (kind)
            {
                // Flips and invert keep the size and end with Commit. Rotations return early
                // through Replace, because width and height swap.
                case 0:
                    px = Raster.FlipHorizontal(px, w, h);
                    break;
                case 1:
                    px = Raster.FlipVertical(px, w, h);
                    break;
                case 2:
                    px = Raster.Rotate90(px, w, h, false);
                    Replace(h, w);
                    return;
                case 3:
                    px = Raster.Rotate90(px, w, h, true);
                    Replace(h, w);
                    return;
                case 4:
                    Raster.Invert(px);
                    break;
            }
            Commit();
        }

        void Resize(int n)
        {
            // Choosing the current size does nothing, not even an undo step.
            if (CW == n && CH == n)
                return;
            Drop();
            hasSel = false;
            PushUndo();
            px = Raster.Resample(px, CW, CH, n, n);
            Replace(n, n);
            status = "resized";
        }

        void Replace(int w, int h)
        {
            // The texture is resized before the new pixels are set, since SetPixels32 needs an
            // array of exactly width times height. Replace also calls back, because the size
            // changed.
            standalone.Resize(w, h);
            standalone.SetPixels32(ToColor32(px));
            standalone.Apply();
            if (changed != null)
                changed(standalone);
        }

        // ------------------------------------------------------------- undo/save

        void PushUndo()
        {
            undo.Add(new Snap { w = CW, h = CH, px = (Rgba[])px.Clone() });
            // The history depth shrinks as the canvas grows: a 512 by 512 canvas gives 6
            // snapshots, 256 by 256 gives 24 (capped), and 1024 by 1024 gives 1, raised to 4. The
            // oldest snapshots are dropped first.
            int cap = Mathf.Clamp(1572864 / (CW * CH), 4, 24);
            while (undo.Count > cap)
                undo.RemoveAt(0);
            // A new edit clears redo, so redo only replays what undo removed.
            redo.Clear();
        }

        void Undo()
        {
            if (undo.Count == 0)
                return;
            Drop();
            hasSel = false;
            // The current state, with its own size, moves onto the redo list before the snapshot
            // is restored. Redo does the same the other way round.
            redo.Add(new Snap { w = CW, h = CH, px = (Rgba[])px.Clone() });
            Restore(undo[undo.Count - 1]);
            undo.RemoveAt(undo.Count - 1);
        }

        void Redo()
        {
            if (redo.Count == 0)
                return;
            Drop();
            hasSel = false;
            undo.Add(new Snap { w = CW, h = CH, px = (Rgba[])px.Clone() });
            Restore(redo[redo.Count - 1]);
            redo.RemoveAt(redo.Count - 1);
        }

        void Restore(Snap s)
        {
            // Cloning keeps later edits from changing the stored snapshot. A size change needs
            // Replace, and otherwise Commit is enough.
            px = (Rgba[])s.px.Clone();
            if (s.w != CW || s.h != CH)
                Replace(s.w, s.h);
            else
                Commit();
        }

        void Flush()
        {
            // Uploads without rebuilding mipmaps. It is used for intermediate drag frames and by
            // Commit.
            Canvas.SetPixels32(ToColor32(px));
            Canvas.Apply(false);
        }

        void Commit()
        {
            Flush();
            if (changed != null)
                changed(standalone);
        }

        /// <summary>
        /// Rounds each 0 to 1 channel to 0 to 255. The sliders and colour parsing keep channels in
        /// that range.
        /// </summary>
        static Rgba ToRgba(Color c) => new Rgba(
            (byte)Mathf.RoundToInt(c.r * 255), (byte)Mathf.RoundToInt(c.g * 255),
            (byte)Mathf.RoundToInt(c.b * 255), (byte)Mathf.RoundToInt(c.a * 255));
        static Color32[] ToColor32(Rgba[] src)
        {
            var a = new Color32[src.Length];
            for (int i = 0; i < src.Length; i++)
                a[i] = new Color32(src[i].r, src[i].g, src[i].b, src[i].a);
            return a;
        }
        static Rgba[] FromColor32(Color32[] src)
        {
            var a = new Rgba[src.Length];
            for (int i = 0; i < src.Length; i++)
                a[i] = new Rgba(src[i].r, src[i].g, src[i].b, src[i].a);
            return a;
        }

        void Export()
        {
            try
            {
                Directory.CreateDirectory(DrawingsDir);
                // Characters invalid in file names are removed, and an empty result becomes
                // "decal". An existing file with the same name is overwritten.
                string name = string.Concat(exportName.Split(Path.GetInvalidFileNameChars()));
                if (name.Length == 0)
                    name = "decal";
                string path = Path.Combine(DrawingsDir, name + ".png");
                // The PNG is encoded from the texture, which Flush and Commit keep equal to px.
                File.WriteAllBytes(path, Canvas.EncodeToPNG());
                status = "saved " + name + ".png";
                RefreshFiles();
            }
            catch (Exception e) { status = e.Message; }
        }

        void Import(string path)
        {
            try
            {
                byte[] data = File.ReadAllBytes(path);
                Texture2D tex = new Texture2D(2, 2, TextureFormat.RGBA32, false);
                // The temporary texture is destroyed on every path that leaves this block
                // normally, whether or not the load succeeded.
                if (!PaintKit.LoadPng(tex, data, false))
                {
                    status = "not a PNG";
                    Destroy(tex);
                    return;
                }
                // Each side is clamped to 16 to 1536 and the image resampled to that size. A 2048
                // by 1024 file becomes 1536 by 1024, and 8 by 8 becomes 16 by 16.
                int w = Mathf.Clamp(tex.width, 16, 1536), h = Mathf.Clamp(tex.height, 16, 1536);
                Rgba[] src = FromColor32(tex.GetPixels32());
                int sw = tex.width, sh = tex.height;
                Destroy(tex);
                Drop();
                hasSel = false;
                // The undo step is pushed only after the file has been read and checked, so a
                // failed load leaves the history unchanged. Errors from reading appear in the
                // status line.
                PushUndo();
                px = Raster.Resample(src, sw, sh, w, h);
                Replace(w, h);
                status = "loaded " + Path.GetFileNameWithoutExtension(path);
            }
            catch (Exception e) { status = e.Message; }
        }
    }
}
