/*
 * Declares the plugin class's state: the RPC names, window ids and layout sizes it draws with, its
 * configuration entries, reflection caches for game members, per-frame input and window
 * bookkeeping, and the small nested classes that carry group, stats, invite, ready-check, ping,
 * grave and alert data. The only logic here is in two members. PanelWidth turns the card-width
 * setting into a clamped pixel width, and IsDemoPeer tells fake demo peer ids from real ones by a
 * fixed numeric range. Many reflected members are paired with a bool that records that the lookup
 * has run, and many struct values are paired with a bool that records whether they hold a real
 * value. Received stats are kept per member as a Vitals object, whose State field carries a
 * PlayerState by its number.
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
    /// Shares each group member's stats (health, stamina, adrenaline, eitr, food, effects) with the
    /// rest of the group and displays them as movable cards.
    ///
    /// This mod only works if everyone in the group has it installed.
    /// </summary>
    [BepInPlugin("zalvabex.grouphud", "GroupHUD", "0.68.0")]
    [BepInDependency("goldenrevolver.quick_stack_store", BepInDependency.DependencyFlags.SoftDependency)]
    public partial class GroupHUDPlugin : BaseUnityPlugin
    {
        /// <summary>
        /// The BepInPlugin attribute spells the same id as a literal instead of using this
        /// constant, so changing the id means changing both.
        /// </summary>
        public const string PluginGuid = "zalvabex.grouphud";
        /// <summary>
        /// Peers match these three RPC names as plain strings, so a message sent under a renamed
        /// value reaches only peers that use the same name.
        /// </summary>
        private const string RpcName = "GroupHUD_Stats";
        private const string GroupRpcName = "GroupHUD_Group";
        private const string ConfigRpcName = "GroupHUD_Config";

        // How often the leader re-sends the configured limits.
        private const float ConfigBroadcastInterval = 5f;

        #region Constants

        /// <summary>
        /// GUI.Window ids must be unique per window. The fixed ids here and the tooltip, vanilla
        /// tooltip, alert and hint ids below run from 734512 to 734517. All of them are below
        /// CardWindowBase (734600), so ids counted upward from that base cannot meet them.
        /// </summary>
        private const int WindowId = 734512;
        private const int MenuWindowId = 734513;

        /// <summary>
        /// PanelWidth falls back to this value when the width setting is missing or not positive,
        /// and clamps any other setting between CardMinWidth and CardMaxWidth. The default, 260,
        /// lies inside that 230–420 range, so the fallback and a set value of 260 give the same
        /// card.
        /// </summary>
        private const float DefaultCardWidth = 260f;
        private const float CardMinWidth = 230f;
        private const float CardMaxWidth = 420f;
        private const float MenuWidth = 280f;
        private const float Pad = 6f;
        private const float OfflineTimeout = 15f;
        private const float InviteTimeout = 60f;

        private const float NameHeight = 22f;
        private const float CrownSize = 18f;
        private const float DistanceWidth = 64f;

        /// <summary>
        /// BarStep is BarHeight plus 2, which leaves a 2-pixel gap when bars are stacked one step
        /// apart. For example, the third bar begins 32 px below the first and ends at 46.
        /// </summary>
        private const float BarHeight = 14f;
        private const float BarStep = 16f;

        private const float FoodIconSize = 20f;
        private const float FoodRowHeight = 23f;
        private const float EffectIconSize = 26f;
        private const float EffectTimeHeight = 16f;
        private const float EffectRowGap = 4f;
        private const float VanillaOpacity = 0.3f;

        // Collapse arrow button on the party card.
        private const float CollapseButtonWidth = 26f;
        private const float CollapseButtonHeight = 20f;

        // A map position remembered until the map has opened.
        private Vector3? pendingMapTarget;
        /// <summary>
        /// Has meaning only while pendingMapTarget has a value; a null target means no map position
        /// is waiting.
        /// </summary>
        private float pendingMapSince;

        private const float RowHeight = 22f;
        private const float RowGap = 4f;
        private const float ButtonHeight = 20f;
        private const float CardGap = 6f;

        // Fake peer ids for demo members.
        private const long DemoPeerBase = -7700000L;

        #endregion
        #region Fields
        /// <summary>
        /// These are static, so static methods can read them without an object reference, and one
        /// value is shared by the whole class.
        /// </summary>
        private static GroupHUDPlugin instance;
        private static GroupState group;
        private int demoCount;
        private float demoStart;

        private Dictionary<string, Sprite> spritesByName;
        private bool barsLoaded;
        private float nextBarTry;

        private GUIStyle collapseButtonStyle;
        private Texture2D menuTexture;
        private ZRoutedRpc registeredOn;
        private float nextSend;
        private bool configDirty;

        private GUIStyle textStyle;
        private GUIStyle nameStyle;
        private GUIStyle nameLowStyle;
        private GUIStyle nameDeadStyle;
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
        /// The bool records that the lookup has run, so a null MethodInfo after that means the
        /// method was not found, and the search does not have to run again.
        /// </summary>
        private static MethodInfo selectedLanguageMethod;
        private static bool selectedLanguageLookedUp;
        // A pending group invite.
        private PendingInvite pendingInvite;

        private long awaitingLeader;
        private float awaitingSince;
        private float nextGroupCheck;
        private float nextPinUpdate;

        private bool commandsRegistered;

        private Texture2D crownTexture;
        private const string WarnRedHex = "#ff8080";
        private const int UiTexSize = 16;
        private const float UiTexRadius = 5f;
        private Harmony harmony;

        // Limits received from the leader.
        private bool serverSynced;
        private int syncedMaxSize;
        private bool syncedNoFriendlyFire;
        private bool syncedShowOnMap;
        private float nextConfigBroadcast;
        private bool loggedNoServerCheck;

        private const int EffectNameFontSize = 10;
        private ConfigEntry<int> effectNameMinFontSize;
        private ConfigEntry<int> maxEffectRows;
        private const int MinLineFontSize = 9;
        private const int OverflowEffectsPerRow = 6;

        // ----- Configuration -----
        private ConfigEntry<int> configVersion;
        /// <summary>
        /// ConfigEntry fields stay null until they are bound, which is why PanelWidth checks
        /// cardWidth for null before reading its Value.
        /// </summary>
        private ConfigEntry<bool> modEnabled;
        private ConfigEntry<string> panelLayout;
        private ConfigEntry<bool> showState;
        private ConfigEntry<float> combatStateSeconds;
        private ConfigEntry<float> afkMinutes;
        private ConfigEntry<bool> colorNamesAboveHeads;
        private ConfigEntry<Color> nameAboveHeadColor;
        private ConfigEntry<string> nameAboveHeadColorPerPlayer;
        private ConfigEntry<string> distanceStyleSetting;
        private ConfigEntry<float> alertPositionY;
        private ConfigEntry<float> alertPositionX;
        private ConfigEntry<KeyboardShortcut> inviteKey;
        private ConfigEntry<bool> controllerSupport;
        private ConfigEntry<string> controllerMenuAccess;
        private ConfigEntry<bool> logControllerButtons;
        private ConfigEntry<bool> quickStackOnlyInInventory;
        private ConfigEntry<string> vanillaHudTooltips;
        private ConfigEntry<bool> showPanelOnMap;
        private ConfigEntry<bool> panelLinked;
        private ConfigEntry<string> cardPositions;
        private ConfigEntry<string> hiddenCards;
        private ConfigEntry<float> cardWidth;
        private ConfigEntry<float> panelHeight;
        private ConfigEntry<float> panelHeightHorizontal;
        private ConfigEntry<float> menuWidthVertical;
        private ConfigEntry<float> menuHeightVertical;
        private ConfigEntry<float> menuWidthHorizontal;
        private ConfigEntry<float> menuHeightHorizontal;
        private ConfigEntry<bool> lockWindows;
        private ConfigEntry<string> collapsedCards;
        private ConfigEntry<string> foodCards;
        private ConfigEntry<string> effectCards;
        private ConfigEntry<string> chestOverlap;
        private ConfigEntry<string> noticeStyle;
        private ConfigEntry<float> noticeSeconds;
        private ConfigEntry<bool> colorTooltipValues;
        private ConfigEntry<Color> buffValueColor;
        private ConfigEntry<Color> debuffValueColor;
        private ConfigEntry<Color> neutralValueColor;
        private ConfigEntry<bool> matchInventoryLook;
        private ConfigEntry<string> menuLayout;
        private ConfigEntry<float> menuSidePadding;
        private ConfigEntry<string> showSeparators;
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
        private ConfigEntry<bool> groupGraves;
        private ConfigEntry<bool> notifyLowHealth;
        private ConfigEntry<bool> showTooltips;
        private ConfigEntry<float> tooltipScale;
        private ConfigEntry<bool> clickNameForMap;
        private ConfigEntry<bool> mapCloseButton;
        private ConfigEntry<bool> inviteNotice;
        private ConfigEntry<bool> showLayoutButton;
        private ConfigEntry<bool> showResizeGrip;
        private ConfigEntry<bool> snapToVanilla;
        private ConfigEntry<bool> avoidVanillaHud;
        private ConfigEntry<bool> autoFit;
        private ConfigEntry<Color> groupColor;
        private ConfigEntry<KeyboardShortcut> pingKey;
        private ConfigEntry<KeyboardShortcut> pingKeyAlternative;
        private ConfigEntry<string> controllerPing;
        private ConfigEntry<float> pingSeconds;
        private ConfigEntry<float> pingRange;
        private ConfigEntry<bool> pingSound;
        private ConfigEntry<string> autoShow;
        private ConfigEntry<string> popUpCombat;
        private ConfigEntry<string> popUpLowHealth;
        private ConfigEntry<string> popUpDeath;
        private ConfigEntry<string> popUpFood;
        private ConfigEntry<string> popUpBadEffect;
        private ConfigEntry<string> popUpFarAway;
        private ConfigEntry<float> fadeOpacity;
        private ConfigEntry<float> popUpSeconds;
        private ConfigEntry<float> popUpFoodSeconds;
        private ConfigEntry<float> popUpFarMeters;
        private ConfigEntry<string> sectionOrder;
        private ConfigEntry<bool> alertsInChat;
        private ConfigEntry<bool> showPanel;
        private ConfigEntry<KeyboardShortcut> togglePanelKey;
        private ConfigEntry<int> panelView;
        private ConfigEntry<bool> followVanillaHud;
        private ConfigEntry<KeyboardShortcut> panelViewKey;
        private ConfigEntry<bool> highlightDebuffs;
        private ConfigEntry<string> debuffNames;
        private ConfigEntry<bool> logEffectNames;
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
        private ConfigEntry<float> panelScale;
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
        private ConfigEntry<bool> showEffectNames;
        private ConfigEntry<bool> showEffectTimes;
        private ConfigEntry<bool> showEffectsWithoutIcon;
        private ConfigEntry<string> hiddenEffects;
        private ConfigEntry<bool> showAllEffectsAgain;
        private ConfigEntry<bool> showCrown;
        private ConfigEntry<float> lowHealthWarning;
        private ConfigEntry<int> effectsPerRow;
        private ConfigEntry<int> effectNameLines;
        private ConfigEntry<float> windowOpacity;

        // Ready check state.
        private ReadyCheckState readyCheck;
        private const float ReadySeconds = 30f;
        /// <summary>
        /// ReadyAlertKey and InviteAlertKey supply values for Alert.Key. As plain strings they must
        /// stay distinct, or alerts of the two kinds cannot be told apart by key.
        /// </summary>
        private const string ReadyAlertKey = "ready";
        private AudioSource readyAudio;

        private const float GraveCheckRange = 40f;
        private const float GraveMatchRange = 8f;
        private float nextGraveCheck;

        // ----- Party pings -----
        private GUIStyle pingNameStyle;
        private GUIStyle pingNameBase;
        private GUIStyle pingStyle;
        private GUIStyle pingShadow;
        private Sprite pingSprite;
        private bool pingSpriteLooked;
        private AudioClip pingClip;
        private bool pingClipLooked;
        private bool padPingLatch;
        /// <summary>
        /// Reflected members of map pins: the name data field, its text field and its color
        /// property. pinNameLooked marks that the search ran, which separates "not found" from "not
        /// tried" while the fields are null.
        /// </summary>
        private static FieldInfo pinNameDataField, pinNameTextField;
        private static PropertyInfo pinNameColorProp;
        private static bool pinNameLooked;
        private static FieldInfo pinIconField;
        private static bool pinIconLooked;
        private AudioSource pingAudio;

        // ----- Group chat -----
        private const int GroupChatMaxLength = 200;
        private const float ChatOnCardSeconds = 10f;
        private GUIStyle chatCardStyle;
        private GUIStyle chatCardBase;

        private List<DemoFood> demoFoods;

        private Dictionary<string, StatusEffect> demoEffects;

        /// <summary>
        /// With hudsLookedUp set, hudsField can stay null after a failed lookup without being
        /// searched for again on each use.
        /// </summary>
        private static FieldInfo hudsField;
        private static bool hudsLookedUp;
        /// <summary>
        /// Holds the config string the per-player name colors were parsed from, so a changed
        /// setting can be detected by comparing the two strings.
        /// </summary>
        private string parsedNameColorsSource;

        // Cached lookup of the game's inventory background image.
        private UnityEngine.UI.Image inventoryBackground;
        /// <summary>
        /// Unity objects compare equal to null once they are destroyed, so a cached owner that has
        /// been destroyed reads as null here even though the reference is kept.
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

        private const float SeparatorHeight = 9f;

        // Cached lookup for the game's emote state on a character.
        private static FieldInfo emoteVarField;
        private static bool emoteVarLookedUp;

        // AFK detection.
        private static float lastMoveTime;
        private static Vector3 lastAfkPos;
        private static Quaternion lastAfkRot;

        private const float ToolStateSeconds = 4f;

        // Cached reflection over the game's Character.IsOnGround().
        private static MethodInfo onGroundMethod;
        private static bool onGroundLookedUp;

        private GUIStyle distanceLeftStyle;

        private const int ArrowSteps = 72;
        private const int CardWindowBase = 734600;
        private Vector2 screenMouse;
        private Rect lastLinkedRect;
        private Rect curWinRect;
        private int curWinZ;
        private bool drawingClipped;
        private int panelMemberCount;
        private int curWinId;
        private static FieldInfo vanillaTooltipField;
        private static bool vanillaTooltipLooked;
        // The game's open chest UI and its cached screen rect.
        private static FieldInfo containerField;
        private static bool containerFieldLooked;
        private static FieldInfo[] containerExtras;
        /// <summary>
        /// A Rect field can never be null, so chestRectOk says whether chestRectCached holds a
        /// usable rect. The same pairing is used for hudBlockOk and hudBlockRect.
        /// </summary>
        private bool chestRectOk;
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
        /// manualStart is a struct and defaults to an all-zero rect, so manualStartSet is what
        /// tells a recorded start apart from that default.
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
        /// cardPosCacheRaw keeps the string the position cache was built from. Comparing it with
        /// the current cardPositions value tells whether the cache is stale.
        /// </summary>
        private Dictionary<string, Vector2> cardPosCache;
        private string cardPosCacheRaw;
        /// <summary>
        /// When card buttons sit side by side, n of them take n × 16 plus (n − 1) × 2 pixels; three
        /// buttons take 52 px.
        /// </summary>
        private const float CardButtonW = 16f;
        private const float CardButtonH = 14f;
        private const float CardButtonGap = 2f;
        private GUIStyle cardButtonStyleCache;
        /// <summary>
        /// Returns the card width in pixels. A null setting, or one at or below 0, gives
        /// DefaultCardWidth; anything else is clamped to 230–420. For example, 500 gives 420, 100
        /// gives 230, and 0 gives 260 rather than 230.
        /// </summary>
        private float PanelWidth
        {
            get
            {
                if (cardWidth == null || cardWidth.Value <= 0f) return DefaultCardWidth;
                return Mathf.Clamp(cardWidth.Value, CardMinWidth, CardMaxWidth);
            }
        }

        /// <summary>
        /// Demo peers use the 100 ids from DemoPeerBase down to DemoPeerBase − 99. So −7700000 and
        /// −7700099 match, while −7700100 and −7699999 do not. Both bounds must change together if
        /// the demo range changes.
        /// </summary>
        private static bool IsDemoPeer(long peer) { return peer <= DemoPeerBase && peer > DemoPeerBase - 100; }

        // --- inventory animation sync cache ---
        private static FieldInfo invAnimatorField;
        private static MethodInfo animatorGetBool;
        private static bool invAnimatorLooked;
        private float menuProgress;   // 0 = off, 1 = visible
        private bool menuTarget;      // desired visibility
        private Vector2 invRestPos;     // last seen position while shown
        private Vector2 invLastPos;
        private Vector2 invHiddenDir;
        /// <summary>
        /// invRestPos starts at Vector2.zero, so invRestKnown is what says a real resting position
        /// has been stored rather than that default.
        /// </summary>
        private bool invRestKnown;
        private float invHiddenDist;
        private int invStableFrames;
        private bool menuSynced;
        private int invScreenW, invScreenH;
        private Rect lastMenuBase;
        private Vector2 lastMenuSlide;
        private bool lastMenuValid;

        /// <summary>
        /// The configuration manager is held as a plain object, and its shown state is read through
        /// the cfgMgrShown PropertyInfo. No compile-time reference to that manager is therefore
        /// needed.
        /// </summary>
        private static object cfgMgr;
        private static PropertyInfo cfgMgrShown;
        private static float cfgMgrNextLook;
        private bool otherUiOnTop;
        // ----- Look-at invite -----
        private Player lookTarget;
        private long lookPeer;
        private string lookName;
        private GUIStyle lookHintStyle;
        private GUIStyle lookHintShadow;
        private const float InviteDeclineHold = 0.8f;
        private const float LookInviteRange = 10f;
        private static MethodInfo hoverObjectMethod;
        private static bool hoverObjectLooked;
        private bool lookAccept;
        private static FieldInfo hoverNameField;
        private static PropertyInfo hoverNameTextProp;
        private static bool hoverNameLooked;

        // ----- Tooltips -----
        private const int TooltipWindowId = 734514;
        private const float TooltipWidth = 230f;
        private string hoverTitle;
        private string hoverBody;
        private Rect hoverRect;
        private bool hoverSetThisFrame;
        private Rect panelRect;
        private GUIStyle tooltipTitleStyle;
        private GUIStyle tooltipBodyStyle;

        private GUIStyle tooltipStyle;
        // hiddenEffects as a lookup set, rebuilt when the config string changes.
        private HashSet<string> hiddenEffectSet;
        private string hiddenEffectSource;
        private const int VanillaTooltipWindowId = 734515;

        private static FieldInfo hudFoodIconsField, hudStatusRectsField;
        private static FieldInfo hudStatusListField;
        private static FieldInfo hudGpRootField;
        private static bool hudFieldsLooked;
        // Cached map reflection, resolved once.
        private static FieldInfo mapModeField;
        private static FieldInfo mapImageLargeField;
        private static FieldInfo largeRootField;
        private static MethodInfo setMapModeMethod;
        private static bool mapReflectionDone;
        private static bool mapReflectionWarned;
        private GUIStyle mapCloseStyle;

        private const float LowHealthRepeat = 4f;

        // ------------------------------------------------------------------
        // Alert window
        // ------------------------------------------------------------------

        private GUIStyle alertStyle;
        private GUIStyle alertShadowStyle;
        private GUIStyle alertSubStyle;
        private GUIStyle alertSubShadowStyle;
        private const string InviteAlertKey = "invite";
        private bool alertDragging;
        private GUIStyle alertCloseStyle;
        private const int AlertWindowId = 734516;

        private float nextAlertCheck;
        private GUIStyle menuInviteStyleCache;

        private const float MenuColumnGap = 20f;

        // Scroll bookkeeping for the manage menu.
        private float menuScrollContent;
        private float menuFullHeight;
        private const float MenuTitleInset = 20f;
        private GUIStyle menuBigTitleStyle;
        private GUIStyle menuKeyTitleStyle;

        // Stop kinds in the nav stop lists.
        private const int StopPanel = -2;
        private const int StopMenu = -3;
        private bool navFocus;
        private int navIndex;
        private int navHeaderCount;
        private int navHeaderBuild;
        private bool navIdle;
        private bool navQuiet;
        // The manage menu window's screen rect for this frame and whether it drew at all.
        private Rect menuScreenRect;
        private bool menuScreenKnown;
        private GUIStyle keyHintStyle;
        private GUIStyle keyHintShadow;

        // Per-frame pad reads.
        private string padMoveKey;
        private Vector2 padRaw;
        private Vector2 padDelta;
        /// <summary>
        /// padRaw is a struct, so padRawSet is what marks that this frame's pad value was read
        /// rather than left at zero.
        /// </summary>
        private bool padRawSet;
        private float padZoomDelta;
        private float padDpadNext;
        // Values when the session's pad edits began.
        private float padUndoPanelX, padUndoPanelY;
        private float padUndoMenuX, padUndoMenuY;
        private float padUndoScale, padUndoMenuScale;
        private string padUndoCards;
        /// <summary>
        /// At full deflection over a 1/60 s frame this is about 18.3 px of movement.
        /// </summary>
        private const float PadMoveSpeed = 1100f;      // px/s at full deflection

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
        private static char closingFrameWin;
        private static float closingTime;

        private bool padInvWasOpen;
        private bool restorePending;
        private static HashSet<int> fieldGroups;
        private static FieldInfo playerGridField;
        private static FieldInfo playerPanelField;
        private static FieldInfo gridElementsField;
        private static bool extraSlotsLooked;
        private static FieldInfo groupFrameField;

        private CanvasGroup craftFrameHider;
        private bool craftFrameHidden;
        private static FieldInfo tabEffectsField;
        private static bool tabEffectsLooked;
        private bool vanillaSeenVisible;
        private bool restoredOnShow;
        private static object savedPlayerSelection;
        private float panelContentHeight;
        private bool fitBarsOnly;
        private bool playFitBarsOnly;

        // Smart dock plan (screen px).
        private bool planActive;
        private float planW, planH;
        private Rect planRectScreen;
        private const float TightGap = 2f;
        private const float MinFitScale = 0.55f;
        private Component hotkeyBarComp;
        private float nextHotbarLookup;

        // ----- Internal scroll -----

        private ScrollState activeScroll;
        private Vector2 curContentOffset;
        private bool panelScrolling;

        // ----- Resizers -----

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
        // Something wanted a hint during the current collect pass.
        private bool hintCollected;
        private ResizeState panelResize;
        private ResizeState menuResize;
        /// <summary>
        /// The hit area is twice the drawn grip size (24 against 12 px), so a press a little
        /// outside the drawn square can still count as the grip.
        /// </summary>
        private const float GripHitSize = 24f;

        private Vector2 panelGripCorner;
        /// <summary>
        /// panelGripCorner is a Vector2 and cannot be null, so this flag records whether the corner
        /// has been stored.
        /// </summary>
        private bool panelGripCornerSet;
        private GUIStyle foodTimeStyle;
        #endregion
        #region Nested types
        // A member's stats as last received (OnVitals); LastUpdate is the local receive time.
        private sealed class Vitals
        {
            /// <summary>
            /// Floats default to 0, so a Vitals object read before its first message shows every
            /// stat, maximum and LastUpdate as zero.
            /// </summary>
            public float Health, MaxHealth, Stamina, MaxStamina, Eitr, MaxEitr, Adrenaline, MaxAdrenaline, LastUpdate;
            /// <summary>
            /// Both lists are created with the object, so a new Vitals starts with empty food and
            /// effect lists rather than null ones.
            /// </summary>
            public List<FoodInfo> Foods = new List<FoodInfo>();
            public List<EffectInfo> Effects = new List<EffectInfo>();
            public string GuardianName;
            public float GuardianCooldown;
            /// <summary>
            /// Position is a struct and cannot be null, so HasPosition separates a received
            /// position from the all-zero default.
            /// </summary>
            public bool HasPosition;
            public Vector3 Position;
            public int State;               // a PlayerState, sent as its number
            public string Emote;            // the emote, or the station token while State is Station
        }
        private sealed class FoodInfo
        {
            public string Name, IconName;
            public float Time, BurnTime;
        }
        private sealed class EffectInfo
        {
            public string Name, IconName;
            public int Hash;
            public float Remaining, Ttl;
            public bool Debuff;
        }

        /// <summary>
        /// The leader and each member are identified by peer id. A new GroupState has Leader 0 and
        /// an empty Members list.
        /// </summary>
        private sealed class GroupState
        {
            public long Leader;
            public List<GroupMember> Members = new List<GroupMember>();
            /// <summary>
            /// Linear search by peer id. It returns the first member whose Peer matches, or null
            /// when none does; if two entries share a peer, only the first is found.
            /// </summary>
            public GroupMember Find(long peer) { return Members.Find(m => m.Peer == peer); }
        }
        private sealed class GroupMember
        {
            public long Peer, PlayerId;
            public string Name;
        }
        private sealed class PendingInvite
        {
            public long Leader;
            public string Name;
            public float Time;
        }
        /// <summary>
        /// Holds only a name and a time; unlike PendingInvite it carries no leader id.
        /// </summary>
        private sealed class OutgoingInvite
        {
            public string Name;
            public float Time;
        }
        private sealed class ReadyCheckState
        {
            public long Asker;
            public string AskerName;
            public float Until, ShowUntil;
            /// <summary>
            /// Keyed by peer id, so each peer holds at most one answer at a time.
            /// </summary>
            public Dictionary<long, bool> Answers = new Dictionary<long, bool>();
            public bool Done;
        }

        private sealed class PingMark
        {
            public long Owner;
            public string From, Label;
            public Vector3 Pos;
            public float Offset, Created, Until;
            public ZDOID Target;
            public bool Follow;
            public Minimap.PinData Pin;
        }
        private sealed class GraveMark
        {
            public long Owner;
            public string Name;
            public Vector3 Pos;
            public Minimap.PinData Pin;
        }
        private sealed class Alert
        {
            public string Text, Sub, Key;
            public Color Color;
            public float Until;
            public bool Pulse;
        }
        private sealed class DemoFood
        {
            public string Name, Icon;
            public float Burn;
        }

        /// <summary>
        /// Sent over the network as its number, so the numbers must never change: the pop-up
        /// logic compares 1, 2, 4, 6 and 11 directly, and an emote is 8.
        /// </summary>
        private enum PlayerState
        {
            /// <summary>
            /// Values are explicit and run 0 to 20 without gaps. An int field left at its default
            /// 0, such as Vitals.State before any message, reads as None.
            /// </summary>
            None = 0, Sleeping = 1, InBed = 2, Swimming = 3, Fighting = 4, Mining = 5, Sitting = 6, Running = 7,
            Emote = 8, Airborne = 9, Sneaking = 10, Combat = 11, Helm = 12, Riding = 13, Building = 14,
            Fishing = 15, Woodcutting = 16, Afk = 17, Planting = 18, Station = 19, Action = 20
        }

        // One GroupHUD window of the frame: where it is drawn, where it rests, and how it is cut.
        private sealed class WinEntry
        {
            public string Key;
            public int Id;
            public Rect Rect, BaseRect;
            public float Scale;
            public GUI.WindowFunction Func;
            public List<Rect> Pieces;
            public bool ChestCut, Covered;
        }
        private sealed class NavItem
        {
            public Rect Screen;
            public Action Act;
            public char Win;                // 'P' panel or card, 'M' menu
        }
        /// <summary>
        /// BackingItem is a struct, so an item read out of a list or array is a copy, and changing
        /// that copy does not change the stored item.
        /// </summary>
        private struct BackingItem
        {
            public Rect R;
            public float Alpha, Size;
            public bool Block;
            public int Z;
        }
        private sealed class RaisedCanvas
        {
            public Canvas C;
            public bool Added, OrigOverride;
            public int OrigOrder;
        }

        private enum ResizeKind { Panel, Menu, Card }
        /// <summary>
        /// ResizeState is a struct kept in the panelResize and menuResize fields. Changes must be
        /// written through those fields, because a local copy would drop them.
        /// </summary>
        private struct ResizeState
        {
            public bool Active, Zoom, AxisX, AxisY;
            public ResizeKind Kind;
            public float StartScale, Scale;
            public Vector2 StartMouse;
            public float StartW, StartH, StartScreenX, StartScreenY, StartCardW;
            public int Cards;
            public float LastClick;
            public Vector2 LastClickPos;
        }
        private sealed class ScrollState
        {
            public float Y, Max, Scale;
            public bool Dragging;
            public float StartMouseY, StartY, Track;
        }
        private sealed class CardWatch
        {
            public int Frame = -1;          // below 0 until first used
            public float Until, Alpha;
            public bool Food, Effects;
            /// <summary>
            /// The comparison is strict: with Until at 12.5, Active is true at 12.4 and false from
            /// 12.5 on. With Until left at 0, Active is false once time has passed 0.
            /// </summary>
            public bool Active { get { return Time.time < Until; } }
        }
        private sealed class BarLook
        {
            public Color Color;
            public Sprite Sprite;
            /// <summary>
            /// The constructor sets only Color, so Sprite stays null until something assigns it.
            /// </summary>
            public BarLook(Color color) { Color = color; }
        }

        // Read by the configuration manager by field name; a null field keeps its default.
        private sealed class ConfigurationManagerAttributes
        {
            public int? Order;
            public bool? Browsable;
        }
        #endregion

        private static string trLoggedName;
        private static Dictionary<string, int> trIndex;
    }
}
