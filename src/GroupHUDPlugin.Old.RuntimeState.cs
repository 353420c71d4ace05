/*
 * Holds the plugin's per-instance runtime state as fields only: caches of sprites, styles,
 * textures and fitted text, colors for four bars, lookups keyed by long, int, string, char or
 * Unity object references, and numeric markers with starting values. No field here is static, so
 * each plugin instance keeps its own copy. Most collections are readonly and start empty, so the
 * references stay fixed while their contents change. Scalar markers start at sentinels such as -1,
 * -10, -100 or int.MinValue, so a first comparison against a real non-negative value differs.
 */
using BepInEx;
using HarmonyLib;
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

namespace GroupHUD
{
    public partial class GroupHUDPlugin : BaseUnityPlugin
    {
        private readonly Dictionary<int, Sprite> effectIconCache = new Dictionary<int, Sprite>();
        private readonly HashSet<string> loggedMissing = new HashSet<string>();
        /// <summary>
        /// Each BarLook is built from a three-component Unity Color, whose alpha defaults to 1; for
        /// example, the first is opaque (0.8, 0.1, 0.1).
        /// </summary>
        private readonly GroupHUDPlugin.BarLook lookHealth = new GroupHUDPlugin.BarLook(new Color(0.8f, 0.1f, 0.1f));
        private readonly GroupHUDPlugin.BarLook lookStamina = new GroupHUDPlugin.BarLook(new Color(0.9f, 0.8f, 0.2f));
        private readonly GroupHUDPlugin.BarLook lookEitr = new GroupHUDPlugin.BarLook(new Color(0.2f, 0.5f, 0.9f));
        private readonly GroupHUDPlugin.BarLook lookAdrenaline = new GroupHUDPlugin.BarLook(new Color(0.95f, 0.5f, 0.1f));

        private readonly Dictionary<long, float> lastSeen = new Dictionary<long, float>();
        /// <summary>
        /// A Queue returns actions first-in, first-out, so queued work comes out in the order it
        /// was added.
        /// </summary>
        private readonly Queue<Action> uiActions = new Queue<Action>();
        private readonly List<Minimap.PinData> pins = new List<Minimap.PinData>();
        private string cachedOwnName = "";
        private readonly List<Texture2D> uiTextures = new List<Texture2D>();

        private readonly Dictionary<string, string[]> wrappedNames = new Dictionary<string, string[]>();
        private readonly Dictionary<string, int> nameFontSizes = new Dictionary<string, int>();
        private readonly Dictionary<string, KeyValuePair<string, int>> fittedLines = new Dictionary<string, KeyValuePair<string, int>>();
        private readonly HashSet<string> loggedEffectNames = new HashSet<string>();

        /// <summary>
        /// Each natural/target pair starts equal (menu 120 and 120, panel 50 and 50), so the two
        /// values match until one is changed.
        /// </summary>
        private float menuNaturalHeight = 120f;
        private float panelNaturalHeight = 50f;
        private float panelNaturalWidth = 240f;
        private float menuTargetHeight = 120f;
        private float panelTargetHeight = 50f;
        /// <summary>
        /// Starts at -1, which differs from any non-negative opacity on the first comparison.
        /// </summary>
        private float menuStyleOpacity = -1f;
        private int configOrder = 1000;

        private readonly HashSet<long> onlineSet = new HashSet<long>();
        /// <summary>
        /// -1 matches no non-negative frame count, so the first check always sees a mismatch.
        /// </summary>
        private int onlineSetFrame = -1;
        private readonly Dictionary<long, float> waitingSince = new Dictionary<long, float>();
        private readonly Dictionary<long, GroupHUDPlugin.OutgoingInvite> outgoingInvites = new Dictionary<long, GroupHUDPlugin.OutgoingInvite>();
        /// <summary>
        /// Keys are compared with OrdinalIgnoreCase, so "Red" and "red" share one entry and one
        /// Color.
        /// </summary>
        private readonly Dictionary<string, Color> parsedNameColors = new Dictionary<string, Color>(StringComparer.OrdinalIgnoreCase);
        private readonly Dictionary<int, GUIStyle> cardStyles = new Dictionary<int, GUIStyle>();

        private float curPanelScale = 1f;
        private float curMenuScale = 1f;
        private readonly List<GroupHUDPlugin.BackingItem> backingPanel = new List<GroupHUDPlugin.BackingItem>();
        private readonly List<GroupHUDPlugin.BackingItem> backingMenu = new List<GroupHUDPlugin.BackingItem>();
        private readonly List<GroupHUDPlugin.BackingItem> backingAlerts = new List<GroupHUDPlugin.BackingItem>();
        private readonly List<GroupHUDPlugin.BackingItem> backingApplied = new List<GroupHUDPlugin.BackingItem>();
        private readonly List<Image> backingImages = new List<Image>();
        private readonly Dictionary<Sprite, Sprite> innerSprites = new Dictionary<Sprite, Sprite>();
        /// <summary>
        /// A fixed array of 72 slots, all null at the start; being readonly, the array cannot be
        /// replaced, only its slots.
        /// </summary>
        private readonly Texture2D[] arrowTextures = new Texture2D[72];
        private readonly Dictionary<string, GroupHUDPlugin.CardWatch> cardWatch = new Dictionary<string, GroupHUDPlugin.CardWatch>();
        private readonly List<string> zOrder = new List<string>();
        /// <summary>
        /// A list of pairs rather than a dictionary, so it keeps insertion order and can hold the
        /// same string key more than once.
        /// </summary>
        private readonly List<KeyValuePair<string, List<Rect>>> lastVisible = new List<KeyValuePair<string, List<Rect>>>();
        private readonly Dictionary<int, Rect> winRects = new Dictionary<int, Rect>();
        private readonly Dictionary<int, float> winScales = new Dictionary<int, float>();
        private readonly Dictionary<int, int> winZ = new Dictionary<int, int>();
        private readonly Dictionary<int, KeyValuePair<long, string>> cardWindows = new Dictionary<int, KeyValuePair<long, string>>();
        private readonly Dictionary<string, float> cardHeights = new Dictionary<string, float>();
        private readonly Dictionary<string, Vector2> linkedCardOffsets = new Dictionary<string, Vector2>();
        private float curWinScale = 1f;
        private bool clipFirstPiece = true;
        /// <summary>
        /// Allocated once with four slots; the readonly reference stays fixed while its elements
        /// can be overwritten.
        /// </summary>
        private readonly Vector3[] cornerBuffer = new Vector3[4];
        private readonly List<RectTransform> containerParts = new List<RectTransform>();
        /// <summary>
        /// Two Rect slots, each paired by index with the frame marker on the next line; both
        /// markers start at -100 and both Rects start as all-zero.
        /// </summary>
        private readonly Rect[] chestHistory = new Rect[2];
        private readonly int[] chestHistoryFrame = new int[] { -100, -100 };
        private int chestRectFrame = -1;
        private readonly Dictionary<GameObject, GroupHUDPlugin.RaisedCanvas> raisedCanvases = new Dictionary<GameObject, GroupHUDPlugin.RaisedCanvas>();
        private readonly List<GameObject> raiseDone = new List<GameObject>();
        private int hudBlockFrame = -1;
        /// <summary>
        /// Starts at -10, below any non-negative frame or time, so first comparisons against it see
        /// a difference.
        /// </summary>
        private int backingHideFrame = -10;
        private readonly Dictionary<string, List<GroupHUDPlugin.BackingItem>> panelBackingCache = new Dictionary<string, List<GroupHUDPlugin.BackingItem>>();
        private readonly Dictionary<string, float> menuHeightCache = new Dictionary<string, float>();
        private float lastHeightValue = -1f;
        /// <summary>
        /// Starts at -10, so on the first comparison it lies well in the past relative to any
        /// non-negative time.
        /// </summary>
        private float menuOpenedAt = -10f;
        private float lastMenuScale = 1f;
        /// <summary>
        /// Both invite markers start at -1, below any non-negative time, so neither compares as
        /// reached or pending at the start.
        /// </summary>
        private float inviteKeyDownTime = -1f;
        private float inviteSwallowUntil = -1f;
        private readonly Dictionary<string, ItemDrop.ItemData> foodItems = new Dictionary<string, ItemDrop.ItemData>();
        private readonly Dictionary<long, bool> wasDead = new Dictionary<long, bool>();
        private readonly Dictionary<long, bool> wasLow = new Dictionary<long, bool>();
        private readonly Dictionary<long, float> lowRepeat = new Dictionary<long, float>();
        private readonly List<GroupHUDPlugin.Alert> alerts = new List<GroupHUDPlugin.Alert>();
        private readonly List<Rect> alertScreenRects = new List<Rect>();
        private float menuColA = 180f;
        private float menuColB = 180f;
        private readonly Dictionary<string, GUIStyle> fittedMenuStyles = new Dictionary<string, GUIStyle>();
        /// <summary>
        /// A char default of 'M'; navMemory below is keyed by char as well.
        /// </summary>
        private char navStop = 'M';
        /// <summary>
        /// Unlike most lists here, these two are not readonly, so the list references themselves
        /// can be replaced.
        /// </summary>
        private List<GroupHUDPlugin.NavItem> navItems = new List<GroupHUDPlugin.NavItem>();
        private List<GroupHUDPlugin.NavItem> navBuild = new List<GroupHUDPlugin.NavItem>();
        /// <summary>
        /// Keyed by InventoryGrid object references; values are typed as object.
        /// </summary>
        private readonly Dictionary<InventoryGrid, object> heldSelections = new Dictionary<InventoryGrid, object>();
        private bool savedSendNavigation = true;
        /// <summary>
        /// Both stop markers start at int.MinValue, so they are equal to each other at the start.
        /// </summary>
        private int lastStop = int.MinValue;
        private int liveStop = int.MinValue;
        private float craftFrameOrigAlpha = 1f;
        private readonly Dictionary<char, int> navMemory = new Dictionary<char, int>();
        private readonly Dictionary<int, GameObject> vanillaRemembered = new Dictionary<int, GameObject>();
        private readonly Dictionary<int, bool> vanillaMemoryAllowed = new Dictionary<int, bool>();
        private int vanillaSeenGroup = -1;
        private int vanillaSelectGroup = -1;
        /// <summary>
        /// Starts at -10, which is below any non-negative frame number.
        /// </summary>
        private int vanillaSelectUntil = -10;
        /// <summary>
        /// int.MinValue here, while restoreTarget uses -1; each is checked against its own
        /// sentinel.
        /// </summary>
        private int reopenTarget = int.MinValue;
        private int reopenCheckFrame = -10;
        private int restoreTarget = -1;
        private int restoreGuardUntil = -10;
        private readonly Dictionary<int, GUIStyle> fittedButtonStyles = new Dictionary<int, GUIStyle>();
        private float panelMinHeight = 60f;
        private readonly Dictionary<int, GroupHUDPlugin.ScrollState> scrolls = new Dictionary<int, GroupHUDPlugin.ScrollState>();
        /// <summary>
        /// Both hint scales start at 1, so they agree until one of them is changed.
        /// </summary>
        private float nextHintScale = 1f;
        private float shownHintScale = 1f;
    }
}
