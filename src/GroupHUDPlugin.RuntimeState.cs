/*
 * Declares the runtime state of the partial GroupHUDPlugin class as fields with starting values,
 * and contains no methods. The fields include caches keyed by int, string, Sprite, GameObject or
 * InventoryGrid, maps keyed by long, lists of rectangles, and sizes and scales held as floats.
 * Several int and float fields start at negative numbers or int.MinValue, below any index or frame
 * count they could later be compared with.
 */
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using System;
using System.Collections.Generic;
using Splatform;
using UnityEngine;
using UnityEngine.UI;

namespace GroupHUD
{
    public partial class GroupHUDPlugin : BaseUnityPlugin
    {
        /// <summary>
        /// Starts empty and is keyed by int, so a lookup before anything is stored finds nothing
        /// and the caller must supply the sprite.
        /// </summary>
        private Dictionary<int, Sprite> effectIconCache = new Dictionary<int, Sprite>();
        private HashSet<string> loggedMissing = new HashSet<string>();
        /// <summary>
        /// Each BarLook is built from one RGB color, with alpha left at the Color constructor's
        /// default of 1.
        /// </summary>
        private BarLook lookHealth = new BarLook(new Color(0.80f, 0.10f, 0.10f));
        private BarLook lookStamina = new BarLook(new Color(0.90f, 0.80f, 0.20f));
        private BarLook lookEitr = new BarLook(new Color(0.20f, 0.50f, 0.90f));
        private BarLook lookAdrenaline = new BarLook(new Color(0.95f, 0.50f, 0.10f));
        private Dictionary<long, float> lastSeen = new Dictionary<long, float>();
        private Queue<Action> uiActions = new Queue<Action>();
        private List<Minimap.PinData> pins = new List<Minimap.PinData>();
        private string cachedOwnName = "";
        private List<Texture2D> uiTextures = new List<Texture2D>();
        private Dictionary<string, string[]> wrappedNames = new Dictionary<string, string[]>();
        private Dictionary<string, int> nameFontSizes = new Dictionary<string, int>();
        private Dictionary<string, KeyValuePair<string, int>> fittedLines = new Dictionary<string, KeyValuePair<string, int>>();
        private HashSet<string> loggedEffectNames = new HashSet<string>();
        /// <summary>
        /// Natural and target heights start equal, 120 for the menu and 50 for the panel, so
        /// nothing differs between them until one of them is reassigned.
        /// </summary>
        private float menuNaturalHeight = 120f;
        private float panelNaturalHeight = 50f;
        private float panelNaturalWidth = 240f;
        private float menuTargetHeight = 120f;
        private float panelTargetHeight = 50f;
        /// <summary>
        /// Starts at -1, which no stored opacity in the 0 to 1 range can equal.
        /// </summary>
        private float menuStyleOpacity = -1f;
        private int configOrder = 1000;
        private HashSet<long> onlineSet = new HashSet<long>();
        /// <summary>
        /// Starts at -1 so that it cannot match a real frame index of zero or more.
        /// </summary>
        private int onlineSetFrame = -1;
        private Dictionary<long, float> waitingSince = new Dictionary<long, float>();
        private Dictionary<long, OutgoingInvite> outgoingInvites = new Dictionary<long, OutgoingInvite>();
        private float readyKeyDownTime = -1;
        private float readySecondBeep = -1;
        private List<GraveMark> graves = new List<GraveMark>();
        private List<Vector3> ownGraves = new List<Vector3>();
        private Dictionary<long, PingMark> pings = new Dictionary<long, PingMark>();
        private Dictionary<string, KeyValuePair<string, float>> chatOnCard = new Dictionary<string, KeyValuePair<string, float>>();
        /// <summary>
        /// OrdinalIgnoreCase makes keys that differ only in letter case share one entry; for
        /// example "Red" and "red" resolve to the same Color.
        /// </summary>
        private Dictionary<string, Color> parsedNameColors = new Dictionary<string, Color>(StringComparer.OrdinalIgnoreCase);
        private Dictionary<int, GUIStyle> cardStyles = new Dictionary<int, GUIStyle>();
        private float curPanelScale = 1f;
        private float curMenuScale = 1f;
        private List<BackingItem> backingPanel = new List<BackingItem>();
        private List<BackingItem> backingMenu = new List<BackingItem>();
        private List<BackingItem> backingAlerts = new List<BackingItem>();
        private List<BackingItem> backingApplied = new List<BackingItem>();
        private List<Image> backingImages = new List<Image>();
        private Dictionary<Sprite, Sprite> innerSprites = new Dictionary<Sprite, Sprite>();
        /// <summary>
        /// Has exactly 72 slots, each null until assigned; an index outside 0 to 71 throws
        /// IndexOutOfRangeException.
        /// </summary>
        private Texture2D[] arrowTextures = new Texture2D[72];
        private Dictionary<string, CardWatch> cardWatch = new Dictionary<string, CardWatch>();
        private List<string> zOrder = new List<string>();
        private List<KeyValuePair<string, List<Rect>>> lastVisible = new List<KeyValuePair<string, List<Rect>>>();
        private Dictionary<int, Rect> winRects = new Dictionary<int, Rect>();
        private Dictionary<int, float> winScales = new Dictionary<int, float>();
        private Dictionary<int, int> winZ = new Dictionary<int, int>();
        private Dictionary<int, KeyValuePair<long, string>> cardWindows = new Dictionary<int, KeyValuePair<long, string>>();
        private Dictionary<string, float> cardHeights = new Dictionary<string, float>();
        private Dictionary<string, Vector2> linkedCardOffsets = new Dictionary<string, Vector2>();
        private float curWinScale = 1;
        private bool clipFirstPiece = true;
        /// <summary>
        /// Holds four Vector3 values, each a zero vector until written.
        /// </summary>
        private Vector3[] cornerBuffer = new Vector3[4];
        private List<RectTransform> containerParts = new List<RectTransform>();
        /// <summary>
        /// Pairs index by index with chestHistoryFrame; both arrays have length 2.
        /// </summary>
        private Rect[] chestHistory = new Rect[2];
        /// <summary>
        /// Both entries start at -100, far below any real frame index.
        /// </summary>
        private int[] chestHistoryFrame = new[] { -100, -100 };
        private int chestRectFrame = -1;
        private Dictionary<GameObject, RaisedCanvas> raisedCanvases = new Dictionary<GameObject, RaisedCanvas>();
        private List<GameObject> raiseDone = new List<GameObject>();
        private int hudBlockFrame = -1;
        private int backingHideFrame = -10;
        private Dictionary<string, List<BackingItem>> panelBackingCache = new Dictionary<string, List<BackingItem>>();
        private Dictionary<string, float> menuHeightCache = new Dictionary<string, float>();
        private float lastHeightValue = -1;
        private float menuOpenedAt = -10f;
        private float lastMenuScale = 1;
        private float inviteKeyDownTime = -1;
        private float inviteSwallowUntil = -1;
        private Dictionary<string, ItemDrop.ItemData> foodItems = new Dictionary<string, ItemDrop.ItemData>();
        /// <summary>
        /// Declares two separate dictionaries, wasDead and wasLow, in a single statement; each
        /// starts empty.
        /// </summary>
        private Dictionary<long, bool> wasDead = new Dictionary<long, bool>(), wasLow = new Dictionary<long, bool>();
        private Dictionary<long, float> lowRepeat = new Dictionary<long, float>();
        private List<Alert> alerts = new List<Alert>();
        private List<Rect> alertScreenRects = new List<Rect>();
        /// <summary>
        /// Both column widths start at 180.
        /// </summary>
        private float menuColA = 180, menuColB = 180;
        private Dictionary<string, GUIStyle> fittedMenuStyles = new Dictionary<string, GUIStyle>();
        /// <summary>
        /// Starts at the character 'M'; navMemory below is keyed by the same char type.
        /// </summary>
        private char navStop = 'M';
        private List<NavItem> navItems = new List<NavItem>(), navBuild = new List<NavItem>();
        private List<string> padMoveCandidates = new List<string>();
        private Dictionary<InventoryGrid, object> heldSelections = new Dictionary<InventoryGrid, object>();
        private bool savedSendNavigation = true;
        /// <summary>
        /// Both start at int.MinValue, a value no real index reaches.
        /// </summary>
        private int lastStop = int.MinValue, liveStop = int.MinValue;
        private float craftFrameOrigAlpha = 1;
        private Dictionary<char, int> navMemory = new Dictionary<char, int>();
        private Dictionary<int, GameObject> vanillaRemembered = new Dictionary<int, GameObject>();
        private Dictionary<int, bool> vanillaMemoryAllowed = new Dictionary<int, bool>();
        private int vanillaSeenGroup = -1;
        private int vanillaSelectGroup = -1;
        private int vanillaSelectUntil = -10;
        /// <summary>
        /// reopenTarget starts at int.MinValue and reopenCheckFrame at -10; both are below any real
        /// index or frame.
        /// </summary>
        private int reopenTarget = int.MinValue, reopenCheckFrame = -10;
        /// <summary>
        /// restoreTarget starts at -1 and restoreGuardUntil at -10.
        /// </summary>
        private int restoreTarget = -1, restoreGuardUntil = -10;
        private Dictionary<int, GUIStyle> fittedButtonStyles = new Dictionary<int, GUIStyle>();
        private float panelMinHeight = 60f;
        private float fitScale = 1f;
        /// <summary>
        /// Both arrays start with length zero, so reading any index before they are reassigned
        /// throws IndexOutOfRangeException.
        /// </summary>
        private float[] planLefts = new float[0], planTops = new float[0];
        /// <summary>
        /// Starts as an empty string rather than null, so string comparisons against it need no
        /// null check.
        /// </summary>
        private string lastPlanKey = "";
        private Dictionary<int, ScrollState> scrolls = new Dictionary<int, ScrollState>();
        /// <summary>
        /// Both hint scales start at 1 and so agree until one of them changes.
        /// </summary>
        private float nextHintScale = 1;
        private float shownHintScale = 1;
        private List<Vector2> panelCardCorners = new List<Vector2>();
    }
}
