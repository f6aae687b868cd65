/*
 * Holds the whole working state of the in-editor painter and a few IMGUI helpers that share it.
 * Most per-surface data lives in four-slot arrays: the outer arrays are created here, but the
 * inner arrays inside them start as null and are filled elsewhere, so any reader of a slot has to
 * handle null. The undo and redo lists hold Step records, which say what a change touched so it
 * can be put back. Fixed tables of names, colours and material values are paired by index with
 * their label arrays. MenuRow and MenuHeading lay out menu entries top to bottom by advancing a
 * shared y cursor passed by reference.
 */
using UnityEngine;
using System.Collections.Generic;

namespace LiveryStudio {
    public sealed partial class Paint3D : MonoBehaviour {
        /// <summary>
        /// Unlike the jagged arrays below, all four dictionaries are created up front, so each slot
        /// can be used at once without a null check.
        /// </summary>
        private readonly Dictionary<int, CrispShown>[] crispShown = {
            new Dictionary<int, CrispShown>(), new Dictionary<int, CrispShown>(),
            new Dictionary<int, CrispShown>(), new Dictionary<int, CrispShown>()
        };
        /// <summary>
        /// Both arrays have four null slots until pixel and byte buffers are assigned.
        /// </summary>
        private readonly Color32[][] shownPx = new Color32[4][];
        private readonly byte[][] shownMi = new byte[4][];
        private readonly List<Clone> cloneOrder = new List<Clone>();
        private readonly HashSet<Part> canopyParts = new HashSet<Part>();
        private readonly Texture2D[] preview = new Texture2D[4];
        /// <summary>
        /// px, mi, cx and cmi each have four outer slots whose inner arrays stay null until
        /// assigned, so indexing a slot before that throws.
        /// </summary>
        private readonly Color32[][] px = new Color32[4][];
        private readonly byte[][] mi = new byte[4][];
        /// <summary>
        /// This is the same Color32 type as on the line before; the full name and the short name
        /// resolve to one struct through the using directive.
        /// </summary>
        private readonly UnityEngine.Color32[][] cx = new UnityEngine.Color32[4][];
        private readonly byte[][] cmi = new byte[4][];
        private readonly int[][] owner = new int[4][];
        private readonly float[][] depth = new float[4][];
        private readonly LiveryFrame[] frames = new LiveryFrame[4];
        /// <summary>
        /// cw and ch hold one int per slot and start at zero until a slot is set up.
        /// </summary>
        private readonly int[] cw = new int[4];
        private readonly int[] ch = new int[4];
        /// <summary>
        /// These four arrays hold one int per slot, all zero at construction.
        /// </summary>
        private readonly int[] dx0 = new int[4];
        private readonly int[] dy0 = new int[4];
        private readonly int[] dx1 = new int[4];
        private readonly int[] dy1 = new int[4];
        /// <summary>
        /// Starts with one default PaintMat, so the list is never empty when the component is
        /// created. That entry has metal 0, spec -1, gloss 0.5 and the name "Decal default".
        /// </summary>
        private readonly List<PaintMat> mats = new List<PaintMat> { new PaintMat() };
        private readonly List<GameObject> objects = new List<GameObject>();
        /// <summary>
        /// Looks up the Clone that belongs to a hit Collider; a Collider that was never added is
        /// simply absent from the map.
        /// </summary>
        private readonly Dictionary<Collider, Clone> byCollider = new Dictionary<Collider, Clone>();
        private readonly List<Part> partIndex = new List<Part>();
        /// <summary>
        /// A SortedSet drops duplicate keys and lists them in the default string comparer's order.
        /// </summary>
        private readonly SortedSet<string> meshKeys = new SortedSet<string>();

        // ------------------------------------------------------------------
        // View
        // ------------------------------------------------------------------
        private float yaw = 35f, pitch = 25f, dist = 10f;

        // ------------------------------------------------------------------
        // Paint state
        // ------------------------------------------------------------------
        private bool visible = true;
        /// <summary>
        /// The starting paint colour; the hex string below describes the same colour.
        /// </summary>
        private Color color = new Color(0.84f, 0.09f, 0.09f, 1f);
        /// <summary>
        /// The defaults for brush size, hardness, opacity, fill tolerance and stamp size, used
        /// until the user changes them.
        /// </summary>
        private float size = 0.25f, hardness = 0.6f, opacity = 1f, tolerance = 0.12f, stampSize = 1.2f;
        private bool stampMirror = true;
        private float spec = 0.5f, gloss = 0.5f;
        private bool mirror = true;
        private int channel = 3;
        private string presetFilter = "";
        private readonly List<Preset> presets = new List<Preset>();

        /// <summary>
        /// Matches the starting colour: 0.84 × 255 ≈ 214 = D6 and 0.09 × 255 = 22.95, which rounds
        /// to 23 = 17, giving D6 17 17.
        /// </summary>
        private string hex = "D61717";
        private string stampPath = "";
        private string status = "";
        /// <summary>
        /// Starts as an empty array rather than null, so it can be enumerated before any stamp
        /// files are listed.
        /// </summary>
        private string[] stampFiles = new string[0];
        /// <summary>
        /// Starts at (-1, -1) rather than at zero.
        /// </summary>
        private Vector2 lastScreen = new Vector2(-1f, -1f);
        /// <summary>
        /// Both lists hold Step records; each Step says what a single change touched.
        /// </summary>
        private readonly List<Step> undo = new List<Step>();
        private readonly List<Step> redo = new List<Step>();
        private readonly List<Material> raised = new List<Material>();
        private readonly List<Mesh> posed = new List<Mesh>();
        private int frameStep = 1;
        private readonly bool[] draft = new bool[4];
        private readonly int[] draftX0 = new int[4];
        private readonly int[] draftY0 = new int[4];
        private readonly int[] draftX1 = new int[4];
        private readonly int[] draftY1 = new int[4];
        private int dragStep = 1;
        /// <summary>
        /// Created stopped; it measures nothing until started.
        /// </summary>
        private readonly System.Diagnostics.Stopwatch dragTimer = new System.Diagnostics.Stopwatch();
        private readonly Color32[][] dragPaint = new Color32[4][];
        private readonly byte[][] dragPaintMi = new byte[4][];
        /// <summary>
        /// Not readonly, so the whole list can be replaced, and any code holding the old list would
        /// then see stale contents.
        /// </summary>
        private List<PaintObject> paintObjects = new List<PaintObject>();
        /// <summary>
        /// Starts at 1, so the first value handed out differs from the id of 0 that every new
        /// PaintObject has by default.
        /// </summary>
        private int nextObjectId = 1;
        /// <summary>
        /// One template per creatable kind: Image, Text and Shape. Only the image template turns
        /// mirrorArt on; every other field keeps the defaults set in PaintObject.
        /// </summary>
        private readonly PaintObject[] templates = {
            new PaintObject { kind = ObjKind.Image, mirrorArt = true },
            new PaintObject { kind = ObjKind.Text },
            new PaintObject { kind = ObjKind.Shape }
        };
        private ObjKind creating = ObjKind.Text;
        private int handleDrag = -1;
        private string browseDir = "";
        private string fontFilter = "";
        private readonly Dictionary<string, Font> fontCache = new Dictionary<string, Font>();
        private float dashLen = 3f;
        private float dashGap = 2f;
        /// <summary>
        /// Declares four separate four-int arrays in one statement, all zero at construction.
        /// </summary>
        private readonly int[] lrx0 = new int[4], lry0 = new int[4], lrx1 = new int[4], lry1 = new int[4];
        private Color color2 = new Color(0.08f, 0.12f, 0.36f, 1f);
        private float endOpacity = 1f;
        private float autosavedAt = -1000f;
        /// <summary>
        /// Each Color32 converts to a Color by dividing its channels by 255. Because Color is a
        /// struct, the values are copied, so editing this per-instance array never changes the
        /// static CamoDefaultColours table. Static fields are set before any instance exists, so
        /// the table is already filled when this runs.
        /// </summary>
        private readonly Color[] camoColours = { CamoDefaultColours[0], CamoDefaultColours[1],
                                        CamoDefaultColours[2], CamoDefaultColours[3] };
        private CamoPattern.Style camoStyle = CamoPattern.Style.Splinter;
        /// <summary>
        /// Starts at -1, which is not the index of any of the four camouflage colours.
        /// </summary>
        private int camoPick = -1;
        private float pickSize = 1f;
        private float shownSize = 1f;
        private int fitStep = 1;
        /// <summary>
        /// Four null slots, each filled with a float array when a slot is set up.
        /// </summary>
        private readonly float[][] fitBox = new float[4][];
        private int fitDrag = -1;
        private float fitSx = 1f, fitSy = 1f;
        private Vector3 fitScale = Vector3.one;
        private bool pinMirror = true;
        private int pinReach = 1;
        private readonly List<Pin> pins = new List<Pin>();
        private readonly bool[] pinTouched = new bool[4];
        /// <summary>
        /// fitFlags, fitSpots, fitSeen and fitLinked are all keyed by int and start empty.
        /// </summary>
        private readonly Dictionary<int,string> fitFlags = new Dictionary<int,string>();
        private readonly Dictionary<int,Vector3> fitSpots = new Dictionary<int, Vector3>();
        private readonly HashSet<int> fitSeen = new HashSet<int>();
        private readonly HashSet<int> fitLinked = new HashSet<int>();
        private readonly List<P2> matchFrom = new List<P2>();
        private readonly List<P2> matchTo = new List<P2>();
        private int matchView = -1;
        private readonly Dictionary<string,Texture2D> fontSamples = new Dictionary<string,Texture2D>();
        private readonly Queue<string> sampleQueue = new Queue<string>();
        private readonly List<Pick> footprintCopies = new List<Pick>();
        private string libraryQuery = "";
        private string fileError = "";
        private readonly List<string> folderList = new List<string>();
        private readonly List<string> fileList = new List<string>();
        private readonly Dictionary<string, Texture2D> fileThumbs = new Dictionary<string, Texture2D>();
        private readonly Queue<string> thumbQueue = new Queue<string>();
        private readonly List<string> recentImages = new List<string>();
        private int thumbSize = 1;
        private readonly List<BrowseItem> browseItems = new List<BrowseItem>();
        /// <summary>
        /// Maps each Part to an int array. The fully qualified type is the same Dictionary used in
        /// the other fields.
        /// </summary>
        private readonly System.Collections.Generic.Dictionary<Part,int[]> wrapNeighbours = new System.Collections.Generic.Dictionary<Part, int[]>();
        private string wrapRefusal = "";
        private readonly Dictionary<Part, ShellProfile> profiles =
            new Dictionary<Part, ShellProfile>();
        private readonly Dictionary<string, Shell> shells = new Dictionary<string, Shell>();
        private readonly HashSet<string> loggedShells = new HashSet<string>();
        private MaskMode lastSurfaceMask = MaskMode.Piece;
        private float magicRange = 60f;
        /// <summary>
        /// Four null slots of bool arrays, filled per slot when needed.
        /// </summary>
        private readonly bool[][] keepOff = new bool[4][];
        private bool importedOpen = true;
        private readonly bool[] underStale = new bool[4];
        private int groupDrag = -1;
        private readonly List<LiveryCard> liveries = new List<LiveryCard>();
        private string explorerQuery = "";
        private string explorerNotice = "";
        private readonly List<Vector3> polyPoints = new List<Vector3>();
        private readonly List<bool> polySharp = new List<bool>();
        private bool polySmooth = true;
        private int polyDrag = -1;
        private int polyPicked = -1;
        private int polyRight = -1;
        private string polyKey = "";
        private string polyShownKey = "";
        /// <summary>
        /// Both the outer array and its four List slots start null; each list has to be created
        /// before items are added.
        /// </summary>
        private readonly List<int>[] autoGlass = new List<int>[4];
        private readonly bool[][] autoGlassAt = new bool[4][];
        private List<string> autoCanopies = new List<string>();
        private int rowsSerial = -1;
        private string sizeLine = "";
        private string craftLine = "";
        private string pieceLine = "";
        /// <summary>
        /// A red channel of -1 cannot come from any Color32 conversion, so this starting value
        /// never equals a colour read from pixels.
        /// </summary>
        private Color pickShown = new Color(-1f, 0f, 0f);
        private readonly List<Color> recent = new List<Color>();
        /// <summary>
        /// Starts at -1, below the 0 to 1 range a hue normally takes.
        /// </summary>
        private float svHue = -1f;
        private float propertyHeight = 300f;
        private int dropGap = -1;
        /// <summary>
        /// Arrays used as dictionary keys compare by reference, so two different Color32 arrays
        /// holding the same pixels get separate entries.
        /// </summary>
        private readonly Dictionary<Color32[], Texture2D> thumbs = new Dictionary<Color32[], Texture2D>();
        /// <summary>
        /// Unlike partPictures' neighbours above, all four lists are created here, so each slot can
        /// be added to at once.
        /// </summary>
        private readonly List<PartPicture>[] partPictures = {
            new List<PartPicture>(), new List<PartPicture>(), new List<PartPicture>(), new List<PartPicture>()
        };
        private readonly Dictionary<int,long> pictureHashes = new Dictionary<int,long>();
        private int radialCount = 4;
        private int radialBasis = 1;
        private readonly List<Pick> copyPicks = new List<Pick>();
        private bool bandFuselage = true;
        private float camoScale = 0.75f, camoDensity = 1f;
        private int camoSeed = 108;
        private int camoCount = 3;
        private bool camoUnderside = true;
        private readonly bool[][] past = new bool[4][];
        /// <summary>
        /// Not readonly, so the whole dictionary can be swapped out.
        /// </summary>
        private Dictionary<string, TuState> recoloured = new Dictionary<string, TuState>();
        private readonly List<Light> mutedLights = new List<Light>();
        private Light[] sceneLights = new Light[0];
        private float lightsListedAt = -10f;
        private readonly Color32[][] under = new Color32[4][];
        private bool showImported = true;
        private float uiSize = 1f;
        private int repeatCount = 5, repeatRows = 1;
        private readonly Dictionary<int, PaintObject> rowSeen = new Dictionary<int, PaintObject>();
        private Vector2 rowAlong = Vector2.right, rowDown = Vector2.up;
        private readonly Vector2[] rowQuad = new Vector2[4];
        private readonly List<P2> freePoints = new List<P2>();
        private int vertexDrag = -1;
        private int vertexPicked = -1;
        private readonly List<Sheet> sheets = new List<Sheet>();
        private int nextSheetId = 1;
        private float xfScale = 1f;
        private readonly float[] xfTurn = new float[4];
        private readonly Rect[] xfContent = new Rect[4];
        private readonly bool[] xfHas = new bool[4];
        private int sheetDrag = -1;
        private bool colourOpen = true;
        private string guiError = "";
        private int guidePage = -1;
        private bool focusStale = true;
        private Tool lastFill = Tool.Fill;
        private bool pickMaterial = true;
        private bool fillLines = true;
        private float fillDetail = 0.45f;
        private readonly int[][] facet = new int[4][];
        private bool fillAuto = true;
        private readonly bool[][] fillShown = new bool[4][];
        private readonly int[][] fillShownBox = new int[4][];
        /// <summary>
        /// fillResting starts at -1L, outside the range of non-negative values.
        /// </summary>
        private long fillResting = -1L;
        /// <summary>
        /// The undo field starts at -1, which is not a valid position in the undo list.
        /// </summary>
        private FillState fillSettings = new FillState { undo = -1 };
        private readonly List<Explored> exploredSpots = new List<Explored>();
        private long previewSpot = -1L;
        private readonly Dictionary<int, float[]> softCover = new Dictionary<int, float[]>();
        private bool wrapBrush = true;
        private readonly List<Vector3> fitPoints = new List<Vector3>();

        /// <summary>Where the duplicate craft sits, far below the level.</summary>
        private static readonly Vector3 Shift = new Vector3(0f, -3000f, 0f);
        /// <summary>
        /// Lies another 500 units below Shift, so the two places stay apart.
        /// </summary>
        private static readonly Vector3 BallPosition = new Vector3(0f, -3500f, 0f);
        /// <summary>
        /// Fourteen tool labels, in the same order as the tools they name.
        /// </summary>
        private static readonly string[] ToolNames = {
            "Brush", "Eraser", "Fill", "Fill part", "Picker", "Stamp", "Fill all", "Select",
            "Image", "Text", "Shape", "Line", "Gradient", "Mask"
        };
        /// <summary>
        /// Five labels for four per-slot arrays: the last two entries name combinations of channels
        /// rather than a single one.
        /// </summary>
        private static readonly string[] ChannelNames = { "Main", "Second", "Detail", "Main + Second", "All channels" };
        /// <summary>
        /// Paired by index with SwatchNames; both arrays have twelve entries and have to keep the
        /// same order and length.
        /// </summary>
        private static readonly Color[] Swatches = {
            new Color32(0xCD, 0x18, 0x18, 0xFF), new Color32(0x14, 0x1E, 0x5C, 0xFF), new Color32(0x58, 0xA8, 0xDE, 0xFF),
            new Color32(0xEE, 0xEE, 0xE8, 0xFF), new Color32(0x14, 0x16, 0x16, 0xFF), new Color32(0xEF, 0x6C, 0x1E, 0xFF),
            new Color32(0x52, 0x5B, 0x48, 0xFF), new Color32(0x76, 0x5B, 0x3C, 0xFF), new Color32(0x42, 0x48, 0x34, 0xFF),
            new Color32(0x6A, 0x79, 0x80, 0xFF), new Color32(0xEC, 0xB3, 0x21, 0xFF), new Color32(0x96, 0xC8, 0xE6, 0xFF)
        };
        private static readonly string[] SwatchNames = {
            "Red", "Navy", "Light blue", "White", "Black", "Orange",
            "RAF green", "RAF brown", "French olive", "French grey", "Gold", "Powder blue"
        };
        /// <summary>
        /// Six names paired by index with the six rows of MaterialValues, each row holding three
        /// floats.
        /// </summary>
        private static readonly string[] MaterialNames = { "Matte", "Satin", "Gloss", "Pearl", "Metallic", "Chrome" };
        private static readonly float[][] MaterialValues = {
            new[] { 0.05f, 0.15f, 0f }, new[] { 0.35f, 0.45f, 0f }, new[] { 0.7f, 0.85f, 0f },
            new[] { 0.55f, 0.7f, 0.35f }, new[] { 0.75f, 0.65f, 0.8f }, new[] { 1f, 0.95f, 1f }
        };
        /// <summary>
        /// Assigning an array copies only the reference, so this is the same array object as
        /// ShapeGeometry.Names.
        /// </summary>
        private static readonly string[] ShapeNames = ShapeGeometry.Names;
        private static readonly string[] AlignNames = { "Left", "Centre", "Right" };
        /// <summary>
        /// Paired by index with CamoStyleNames; the Patches style is shown under the label "Flow".
        /// </summary>
        private static readonly CamoPattern.Style[] CamoStyles = {
            CamoPattern.Style.Splinter, CamoPattern.Style.Digital, CamoPattern.Style.Aggressor, CamoPattern.Style.Patches
        };
        private static readonly string[] CamoStyleNames = { "Splinter", "Digital", "Aggressor", "Flow" };
        private static readonly string[] CamoNames = { "Primary", "Second", "Third", "Fourth" };
        /// <summary>
        /// CamoSetNames, CamoSetTips and CamoSets each have four entries, paired by index, and each
        /// set holds four colours.
        /// </summary>
        private static readonly string[] CamoSetNames = { "Arctic", "Green", "Grey", "Desert" };
        private static readonly string[] CamoSetTips = { "Whites and cold greys", "Greens and browns", "Greys and black", "Tans and browns" };
        private static readonly Color32[][] CamoSets = {
            new[] { new Color32(184, 186, 188, 255), new Color32(54, 55, 58, 255), new Color32(250, 250, 250, 255), new Color32(120, 124, 128, 255) },
            new[] { new Color32(63, 91, 66, 255), new Color32(24, 24, 24, 255), new Color32(207, 163, 135, 255), new Color32(110, 120, 74, 255) },
            new[] { new Color32(143, 152, 154, 255), new Color32(79, 99, 107, 255), new Color32(232, 235, 234, 255), new Color32(52, 62, 70, 255) },
            new[] { new Color32(190, 164, 122, 255), new Color32(146, 112, 78, 255), new Color32(104, 88, 62, 255), new Color32(214, 196, 160, 255) }
        };
        /// <summary>
        /// ArcticPatches and DigitalWoodland each hold four opaque colours.
        /// </summary>
        private static readonly Color32[] ArcticPatches = {
            new Color32(225, 232, 230, 255), new Color32(125, 140, 145, 255), new Color32(53, 60, 56, 255), new Color32(120, 124, 128, 255)
        };
        private static readonly Color32[] DigitalWoodland = {
            new Color32(119, 99, 74, 255), new Color32(72, 86, 56, 255), new Color32(48, 51, 43, 255), new Color32(170, 157, 120, 255)
        };
        /// <summary>
        /// Declared below camoColours, but all static fields are set before any instance field, so
        /// camoColours always copies these values.
        /// </summary>
        private static readonly Color32[] CamoDefaultColours = {
            new Color32(140, 148, 155, 255), new Color32(65, 102, 127, 255), new Color32(225, 230, 233, 255), new Color32(42, 55, 69, 255)
        };
        /// <summary>
        /// Paired by index with PinReachNames: 0.1 is "Near", 0.2 is "Medium" and 0.4 is "Far".
        /// </summary>
        private static readonly float[] PinReaches = { 0.1f, 0.2f, 0.4f };
        private static readonly string[] PinReachNames = { "Near", "Medium", "Far" };
        /// <summary>
        /// A fixed list of font family names, kept in this order.
        /// </summary>
        private static readonly string[] FeaturedSystemFonts = {
            "Stencil", "Agency FB", "Bahnschrift", "Impact", "OCR A Extended", "Arial", "Arial Black", "Consolas",
            "Courier New", "Franklin Gothic Medium", "Eras Bold ITC", "Haettenschweiler", "Verdana", "Times New Roman"
        };
        /// <summary>
        /// Three tile counts per row, one for each of three steps; thumbSize starts at 1, the index
        /// of the middle value, 6.
        /// </summary>
        private static readonly int[] TilesPerRow = { 8, 6, 4 };
        private static readonly Color StampPreviewBackground = new Color32(133, 139, 149, 255);
        /// <summary>
        /// Three labels: "Auto", "Flat" and "Wrap".
        /// </summary>
        private static readonly string[] imageSurfaces = { "Auto", "Flat", "Wrap" };
        /// <summary>
        /// A single empty list shared by all callers; adding to it would change what every caller
        /// sees.
        /// </summary>
        private static readonly List<Clone> noClones = new List<Clone>();
        /// <summary>
        /// A shared zero-length mask, used where a real array is wanted rather than null.
        /// </summary>
        private static readonly bool[] NoMask = new bool[0];
        /// <summary>
        /// Collected once, when the class is first used: every public instance field of
        /// PaintObject. Reflection does not promise any particular order for these fields.
        /// </summary>
        private static readonly System.Reflection.FieldInfo[] objectFields =
            typeof(PaintObject).GetFields(System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public);
        /// <summary>
        /// Five top-level menu labels.
        /// </summary>
        private static readonly string[] MenuNames = { "File", "Edit", "View", "Craft", "Help" };
        private static readonly Color32 FillTint = new Color32(60, 220, 255, 255);

        // ------------------------------------------------------------------
        // Studio state
        // ------------------------------------------------------------------
        /// <summary>
        /// The preview camera and the target it renders into; SizeView keeps the target the size of
        /// the view on screen.
        /// </summary>
        private Camera cam;
        private RenderTexture rt;
        /// <summary>What an object or tool operation has to say (a band or gradient applied, a picture refused); it is shown in the status line.</summary>
        private string objectStatus { get { return status; } set { status = value; } }
        private PaintObject selected;
        private string group;
        /// <summary>
        /// Starts as Brush, the first tool, until a carry or the user picks another.
        /// </summary>
        private Tool tool;
        private Widgets ui;
        private Vector3 target;
        private Bounds craftBounds;
        private int importedLayers;
        private bool objectDrag;
        private bool partsBuilt;
        /// <summary>
        /// Made again by every OnGUI pass; null until the first pass, so the frame waits for it.
        /// </summary>
        private StudioLayout layout;
        private string menu;
        private bool unsaved;
        /// <summary>
        /// Set once the scene is built and the carry applied; nothing is drawn or run before.
        /// </summary>
        private bool ready;
        private bool gestureOpen;
        private PaintObject pointRender;
        private Sheet active;
        private string warning;
        private float warnedAt;
        private bool softLight;
        private bool pasteOnClick;
        private bool helpOpen;
        private Rect popup;
        private PaintObject clipboard;
        private float uiPending;
        private Dialog dialog;
        private float uiWheelAt;
        private int guiFailures;
        private bool handleMoved;
        private bool baselineUnsaved;
        private bool movePending;
        /// <summary>
        /// The painter's state when the studio opened or last saved, which Discard returns to.
        /// </summary>
        private LiveryPainter.State baseline;
        private bool missingNoticePending;
        private bool discarding;
        private bool applying;
        /// <summary>
        /// Static, so it outlives the studio that a livery switch destroys; the next opening applies
        /// it and clears it.
        /// </summary>
        private static Carry carry;
        private PaintObject pendingRender;
        /// <summary>
        /// A Shift stroke whose straight direction is still to be fixed by its first real move.
        /// </summary>
        private bool shiftPending;
        private static bool? lmpChoice;
        private static bool? lmpLoaded;
        private bool guideSeen;
        private float mirrorX;
        private bool glassMaskDone;
        private GameObject root;
        /// <summary>
        /// Set at the end of the build, so the craft is framed once the view has its real size.
        /// </summary>
        private bool frameWhenSized;
        private Light lamp;
        private bool canopyFound;
        // ------------------------------------------------------------------
        // Scene
        // ------------------------------------------------------------------
        /// <summary>
        /// The layer the preview clones, their overlays, the camera, the light and the material
        /// ball live on; the studio's raycasts test it alone (1 &lt;&lt; 28).
        /// </summary>
        private const int CloneLayer = 28;
        // ------------------------------------------------------------------
        // Camera drags and menus
        // ------------------------------------------------------------------
        private bool orbiting;
        private bool panning;
        private float menuX;
        private float menuY;
        private float menuShortcuts;
        /// <summary>
        /// The first picture source left to the Sources menu; those before it have their own buttons.
        /// </summary>
        private int sourcesInline;
        private Vector2 menuScroll;
        private const string SourcesMenu = "Sources";
        // ------------------------------------------------------------------
        // Undo
        // ------------------------------------------------------------------
        /// <summary>
        /// The step of the change under way, between BeginStroke and EndStroke; null otherwise.
        /// </summary>
        private Step stroke;
        /// <summary>
        /// Moves on with every edit (MarkChanged); autosavedSerial and findingsSerial are compared
        /// with it.
        /// </summary>
        private int changeSerial;
        /// <summary>
        /// The undo step pinning saved its starting state in; null while no pins are applied.
        /// </summary>
        private Step pinStep;
        private float changedAt;
        private int autosavedSerial;
        // ------------------------------------------------------------------
        // Brush, eraser, line, gradient and band
        // ------------------------------------------------------------------
        private bool chainActive;
        private BrushTip tip;
        private bool lineConnected;
        private bool dashed;
        private bool bandOnePart;
        private bool radial;
        private bool wholeCraft;
        private bool lineTracking;
        private bool linePreview;
        private float lineLength;
        /// <summary>
        /// Where the line last touched the craft; a connected line goes on from here, and a stroke
        /// keeps it as its chain.
        /// </summary>
        private Vector3 lineLastHit;
        private bool lineHit;
        private Vector2 lastNormStart;
        private Vector2 lineNormEnd;
        private bool lineStale;
        private bool lineDrawn;
        private double linePreviewMs;
        private bool lineActive;
        private float lineMovedAt;
        private bool gradDrag;
        private Vector3 gradA;
        private int gradPartId;
        private Vector2 gradStartMouse;
        private Vector2 gradEndMouse;
        private Vector2 lineStartMouse;
        private Vector2 lineEndMouse;
        private bool stroking;
        private const float SmoothMs = 20f;
        // ------------------------------------------------------------------
        // Fill, surface sections and the wand
        // ------------------------------------------------------------------
        private bool turdFill;
        private SurfaceFill.View[] fillViews;
        private int sectionStep;
        private bool fillShading;
        private Vector2? fillPointer;
        private Color32[][] bare;
        private int sectionChoices;
        private int sectionShown;
        private Step lastAreaFill;
        private List<SurfaceFill.Region> previewSections = new List<SurfaceFill.Region>();
        private Vector2? previewPointer;
        private float fillRestingSince;
        // ------------------------------------------------------------------
        // Masks and canopy glass
        // ------------------------------------------------------------------
        private float polyKeySince;
        private bool polyClosed;
        private Vector2 freePointer;
        private int maskSerial;
        private float rowsAt;
        private int glassMasked;
        private int paintedMasked;
        private bool rebuildPending;
        private MaskMode maskMode;
        private MaskMode lastAreaMask;
        private bool maskAlwaysShown;
        private bool separateStacked;
        private bool polyUnmask;
        private bool polyRightMoved;
        private Vector2 maskListScroll;
        /// <summary>
        /// The colour shown under the first dab of a Magic mask drag; later dabs mask only pixels
        /// within magicRange of it.
        /// </summary>
        private Color32 magicColour;
        /// <summary>
        /// The hint under the piece count where material shaders are present: part fills then
        /// recolour the parts themselves.
        /// </summary>
        private const string PieceTip = "Part fills recolour the parts themselves and add no pieces.";
        // ------------------------------------------------------------------
        // Paint objects: repeat rows, free shapes, corner edits, handles, wraps
        // ------------------------------------------------------------------
        /// <summary>
        /// A repeat drag: armed by the panel button, dragging once a span is measured, started
        /// after its first fill. The eye and axes are the camera's at the press, the centre the
        /// object's, both shifted like the camera.
        /// </summary>
        private bool repeatStarted;
        private Vector2 repeatSpan;
        private float repeatFilledAt;
        private bool repeatDrag;
        private bool repeatArmed;
        private Vector3 repeatCentre;
        private Vector3 repeatRight;
        private Vector3 repeatUp;
        /// <summary>
        /// The first corner's hit of a free shape, whose view plane every later corner lies in.
        /// </summary>
        private Pick freeStart;
        private bool freeHeld;
        private float lastFreeClick;
        private Vector2 lastFreeMouse;
        /// <summary>
        /// The id of the shape whose corners are being edited, 0 for none.
        /// </summary>
        private int pointEdit;
        private Vector3 vertexOrigin;
        private List<P2> vertexStart = new List<P2>();
        private bool vertexMoved;
        private P2 vertexGrab;
        private bool shapesOpen;
        private float stampRotation;
        private bool cropMode;
        private Vector3 repeatEye;
        private bool repeatAcross;
        private Vector3 repeatFacing;
        /// <summary>
        /// The row box as drawn (its low and high corners along the row's screen axes, the turn
        /// handle, the object and view it was drawn for) and what a press on it started from;
        /// rowDrag is 0 for none, 1 body, 2 corner, 3 turn.
        /// </summary>
        private Vector2 rowLow;
        private Vector2 rowHigh;
        private Vector2 rowHandle;
        private int rowRectFor;
        private Rect rowBoxView;
        private Rect rowView;
        private Vector2 rowPress;
        private bool rowMoved;
        private Vector2 rowCentre;
        private float rowWidth;
        private float rowHeight;
        private Vector2 rowSpanAtPress;
        private Vector3 rowRightAtPress;
        private Vector3 rowUpAtPress;
        private float rowTurn;
        private float rowAngleAtPress;
        private int rowDrag;
        /// <summary>
        /// The surface fit new shapes, text and images take; Auto until chosen.
        /// </summary>
        private ImageSurface shapeSurface;
        private ImageSurface textSurface;
        private ImageSurface imageSurface;
        /// <summary>
        /// The text or shape shown under the pointer before placing, remade every 0.4 s at most.
        /// </summary>
        private PaintObject ghost;
        private float ghostMade;
        /// <summary>
        /// The stamp picture's size in pixels; the height is a float so stampH / stampW divides
        /// exactly.
        /// </summary>
        private int stampW;
        private float stampH;
        /// <summary>
        /// A handle drag's start: the object's and its partner's centres, its wrap offset, and the
        /// Drag built from its box.
        /// </summary>
        private Vector3 dragCentre;
        private Vector3 dragPairCentre;
        private Vector2 dragWrapOffset;
        private ObjectTransform.Drag drag;
        private P2 wrapGrab;
        private int dragFromView;
        private float dragFromRotation;
        /// <summary>
        /// Set while ProfileFor measures a shell, so the maps it builds meanwhile don't ask again.
        /// </summary>
        private bool measuring;
        private bool stampUsesPaint;
        private bool showCrop;
        /// <summary>
        /// Screen pixels within which a click closes a free shape or grabs a corner or handle.
        /// </summary>
        private const float CloseRadius = 10f;
        /// <summary>
        /// How much finer than its view's canvas a flat object's own pixels must be to get a crisp
        /// picture.
        /// </summary>
        private const float CrispLeastGain = 1.4f;
        /// <summary>
        /// The number of views, each with its own paint arrays.
        /// </summary>
        private const int ViewCount = 4;
        private const int MaxRepeatRows = 8;
        // ------------------------------------------------------------------
        // Layer list, layer move and renaming
        // ------------------------------------------------------------------
        /// <summary>The sheet a layer move started from, so the panel still names it if another becomes active.</summary>
        private Sheet xfAnchor;
        /// <summary>
        /// The untouched copies of every painted view of the layers being moved. Null while no
        /// move is open: setting it is what opens one.
        /// </summary>
        private List<XfCanvas> xf;
        private PaintObject renaming;
        private Sheet renamingSheet;
        /// <summary>A rename has just opened: its field takes the keyboard on the next repaint.</summary>
        private bool renameFocus;
        /// <summary>The point the moved layers turn and scale about, and how far they have moved.</summary>
        private Vector3 xfPivot;
        private Vector3 xfMove;
        /// <summary>The live pixels lag the move and wait for RedrawTransform.</summary>
        private bool xfStale;
        /// <summary>
        /// The view and plane a drag of the move box was pressed in, the press itself and the
        /// move, scale and turn it started from; each drag step is measured from these.
        /// </summary>
        private int sheetView;
        private Vector3 sheetPress;
        private P2 sheetPressLocal;
        private Vector3 sheetStartMove;
        private float sheetStartScale;
        private float sheetStartTurn;
        /// <summary>The rename field in top-level coordinates, so a click outside it ends the rename.</summary>
        private Rect renameArea;
        /// <summary>The last row clicked and when, so a second click within 0.4 s renames.</summary>
        private Sheet lastSheetClicked;
        private float lastSheetClick;
        private PaintObject draggedLayer;
        private bool draggingLayer;
        private float dragFromY;
        private Vector2 layerScroll;
        private PaintObject lastLayerClicked;
        private float lastLayerClick;

        // ------------------------------------------------------------------
        // Imported layer groups, fit box, pins and match points
        // ------------------------------------------------------------------
        private bool fitPanel;
        /// <summary>ApplyPins is running, and when it last ran and how long it took.</summary>
        private bool pinApplying;
        private float pinLast;
        private long lastPinMs;
        private bool pinning;
        private Pin pinPicked;
        /// <summary>The fit flow opens on the next pass of the fit panel.</summary>
        private bool fitPending;
        private Vector2 fitScroll;
        private bool bothSides;
        /// <summary>
        /// The sheets' pixels and materials when the whole-livery fit began, keyed sheet id * 4 +
        /// view; null until the first fit drag captures them.
        /// </summary>
        private Dictionary<int, Color32[]> fitBasePx;
        private Dictionary<int, byte[]> fitBaseMi;
        private bool matching;
        /// <summary>The first point of a match pair still waiting for its second.</summary>
        private P2? pending;
        /// <summary>Group edits pull warp points instead of the box.</summary>
        private bool warpMode;
        /// <summary>
        /// The view, press and starting turn, move and scale of a drag on a group's box, and
        /// whether it has moved past SameSpot.
        /// </summary>
        private int groupView;
        private bool groupMoved;
        private Vector3 groupPress;
        private P2 groupPressLocal;
        private float groupStartTurn;
        private Vector3 groupStartMove;
        private float groupStartScale;
        /// <summary>
        /// A drag of the fit box: the box it started from, the view and plane it was pressed in,
        /// the group it acts on (null for the whole livery), the anchor and move it has made, and
        /// whether a corner scales both directions alike.
        /// </summary>
        private float[] fitDragBox;
        private bool fitDragged;
        private int fitDragView;
        private P2 fitAnchor;
        private P2 fitMove;
        private string fitDragGroup;
        private Vector3 fitDragPlane;
        private P2 fitPress;
        private bool fitDragAll;
        /// <summary>
        /// changeStamp when fitBasePx was taken. changeStamp follows every change, so another edit
        /// since then makes the next fit capture the sheets afresh.
        /// </summary>
        private int fitBaseStamp;
        private int changeStamp => changeSerial;
        private Vector3 fitShift;
        private Pin pinDrag;
        private bool pinMoved;
        /// <summary>How far, in metres on a view's plane, a press must move before it counts as a drag.</summary>
        private const float SameSpot = 0.02f;
        /// <summary>Points along each side of the warp grid pins pull, after 9 and 17 for smaller spans.</summary>
        private const int PinGrid = 33;

        // ------------------------------------------------------------------
        // Camouflage
        // ------------------------------------------------------------------
        /// <summary>The Patches style, shown as "Flow", is chosen.</summary>
        private bool camoFlow;
        /// <summary>The splinter shapes in painting order; null for the other styles or before any are placed.</summary>
        private List<CamoPattern.CamoShape> camoShapes;
        /// <summary>Splinter as older liveries stored it, with no patch field.</summary>
        private bool camoLegacyPatches;
        private bool camoArctic;
        /// <summary>PlaceKey and LookKey as the camouflage was last painted.</summary>
        private string camoPlaced;
        private bool camoWoodland;
        private bool camoAggressorBaseline;
        /// <summary>The picked shape's turn as edited and as shown.</summary>
        private float pickTurn;
        private float shownTurn;
        private string camoLook;
        /// <summary>The CAMO node last read or written, so RecallCamo reads each node once.</summary>
        private ConfigNode camoSeen;
        private CamoPattern camoPattern;
        private bool camoPressing;
        /// <summary>Part ids of the fins, whose paint the pattern reads unfolded.</summary>
        private HashSet<int> camoFins = new HashSet<int>();
        /// <summary>Where a shape was pressed, 0 to 1 across the view.</summary>
        private Vector2 camoPressed;
        /// <summary>
        /// The splinter card's base size and seed, the ones a new card starts with (camoScale and
        /// camoSeed above), which Reset and Baseline go back to.
        /// </summary>
        private const float SplinterBaseScale = 0.75f;
        private const int FlowBaseSeed = 127;
        private const int SplinterBaseSeed = 108;
        /// <summary>The camouflage layer's name and the card's title; saved liveries look for it by name.</summary>
        private const string CamoLayer = "Camouflage";
        private const string AggressorBaselineId = "aggressor-baseline";
        // ------------------------------------------------------------------
        // Symmetry settings
        // ------------------------------------------------------------------
        /// <summary>
        /// The pivot of radial copies, the root part's position when the studio opens.
        /// </summary>
        private Vector3 symmetryAxis;
        private bool symmetryAdvanced;
        /// <summary>
        /// Radial copies rather than a mirror when symmetry (mirror) is on.
        /// </summary>
        private bool radialMode;
        /// <summary>
        /// The guides show until this time after a change, or always while pinned.
        /// </summary>
        private float guidesUntil;
        private bool symmetryOpen;
        private bool symmetryGuides;
        /// <summary>
        /// The mirror's axis choice (0 across, 1 up, 2 along) with its turn and tilt in degrees;
        /// radial symmetry keeps its own.
        /// </summary>
        private int mirrorBasis;
        private float radialHeading;
        private float mirrorHeading;
        private float radialTilt;
        private float mirrorTilt;
        // ------------------------------------------------------------------
        // Picture picker, library, stamps, fonts, livery explorer and ZIP export
        // ------------------------------------------------------------------
        /// <summary>
        /// The explorer's scroll, hangar filter, sort (newest first unless by name), the one card
        /// waiting for its thumbnail, the selected card, and whether its default action is Open and
        /// fit rather than Open.
        /// </summary>
        private Vector2 explorerScroll;
        private bool allHangars;
        private bool sortByName;
        private LiveryCard queuedThumbnail;
        private LiveryCard explorerSelection;
        private bool fitFromExplorer;
        /// <summary>Whether a ZIP chosen in the built-in browser is opened, not only imported.</summary>
        private bool archiveOpens;
        /// <summary>
        /// The picker's modes: a livery ZIP, a font file or a stamp; none of them is a picture to
        /// place. imageDir and imagesInLibrary keep the picture folder while a ZIP or font is chosen.
        /// </summary>
        private bool filesForArchive;
        private bool filesForFont;
        private string imageDir;
        private bool imagesInLibrary;
        private bool inLibrary;
        private bool filesForStamp;
        private bool filesOpen;
        private bool fontsOpen;
        private bool explorerOpen;
        /// <summary>
        /// The livery being exported; the export window is open while it is set. exportZip holds
        /// the prepared bytes (null disables Save), exportResult the path written.
        /// </summary>
        private string exportPath;
        private bool exportFonts;
        private string exportResult;
        private byte[] exportZip;
        private string exportError;
        private bool exportHasFonts;
        private string exportFolderChosen;
        /// <summary>The folder last listed; null makes the next draw list browseDir again.</summary>
        private string fileFolderListed;
        private bool showRecent;
        /// <summary>
        /// Every library picture, walked once per opening of the picker: null until then, and
        /// OpenFiles sets it back to null.
        /// </summary>
        private List<string> libraryAll;
        /// <summary>The inputs the picker's tiles were laid out for; null forces a new layout.</summary>
        private string browseKey;
        private Vector2 fileScroll;
        /// <summary>The folder the system file dialog last picked from.</summary>
        private string computerFolder;
        private List<string> libraryCategories = new List<string>();
        private float browseHeight;
        private string hoveredFile;
        /// <summary>The stamp picture, readable; null when none is loaded.</summary>
        private Texture2D stamp;
        /// <summary>Paintable clones grouped by part, built on first use; null until then.</summary>
        private Dictionary<Part, List<Clone>> clonesByPart;
        /// <summary>Fonts from files by FilePrefix plus name; null until scanned and after ForgetFonts.</summary>
        private static SortedDictionary<string, FileFont> fileFonts;
        /// <summary>The computer's font names; null until asked and after ForgetFonts.</summary>
        private string[] fontNames;
        private int fontTab;
        private Vector2 fontScroll;
        private GUIStyle sampleStyle;
        /// <summary>
        /// Pictures kept in the recent list.
        /// </summary>
        private const int RecentLimit = 24;
        /// <summary>The longer side of a picker thumbnail, in pixels.</summary>
        private const int ThumbPixels = 192;
        /// <summary>The indent of a library category under the library in the picker's places.</summary>
        private const int CategoryIndent = 16;
        /// <summary>Starts the key of a font from a file; keys without it are the computer's fonts.</summary>
        private const string FilePrefix = "file:";
        private const string PictureFilter = "Pictures|*.png;*.jpg;*.jpeg;*.bmp;*.tga;*.gif";
        // ------------------------------------------------------------------
        // Paint check
        // ------------------------------------------------------------------
        /// <summary>The last check's findings; null hides the check.</summary>
        private List<PaintFinding> findings;
        private string sizeWarning;
        private bool showSpots;
        /// <summary>The finding shown on the craft and explained, -1 for none.</summary>
        private int findingPicked = -1;
        /// <summary>changeSerial when the check ran, so the panel can say the paint has changed since.</summary>
        private int findingsSerial;
        /// <summary>
        /// Which finding points the camera sees (seenMarks[finding][point]), worked out for the list
        /// in seenList from the camera at seenFrom.
        /// </summary>
        private List<PaintFinding> seenList;
        private Matrix4x4 seenFrom;
        private bool[][] seenMarks;
        // ------------------------------------------------------------------
        // Studio frame: tool strip, options bar, side panels, status, guide
        // ------------------------------------------------------------------
        /// <summary>The colour the colour panel edits.</summary>
        private ColourTarget colourTarget = ColourTarget.Paint;
        private bool materialOpen;
        private int colourTab;
        /// <summary>The picker's hue, saturation and value, each 0 to 1.</summary>
        private float pickH;
        private float pickS;
        private float pickV;
        private Vector2 presetScroll;
        private Texture2D svTexture;
        private Texture2D hueTexture;
        /// <summary>Whether paint takes spec, gloss and metal, or the plain decal material.</summary>
        private bool customMaterial;
        private float metal;
        private RenderTexture ballRt;
        private Vector2 propertyScroll;
        /// <summary>
        /// The milliseconds a frame may spend making crisp pictures.
        /// </summary>
        private const float CrispBudgetMs = 12f;
        /// <summary>A list heading's height, and the side of a row icon's box.</summary>
        private const float MaskHeading = 22f;
        /// <summary>The finest step, in metres, at which a profile is sampled.</summary>
        private const float ProfileStep = 0.1f;
        /// <summary>The height of a row of controls, and of a panel header.</summary>
        private const float FitRow = 28f;
        /// <summary>The largest interface size.</summary>
        private const float UiLargest = 2f;
        /// <summary>
        /// The font size of the picker's, fit panel's and camouflage card's headings, and of the
        /// guide's lines.
        /// </summary>
        private const int HeadingFontSize = 13;
        /// <summary>The most copies in a repeat row.</summary>
        private const int MaxRepeat = 100;
        /// <summary>The drag code of a move of the whole box, apart from the knob codes 0 to 8.</summary>
        private const int WholeBoxDrag = 100;

        /// <summary>
        /// Draws a 26-pixel row and moves y down by 28, which leaves a 2-pixel gap between rows. A
        /// selected row gets the accent fill; the hover fill shows only on an enabled row that is
        /// not selected. The label is inset by 8 plus indent, and it is greyed out when the row is
        /// disabled. The result is true only when an enabled row that is not already selected is
        /// clicked, so clicking the current choice does nothing.
        /// </summary>
        private bool MenuRow(string label, string tip, bool on, bool enabled, Rect area, ref float y, int indent = 0) {
            Rect row = new Rect(area.x + 4f, y, area.width - 8f, 26f);
            y += 28f;
            if (on) {
                Widgets.Fill(row, Theme.AccentSoft);
            } else if (enabled && ui.Over(row)) {
                Widgets.Fill(row, Theme.Hover);
            }
            Widgets.Label(new Rect(row.x + 8f + indent, row.y, row.width - 12f - indent, row.height), label,
                enabled ? Theme.Text : Theme.Dim, 13, on, TextAnchor.MiddleLeft, false);
            ui.Hint(row, tip);
            return ui.Clicked(row, enabled) && !on;
        }

        /// <summary>
        /// Adds 4 pixels of space, draws a small bold dim label, then moves down 22 more, for 26
        /// pixels in total.
        /// </summary>
        private void MenuHeading(string text, Rect area, ref float y) {
            y += 4f;
            Widgets.Label(new Rect(area.x + 12f, y, area.width - 16f, 20f), text, Theme.Dim, 11, true, TextAnchor.MiddleLeft, false);
            y += 22f;
        }

        /// <summary>
        /// Builds the config file path from the painter's directory and SafeTitle with ".cfg"
        /// added, using Path.Combine to join the two parts.
        /// </summary>
        internal static string configPath() {
            return System.IO.Path.Combine(LiveryPainter.DirectoryPath, LiveryPainter.Instance.SafeTitle + ".cfg");
        }

        /// <summary>
        /// Holds a width, flat owners and depths arrays, an origin point and two step vectors, dx
        /// and dy.
        /// </summary>
        private sealed class ViewGrid {
            public int width;
            public int[] owners;
            public float[] depths;
            public Vector3 origin;
            public Vector3 dx;
            public Vector3 dy;
        }

        /// <summary>
        /// The materials and owned lists are created with each instance and are readonly, so the
        /// list objects never change, though their contents can.
        /// </summary>
        private sealed class CrispShown {
            public float gain;
            public int x0;
            public int y0;
            public int x1;
            public int y1;
            public int pictures;
            public readonly List<Material> materials = new List<Material>();
            public readonly List<UnityEngine.Object> owned = new List<UnityEngine.Object>();
        }

        /// <summary>
        /// Four mesh vertex-attribute arrays, all null until assigned.
        /// </summary>
        private sealed class OverlayData {
            public Vector3[] lift;
            public Vector3[] verts;
            public Vector3[] normals;
            public Vector2[] uvs;
        }

        /// <summary>
        /// Holds the per-part data for one mesh: its part, mesh, transform, world matrix, skin
        /// materials and flags. The reference fields, such as hidden, island, overlay and stacked,
        /// are not created here and stay null until assigned.
        /// </summary>
        private sealed class Clone {
            public Part part;
            public int partId;
            public Mesh mesh;
            public int[] triView;
            public bool paintable;
            public string key;
            public int[] island;
            public Transform tf;
            public bool refused;
            public Mesh overlay;
            public HashSet<int> hidden;
            public Material[] skin;
            public Matrix4x4 world;
            public string meshName;
            public bool glass;
            public bool canopy;
            public MeshRenderer skinRenderer;
            public bool[][] stacked;
            public MeshRenderer excluded;
        }

        /// <summary>
        /// spec defaults to -1 while gloss defaults to 0.5 and metal to 0.
        /// </summary>
        private sealed class PaintMat {
            public float metal;
            public float spec = -1f;
            public float gloss = 0.5f;
            public string name = "Decal default";
        }

        /// <summary>
        /// A named colour with spec and metal values, plus a separate title string.
        /// </summary>
        private sealed class Preset {
            public string name;
            public string title;
            public Color color;
            public float spec;
            public float metal;
        }

        /// <summary>
        /// colors is an untyped System.Array, so its element type is fixed only by whatever array
        /// is stored in it.
        /// </summary>
        private sealed class TuState {
            public PartModule module;
            public string section;
            public System.Array colors;
        }

        /// <summary>
        /// Holds what one undoable change touched. The dictionaries and the tu list are created
        /// with each Step, while fitBox, objs, placed, sheetList, camo and protection stay null
        /// unless the change recorded them.
        /// </summary>
        private sealed class Step {
            public float[][] fitBox;
            public bool hasChain;
            public Vector3 chain;
            public List<PaintObject> objs;
            public List<Placed> placed;
            public SheetList sheetList;
            public bool hasCamo;
            public ConfigNode camo;
            public HashSet<string> protection;
            public bool Empty {
                // True only when protection, placed, sheetList and objs are all null, hasCamo is
                // false, and the keep, px, tu, flat and named collections are all empty.
                get {
                    return protection == null && keep.Count == 0 && px.Count == 0 && tu.Count == 0
                        && flat.Count == 0 && named.Count == 0 && placed == null && sheetList == null
                        && objs == null && !hasCamo;
                }
            }
            /// <summary>
            /// These collections are keyed by int, and each entry holds saved data for that key.
            /// </summary>
            public Dictionary<int, Color32[]> px = new Dictionary<int, Color32[]>();
            public Dictionary<int, byte[]> mi = new Dictionary<int, byte[]>();
            public List<TuState> tu = new List<TuState>();
            public Dictionary<int, bool[]> keep = new Dictionary<int, bool[]>();
            public Dictionary<int, List<LiveryPaintLayer>> flat = new Dictionary<int, List<LiveryPaintLayer>>();
            public Dictionary<int, List<KeyValuePair<int, LiveryPaintLayer>>> named =
                new Dictionary<int, List<KeyValuePair<int, LiveryPaintLayer>>>();
        }

        /// <summary>
        /// A placed image, text or shape. Fields set in declarations give the defaults; every other
        /// field starts at its type's default, so id, view, rotation and every crop are zero.
        /// </summary>
        private sealed class PaintObject {
            public int id;
            public int pairId;
            public int ring;
            public int slot;
            public int slots;
            public ObjKind kind;
            public bool hasSymmetry;
            public Vector3 symPivot;
            public Vector3 symDirection;
            public int view;
            public Vector3 world;
            public Vector3 normal;
            public Vector2 uv;
            public float rotation;
            public bool flipH;
            public bool flipV;
            public float cropL;
            public float cropR;
            public float cropT;
            public float cropB;
            public bool useTint;
            public byte mat;
            public Color32[] src;
            public int sw;
            public int sh;
            public ImageWrap wrap;
            public bool wrapAcross;
            public WingFloor wing;
            public bool mirrorArt;
            public bool reflected;
            public bool paintBehind;
            public bool awaitsCopy;
            public Vector2 wrapOffset;
            public bool bold;
            public bool italic;
            public float outlineW;
            public float spacing;
            public int shape;
            public float shapeOutline;
            public float[] points;
            public bool renamed;
            public int rowOf;
            public int rowCount;
            public Vector2 rowSpan;
            public Vector3 rowEye;
            public Vector3 rowRight;
            public Vector3 rowUp;
            /// <summary>
            /// MemberwiseClone is shallow: reference fields such as src, points, wrap and wing are
            /// shared between the copy and the original, so changing their contents affects both.
            /// </summary>
            public PaintObject Copy() {
                return (PaintObject)MemberwiseClone();
            }
            public string name = "Object";
            public bool visible = true;
            public float widthM = 1f;
            public float heightM = 1f;
            public float opacity = 1f;
            public bool lockAspect = true;
            public Color tint = Color.white;
            public string path = "";
            public ImageSurface surfaceFit = ImageSurface.Flat;
            public string text = "Text";
            public string font = "Arial";
            public float fontPx = 120f;
            public Color textColor = Color.white;
            public Color outlineColor = Color.black;
            /// <summary>
            /// 1 is the index of "Centre" in AlignNames.
            /// </summary>
            public int align = 1;
            public float lineSpacing = 1f;
            public Color fill = Color.white;
            public Color outline = Color.black;
            /// <summary>
            /// rowRows starts at 1, while rowCount and rowOf start at zero.
            /// </summary>
            public int rowRows = 1;
        }

        /// <summary>
        /// Twin points to another Pin, so two pins can refer to each other.
        /// </summary>
        private sealed class Pin {
            public int View;
            public P2 From;
            public P2 To;
            public Vector3 Start;
            public Pin Twin;
        }

        /// <summary>
        /// Pairs a TrueTypeFont with the path it came from.
        /// </summary>
        private sealed class FileFont {
            public TrueTypeFont Font;
            public string Path;
        }

        /// <summary>
        /// One entry in the browser list; the Heading and Folder flags tell a section heading and a
        /// folder apart from a file, and Rect holds where the entry is drawn.
        /// </summary>
        private sealed class BrowseItem {
            public string Path;
            public string Label;
            public string Note;
            public bool Heading;
            public bool Folder;
            public Rect Rect;
        }

        /// <summary>
        /// Records a part, a centre, a radius and two sign values, plus the ids and name of the
        /// part. roundNeighbours stays null unless assigned.
        /// </summary>
        private sealed class ImageWrap {
            public Part part;
            public Vector3 localCentre;
            public float radius;
            public float arcSign;
            public float axialSign;
            public uint persistentId;
            public uint craftId;
            public string partName;
            public bool profiled;
            public HashSet<int> roundNeighbours;
        }

        /// <summary>
        /// A layer with its move, pivot, scale and turn, plus keep and visibility flags and an
        /// optional Warp array that is null until set.
        /// </summary>
        private sealed class Placed {
            public LiveryPaintLayer Layer;
            public Vector3 Move;
            public Vector3 Pivot;
            public float Scale;
            public float Turn;
            public bool Keep;
            public bool Visible;
            public float[] Warp;
        }
    }
}
