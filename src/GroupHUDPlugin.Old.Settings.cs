/*
 * Sets up the plugin when Unity calls Awake: every setting is bound as a BepInEx config entry,
 * values from older layouts of the config file are carried over, and then Harmony patches are
 * applied. A raw snapshot of the file is read before any entry is bound, so the migration steps
 * can still find keys under section names that no bound entry uses any more, and an empty snapshot
 * marks a first start. The migration is a chain of steps, each guarded by the stored ConfigVersion
 * being below its own threshold, and the version is stamped at the end, so on later starts every
 * step is skipped. Automatic saving is switched off first and the file is written once, after the
 * version stamp. The ordering hints for the configuration manager are recomputed on every start
 * because they are never stored in the file.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace GroupHUD
{
    public partial class GroupHUDPlugin : BaseUnityPlugin
    {
        /// <summary>
        /// Runs once when Unity creates the plugin component. The order inside matters: snapshot,
        /// bind, migrate, order, stamp and save, then patch. If the snapshot came after the binds,
        /// or the save came before the migration, the file would end up with different contents.
        /// </summary>
        private void Awake()
        {
            // Stored first, before the config is touched, so any code that reaches the plugin
            // through this static field during the rest of Awake finds it set.
            instance = this;
            // Runs before SaveOnConfigSet is changed and before the snapshot is read, so whatever
            // it does to the configuration happens first.
            MigrateOldConfig();
            // With this off, BepInEx does not write the file on every assignment to an entry's
            // Value. The many Bind calls and migration writes below stay in memory until the
            // single Config.Save near the end. The flag is not turned back on in this method.
            Config.SaveOnConfigSet = false;
            // The snapshot maps "Section|Key" to the raw stored text, as the lookups below show
            // (for example "Display|ShowHealth" or "Internal|ConfigVersion"). Keys under old
            // section names have no bound entry, and this snapshot is the only source the
            // migration uses to carry their values over.
            var oldValues = ReadConfigFileValues(); // vor dem Anlegen der neuen Eintraege: war die Datei davor leer?
            // An empty snapshot (no file yet, or a file without entries) counts as a first start.
            // This flag chooses between the first-start defaults and the AutoShow step at the end
            // of Awake.
            bool freshInstall = oldValues.Count == 0;

            // 1 - General
            modEnabled = Config.Bind("1 - General", "Enabled", true,
                D("Master switch. Off = no panel, no menu, no map markers, no messages and no data sent to your group. Group membership and NoFriendlyFire stay active.", null));
            // Each Bind returns the entry holding the value already stored under this exact
            // section and key, or the default when there is none. A value stored under another
            // section is not found, which is why moving a setting to a new section needs the
            // migration steps below.
            showPanel = Config.Bind("1 - General", "ShowPanel", true,
                D("Show the group panel (vitals of all group members).", null));
            showMenu = Config.Bind("1 - General", "ShowMenu", true,
                D("Show the group menu (invite, accept, leader, kick …) while the inventory is open.", null));
            // Defaults to false here, but the version-2 step below writes true into any file older
            // than version 2. The first-start block at the end sets it back to false for new
            // installs.
            showSelf = Config.Bind("1 - General", "ShowSelf", false,
                D("Show your own card in the panel (your own vitals are in the vanilla HUD anyway).", null));
            followVanillaHud = Config.Bind("1 - General", "FollowVanillaHud", true,
                D("Hide panel and menu together with the Valheim HUD (loading screen, waking up, Ctrl+F3, cutscenes).", null));
            // The accepted values come from the TrLanguageCodes array, so adding a language there
            // also makes it selectable here.
            language = Config.Bind("1 - General", "Language", "auto",
                D("Language of GroupHUD texts. auto = follows the Valheim language setting (all Valheim languages are included; other languages fall back to English). Own translations: BepInEx/config/GroupHUD_Translations.", new AcceptableValueList<string>(TrLanguageCodes)));

            // 2 - Hotkeys
            togglePanelKey = Config.Bind("2 - Hotkeys", "TogglePanelKey", KeyboardShortcut.Empty,
                D("Optional hotkey to show/hide the panel. Not set by default – everything can be done with the buttons.", null));
            // KeyboardShortcut.Empty leaves both optional hotkeys unbound until the user sets one.
            compactKey = Config.Bind("2 - Hotkeys", "CompactKey", KeyboardShortcut.Empty,
                D("Optional hotkey for the –/=/+ button on the panel (only bars → bars + food → bars + effects → everything). Not set by default.", null));
            // Unlike the two optional hotkeys above, the look-to-invite key is bound to E by
            // default.
            inviteLookKey = Config.Bind("2 - Hotkeys", "InviteLookKey", new KeyboardShortcut(KeyCode.E),
                D("Look at a player who is not in your group (crosshair on the character or the name) and press this key to invite them – without opening the inventory. The hint appears next to the crosshair like any vanilla interaction (Name / [E] Invite). Empty = off.", null));
            gamepadSupport = Config.Bind("2 - Hotkeys", "GamepadSupport", true,
                D("Controller support: invite by looking with the same button that opens doors (Use); in the inventory panel and group menu are part of the vanilla LB/RB window row – D-pad chooses, A presses (see GamepadMenuToggle). Only active while a controller is in use.", null));
            // Stored as free text with no list of accepted values. The version-13 step below turns
            // an old LT+RT into LB/RB.
            gamepadMenuButton = Config.Bind("2 - Hotkeys", "GamepadMenuToggle", "LB/RB",
                D("Controller: how to get from the vanilla inventory to GroupHUD. LB/RB = panel and group menu are part of the vanilla window row (panel ↔ inventory ↔ group menu ↔ character ↔ … ↔ crafting, all the way round), B closes the inventory as usual (default). LT+RT = press both triggers together, B goes back. JoyBack = View/Back button, JoyRStick / JoyLStick = press a stick (careful: Quick Stack Store uses View/Back and the right stick, Extended Player Inventory uses both sticks). While GroupHUD is active, the game and other mods do not see any controller buttons – nothing happens twice.", null));
            // Goes into section 1 although it is bound among the hotkeys. The section string, not
            // the position in this method, decides where the entry lands in the file.
            showPanelOnMap = Config.Bind("1 - General", "ShowPanelOnMap", false,
                D("Show the panel while the large map is open. Off = the map stays free (group members are shown on the map anyway).", null));

            // 3 - Group (server)
            maxGroupSize = Config.Bind("3 - Group (server)", "MaxGroupSize", 5,
                D("Maximum number of players in a group. [Synced] If the server runs GroupHUD, the server value is used.", new AcceptableValueRange<int>(2, EffectNameFontSize)));
            // Only the local value is bound here. The three group entries describe themselves as
            // synced from the server.
            noFriendlyFire = Config.Bind("3 - Group (server)", "NoFriendlyFire", true,
                D("Group members cannot damage each other. [Synced] If the server runs GroupHUD, the server value is used.", null));
            showOnMap = Config.Bind("3 - Group (server)", "ShowOnMap", true,
                D("Show group members on the map and minimap. [Synced] If the server runs GroupHUD, the server value is used.", null));

            // 4 - Panel
            panelLayout = Config.Bind("4 - Panel", "PanelLayout", "Vertical",
                D("Arrangement of the group members in the panel: Vertical (below each other) or Horizontal (side by side). Also switched with the small layout button on the panel (inventory open).", new AcceptableValueList<string>("Vertical", "Horizontal")));
            // Bound under section 7 while it sits in the panel block. A version step further down
            // turns it off when the hidden ShowMenuLayoutButton entry is off.
            showLayoutButton = Config.Bind("7 - Windows & look", "ShowLayoutButton", true,
                D("Small layout button on the panel (inventory open) to put the members below each other or side by side. Hidden automatically when there is nothing to arrange. The group menu is arranged with MenuLayout.", null));
            sectionOrder = Config.Bind("4 - Panel", "SectionOrder", "EffectsFirst",
                D("Order inside each member card: BarsFirst (name, bars, food, effects) or EffectsFirst (name, effects, food, bars – reads better when the panel sits at the bottom of the screen).", new AcceptableValueList<string>("BarsFirst", "EffectsFirst")));
            autoCompact = Config.Bind("4 - Panel", "AutoCompact", true,
                D("The –/=/+ button sets what the panel shows while you play (inventory closed); in the inventory you always see everything. Off = the chosen step applies everywhere (your own card still shows your effects in the inventory).", null));
            // Defaults to Fade, but upgraded installs below version 19 are set to Off at the end
            // of Awake. Only a first start keeps Fade.
            autoShow = Config.Bind("4 - Panel", "AutoShow", "Fade",
                D("While you play (inventory closed): Off = the panel always looks the same. PopUp = cards show more for a moment when something happens (see the PopUp… settings). Fade = cards fade out while everything is calm (FadeOpacity) and pop up when something happens. Hide = cards disappear while everything is calm and pop up when something happens. In the inventory you always see everything.", new AcceptableValueList<string>("Off", "PopUp", "Fade", "Hide")));
            // The AcceptableValueRange keeps this between 0 and 1. The default comes from the
            // VanillaOpacity constant, which the version-18 step also uses as its alpha threshold.
            fadeOpacity = Config.Bind("4 - Panel", "FadeOpacity", VanillaOpacity,
                D("With AutoShow = Fade: how visible calm cards stay. 0 = invisible, 1 = no fading.", new AcceptableValueRange<float>(0f, 1f)));
            calmSeconds = Config.Bind("4 - Panel", "CalmSeconds", 6f,
                D("With AutoShow: how many seconds a card stays popped up after the last thing happened.", new AcceptableValueRange<float>(1f, InviteTimeout)));
            // All PopUp… entries accept the same five words, ranging from no pop-up (Off) to
            // everything (Full). They differ only in the event they react to and in their
            // defaults.
            popUpCombat = Config.Bind("4 - Panel", "PopUpCombat", "Full",
                D("With AutoShow: what a card shows when that member is in combat (hits or gets hit). Off = no pop-up, Bars = just appear, Food / Effects = also show food / effects, Full = everything.", new AcceptableValueList<string>("Off", "Bars", "Food", "Effects", "Full")));
            popUpLowHealth = Config.Bind("4 - Panel", "PopUpLowHealth", "Full",
                D("With AutoShow: what a card shows at low health (LowHealthWarning).", new AcceptableValueList<string>("Off", "Bars", "Food", "Effects", "Full")));
            popUpDeath = Config.Bind("4 - Panel", "PopUpDeath", "Full",
                D("With AutoShow: what a card shows when that member is dead.", new AcceptableValueList<string>("Off", "Bars", "Food", "Effects", "Full")));
            popUpFood = Config.Bind("4 - Panel", "PopUpFood", "Food",
                D("With AutoShow: what a card shows when a food is about to run out (PopUpFoodSeconds).", new AcceptableValueList<string>("Off", "Bars", "Food", "Effects", "Full")));
            popUpFoodSeconds = Config.Bind("4 - Panel", "PopUpFoodSeconds", InviteTimeout,
                D("With AutoShow: a food counts as running out below this many seconds.", new AcceptableValueRange<float>(LookInviteRange, 600f)));
            popUpBadEffect = Config.Bind("4 - Panel", "PopUpBadEffect", "Effects",
                D("With AutoShow: what a card shows while that member has a bad effect (Poisoned, Burning, Frost …).", new AcceptableValueList<string>("Off", "Bars", "Food", "Effects", "Full")));
            popUpFarAway = Config.Bind("4 - Panel", "PopUpFarAway", "Off",
                D("With AutoShow: what a card shows while that member is far away (PopUpFarMeters).", new AcceptableValueList<string>("Off", "Bars", "Food", "Effects", "Full")));
            popUpFarMeters = Config.Bind("4 - Panel", "PopUpFarMeters", 150f,
                D("With AutoShow: a member counts as far away beyond this many meters.", new AcceptableValueRange<float>(20f, 2000f)));
            // Bound under the old section name 3 - Layout. A first start sets it to true together
            // with CompactShowEffects and without food, so new installs play with bars and effects
            // while the inventory is closed.
            compactOutsideInventory = Config.Bind("3 - Layout", "CompactOutsideInventory", false,
                DHidden("With AutoCompact: how the panel looks while the inventory is closed. Set automatically when you click –/=/+."));
            leaderFirst = Config.Bind("4 - Panel", "LeaderFirst", true,
                D("The group leader is always shown first in panel and menu.", null));
            effectAlignment = Config.Bind("5 - Panel content", "EffectAlignment", "Left",
                D("Effect icons start on the Left or on the Right (like the vanilla status effects in the top right corner).", new AcceptableValueList<string>("Left", "Right")));
            // Default 0.75, but the version-2 step writes 1 into files older than version 2. Only
            // the first-start block puts it back to 0.75.
            scale = Config.Bind("4 - Panel", "PanelScale", 0.75f,
                D("Size of the panel. 1 = matches your screen height (based on 1080p), 1.2 = 20% bigger, 0.8 = 20% smaller.", new AcceptableValueRange<float>(0.5f, 2.0f)));
            // The range goes above 1 (up to 3) to allow a background more opaque than the vanilla
            // slots.
            panelOpacity = Config.Bind("4 - Panel", "PanelOpacity", 1.0f,
                D("Background of panel and menu outside the inventory look. 1 = like the vanilla slots (hotbar, food), 0 = invisible (the golden frame stays), 3 = almost opaque.", new AcceptableValueRange<float>(0f, 3.0f)));
            // The version-9 step moves an old stored 4 to the new default 14. Any other stored
            // value is kept.
            cardPadding = Config.Bind("4 - Panel", "CardPadding", 14.0f,
                D("Extra space inside each member card on all sides, in pixels (on top of the normal margin).", new AcceptableValueRange<float>(0f, 40f)));
            barSidePadding = Config.Bind("4 - Panel", "BarSidePadding", 4.0f,
                D("Space left and right of the bars inside each member card, in pixels.", new AcceptableValueRange<float>(0f, 20f)));
            effectsBottomGap = Config.Bind("4 - Panel", "EffectsBottomGap", 4.0f,
                D("Extra space below the last row of effect icons, in pixels.", new AcceptableValueRange<float>(0f, 20f)));

            // 6 - Group menu
            menuLayout = Config.Bind("6 - Group menu", "MenuLayout", "Horizontal",
                D("Group menu: Vertical (members above players online) or Horizontal (side by side). Also switched with the small layout button in the menu.", new AcceptableValueList<string>("Vertical", "Horizontal")));
            showMenuLayoutButton = Config.Bind("3 - Layout", "ShowMenuLayoutButton", true,
                DHidden("Small button next to –/=/+ in the group menu to switch MenuLayout."));
            menuScale = Config.Bind("6 - Group menu", "MenuScale", 0.79f,
                D("Size of the group menu. Same value as PanelScale = same size as the panel.", new AcceptableValueRange<float>(0.5f, 2.0f)));
            // Still bound with a range because the remap of Panel|MenuOpacity and the version-2
            // reset below both write to it.
            menuOpacity = Config.Bind("3 - Layout", "MenuOpacity", 1.0f,
                DHiddenRange("Old setting, the menu now uses PanelOpacity.", new AcceptableValueRange<float>(0f, 3.0f)));
            // The default 34 is the end of a chain of older defaults rewritten below: 6 becomes
            // LookInviteRange (step 5), a value equal to LookInviteRange becomes 14 (step 6), and
            // 14 becomes 34 (step 9). Each link fires only while the stored value still equals the
            // old default, so a value the user picked is kept.
            menuSidePadding = Config.Bind("6 - Group menu", "MenuSidePadding", 34.0f,
                D("Extra space left and right inside the group menu, in pixels (on top of the normal margin). The title row keeps its own margin. Long texts get a smaller font automatically.", new AcceptableValueRange<float>(0f, 40f)));
            menuTopPadding = Config.Bind("6 - Group menu", "MenuTopPadding", 6.0f,
                D("Extra space above the title of the group menu, in pixels.", new AcceptableValueRange<float>(0f, 20f)));
            menuSlideIn = Config.Bind("6 - Group menu", "MenuSlideIn", 0.25f,
                D("When the inventory opens, the group menu flies in from the nearest screen edge in sync with the vanilla inventory (and out again, a bit faster, when it closes – pressing Tab mid-flight turns it around right there). Duration in seconds, 0 = off. With MenuFollowInventory the vanilla speed is used instead.", new AcceptableValueRange<float>(0f, 1f)));
            menuFollowInventory = Config.Bind("6 - Group menu", "MenuFollowInventory", true,
                D("The group menu flies in and out exactly as fast as the vanilla inventory: it follows the movement of the character overview window (top, with PvP, Trophies, Skills). Off = own timing from MenuSlideIn.", null));
            matchInventoryLook = Config.Bind("7 - Windows & look", "MatchInventoryLook", true,
                D("While the inventory is open, panel and menu use the background of the inventory window. Closed inventory = normal look (PanelOpacity).", null));
            inventoryFrame = Config.Bind("7 - Windows & look", "InventoryFrame", "Vanilla",
                D("With MatchInventoryLook: Vanilla (background and frame 1:1 like the inventory window chosen by InventoryLookSource) or Smooth (only the wood with a simple rounded frame).", new AcceptableValueList<string>("Vanilla", "Smooth")));

            inventoryLookSource = Config.Bind("9 - Advanced", "InventoryLookSource", "auto", D("Which inventory window panel and menu copy: auto (the character overview at the top) or a part of the window path as written in the log (lines with 'Inventar-Look').", null));
            showSeparators = Config.Bind("7 - Windows & look", "ShowSeparators", "OutsideInventory",
                D("Thin golden lines between the sections of panel and menu: Always, OutsideInventory (only while playing), InsideInventory or Never.",
                    new AcceptableValueList<string>("Always", "OutsideInventory", "InsideInventory", "Never")));
            lockWindows = Config.Bind("7 - Windows & look", "LockWindows", true,
                D("Lock panel, menu and messages: no moving and no resizing. Locked by default – click the lock button in the group menu to move or resize things.", null));
            showResizeGrip = Config.Bind("7 - Windows & look", "ShowResizeGrip", true,
                D("Resize grip in the bottom right corner of panel and menu (inventory open). Drag = zoom (stops before the window leaves the screen), Shift + drag = width and height (the content rearranges, a scroll bar appears if needed), double-click = default size and place (Shift + double-click: only the size).", null));
            avoidVanillaHud = Config.Bind("7 - Windows & look", "AvoidVanillaHud", true,
                D("GroupHUD windows never cover Valheim's health, food and guardian power in the bottom left – a window that would overlap moves up (or to the right) on its own.", null));
            snapToVanilla = Config.Bind("7 - Windows & look", "SnapToVanilla", true,
                D("While you drag a GroupHUD window it also snaps to Valheim's own windows: inventory, crafting, character overview and an open chest.", null));
            blockClicksBehind = Config.Bind("9 - Advanced", "BlockClicksBehind", true,
                D("Clicks on panel and menu do not reach inventory buttons that lie underneath.", null));
            // The hidden layout entries hold state the windows write back themselves. Their
            // sentinels matter to the code that reads them: -1 means no saved position, 0 means
            // automatic size or content height, and an empty string means no names. The remap
            // below moves the old Panel|X, Panel|Y, Panel|MenuX and Panel|MenuY values into the
            // first four.
            panelX = Config.Bind("3 - Layout", "PanelX", -1f, DHidden("Panel position X in screen pixels. Set by dragging the panel. -1 = default position."));
            panelY = Config.Bind("3 - Layout", "PanelY", -1f, DHidden("Panel position Y in screen pixels. -1 = default position."));
            menuX = Config.Bind("3 - Layout", "MenuX", -1f, DHidden("Group menu position X in screen pixels. Set by dragging the menu. -1 = default position."));
            menuY = Config.Bind("3 - Layout", "MenuY", -1f, DHidden("Group menu position Y in screen pixels. -1 = default position."));
            panelLinked = Config.Bind("3 - Layout", "PanelLinked", true, DHidden("Member cards joined into one panel (chain button)."));
            // Text list of Name=x,y pairs joined by ; for cards separated from the joined panel.
            // It is empty by default.
            cardPositions = Config.Bind("3 - Layout", "CardPositions", "", DHidden("Positions of the separated member cards: Name=x,y;…"));
            // The width has a fixed default of 288, while the height entries default to 0, meaning
            // as high as the content.
            cardWidth = Config.Bind("3 - Layout", "CardWidth", 288f, DHidden("Width of a member card, set with the resize grip. 0 = default."));
            panelHeight = Config.Bind("3 - Layout", "PanelHeight", 0f, DHidden("Height of the joined panel (cards below each other), set with the resize grip. 0 = as high as the content; smaller = scroll bar."));
            panelHeightH = Config.Bind("3 - Layout", "PanelHeightHorizontal", 0f, DHidden("Height of the joined panel with the cards side by side. 0 = as high as the content; smaller = scroll bar."));
            menuWidthV = Config.Bind("3 - Layout", "MenuWidthVertical", 368f, DHidden("Width of the vertical group menu, set with the resize grip. 0 = automatic."));
            menuHeightV = Config.Bind("3 - Layout", "MenuHeightVertical", 0f, DHidden("Height of the vertical group menu. 0 = as high as the content; smaller = scroll bar."));
            menuWidthH = Config.Bind("3 - Layout", "MenuWidthHorizontal", 476f, DHidden("Width of the horizontal group menu. 0 = automatic."));
            menuHeightH = Config.Bind("3 - Layout", "MenuHeightHorizontal", 0f, DHidden("Height of the horizontal group menu. 0 = as high as the content."));
            // This and the next three entries are plain ;-separated lists of member names. An
            // empty string means no card is in that state.
            hiddenCards = Config.Bind("3 - Layout", "HiddenCards", "", DHidden("Member cards closed with X (shown again with the HUD button in the group menu), separated by ;"));
            collapsedCards = Config.Bind("3 - Layout", "CollapsedCards", "", DHidden("Separated member cards showing only the bars, separated by ;"));
            foodCards = Config.Bind("3 - Layout", "FoodCards", "", DHidden("Separated member cards showing bars and food, separated by ;"));
            effectCards = Config.Bind("3 - Layout", "EffectCards", "", DHidden("Separated member cards showing bars and effects, separated by ;"));
            // These two entries and CompactMode describe the current –/=/+ step. A first start
            // sets food off and effects on.
            compactShowFood = Config.Bind("3 - Layout", "CompactShowFood", false, DHidden("Step of –/=/+: bars and food (no effects)."));
            compactShowEffects = Config.Bind("3 - Layout", "CompactShowEffects", false, DHidden("Step of –/=/+: bars and effects (no food)."));
            // Accepts three words. The version-14 step sets Off for files whose old AvoidContainer
            // entry was false.
            chestOverlap = Config.Bind("7 - Windows & look", "ChestOverlap", "ChestOnTop",
                D("What happens when an open chest (or another container) and a GroupHUD window overlap. ChestOnTop = the chest lies on top, GroupHUD stays where it is (while you control GroupHUD with the controller, GroupHUD comes to the front); MoveAside = panel and menu move next to the chest while it is open; Off = GroupHUD lies on top.",
                    new AcceptableValueList<string>("ChestOnTop", "MoveAside", "Off")));
            compactMode = Config.Bind("3 - Layout", "CompactMode", false, DHidden("Compact panel (step of –/=/+). Switched with the –/=/+ button on the panel."));
            menuCollapsed = Config.Bind("3 - Layout", "MenuCollapsed", false, DHidden("Collapsed group menu. Switched with the –/+ button in the menu."));

            // 5 - Panel content
            showHealth = Config.Bind("5 - Panel content", "ShowHealth", true, D("Health bar.", null));
            showStamina = Config.Bind("5 - Panel content", "ShowStamina", true, D("Stamina bar.", null));
            showEitr = Config.Bind("5 - Panel content", "ShowEitr", true, D("Eitr bar (only if the player has eitr).", null));
            showAdrenaline = Config.Bind("5 - Panel content", "ShowAdrenaline", true, D("Adrenaline bar (only with a trinket).", null));
            showBarNumbers = Config.Bind("5 - Panel content", "ShowBarNumbers", true, D("Numbers inside the bars (e.g. 125 / 125).", null));
            // Stored as a share of full health, so 0.25 means a quarter. The remap takes the old
            // key Display|LowHealthThreshold into this entry even though the new key is
            // LowHealthWarning.
            lowHealthThreshold = Config.Bind("5 - Panel content", "LowHealthWarning", 0.25f,
                D("Red name and pulsing health bar below this share of health. 0 = off.", new AcceptableValueRange<float>(0f, 1f)));
            showState = Config.Bind("5 - Panel content", "ShowState", true,
                D("Small state text next to the name, only states that last a while: sleeping, in bed, in combat (also blocking), at the helm, riding, swimming, at a crafting station (its name), building, planting, fishing, mining, chopping wood, AFK, sitting and emotes (dancing, waving, …).", null));
            combatStateSeconds = Config.Bind("5 - Panel content", "CombatStateSeconds", 8f,
                D("'In combat' stays this many seconds after your last attack or the last damage you took. 0 = never show 'in combat'.", new AcceptableValueRange<float>(0f, 30f)));
            afkMinutes = Config.Bind("5 - Panel content", "AfkMinutes", 3f,
                D("'AFK' after this many minutes without moving (inventory closed). 0 = never show 'AFK'.", new AcceptableValueRange<float>(0f, 30f)));
            colorGroupNames = Config.Bind("1 - General", "ColorGroupNames", true,
                D("Color the names of group members above their heads (GroupNameColor / MemberNameColors).", null));
            // GroupGreen is the default. It is also the value the version-18 step writes when the
            // stored colour is close to Gold or GroupOrange, or too transparent.
            groupNameColor = Config.Bind("1 - General", "GroupNameColor", GroupGreen,
                D("Color of group member names above their heads (default: green like friendly health bars). In combat they turn amber, with low health red, when dead grey.", null));
            // Bound as free text; nothing here checks the Name=#RRGGBB format.
            memberNameColors = Config.Bind("1 - General", "MemberNameColors", "",
                D("Own color per player, overrides GroupNameColor. Format: Name=#RRGGBB, separated by commas. Example: Tester=#55AAFF, Brenna=#FF8800", null));
            // The version-8 step turns the old ShowDistance switch into DistanceStyle = Off.
            distanceStyleSetting = Config.Bind("5 - Panel content", "DistanceStyle", "ArrowAndCompass",
                D("Distance next to the name: ArrowAndCompass (arrow + 5m S), Arrow (arrow + 5m), Compass (5m S) or Off. The arrow points to the player relative to your camera; the letter is the compass direction.",
                    new AcceptableValueList<string>("ArrowAndCompass", "Arrow", "Compass", "Off")));
            // Both message positions are shares of the screen (0 to 1) rather than pixels, so they
            // scale with the screen size. The version-4 and version-5 steps rewrite old low values
            // of Y.
            alertPositionY = Config.Bind("4 - Display", "AlertPositionY", 0.7523f, DHidden("Top of warnings and group messages, share of the screen height. Set by dragging a message."));
            alertPositionX = Config.Bind("4 - Display", "AlertPositionX", 0.4938f, DHidden("Center of warnings and group messages, share of the screen width. Set by dragging a message."));

            // 8 - Messages
            noticeStyle = Config.Bind("8 - Messages", "NoticeStyle", "GroupHUD",
                D("Look of group messages (joined, left, new leader …): GroupHUD (golden box like the warnings) or Vanilla (Valheim message in the middle / top left).", new AcceptableValueList<string>("GroupHUD", "Vanilla")));
            // The default comes from the LookInviteRange constant. The version-5 step also moves
            // an old stored value of exactly 5 to that constant.
            noticeSeconds = Config.Bind("8 - Messages", "NoticeSeconds", LookInviteRange, D("How long group messages stay on screen (NoticeStyle = GroupHUD), in seconds.", new AcceptableValueRange<float>(1f, 30f)));
            colorTooltipValues = Config.Bind("5 - Panel content", "ColorTooltipValues", true,
                D("Color the values in effect and food tooltips: buffs = BuffValueColor, debuffs = DebuffValueColor, times = NeutralValueColor.", null));
            buffValueColor = Config.Bind("5 - Panel content", "BuffValueColor", new Color(0.49f, 0.86f, 0.42f, 1.0f), D("Color of values of positive effects in tooltips.", null));
            debuffValueColor = Config.Bind("5 - Panel content", "DebuffValueColor", new Color(1.0f, 0.5f, 0.5f, 1.0f), D("Color of values of negative effects in tooltips.", null));
            neutralValueColor = Config.Bind("5 - Panel content", "NeutralValueColor", new Color(0.56f, 0.78f, 1.0f, 1.0f), D("Color of neutral values in tooltips (remaining time, duration).", null));
            showCrown = Config.Bind("5 - Panel content", "ShowCrown", true, D("Crown next to the group leader.", null));
            // Kept bound only so the version-8 step can read it. That step then resets it to true
            // so it has no further effect.
            showDistance = Config.Bind("4 - Display", "ShowDistance", true, DHidden("Old setting, replaced by DistanceStyle = Off. Used only for migration."));
            showFood = Config.Bind("5 - Panel content", "ShowFood", true, D("Active food.", null));
            showFoodIcons = Config.Bind("5 - Panel content", "ShowFoodIcons", true, D("Icons for food.", null));
            showFoodTime = Config.Bind("5 - Panel content", "ShowFoodTime", true, D("Remaining time for food.", null));
            showGuardianPower = Config.Bind("5 - Panel content", "ShowGuardianPower", true, D("Guardian power with cooldown.", null));
            showEffects = Config.Bind("5 - Panel content", "ShowEffects", true, D("Status effects (buffs and debuffs).", null));
            showEffectNames = Config.Bind("5 - Panel content", "ShowEffectNames", true, D("Names above the effect icons.", null));
            showEffectTimes = Config.Bind("5 - Panel content", "ShowEffectTimes", true, D("Remaining time below the effect icons.", null));
            showEffectsWithoutIcon = Config.Bind("5 - Panel content", "ShowEffectsWithoutIcon", true, D("Show effects without a known icon as a text line.", null));
            // A ;-separated list of internal effect names. The ShowAllEffectsAgain switch below
            // empties it.
            hiddenEffects = Config.Bind("5 - Panel content", "HiddenEffects", "", D("Effects that never show in the panel, separated by ; – easiest: open the inventory and right-click an effect in the panel. Delete an entry here to show that effect again.", null));
            showAllEffectsAgain = Config.Bind("5 - Panel content", "ShowAllEffectsAgain", false, D("Switch on once: all hidden effects show again (empties HiddenEffects) and the switch turns itself off.", null));
            // The handler fires whenever the switch changes while the game runs, for example from
            // a configuration manager.
            showAllEffectsAgain.SettingChanged += (sender, args) => { ResetHiddenEffects(); };
            // Also called once directly, because SettingChanged does not fire for a value loaded
            // from the file. A switch left on in the file is therefore handled at startup as well.
            ResetHiddenEffects();
            highlightDebuffs = Config.Bind("5 - Panel content", "HighlightDebuffs", true, D("Red frame around debuffs (burning, poison, wet, …).", null));
            // Together with MaxEffectRows this sets the point where the grid turns compact: with
            // the defaults, 3 per row × 4 rows means more than 12 effects.
            effectsPerRow = Config.Bind("5 - Panel content", "EffectsPerRow", 3, D("Effects per row.", new AcceptableValueRange<int>(1, 8)));
            // Accepts 1 to 3. The version-1 step raises the old default of 2 to 3 and leaves any
            // other value alone.
            effectNameLines = Config.Bind("5 - Panel content", "EffectNameLines", 3, D("Maximum lines for effect names.", new AcceptableValueRange<int>(1, 3)));
            clickNameForMap = Config.Bind("5 - Panel content", "ClickNameForMap", true,
                D("Click a member's name (inventory open) to show their position on the map.", null));
            inviteNotice = Config.Bind("8 - Messages", "InviteNotice", true,
                D("Golden notice at the top while an invitation is open: who invites you and the keys – press InviteLookKey (E, controller: X) to accept, hold it to decline. Stays until you answer or the invitation expires (60 s). Off = only in the group menu.", null));
            // Old switch, read by the version-8 step and then set back to true.
            inviteBlinkFrame = Config.Bind("4 - Display", "InviteBlinkFrame", true,
                DHidden("Old setting, replaced by InviteFrameThickness = 0. Used only for migration."));
            // 0 means no frame. The version-8 step writes 0 for users who had InviteBlinkFrame
            // off.
            inviteFrameThickness = Config.Bind("6 - Group menu", "InviteFrameThickness", 3,
                D("While an invitation is waiting, a blinking yellow frame around the group menu shows where to accept or decline. Thickness in pixels, 0 = no frame.",
                    new AcceptableValueRange<int>(0, 8)));
            distanceColor = Config.Bind("5 - Panel content", "DistanceColor", new Color(0.96f, 0.91f, 0.78f, 1.0f),
                D("Color of the distance, direction and arrow next to a member's name.", null));
            mapCloseButton = Config.Bind("1 - General", "MapCloseButton", true,
                D("Small X button in the top right corner of the large map to close it with the mouse.", null));
            showTooltips = Config.Bind("5 - Panel content", "ShowTooltips", true,
                D("Tooltips with the full Valheim description and values when hovering over effects and food in the panel (while the inventory is open).", null));
            tooltipScale = Config.Bind("5 - Panel content", "TooltipScale", 1.25f,
                D("Size of the tooltips and their text, on top of PanelScale. 1 = like before 0.64.0.", new AcceptableValueRange<float>(InviteDeclineHold, 2f)));
            // The version-15 step renames the old value NoGroup to NoOwnCard.
            vanillaHudTooltips = Config.Bind("5 - Panel content", "VanillaHudTooltips", "NoOwnCard",
                D("The same tooltips for your own food (bottom left), guardian power and status effects (top right) in the vanilla HUD – hover them while the inventory is open. NoOwnCard = whenever your own card does not show that part (no group, ShowSelf off, card hidden with ×, or a –/=/+ step without food or without effects), Always = always, Off = never.", new AcceptableValueList<string>("NoOwnCard", "Always", "Off")));
            alertsInChat = Config.Bind("8 - Messages", "AlertsInChat", false,
                D("Also write group messages and warnings to the chat (this opens the chat window briefly).", null));
            notifyDeath = Config.Bind("8 - Messages", "NotifyDeath", true, D("Message when a group member dies.", null));
            notifyLowHealth = Config.Bind("8 - Messages", "NotifyLowHealth", true, D("Message when a group member drops below LowHealthWarning.", null));
            // 0 turns the compact grid off. With the defaults it starts above 12 effects.
            maxEffectRows = Config.Bind("5 - Panel content", "MaxEffectRows", 4,
                D("With more effects than EffectsPerRow × MaxEffectRows the grid gets compact: no names, 6 icons per row. 0 = never.", new AcceptableValueRange<int>(0, 20)));

            // 9 - Advanced
            sendInterval = Config.Bind("9 - Advanced", "SendInterval", 0.5f,
                D("Seconds between updates sent to your group.", new AcceptableValueRange<float>(0.2f, 5.0f)));
            // Free text. The remap takes the old Panel|Font value into this entry.
            fontName = Config.Bind("9 - Advanced", "Font", "AveriaSerifLibre-Bold",
                D("Font name. If the font is not found, all available fonts are listed in the log.", null));
            effectNameMinFontSize = Config.Bind("9 - Advanced", "EffectNameMinFontSize", 7,
                D("Smallest font size for long effect names. Long names are shrunk first and only shortened with … if this is not enough.", new AcceptableValueRange<int>(6, EffectNameFontSize)));
            // The remap takes the old Display|DebuffNames text into this entry unchanged.
            debuffNames = Config.Bind("9 - Advanced", "DebuffNames", "Wet,Smoked,Cold,Freezing,Encumbered,Tared,Slimed",
                D("Additional debuffs by internal effect name (comma separated). Burning, poison, frost, puke and harpooned are detected automatically. Use LogEffectNames to find internal names.", null));
            logEffectNames = Config.Bind("9 - Advanced", "LogEffectNames", false,
                D("Write the internal names of your active effects to the log once (helps with DebuffNames).", null));
            // The key QuickStackOnlyInInventory differs from the field name. The orderedKeys list
            // further down uses the key.
            otherModsOnlyInInventory = Config.Bind("2 - Hotkeys", "QuickStackOnlyInInventory", true,
                D("Controller with Quick Stack - Store - Sort - Trash - Restock: its D-pad buttons only work while the inventory (or the chest) is the active window – not in the character, crafting or GroupHUD windows. Off = as the mod itself does it (everywhere in the inventory screen).", null));
            logGamepadButtons = Config.Bind("9 - Advanced", "LogGamepadButtons", false,
                D("Write every controller button you press to the log (LogOutput.log), and whether the group menu was active. Helps to find out which buttons other mods use.", null));
            resetWindows = Config.Bind("9 - Advanced", "ResetWindows", false,
                D("Set to true to put panel, menu and messages back to their default position and size and to join separated member cards again (switches itself off again).", null));
            // The default 0 means a file without this entry (a first start, or a file older than
            // this entry) runs every migration step below. The entry lives under 5 - Advanced, one
            // of the old section names. The section loop at step 11 skips that name for this
            // entry, because it is the entry's own section.
            configVersion = Config.Bind("5 - Advanced", "ConfigVersion", 0, DHidden("Used internally. Please do not change."));

            // Einstellungen ueber die Versionsnummer – auch die schon geaenderten, falls die Datei sehr alt ist.
            if (configVersion.Value < 3) // migrate old flat entries into their new sections, exactly once
            {
                // The oldest files kept the version as Internal|ConfigVersion. If that key is
                // missing or is not a number, oldVersion stays 0 and every later step runs.
                int oldVersion = 0;
                if (oldValues.TryGetValue("Internal|ConfigVersion", out string ov)) int.TryParse(ov, out oldVersion);
                // Overwrites the bound version so the later steps start from the old file's
                // number. Example: an old Internal value of 2 skips the version-1 and version-2
                // steps and runs the version-4 step and everything after it.
                configVersion.Value = oldVersion;
                // Each pair maps a Section|Key of the flat layout to the entry that now holds it.
                // Several keys changed name as well, for example Panel|X → PanelX, Panel|Scale →
                // PanelScale and Display|LowHealthThreshold → LowHealthWarning.
                var remap = new List<KeyValuePair<string, ConfigEntryBase>>
                {
                    // 1 - General
                    new KeyValuePair<string, ConfigEntryBase>("General|ShowPanel", showPanel),
                    new KeyValuePair<string, ConfigEntryBase>("General|ShowSelf", showSelf),
                    new KeyValuePair<string, ConfigEntryBase>("General|FollowVanillaHud", followVanillaHud),
                    new KeyValuePair<string, ConfigEntryBase>("General|Language", language),
                    new KeyValuePair<string, ConfigEntryBase>("General|CompactMode", compactMode),
                    new KeyValuePair<string, ConfigEntryBase>("General|SendInterval", sendInterval),
                    // 3 - Group (server)
                    new KeyValuePair<string, ConfigEntryBase>("Group|MaxGroupSize", maxGroupSize),
                    new KeyValuePair<string, ConfigEntryBase>("Group|NoFriendlyFire", noFriendlyFire),
                    new KeyValuePair<string, ConfigEntryBase>("Group|ShowOnMap", showOnMap),
                    new KeyValuePair<string, ConfigEntryBase>("Group|ShowMenu", showMenu),
                    new KeyValuePair<string, ConfigEntryBase>("Group|MenuCollapsed", menuCollapsed),
                    // 4 - Panel
                    new KeyValuePair<string, ConfigEntryBase>("Panel|X", panelX),
                    new KeyValuePair<string, ConfigEntryBase>("Panel|Y", panelY),
                    new KeyValuePair<string, ConfigEntryBase>("Panel|MenuX", menuX),
                    new KeyValuePair<string, ConfigEntryBase>("Panel|MenuY", menuY),
                    new KeyValuePair<string, ConfigEntryBase>("Panel|Scale", scale),
                    new KeyValuePair<string, ConfigEntryBase>("Panel|MenuScale", menuScale),
                    new KeyValuePair<string, ConfigEntryBase>("Panel|PanelOpacity", panelOpacity),
                    new KeyValuePair<string, ConfigEntryBase>("Panel|MenuOpacity", menuOpacity),
                    new KeyValuePair<string, ConfigEntryBase>("Panel|Font", fontName),
                    // 5 - Panel content (waren Display)
                    new KeyValuePair<string, ConfigEntryBase>("Display|ShowHealth", showHealth),
                    new KeyValuePair<string, ConfigEntryBase>("Display|ShowStamina", showStamina),
                    new KeyValuePair<string, ConfigEntryBase>("Display|ShowEitr", showEitr),
                    new KeyValuePair<string, ConfigEntryBase>("Display|ShowAdrenaline", showAdrenaline),
                    new KeyValuePair<string, ConfigEntryBase>("Display|ShowBarNumbers", showBarNumbers),
                    new KeyValuePair<string, ConfigEntryBase>("Display|LowHealthThreshold", lowHealthThreshold),
                    new KeyValuePair<string, ConfigEntryBase>("Display|ShowCrown", showCrown),
                    new KeyValuePair<string, ConfigEntryBase>("Display|ShowDistance", showDistance),
                    new KeyValuePair<string, ConfigEntryBase>("Display|ShowFood", showFood),
                    new KeyValuePair<string, ConfigEntryBase>("Display|ShowFoodIcons", showFoodIcons),
                    new KeyValuePair<string, ConfigEntryBase>("Display|ShowFoodTime", showFoodTime),
                    new KeyValuePair<string, ConfigEntryBase>("Display|ShowGuardianPower", showGuardianPower),
                    new KeyValuePair<string, ConfigEntryBase>("Display|ShowEffects", showEffects),
                    new KeyValuePair<string, ConfigEntryBase>("Display|ShowEffectNames", showEffectNames),
                    new KeyValuePair<string, ConfigEntryBase>("Display|ShowEffectTimes", showEffectTimes),
                    new KeyValuePair<string, ConfigEntryBase>("Display|ShowEffectsWithoutIcon", showEffectsWithoutIcon),
                    new KeyValuePair<string, ConfigEntryBase>("Display|HighlightDebuffs", highlightDebuffs),
                    new KeyValuePair<string, ConfigEntryBase>("Display|EffectsPerRow", effectsPerRow),
                    new KeyValuePair<string, ConfigEntryBase>("Display|EffectNameLines", effectNameLines),
                    new KeyValuePair<string, ConfigEntryBase>("Display|MaxEffectRows", maxEffectRows),
                    new KeyValuePair<string, ConfigEntryBase>("Display|EffectNameMinFontSize", effectNameMinFontSize),
                    new KeyValuePair<string, ConfigEntryBase>("Display|DebuffNames", debuffNames),
                    new KeyValuePair<string, ConfigEntryBase>("Display|LogEffectNames", logEffectNames)
                };
                int taken = 0;
                // Each pair targets a different entry, so the order of the list does not change
                // the result.
                foreach (var pair in remap)
                {
                    // Keys the old file never had are skipped, so those entries keep what Bind
                    // gave them.
                    if (!oldValues.TryGetValue(pair.Key, out string serialized)) continue;
                    // SetSerializedValue parses the old text with the entry's own type converter.
                    // Text that does not parse throws, is logged as a warning and leaves that
                    // entry as it was. Only successful copies are counted.
                    try { pair.Value.SetSerializedValue(serialized); taken++; }
                    catch (Exception ex) { Logger.LogWarning("Could not take over " + pair.Key + ": " + ex.Message); }
                }
                // Logged only when at least one value was copied. A file without any old flat keys
                // produces no line.
                if (taken > 0) Logger.LogInfo("Config: " + taken + " values taken over into the new sections.");
                RemoveOrphanedEntries(); // the old section entries are gone from the list now – remove them from the file too
            }
            if (configVersion.Value < 1)
            {
                // neue Standardwerte: nur dann umstellen, wenn noch der alte Standard steht
                if (effectNameLines.Value == 2) effectNameLines.Value = 3;
                // Writing 1 here does not skip the later steps, because each one checks its own
                // higher threshold.
                configVersion.Value = 1;
            }
            // Files below version 2 get a fixed set of values regardless of what they held,
            // including values the remap just took over. A first start also has version 0, so this
            // reset runs there too. The first-start block at the end then overrides ShowSelf and
            // PanelScale again.
            if (configVersion.Value < 2)
            {
                showPanel.Value = true;
                followVanillaHud.Value = true;
                compactMode.Value = false;
                showSelf.Value = true;
                language.Value = "auto";
                sendInterval.Value = 0.5f;
                maxGroupSize.Value = 5;
                noFriendlyFire.Value = true;
                showOnMap.Value = true;
                showMenu.Value = true;
                menuCollapsed.Value = false;
                // Writes 1, not the current default 0.75, so old files that reach this step end
                // with scale 1. Only a first start is changed back.
                scale.Value = 1f;
                menuScale.Value = 1f;
                panelOpacity.Value = 1f;
                menuOpacity.Value = 1f;
                showHealth.Value = true;
                showStamina.Value = true;
                showEitr.Value = true;
                showAdrenaline.Value = true;
                showBarNumbers.Value = true;
                showFood.Value = true;
                showFoodIcons.Value = true;
                showFoodTime.Value = true;
                showGuardianPower.Value = true;
                showEffects.Value = true;
                showEffectNames.Value = true;
                showEffectTimes.Value = true;
                showEffectsWithoutIcon.Value = true;
                highlightDebuffs.Value = true;
                logEffectNames.Value = false;
                showCrown.Value = true;
                // Set to true here. No file below version 2 can therefore reach the version-8 step
                // with this switch off.
                showDistance.Value = true;
                lowHealthThreshold.Value = 0.25f;
                effectsPerRow.Value = 3;
                effectNameMinFontSize.Value = 7;
                effectNameLines.Value = 3;
                maxEffectRows.Value = 4;
            }
            if (configVersion.Value < 4)
            {
                // Only a value within 0.001 of 0.2 moves; the tolerance covers a stored 0.2 that
                // does not parse back exactly. Any file below version 4 is also below 5, so the
                // next step then moves this 0.1 on to 0.7.
                if (Mathf.Abs(alertPositionY.Value - 0.2f) < 0.001f) alertPositionY.Value = 0.1f;
            }
            if (configVersion.Value < 5)
            {
                // Catches every Y below 0.25, for example 0.1 becomes 0.7. Values of 0.25 and
                // above stay.
                if (alertPositionY.Value < 0.25f) alertPositionY.Value = 0.7f;
                // 5 was an older default for NoticeSeconds. Only that exact value moves to
                // LookInviteRange.
                if (Mathf.Abs(noticeSeconds.Value - 5f) < 0.01f) noticeSeconds.Value = LookInviteRange;
                // First link of the padding chain: the old default 6 moves, and a value the user
                // chose stays.
                if (Mathf.Abs(menuSidePadding.Value - 6f) < 0.01f) menuSidePadding.Value = LookInviteRange;
            }
            // Second link: a side padding equal to LookInviteRange, whether left there by step 5
            // or chosen by the user, becomes 14.
            if (configVersion.Value < 6 && Mathf.Abs(menuSidePadding.Value - LookInviteRange) < 0.01f) menuSidePadding.Value = 14f;
            // Unconditional: every file below version 7 gets the Vanilla frame, whatever it held.
            if (configVersion.Value < 7) inventoryFrame.Value = "Vanilla";
            if (configVersion.Value < 8) // Distanz-Schalter in DistanceStyle, Rahmen-Schalter in InviteFrameThickness
            {
                // Example: ShowDistance=false in the file gives DistanceStyle=Off. A stored true
                // leaves DistanceStyle at its stored value.
                if (!showDistance.Value) distanceStyleSetting.Value = "Off";
                if (!inviteBlinkFrame.Value) inviteFrameThickness.Value = 0;
                // Both old switches go back to their default true so they have no effect on later
                // starts. Their meaning now lives only in the new settings.
                showDistance.Value = true;
                inviteBlinkFrame.Value = true;
            }
            if (configVersion.Value < 9) // alte Innenabstaende wachsen mit; eigener Wert bleibt
            {
                // Old card padding 4 becomes 14. The next line turns a menu side padding of 14
                // into 34, the last link of the chain that starts at 6.
                if (Mathf.Abs(cardPadding.Value - 4f) < 0.01f) cardPadding.Value = 14f;
                if (Mathf.Abs(menuSidePadding.Value - 14f) < 0.01f) menuSidePadding.Value = 34f;
            }
            if (configVersion.Value < 11) // Werte aus den alten Bereichen uebernehmen
            {
                // Sections of the previous numbered layout, tried in this order. The first one
                // holding the entry's key wins.
                string[] oldSectionsInOrder = { "1 - General", "2 - Group (server)", "3 - Layout", "4 - Display", "5 - Advanced" };
                int count = 0;
                // Runs over every bound entry, so settings that moved from one numbered section to
                // another are found without a hand-written list like the remap above. Example:
                // MaxGroupSize, now in 3 - Group (server), picks up a value stored under 2 - Group
                // (server)|MaxGroupSize.
                foreach (var entry in Config)
                {
                    foreach (var oldSection in oldSectionsInOrder)
                    {
                        // An entry whose current section is one of the old names, such as 1 -
                        // General, does not read from that section again. Bind has already loaded
                        // that value.
                        if (oldSection == entry.Key.Section) continue;
                        if (!oldValues.TryGetValue(oldSection + "|" + entry.Key.Key, out string serialized)) continue;
                        // On a successful copy the entry stops searching the remaining sections.
                        // On text that fails to parse it stops as well, with no log line and no
                        // count.
                        try { entry.Value.SetSerializedValue(serialized); count++; break; }
                        catch { break; }
                    }
                }
                if (count > 0) Logger.LogInfo("Config: " + count + " values moved into the new sections.");
                RemoveOrphanedEntries();
            }
            // The display order for the configuration manager, independent of the order of the
            // Bind calls above. Keys missing from this list keep whatever Order their tag already
            // has.
            string[] orderedKeys = { "Enabled", "Language", "ShowPanel", "ShowMenu", "ShowSelf", "FollowVanillaHud", "ShowPanelOnMap", "ColorGroupNames", "GroupNameColor", "MemberNameColors", "MapCloseButton", "TogglePanelKey", "CompactKey", "InviteLookKey", "GamepadSupport", "GamepadMenuToggle", "QuickStackOnlyInInventory", "MaxGroupSize", "NoFriendlyFire", "ShowOnMap", "PanelLayout", "SectionOrder", "LeaderFirst", "AutoCompact", "AutoShow", "FadeOpacity", "CalmSeconds", "PopUpCombat", "PopUpLowHealth", "PopUpDeath", "PopUpFood", "PopUpFoodSeconds", "PopUpBadEffect", "PopUpFarAway", "PopUpFarMeters", "PanelScale", "PanelOpacity", "CardPadding", "BarSidePadding", "EffectsBottomGap", "ShowHealth", "ShowStamina", "ShowEitr", "ShowAdrenaline", "ShowBarNumbers", "LowHealthWarning", "ShowCrown", "DistanceStyle", "DistanceColor", "ShowState", "CombatStateSeconds", "AfkMinutes", "ShowFood", "ShowFoodIcons", "ShowFoodTime", "ShowGuardianPower", "ShowEffects", "ShowEffectNames", "ShowEffectTimes", "ShowEffectsWithoutIcon", "HighlightDebuffs", "EffectAlignment", "EffectsPerRow", "MaxEffectRows", "EffectNameLines", "ClickNameForMap", "ShowTooltips", "TooltipScale", "VanillaHudTooltips", "ColorTooltipValues", "BuffValueColor", "DebuffValueColor", "NeutralValueColor", "MenuLayout", "MenuScale", "MenuSidePadding", "MenuTopPadding", "MenuSlideIn", "MenuFollowInventory", "InviteFrameThickness", "MatchInventoryLook", "InventoryFrame", "ShowSeparators", "ShowLayoutButton", "ShowResizeGrip", "SnapToVanilla", "AvoidVanillaHud", "LockWindows", "ChestOverlap", "NoticeStyle", "NoticeSeconds", "InviteNotice", "NotifyDeath", "NotifyLowHealth", "AlertsInChat", "SendInterval", "Font", "EffectNameMinFontSize", "DebuffNames", "LogEffectNames", "LogGamepadButtons", "InventoryLookSource", "BlockClicksBehind", "ResetWindows" };
            foreach (var entry in Config)
            {
                // Array.IndexOf returns the position in the list, or -1 for keys not in it, which
                // are skipped.
                int order = Array.IndexOf(orderedKeys, entry.Key.Key);
                // Entries whose description has no tags cannot carry an order and are skipped.
                if (order < 0 || entry.Value.Description?.Tags == null) continue;
                // The configuration manager lists a higher Order higher, so 1000 - index puts
                // Enabled (index 0, order 1000) above Language (index 1, order 999). The order
                // applies within a section. It is set on every start because it is not stored in
                // the file.
                foreach (var tag in entry.Value.Description.Tags)
                    if (tag is ConfigurationManagerAttributes cma) cma.Order = 1000 - order;
            }
            // Carries the old ShowMenuLayoutButton choice over: if it was off, the panel's layout
            // button is turned off too. If it is on, nothing changes.
            if (configVersion.Value < EffectNameFontSize && !showMenuLayoutButton.Value) showLayoutButton.Value = false;
            if (configVersion.Value < 12) RemoveOrphanedEntries();
            // Only the exact text LT+RT from an older file moves to LB/RB. A user who picks LT+RT
            // after this version keeps it, because the step no longer runs.
            if (configVersion.Value < 13 && gamepadMenuButton.Value == "LT+RT") gamepadMenuButton.Value = "LB/RB";
            if (configVersion.Value < 14)
            {
                // The old AvoidContainer entry exists only in the snapshot. Its text is trimmed
                // and compared case-insensitively, so "False" and "false" both give ChestOverlap =
                // Off. A missing or true value leaves ChestOverlap at its stored value.
                if (oldValues.TryGetValue("7 - Windows & look|AvoidContainer", out string chestOverlapV13_95) && chestOverlapV13_95.Trim().ToLowerInvariant() == "false") chestOverlap.Value = "Off";
                RemoveOrphanedEntries();
            }
            // Renames the old value NoGroup; any other value stays.
            if (configVersion.Value < 15 && vanillaHudTooltips.Value == "NoGroup") vanillaHudTooltips.Value = "NoOwnCard";
            if (configVersion.Value < UiTexSize)
            {
                // A stored InviteNoticeSeconds of exactly "0" becomes InviteNotice = false. Any
                // other value, or no such key, leaves InviteNotice at its stored value.
                if (oldValues.TryGetValue("8 - Messages|InviteNoticeSeconds", out string inviteNoticeSeconds) && inviteNoticeSeconds.Trim() == "0") inviteNotice.Value = false;
                RemoveOrphanedEntries();
            }
            if (configVersion.Value < 18)
            {
                // The colour is read once into c, and the lambda compares against this stored
                // value.
                var c = groupNameColor.Value;
                // Compares only red, green and blue, each within 0.01. Alpha is checked separately
                // on the next line.
                Func<Color, bool> near = k => Mathf.Abs(c.r - k.r) < 0.01f && Mathf.Abs(c.g - k.g) < 0.01f && Mathf.Abs(c.b - k.b) < 0.01f;
                // An old gold or orange colour, or any colour with alpha below VanillaOpacity, is
                // replaced by GroupGreen. A user's own distinct colour stays.
                if (near(Gold) || near(GroupOrange) || c.a < VanillaOpacity) groupNameColor.Value = GroupGreen;
            }
            if (freshInstall) // erster Start mit diesem Mod
            {
                showSelf.Value = false; // eigene Werte stehen schon im Vanilla-HUD (siehe ShowSelf-Doku)
                // Undoes the 1 written by the version-2 step, which also ran because a first start
                // has version 0.
                scale.Value = 0.75f;
                // Together with the next two lines, the panel starts at the bars-plus-effects step
                // while playing.
                compactOutsideInventory.Value = true;
                compactShowEffects.Value = true;
                compactShowFood.Value = false;
                // Matches the bound default. The else branch below is what keeps upgraded installs
                // from getting Fade.
                autoShow.Value = "Fade";
            }
            else if (configVersion.Value < 19)
            {
                // Any existing file below version 19 gets AutoShow = Off, including one that
                // already held Fade or another value, so upgraded users see the panel behave as
                // before.
                autoShow.Value = "Off";
            }
            // Stamps the current version so the next start skips every step above. A new step
            // needs a threshold above 19 and a matching higher number here.
            configVersion.Value = 19;
            // The only write of the file in Awake. It carries every bind and migration change made
            // while automatic saving was off.
            Config.Save();

            // PluginGuid is the Harmony id. PatchAll applies every patch class found in this
            // assembly, after all settings exist and hold their migrated values.
            harmony = new Harmony(PluginGuid);
            harmony.PatchAll(Assembly.GetExecutingAssembly());
            // These run after the save and after patching, so they see the final settings.
            LogGamepadBlockState();
            CheckHotkeyConflicts();
            WriteTranslationTemplate();
            Logger.LogInfo("GroupHUD geladen.");
        }
    }
}
