/*
 * Holds the state and settings of the GroupHUD plugin class: constants for window ids, layout
 * sizes, timeouts and RPC names, BepInEx config entries, cached GUI styles, and reflection handles
 * into the game's own UI. Most reflection handles are static and come with a bool that records
 * whether the lookup has been tried, so it is done once per type rather than once per plugin
 * object. Parsed caches are kept next to the raw string they came from, so a change in the config
 * text can be spotted by comparing strings. The one computed member, PanelWidth, turns the
 * cardWidth setting into a usable width by falling back to a default and clamping to a fixed
 * range.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;

namespace GroupHUD
{
    /// <summary>
    /// Shows a small group panel on screen:
    /// name + health / stamina / eitr bars, food and effects per member.
    /// Works in singleplayer and on multiplayer servers. In multiplayer each
    /// player sends their own numbers to their group members.
    /// </summary>
    [BepInPlugin(PluginGuid, "GroupHUD", "0.65.1")]
    [BepInDependency("goldenrevolver.quick_stack_store", BepInDependency.DependencyFlags.SoftDependency)]
    public partial class GroupHUDPlugin : BaseUnityPlugin
    {
        /// <summary>
        /// Used as the BepInPlugin id in the class attribute; it must stay a const because
        /// attribute arguments have to be compile-time constants.
        /// </summary>
        public const string PluginGuid = "zalvabex.grouphud";
        /// <summary>
        /// Routed RPC names are matched as exact strings, so a call only reaches a handler
        /// registered under this same text on the receiving peer.
        /// </summary>
        private const string RpcName = "GroupHUD_Stats";
        private const string GroupRpcName = "GroupHUD_Group";
        // Server -> clients only.
        private const string ConfigRpcName = "GroupHUD_Config";
        // How often the server re-sends its config so clients converge even if
        // a broadcast is ever missed.
        private const float ConfigBroadcastInterval = 5f;

        /// <summary>
        /// IMGUI tells windows apart by id, so each window id in the class must be unique: 734512
        /// panel, 734513 menu, then 734514 to 734517 below, with card windows starting at 734600.
        /// </summary>
        private const int WindowId = 734512;
        private const int MenuWindowId = 734513;
        /// <summary>
        /// The default of 260 lies inside the 230 to 420 clamp range below, so falling back to it
        /// never needs clamping.
        /// </summary>
        private const float DefaultCardWidth = 260f;
        // Card width is adjustable between these (cardWidth config).
        private const float CardMinWidth = 230f;
        private const float CardMaxWidth = 420f;
        private const float MenuWidth = 280f;
        private const float Pad = 6f;

        /// <summary>
        /// Both timeouts are plain float constants; the unit comes from whatever clock they are
        /// compared with.
        /// </summary>
        private const float OfflineTimeout = 15f;
        private const float InviteTimeout = 60f;

        private const float NameHeight = 22f;
        private const float CrownSize = 18f;
        private const float DistanceWidth = 64f;
        private const float BarHeight = 14f;
        /// <summary>
        /// If BarHeight changes, BarStep has to change with it, or the 2-unit gap between stacked
        /// bars closes or turns into overlap.
        /// </summary>
        private const float BarStep = 16f;      // 14 + 2 gap
        private const float FoodIconSize = 20f;
        private const float FoodRowHeight = 23f;
        private const float EffectIconSize = 26f;
        private const float EffectTimeHeight = 16f;
        private const float EffectRowGap = 4f;

        /// <summary>
        /// Static, so it is shared by the whole type rather than held by one plugin object.
        /// </summary>
        private static GroupHUDPlugin instance;
        /// <summary>
        /// Created at type initialization with new(), so it is not null unless something assigns
        /// null to it later.
        /// </summary>
        private static GroupState group = new();
        // Sprite name -> sprite cache.
        private Dictionary<string, Sprite> spritesByName = new();
        /// <summary>
        /// Both fields start at their defaults (false and 0), so the first check finds nothing
        /// loaded and no wait pending.
        /// </summary>
        private bool barsLoaded;
        private float nextBarTry;

        // A pending group invitation from another player.
        private PendingInvite pendingInvite;
        // The leader we last invited (peer + when).
        private long awaitingLeader;
        /// <summary>
        /// Default 0 until set; read together with awaitingLeader, which defaults to peer 0.
        /// </summary>
        private float awaitingSince;
        private float nextGroupCheck;
        private float nextPinUpdate;
        private bool commandsRegistered;
        private Texture2D crownTexture;
        /// <summary>
        /// A hex color string in the format Unity rich-text color tags accept.
        /// </summary>
        private const string WarnRedHex = "#ff8080";
        /// <summary>
        /// A radius of 5 in a 16-pixel texture leaves 16 - 2*5 = 6 pixels between the two rounded
        /// corners; a radius above 8 would make the corners overlap.
        /// </summary>
        private const int UiTexSize = 16;     // rounded panel border texture
        private const float UiTexRadius = 5f;  // border radius in the border texture
        /// <summary>
        /// Written with its full name even though HarmonyLib is imported.
        /// </summary>
        private HarmonyLib.Harmony harmony;

        // --- Config distribution (server is the single source of truth) ---------

        // True once config was received from the server.
        private bool serverSynced;
        /// <summary>
        /// These three hold the server's values next to the local maxGroupSize, noFriendlyFire and
        /// showOnMap entries; until serverSynced is true they still hold their defaults (0 and
        /// false).
        /// </summary>
        private int syncedMaxSize;
        private bool syncedNoFriendlyFire;
        private bool syncedShowOnMap;

        /// <summary>
        /// Starts at 0, so a comparison against a running clock finds the first broadcast already
        /// due.
        /// </summary>
        private float nextConfigBroadcast;

        // Logged once per connected server that never sent config.
        private bool loggedNoServerCheck;

        /// <summary>
        /// 10 is the starting name size and MinLineFontSize is 9, so a shrink-to-fit loop between
        /// them has only two steps unless effectNameMinFontSize is set lower.
        /// </summary>
        private const int EffectNameFontSize = 10;
        private ConfigEntry<int> effectNameMinFontSize;
        private ConfigEntry<int> maxEffectRows;

        private const int MinLineFontSize = 9;
        /// <summary>
        /// A fixed count, separate from the configurable effectsPerRow entry.
        /// </summary>
        private const int OverflowEffectsPerRow = 6;
        /// <summary>
        /// An int config entry, so it can be compared against a constant to tell how old the saved
        /// settings are.
        /// </summary>
        private ConfigEntry<int> configVersion;
        private ConfigEntry<bool> modEnabled;
        private ConfigEntry<string> panelLayout;
        private ConfigEntry<bool> showState;
        private ConfigEntry<float> combatStateSeconds;
        private ConfigEntry<float> afkMinutes;
        private ConfigEntry<bool> colorGroupNames;
        private ConfigEntry<Color> groupNameColor;
        private ConfigEntry<string> memberNameColors;
        private ConfigEntry<string> distanceStyleSetting;
        private ConfigEntry<float> alertPositionY;
        private ConfigEntry<float> alertPositionX;
        private ConfigEntry<KeyboardShortcut> inviteLookKey;
        private ConfigEntry<bool> gamepadSupport;
        private ConfigEntry<string> gamepadMenuButton;
        private ConfigEntry<bool> logGamepadButtons;
        private ConfigEntry<bool> otherModsOnlyInInventory;
        private ConfigEntry<string> vanillaHudTooltips;
        private ConfigEntry<bool> showPanelOnMap;
        private ConfigEntry<bool> panelLinked;
        private ConfigEntry<string> cardPositions;
        private ConfigEntry<string> hiddenCards;
        private ConfigEntry<float> cardWidth;        // shared card width
        private ConfigEntry<float> panelHeight;
        private ConfigEntry<float> panelHeightH;
        private ConfigEntry<float> menuWidthV;
        private ConfigEntry<float> menuHeightV;
        private ConfigEntry<float> menuWidthH;
        private ConfigEntry<float> menuHeightH;
        private ConfigEntry<bool> lockWindows;
        private ConfigEntry<string> collapsedCards;
        private ConfigEntry<string> foodCards;
        private ConfigEntry<string> effectCards;
        private ConfigEntry<bool> compactShowFood;
        private ConfigEntry<bool> compactShowEffects;
        private ConfigEntry<string> chestOverlap;
        private ConfigEntry<string> noticeStyle;
        private ConfigEntry<float> noticeSeconds;
        private ConfigEntry<bool> colorTooltipValues;
        private ConfigEntry<Color> buffValueColor;
        private ConfigEntry<Color> debuffValueColor;
        private ConfigEntry<Color> neutralValueColor;
        private ConfigEntry<bool> matchInventoryLook;
        private ConfigEntry<string> menuLayout;
        private ConfigEntry<bool> showMenuLayoutButton;
        private ConfigEntry<float> menuSidePadding;
        private ConfigEntry<string> showSeparators;
        private ConfigEntry<bool> inviteBlinkFrame;
        private ConfigEntry<int> inviteFrameThickness;
        private ConfigEntry<bool> blockClicksBehind;
        private ConfigEntry<float> barSidePadding;
        private ConfigEntry<float> effectsBottomGap;
        private ConfigEntry<Color> distanceColor;
        private ConfigEntry<float> cardPadding;
        private ConfigEntry<float> menuTopPadding;
        private ConfigEntry<float> menuSlideIn;
        private ConfigEntry<bool> menuFollowInventory;
        private ConfigEntry<string> inventoryFrame;
        private ConfigEntry<string> effectAlignment;
        private ConfigEntry<bool> leaderFirst;
        private ConfigEntry<bool> resetWindows;
        private ConfigEntry<string> inventoryLookSource;
        private ConfigEntry<bool> notifyDeath;
        private ConfigEntry<bool> notifyLowHealth;
        private ConfigEntry<bool> showTooltips;
        private ConfigEntry<float> tooltipScale;
        private ConfigEntry<bool> clickNameForMap;
        private ConfigEntry<bool> mapCloseButton;
        private ConfigEntry<bool> inviteNotice;
        private ConfigEntry<bool> showLayoutButton;
        private ConfigEntry<bool> showResizeGrip;
        private ConfigEntry<bool> compactOutsideInventory;
        private ConfigEntry<bool> snapToVanilla;
        private ConfigEntry<bool> avoidVanillaHud;
        private ConfigEntry<bool> autoCompact;
        private ConfigEntry<string> autoShow;
        private ConfigEntry<string> popUpCombat;
        private ConfigEntry<string> popUpLowHealth;
        private ConfigEntry<string> popUpDeath;
        private ConfigEntry<string> popUpFood;
        private ConfigEntry<string> popUpBadEffect;
        private ConfigEntry<string> popUpFarAway;
        private ConfigEntry<float> fadeOpacity;
        private ConfigEntry<float> calmSeconds;
        private ConfigEntry<float> popUpFoodSeconds;
        private ConfigEntry<float> popUpFarMeters;
        private ConfigEntry<string> sectionOrder;
        private ConfigEntry<bool> alertsInChat;
        /// <summary>
        /// Comparing this stored value with the current frame's state shows a change in either
        /// direction; without it, one open or close could not be told apart from the inventory
        /// simply staying open or closed.
        /// </summary>
        private bool wasInventoryOpen;     // tracks the inventory transition
        private ConfigEntry<bool> showPanel;
        private ConfigEntry<KeyboardShortcut> togglePanelKey;
        private ConfigEntry<bool> compactMode;
        private ConfigEntry<bool> followVanillaHud;
        private ConfigEntry<KeyboardShortcut> compactKey;
        private ConfigEntry<bool> highlightDebuffs;
        private ConfigEntry<string> debuffNames;
        private ConfigEntry<bool> logEffectNames;
        /// <summary>
        /// Static and not initialized, so it is null until first assigned; code that reads it has
        /// to handle null.
        /// </summary>
        private static string debuffNamesParsed;

        private ConfigEntry<bool> showSelf;
        private ConfigEntry<string> language;
        private ConfigEntry<float> sendInterval;
        private ConfigEntry<int> maxGroupSize;
        private ConfigEntry<bool> noFriendlyFire;
        private ConfigEntry<bool> showOnMap;
        private ConfigEntry<bool> showMenu;
        private ConfigEntry<bool> menuCollapsed;
        private ConfigEntry<float> panelX;
        private ConfigEntry<float> panelY;
        private ConfigEntry<float> menuX;
        private ConfigEntry<float> menuY;
        private ConfigEntry<float> scale;
        private ConfigEntry<float> menuScale;
        private ConfigEntry<string> fontName;
        private ConfigEntry<bool> showHealth;
        private ConfigEntry<bool> showStamina;
        private ConfigEntry<bool> showEitr;
        private ConfigEntry<bool> showAdrenaline;
        private ConfigEntry<bool> showBarNumbers;
        private ConfigEntry<bool> showFood;
        private ConfigEntry<bool> showFoodIcons;
        private ConfigEntry<bool> showFoodTime;
        private ConfigEntry<bool> showGuardianPower;
        private ConfigEntry<bool> showEffects;
        private ConfigEntry<bool> showEffectNames;    // optional name above each status effect icon
        private ConfigEntry<bool> showEffectTimes;    // optional remaining-time line under each icon
        private ConfigEntry<bool> showEffectsWithoutIcon;
        /// <summary>
        /// Parsed into hiddenEffectSet further down; the raw string stays the source of truth.
        /// </summary>
        private ConfigEntry<string> hiddenEffects;           // names to hide, comma-separated
        private ConfigEntry<bool> showAllEffectsAgain;
        private ConfigEntry<bool> showCrown;
        private ConfigEntry<bool> showDistance;
        private ConfigEntry<float> lowHealthThreshold;
        /// <summary>
        /// Unlike OverflowEffectsPerRow, this one is a user setting and can be any int the config
        /// allows.
        /// </summary>
        private ConfigEntry<int> effectsPerRow;  // effects per sub-row
        private ConfigEntry<int> effectNameLines;
        private ConfigEntry<float> panelOpacity;
        private ConfigEntry<float> menuOpacity;
        /// <summary>
        /// A fixed opacity constant, separate from the panelOpacity and menuOpacity entries.
        /// </summary>
        private const float VanillaOpacity = 0.3f;

        /// <summary>
        /// A 26 by 20 button, the same height as ButtonHeight further down.
        /// </summary>
        private const float CollapseButtonWidth = 26f;
        private const float CollapseButtonHeight = 20f;

        // Map locator state: the world position to center the map on once it has opened.
        private Vector3? pendingMapTarget;
        private float pendingMapSince;

        /// <summary>
        /// One row plus its gap takes 22 + 4 = 26 units of height.
        /// </summary>
        private const float RowHeight = 22f;
        private const float RowGap = 4f;
        private const float ButtonHeight = 20f;
        /// <summary>
        /// The same 6 as Pad, kept as its own constant so the two can change separately.
        /// </summary>
        private const float CardGap = 6f;  // space between cards

        private GUIStyle collapseButtonStyle;
        private Texture2D menuTexture;
        /// <summary>
        /// Holds a reference to a ZRoutedRpc object rather than a flag; the explicit null is the
        /// same as the field's default.
        /// </summary>
        private ZRoutedRpc registeredOn = null;
        private float nextSend;
        private bool configDirty;
        private GUIStyle textStyle;
        private GUIStyle nameStyle;
        private GUIStyle nameLowStyle;   // name text next to a low bar
        private GUIStyle nameDeadStyle;  // name text next to a dead bar
        private GUIStyle rightStyle;
        private GUIStyle distanceStyle;
        private GUIStyle stateStyle;
        private GUIStyle barTextStyle;
        private GUIStyle barShadowStyle;
        private GUIStyle effectNameStyle;
        private GUIStyle effectTimeStyle;
        private GUIStyle lineStyle;
        private GUIStyle menuWindowStyle;
        private GUIStyle menuLabelStyle;
        private GUIStyle menuHeaderStyle;
        private GUIStyle menuTitleStyle;
        private GUIStyle menuButtonStyle;

        /// <summary>
        /// Each static reflection handle has a matching bool, because a null MethodInfo or
        /// FieldInfo on its own cannot tell "not looked up yet" from "looked up and not found".
        /// </summary>
        private static MethodInfo selectedLanguageMethod;
        private static bool selectedLanguageLookedUp;
        private static FieldInfo hudsField;
        private static bool hudsLookedUp;

        /// <summary>
        /// The raw string last parsed for member name colors; if it equals the current config text,
        /// the parse can be skipped.
        /// </summary>
        private string parsedNameColorsSource;

        private Image inventoryBackground;
        /// <summary>
        /// Kept next to the found Image; a Unity object that has been destroyed compares equal to
        /// null, so this can show that the cached background has gone stale.
        /// </summary>
        private UnityEngine.Object inventoryBackgroundOwner;
        private bool inventoryBackgroundSearched;
        private string inventoryLookSourceUsed;
        private bool backingPanelSeen;
        private bool backingMenuSeen;
        private bool backingAlertsSeen;
        private GameObject backingRoot;
        private Canvas backingRootCanvas;
        private bool backingWarned;

        /// <summary>
        /// Twice SeparatorHeight (18) is a little less than RowHeight (22).
        /// </summary>
        private const float SeparatorHeight = 9f;

        private static FieldInfo emoteVarField;
        private static bool emoteVarLookedUp;

        // Movement tracking for the AFK state.
        private static float lastMoveTime;
        private static Vector3 lastAfkPos;
        private static Quaternion lastAfkRot;

        /// <summary>
        /// A fixed number of seconds, unlike combatStateSeconds, which is a config setting.
        /// </summary>
        private const float ToolStateSeconds = 4f;

        private static MethodInfo onGroundMethod;
        private static bool onGroundLookedUp;

        private GUIStyle distanceLeftStyle;
        private const int ArrowSteps = 72;
        /// <summary>
        /// Above every fixed window id in the class (734512 to 734517), so ids counted up from this
        /// base stay clear of them for 83 steps or more.
        /// </summary>
        private const int CardWindowBase = 734600;

        private Vector2 screenMouse;
        private Rect lastLinkedRect;
        private Rect curWinRect;
        private int curWinZ;
        /// <summary>
        /// Plain per-instance fields with no locking; Unity calls OnGUI on the main thread.
        /// </summary>
        private bool drawingClipped;
        private int panelMemberCount;
        private int curWinId;

        private static FieldInfo vanillaTooltipField;
        private static bool vanillaTooltipLooked;

        private static FieldInfo containerField;
        private static bool containerFieldLooked;
        /// <summary>
        /// An array with no initializer, so it is null until the lookup assigns it.
        /// </summary>
        private static FieldInfo[] containerExtras;

        private bool chestRectOk;
        /// <summary>
        /// chestRectOk says whether chestRectCached holds a valid value; the Rect on its own cannot
        /// show that, because its default is a zero rect.
        /// </summary>
        private Rect chestRectCached;

        private static FieldInfo dragGoField;
        private static FieldInfo splitDialogField;
        private static bool dragFieldsLooked;

        private static FieldInfo hudHealthPanelField;
        private bool hudBlockOk;
        private Rect hudBlockRect;

        private string dragRawKey;
        private string pressedKey;
        private string manualKey;
        private Vector2 manualMouse;
        private Rect manualStart;
        /// <summary>
        /// A Rect has no null value, so manualStartSet marks whether manualStart has really been
        /// recorded.
        /// </summary>
        private bool manualStartSet;
        private bool manualMoving;
        private Vector2 dragRaw;

        private static FieldInfo snapPlayerField;
        private static FieldInfo snapCraftingField;
        private string drawnPanelKey;
        private string drawnMenuKey;
        private string lastHeightKey;
        private bool menuDrawnAside;

        private Rect chestScreenRect;
        private bool chestClipping;
        /// <summary>
        /// Parsed card positions by key, checked against cardPosCacheRaw; no initializer, so null
        /// until first built.
        /// </summary>
        private Dictionary<string, Vector2> cardPosCache;
        private string cardPosCacheRaw;
        /// <summary>
        /// The card button is 16 wide and 14 high with a 2 gap, so n buttons in a row take 16n +
        /// 2(n - 1) units, for example 3 buttons take 52.
        /// </summary>
        private const float CardButtonW = 16f;
        private const float CardButtonH = 14f;
        private const float CardButtonGap = 2f;
        private GUIStyle cardButtonStyleCache;
        // 0 = menu closed, 1 = fully open.
        private float menuProgress;
        /// <summary>
        /// The wanted open or closed state; menuProgress moves between 0 and 1 toward it.
        /// </summary>
        private bool menuTarget;
        private static FieldInfo invAnimatorField;
        private static MethodInfo animatorGetBool;
        private static bool invAnimatorLooked;
        private Vector2 invRestPos;
        private Vector2 invLastPos;
        private Vector2 invHiddenDir;
        private bool invRestKnown;
        private float invHiddenDist;
        /// <summary>
        /// An int counter, so it can require several frames in a row to agree instead of acting on
        /// a single frame.
        /// </summary>
        private int invStableFrames;

        private bool menuSynced;
        private int invScreenW;
        private int invScreenH;
        private Rect lastMenuBase;
        private Vector2 lastMenuSlide;
        private bool lastMenuValid;

        /// <summary>
        /// Typed as object and found through a PropertyInfo, so no compile-time reference to that
        /// config manager type is needed; cfgMgrNextLook spaces out repeated searches.
        /// </summary>
        private static object cfgMgr;
        private static PropertyInfo cfgMgrShown;
        private static float cfgMgrNextLook;
        private bool otherUiOnTop;

        // Look-at invite target.
        private Player lookTarget;
        private long lookPeer;
        private string lookName;
        private GUIStyle lookHintStyle;
        private GUIStyle lookHintShadow;
        /// <summary>
        /// Both are fixed constants; the hold time is 0.8 and the look range is 10.
        /// </summary>
        private const float InviteDeclineHold = 0.8f;
        private const float LookInviteRange = 10f;
        private static MethodInfo hoverObjectMethod;
        private static bool hoverObjectLooked;
        private bool lookAccept;
        private static FieldInfo hoverNameField;
        private static PropertyInfo hoverNameTextProp;
        private static bool hoverNameLooked;

        private const int TooltipWindowId = 734514;
        /// <summary>
        /// Fixed at 230, the same as CardMinWidth.
        /// </summary>
        private const float TooltipWidth = 230f;
        private string hoverTitle;
        private string hoverBody;
        private Rect hoverRect;
        /// <summary>
        /// Reset and set once per frame; it separates a tooltip set in this frame from one left
        /// over from an earlier frame.
        /// </summary>
        private bool hoverSetThisFrame;

        private Rect panelRect;

        private GUIStyle tooltipTitleStyle;
        private GUIStyle tooltipBodyStyle;
        private GUIStyle tooltipStyle;
        // Parsed cache of the comma-separated hiddenEffects config value.
        private HashSet<string> hiddenEffectSet;
        /// <summary>
        /// Raw string that hiddenEffectSet was built from; when the config text differs, the set
        /// has to be rebuilt.
        /// </summary>
        private string hiddenEffectSource;
        private const int VanillaTooltipWindowId = 734515;

        private static FieldInfo hudFoodIconsField;
        private static FieldInfo hudStatusRectsField;
        private static FieldInfo hudStatusListField;
        private static FieldInfo hudGpRootField;
        private static bool hudFieldsLooked;

        private static FieldInfo mapModeField;
        private static FieldInfo mapImageLargeField;
        private static FieldInfo largeRootField;
        private static MethodInfo setMapModeMethod;
        private static bool mapReflectionDone;
        /// <summary>
        /// A separate flag from mapReflectionDone, so a failed lookup can be reported once without
        /// being retried.
        /// </summary>
        private static bool mapReflectionWarned;

        private GUIStyle mapCloseStyle;

        /// <summary>
        /// A fixed repeat interval, unlike lowHealthThreshold, which is a config setting.
        /// </summary>
        private const float LowHealthRepeat = 4f;

        private GUIStyle alertStyle;
        private GUIStyle alertShadowStyle;
        private GUIStyle alertSubStyle;
        private GUIStyle alertSubShadowStyle;

        /// <summary>
        /// Fixed key string that marks the invite alert.
        /// </summary>
        private const string InviteAlertKey = "invite";

        private bool alertDragging;
        private GUIStyle alertCloseStyle;
        private const int AlertWindowId = 734516;
        private float nextAlertCheck;

        private GUIStyle menuInviteStyleCache;

        // Gap between the two menu columns.
        private const float MenuColumnGap = 20f;
        private float menuScrollContent;
        /// <summary>
        /// Two values, so the scrollable content height and the full menu height can differ.
        /// </summary>
        private float menuFullHeight;
        private const float MenuTitleInset = 20f;
        private GUIStyle menuBigTitleStyle;
        private GUIStyle menuKeyTitleStyle;

        /// <summary>
        /// Negative values cannot clash with zero-based list indexes held in navIndex; -1 is not
        /// used by either of these two constants.
        /// </summary>
        private const int StopPanel = -2;
        private const int StopMenu = -3;
        private bool navFocus;
        private int navIndex;
        private int navHeaderCount;
        private int navHeaderBuild;
        private bool navIdle;
        private bool navQuiet;
        private Rect menuScreenRect;
        private bool menuScreenKnown;
        private GUIStyle keyHintStyle;
        private GUIStyle keyHintShadow;

        /// <summary>
        /// Static, so its value is shared across the whole type rather than held per plugin object.
        /// </summary>
        private static bool navOwnRead;

        private static FieldInfo gridSelectedField;
        private static bool gridSelectedLooked;

        private bool navigationSuspended;

        private static FieldInfo uiGroupsField;
        private static MethodInfo setActiveGroupMethod;
        private static bool uiGroupsLooked;
        private static bool groupsDeactivated;
        private static MethodInfo isContainerOpenMethod;
        private static bool isContainerOpenLooked;
        private static bool tabRouting;

        private static bool invClosing;
        /// <summary>
        /// A char with default '\0' until set.
        /// </summary>
        private static char closingFrameWin;
        private static float closingTime;

        private bool padInvWasOpen;
        private bool restorePending;
        /// <summary>
        /// Static HashSet with no initializer, so it is null until first created.
        /// </summary>
        private static HashSet<int> fieldGroups;
        private static FieldInfo playerGridField;
        private static FieldInfo playerPanelField;
        private static FieldInfo gridElementsField;
        private static bool extraSlotsLooked;
        private static FieldInfo groupFrameField;
        private CanvasGroup craftFrameHider;
        /// <summary>
        /// Pairs with craftFrameHider; the bool records whether the hider is currently in use.
        /// </summary>
        private bool craftFrameHidden;
        private static FieldInfo tabEffectsField;
        private static bool tabEffectsLooked;

        private bool vanillaSeenVisible;

        private bool restoredOnShow;
        /// <summary>
        /// Typed as object, so any selection value can be held without naming the game type that
        /// stores it.
        /// </summary>
        private static object savedPlayerSelection;

        private float panelContentHeight;
        private ScrollState activeScroll;
        private Vector2 curContentOffset;
        /// <summary>
        /// Set together with panelContentHeight, so scroll offsets can be clamped against the
        /// panel's real content height.
        /// </summary>
        private bool panelScrolling;

        /// <summary>
        /// A narrow 4-unit bar, so the space it takes from the content width is small.
        /// </summary>
        private const float ScrollBarWidth = 4f;

        private const float GripSize = 12f;
        private const int HintWindowId = 734517;
        private int drawingWindow;
        private string nextHintText;
        private string shownHintText;
        private Rect nextHintAnchor;
        private Rect shownHintAnchor;
        private int nextHintWindow;
        private int shownHintWindow;
        private Rect menuRect;
        private bool hintCollected;
        private ResizeState panelResize;
        private ResizeState menuResize;

        /// <summary>
        /// The hit area is twice the drawn GripSize (24 against 12), so the grip is easier to grab
        /// than it looks.
        /// </summary>
        private const float GripHitSize = 24f;

        private GUIStyle foodTimeStyle;

        private static string trLoggedName;
        /// <summary>
        /// Static dictionary with no initializer, so it is null until first built.
        /// </summary>
        private static Dictionary<string, int> trIndex;

        /// <summary>
        /// Falls back to 260 when the entry is null or its value is 0 or below; positive values are
        /// clamped to 230..420, so 100 gives 230, 300 stays 300 and 500 gives 420, while 0 gives
        /// the default 260, not the minimum 230.
        /// </summary>
        private float PanelWidth => cardWidth != null && cardWidth.Value > 0f
            ? Mathf.Clamp(cardWidth.Value, CardMinWidth, CardMaxWidth)
            : DefaultCardWidth;
    }
}
