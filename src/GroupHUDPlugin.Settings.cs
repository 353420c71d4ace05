/*
 * Binds every GroupHUD setting to the BepInEx config file, carries values over from an older
 * section layout once, then applies the Harmony patches and runs the startup checks. Before
 * anything is bound, Awake keeps a raw copy of the file's values keyed "Section|Key". That lets
 * the migration still read entries whose section or key no bound entry uses. Automatic saving is
 * off for the whole run, so binding, migration and the version stamp all end in a single
 * Config.Save. The bound ConfigEntry fields are shared state of the partial class, and
 * ResetHiddenEffects is wired to the ShowAllEffectsAgain switch.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace GroupHUD {
    public partial class GroupHUDPlugin : BaseUnityPlugin {
        /// <summary>
        /// Unity calls this once when the plugin component is created. The order matters: the raw
        /// file values are read before any Bind, every entry is bound before the migration writes
        /// to it, the per-version adjustments run after the moves so they test migrated values, and
        /// Harmony patching comes last.
        /// </summary>
        private void Awake() {
            // The instance is published before any other startup step runs.
            instance = this;
            // Runs before autosave is switched off and before the file snapshot is taken, so
            // whatever it changes is what ReadConfigFileValues sees.
            MigrateOldConfig();
            // With autosave off, Bind and each .Value assignment below change only the in-memory
            // config, and the file is written once by Config.Save near the end of Awake. Otherwise
            // the migration's many assignments could each rewrite the file.
            Config.SaveOnConfigSet = false;
            // Raw snapshot taken before binding: each value as text, keyed "Section|Key". The
            // migration looks up keys under the old section names in it, and no bound entry refers
            // to those names.
            var previous = ReadConfigFileValues();
			// An empty snapshot means there is nothing to carry over, so the migration block is
			// skipped and the file is stamped straight with the current version.
			bool firstStart = previous.Count == 0; // no config file yet

            // Bind returns the value already stored under this section and key, or the default
            // given here when there is none. BepInEx writes sections sorted by name, and the
            // two-digit prefix keeps them in order: "02 - Keys" sorts before "10 - Messages",
            // which a single-digit "2" would not.
            modEnabled = Config.Bind("01 - General", "Enabled", true,
                D("Master switch. Off = no panel, no menu, no map markers, no messages and no data sent to your group. "
                + "Group membership and NoFriendlyFire stay active."));
            // AcceptableValueList restricts the setting to TrLanguageCodes, and BepInEx replaces a
            // value that is not in the list with the list's first entry.
            language = Config.Bind("01 - General", "Language", "auto",
                D("Language of GroupHUD texts. auto = follows the Valheim language setting (all Valheim languages are "
                + "included; other languages fall back to English). Own translations: BepInEx/config/GroupHUD_Translations.",
                    new AcceptableValueList<string>(TrLanguageCodes)));

            showPanel = Config.Bind("01 - General", "ShowPanel", true, D("Show the group panel (vitals of all group members)."));
            showMenu = Config.Bind("01 - General", "ShowMenu", true,
                D("Show the group menu (invite, accept, leader, kick …) while the inventory is open."));
            showSelf = Config.Bind("01 - General", "ShowSelf", false,
                D("Show your own card in the panel (your own vitals are in the vanilla HUD anyway)."));
            followVanillaHud = Config.Bind("01 - General", "FollowVanillaHud", true,
                D("Hide panel and menu together with the Valheim HUD (loading screen, waking up, Ctrl+F3, cutscenes)."));

            // KeyboardShortcut.Empty leaves this hotkey unset for a new file.
            togglePanelKey = Config.Bind("02 - Keys", "TogglePanelKey", KeyboardShortcut.Empty,
                D("Optional hotkey to show/hide the panel. Not set by default – everything can be done with the buttons."));
            // Insert is the default for a new file. The migration further down also moves older
            // files onto Insert when they hold no key or a plain F8/F9.
            panelViewKey = Config.Bind("02 - Keys", "PanelViewKey", new KeyboardShortcut(KeyCode.Insert),
                D("Hotkey for the –/=/+ button on the panel (only bars → bars + food → bars + effects → everything) – also works without the inventory. Empty = off."));
            inviteKey = Config.Bind("02 - Keys", "InviteKey", new KeyboardShortcut(KeyCode.E),
                D("Key for everything you do with other players: look at a player who is not in your group (crosshair on the character or the name) "
                + "and press it to invite them; while an invitation is open, press it to accept (hold to decline); during a ready check, "
                + "press it for ready (hold for not ready). The hint appears next to the crosshair like any vanilla interaction. "
                + "Controller: the Use button (A)."));
            controllerSupport = Config.Bind("03 - Controller", "ControllerSupport", true,
                D("Controller support: invite by looking with the same button that opens doors (Use); in the inventory panel and group menu are part of "
                + "the vanilla LB/RB window row – D-pad chooses, A presses (see ControllerMenuAccess); select the lock in the group menu and press A to move and resize windows with the sticks. Only active while a controller is in use."));
            // The list's first entry, LB/RB, is also the default, so an unlisted value falls back
            // to the same choice a new file gets.
            controllerMenuAccess = Config.Bind("03 - Controller", "ControllerMenuAccess", "LB/RB",
                D("Controller: how to get from the vanilla inventory to GroupHUD. LB/RB = panel and group menu are part of the vanilla window row "
                + "(panel ↔ inventory ↔ group menu ↔ character ↔ … ↔ crafting, all the way round), B closes the inventory as usual (default). "
                + "LT+RT = press both triggers together, B goes back. JoyBack = View/Back button, JoyRStick / JoyLStick = press a stick "
                + "(careful: Quick Stack Store uses View/Back and the right stick, Extended Player Inventory uses both sticks). "
                + "While GroupHUD is active, the game and other mods do not see any controller buttons – nothing happens twice.",
                    new AcceptableValueList<string>("LB/RB", "LT+RT", "JoyBack", "JoyRStick", "JoyLStick")));
            quickStackOnlyInInventory = Config.Bind("03 - Controller", "QuickStackOnlyInInventory", true,
                D("Controller with Quick Stack - Store - Sort - Trash - Restock: its D-pad buttons only work while the inventory (or the chest) "
                + "is the active window – not in the character, crafting or GroupHUD windows. "
                + "Off = as the mod itself does it (everywhere in the inventory screen)."));
            logControllerButtons = Config.Bind("03 - Controller", "LogControllerButtons", false,
                D("Write every controller button you press to the log (LogOutput.log), and whether the group menu was active. "
                + "Helps to find out which buttons other mods use."));

            // AcceptableValueRange clamps the stored value into 2..20: a file holding 25 is read
            // as 20, and one holding 1 is read as 2.
            maxGroupSize = Config.Bind("04 - Group", "MaxGroupSize", 5,
                D("Maximum number of players in a group. [Synced] If the server runs GroupHUD, the server value is used.",
                    new AcceptableValueRange<int>(2, 20)));
            noFriendlyFire = Config.Bind("04 - Group", "NoFriendlyFire", true,
                D("Group members cannot damage each other. [Synced] If the server runs GroupHUD, the server value is used."));
            showOnMap = Config.Bind("04 - Group", "ShowOnMap", true,
                D("Show group members on the map and minimap. [Synced] If the server runs GroupHUD, the server value is used."));

            // Panel and menu layouts are separate settings with different defaults: the panel
            // starts Vertical, the menu (MenuLayout) starts Horizontal.
            panelLayout = Config.Bind("05 - Panel", "PanelLayout", "Vertical",
                D("Arrangement of the group members in the panel: Vertical (below each other) or Horizontal (side by side). "
                + "Also switched with the small layout button on the panel (inventory open).",
                    new AcceptableValueList<string>("Vertical", "Horizontal")));
            showLayoutButton = Config.Bind("05 - Panel", "ShowLayoutButton", true,
                D("Small layout button on the panel (inventory open) to put the members below each other or side by side. "
                + "Hidden automatically when there is nothing to arrange. "
                + "The group menu is arranged with MenuLayout."));
            sectionOrder = Config.Bind("05 - Panel", "SectionOrder", "EffectsFirst",
                D("Order inside each member card: BarsFirst (name, bars, food, effects) or EffectsFirst (name, effects, food, bars – reads better when "
                + "the panel sits at the bottom of the screen).",
                    new AcceptableValueList<string>("BarsFirst", "EffectsFirst")));
            leaderFirst = Config.Bind("05 - Panel", "LeaderFirst", true,
                D("The group leader is always shown first in panel and menu."));
            autoFit = Config.Bind("05 - Panel", "AutoFit", true,
                D("The panel never covers Valheim's own UI (inventory, crafting, chest, group menu, hotbar, minimap, health and food). "
                + "If the group does not fit, the cards move closer together, then get more columns (below each other) or rows (side by side), then get smaller. "
                + "Only if it still does not fit, the cards show just the bars while you play."));
            // Clamped to 0.5..2. Since 1 is the size on a 1080-pixel-high screen, the default 0.75
            // draws the panel at three quarters of that.
            panelScale = Config.Bind("05 - Panel", "PanelScale", 0.75f,
                D("Size of the panel. 1 = matches your screen height (based on 1080p), 1.2 = 20% bigger, 0.8 = 20% smaller.",
                    new AcceptableValueRange<float>(0.5f, 2f)));
            // The range reaches 3 rather than stopping at 1: 1 matches the vanilla slots and
            // higher values make the background more opaque.
            windowOpacity = Config.Bind("05 - Panel", "WindowOpacity", 1f,
                D("Background of panel and menu outside the inventory look. 1 = like the vanilla slots (hotbar, food), 0 = invisible (the golden frame stays), "
                + "3 = almost opaque.",
                    new AcceptableValueRange<float>(0f, 3f)));
            cardPadding = Config.Bind("05 - Panel", "CardPadding", 14f,
                D("Extra space inside each member card on all sides, in pixels (on top of the normal margin).",
                    new AcceptableValueRange<float>(0f, 40f)));
            barSidePadding = Config.Bind("05 - Panel", "BarSidePadding", 4f,
                D("Space left and right of the bars inside each member card, in pixels.",
                    new AcceptableValueRange<float>(0f, 20f)));
            effectsBottomGap = Config.Bind("05 - Panel", "EffectsBottomGap", 4f,
                D("Extra space below the last row of effect icons, in pixels.",
                    new AcceptableValueRange<float>(0f, 20f)));
            // A new file defaults to Fade, but any existing file stamped below 19 is set to Off by
            // the migration below.
            autoShow = Config.Bind("06 - PopUps", "AutoShow", "Fade",
                D("While you play (inventory closed): Off = the panel always looks the same. PopUp = cards show more for a moment when something "
                + "happens (see the PopUp… settings). Fade = cards fade out while everything is calm (FadeOpacity) and pop up when something happens. "
                + "Hide = cards disappear while everything is calm and pop up when something happens. In the inventory cards never fade.",
                    new AcceptableValueList<string>("Off", "PopUp", "Fade", "Hide")));
            fadeOpacity = Config.Bind("06 - PopUps", "FadeOpacity", 0.35f,
                D("With AutoShow = Fade: how visible calm cards stay. 0 = invisible, 1 = no fading.",
                    new AcceptableValueRange<float>(0f, 1f)));
            // Range 1..60 seconds. The timer counts from the last triggering event, so repeated
            // hits keep a card up.
            popUpSeconds = Config.Bind("06 - PopUps", "PopUpSeconds", 6f,
                D("With AutoShow: how many seconds a card stays popped up after the last thing happened.",
                    new AcceptableValueRange<float>(1f, 60f)));
            // All six PopUp… lists share the same five values, and Off is the first entry, so an
            // unlisted value in the file turns that pop-up off.
            popUpCombat = Config.Bind("06 - PopUps", "PopUpCombat", "Full",
                D("With AutoShow: what a card shows when that member is in combat (hits or gets hit). Off = no pop-up, Bars = just appear, "
                + "Food / Effects = also show food / effects, Full = everything.",
                    new AcceptableValueList<string>("Off", "Bars", "Food", "Effects", "Full")));
            popUpLowHealth = Config.Bind("06 - PopUps", "PopUpLowHealth", "Full",
                D("With AutoShow: what a card shows at low health (LowHealthWarning).",
                    new AcceptableValueList<string>("Off", "Bars", "Food", "Effects", "Full")));
            popUpDeath = Config.Bind("06 - PopUps", "PopUpDeath", "Full",
                D("With AutoShow: what a card shows when that member is dead.",
                    new AcceptableValueList<string>("Off", "Bars", "Food", "Effects", "Full")));
            popUpFood = Config.Bind("06 - PopUps", "PopUpFood", "Food",
                D("With AutoShow: what a card shows when a food is about to run out (PopUpFoodSeconds).",
                    new AcceptableValueList<string>("Off", "Bars", "Food", "Effects", "Full")));
            // Range 10..600 seconds. The default 60 means a food triggers its pop-up during its
            // last minute.
            popUpFoodSeconds = Config.Bind("06 - PopUps", "PopUpFoodSeconds", 60f,
                D("With AutoShow: a food counts as running out below this many seconds.",
                    new AcceptableValueRange<float>(10f, 600f)));
            popUpBadEffect = Config.Bind("06 - PopUps", "PopUpBadEffect", "Effects",
                D("With AutoShow: what a card shows while that member has a bad effect (Poisoned, Burning, Frost …).",
                    new AcceptableValueList<string>("Off", "Bars", "Food", "Effects", "Full")));
            popUpFarAway = Config.Bind("06 - PopUps", "PopUpFarAway", "Off",
                D("With AutoShow: what a card shows while that member is far away (PopUpFarMeters).",
                    new AcceptableValueList<string>("Off", "Bars", "Food", "Effects", "Full")));
            // Range 20..2000 metres. It is only consulted while PopUpFarAway is not Off.
            popUpFarMeters = Config.Bind("06 - PopUps", "PopUpFarMeters", 150f,
                D("With AutoShow: a member counts as far away beyond this many meters.",
                    new AcceptableValueRange<float>(20f, 2000f)));

            showHealth = Config.Bind("07 - Content", "ShowHealth", true, D("Health bar."));
            showStamina = Config.Bind("07 - Content", "ShowStamina", true, D("Stamina bar."));
            showEitr = Config.Bind("07 - Content", "ShowEitr", true, D("Eitr bar (only if the player has eitr)."));
            showAdrenaline = Config.Bind("07 - Content", "ShowAdrenaline", true, D("Adrenaline bar (only with a trinket)."));
            showBarNumbers = Config.Bind("07 - Content", "ShowBarNumbers", true, D("Numbers inside the bars (e.g. 125 / 125)."));
            // A share of maximum health in 0..1. With 0.25 and a maximum of 120, the card warns
            // once health drops below 30. NotifyLowHealth uses the same threshold.
            lowHealthWarning = Config.Bind("07 - Content", "LowHealthWarning", 0.25f,
                D("Below this share of health a card warns: red name, pulsing health bar and a pulsing red frame around the card. 0 = off.",
                    new AcceptableValueRange<float>(0f, 1f)));
            showCrown = Config.Bind("07 - Content", "ShowCrown", true, D("Crown next to the group leader."));
            distanceStyleSetting = Config.Bind("07 - Content", "DistanceStyle", "ArrowAndCompass",
                D("Distance next to the name: ArrowAndCompass (arrow + 5m S), Arrow (arrow + 5m), Compass (5m S) or Off. "
                + "The arrow points to the player relative to your camera; the letter is the compass direction.",
                    new AcceptableValueList<string>("ArrowAndCompass", "Arrow", "Compass", "Off")));
            showState = Config.Bind("07 - Content", "ShowState", true,
                D("Small state text next to the name, only states that last a while: sleeping, in bed, in combat (also blocking), at the helm, riding, swimming, "
                + "at a crafting station (its name), building, planting, fishing, mining, chopping wood, AFK, sitting and emotes (dancing, waving, …)."));
            combatStateSeconds = Config.Bind("07 - Content", "CombatStateSeconds", 8f,
                D("'In combat' stays this many seconds after your last attack or the last damage you took. 0 = never show 'in combat'.",
                    new AcceptableValueRange<float>(0f, 120f)));
            // Minutes, unlike CombatStateSeconds: the default 3 means 180 seconds without moving.
            afkMinutes = Config.Bind("07 - Content", "AfkMinutes", 3f,
                D("'AFK' after this many minutes without moving (inventory closed). 0 = never show 'AFK'.",
                    new AcceptableValueRange<float>(0f, 120f)));
            showFood = Config.Bind("07 - Content", "ShowFood", true, D("Active food."));
            showFoodIcons = Config.Bind("07 - Content", "ShowFoodIcons", true, D("Icons for food."));
            showFoodTime = Config.Bind("07 - Content", "ShowFoodTime", true, D("Remaining time for food."));
            showGuardianPower = Config.Bind("07 - Content", "ShowGuardianPower", true, D("Guardian power with cooldown."));

            showEffects = Config.Bind("07 - Content", "ShowEffects", true, D("Status effects (buffs and debuffs)."));
            showEffectNames = Config.Bind("07 - Content", "ShowEffectNames", true, D("Names above the effect icons."));
            showEffectTimes = Config.Bind("07 - Content", "ShowEffectTimes", true, D("Remaining time below the effect icons."));
            showEffectsWithoutIcon = Config.Bind("07 - Content", "ShowEffectsWithoutIcon", true,
                D("Show effects without a known icon as a text line."));
            // Stored as one ;-separated string. ShowAllEffectsAgain, bound next, is the switch
            // that empties it, and its handler is attached only after all binds.
            hiddenEffects = Config.Bind("07 - Content", "HiddenEffects", "",
                D("Effects that never show in the panel, separated by ; – easiest: open the inventory and right-click an effect in the panel. "
                + "Delete an entry here to show that effect again."));
            // A one-shot switch: ResetHiddenEffects sets it back to false as soon as it is seen
            // on, both at startup and when it changes later.
            showAllEffectsAgain = Config.Bind("07 - Content", "ShowAllEffectsAgain", false,
                D("Switch on once: all hidden effects show again (empties HiddenEffects) and the switch turns itself off."));
            highlightDebuffs = Config.Bind("07 - Content", "HighlightDebuffs", true,
                D("Red frame around debuffs (burning, poison, wet, …)."));
            effectAlignment = Config.Bind("07 - Content", "EffectAlignment", "Left",
                D("Effect icons start on the Left or on the Right (like the vanilla status effects in the top right corner).",
                    new AcceptableValueList<string>("Left", "Right")));
            effectsPerRow = Config.Bind("07 - Content", "EffectsPerRow", 3,
                D("Effects per row.", new AcceptableValueRange<int>(1, 8)));
            // With the defaults of 3 per row and 4 rows, a 13th effect switches the grid to the
            // compact form. 0 disables the switch entirely.
            maxEffectRows = Config.Bind("07 - Content", "MaxEffectRows", 4,
                D("With more effects than EffectsPerRow × MaxEffectRows the grid gets compact: no names, "
                + "6 icons per row. 0 = never.", new AcceptableValueRange<int>(0, 20)));
            effectNameLines = Config.Bind("07 - Content", "EffectNameLines", 3,
                D("Maximum lines for effect names.", new AcceptableValueRange<int>(1, 3)));
            showTooltips = Config.Bind("07 - Content", "ShowTooltips", true,
                D("Tooltips with the full Valheim description and values when hovering over effects and food in the panel (while the inventory is open)."));
            tooltipScale = Config.Bind("07 - Content", "TooltipScale", 1.25f,
                D("Size of the tooltips and their text, on top of PanelScale. 1 = normal size.", new AcceptableValueRange<float>(0.8f, 2f)));
            // NoOwnCard is both the default and the list's first entry. The migration maps the
            // value NoGroup from older files onto it.
            vanillaHudTooltips = Config.Bind("07 - Content", "VanillaHudTooltips", "NoOwnCard",
                D("The same tooltips for your own food (bottom left), guardian power and status effects (top right) in the vanilla HUD – "
                + "hover them while the inventory is open. NoOwnCard = whenever your own card does not show that part (no group, ShowSelf off, "
                + "card hidden with ×, or a –/=/+ step without food or without effects), Always = always, Off = never.",
                    new AcceptableValueList<string>("NoOwnCard", "Always", "Off")));
            colorTooltipValues = Config.Bind("07 - Content", "ColorTooltipValues", true,
                D("Color the values in effect and food tooltips: buffs = BuffValueColor, debuffs = DebuffValueColor, times = NeutralValueColor."));

            menuLayout = Config.Bind("08 - Menu", "MenuLayout", "Horizontal",
                D("Group menu: Vertical (members above players online) or Horizontal (side by side). "
                + "Also switched with the small layout button in the menu.",
                    new AcceptableValueList<string>("Vertical", "Horizontal")));
            // The default 0.79 is close to, but not equal to, the panel's 0.75. Setting both to
            // the same value gives panel and menu the same size.
            menuScale = Config.Bind("08 - Menu", "MenuScale", 0.79f,
                D("Size of the group menu. Same value as PanelScale = same size as the panel.",
                    new AcceptableValueRange<float>(0.5f, 2f)));
            // Range 0..40 pixels, the same limit as CardPadding.
            menuSidePadding = Config.Bind("08 - Menu", "MenuSidePadding", 34f,
                D("Extra space left and right inside the group menu, in pixels (on top of the normal margin). The title row keeps its own margin. "
                + "Long texts get a smaller font automatically.",
                    new AcceptableValueRange<float>(0f, 40f)));
            menuTopPadding = Config.Bind("08 - Menu", "MenuTopPadding", 6f,
                D("Extra space above the title of the group menu, in pixels.", new AcceptableValueRange<float>(0f, 20f)));
            menuSlideIn = Config.Bind("08 - Menu", "MenuSlideIn", 0.25f,
                D("When the inventory opens, the group menu flies in from the nearest screen edge in sync with the vanilla inventory (and out again, a bit faster, when it closes – pressing Tab mid-flight turns it around right there). "
                + "Duration in seconds, 0 = off. With MenuFollowInventory the vanilla speed is used instead.",
                    new AcceptableValueRange<float>(0f, 1f)));
            // When on, this takes over the timing from MenuSlideIn, so MenuSlideIn only matters
            // while this is off.
            menuFollowInventory = Config.Bind("08 - Menu", "MenuFollowInventory", true,
                D("The group menu flies in and out exactly as fast as the vanilla inventory: it follows the movement of the character overview window (top, with PvP, Trophies, Skills). "
                + "Off = own timing from MenuSlideIn."));
            inviteFrameThickness = Config.Bind("08 - Menu", "InviteFrameThickness", 3,
                D("While an invitation is waiting, a blinking yellow frame around the group menu shows where to accept or decline. "
                + "Thickness in pixels, 0 = no frame.", new AcceptableValueRange<int>(0, 8)));

            matchInventoryLook = Config.Bind("09 - Windows", "MatchInventoryLook", true,
                D("While the inventory is open, panel and menu use the background of the inventory window. Closed inventory = normal look (WindowOpacity)."));
            inventoryFrame = Config.Bind("09 - Windows", "InventoryFrame", "Vanilla",
                D("With MatchInventoryLook: Vanilla (background and frame 1:1 like the inventory window chosen by InventoryLookSource) or Smooth (only the wood with a simple rounded frame).",
                    new AcceptableValueList<string>("Vanilla", "Smooth")));
            showSeparators = Config.Bind("09 - Windows", "ShowSeparators", "OutsideInventory",
                D("Thin golden lines between the sections of panel and menu: Always, OutsideInventory (only while playing), InsideInventory or Never.",
                    new AcceptableValueList<string>("Always", "OutsideInventory", "InsideInventory", "Never")));
            // Locked by default. The controller move mode described here leaves this value
            // unchanged.
            lockWindows = Config.Bind("09 - Windows", "LockWindows", true,
                D("Lock panel, menu and messages against moving and resizing with the mouse. Locked by default – click the lock button in the group menu to unlock. "
                + "With the controller, select the lock and press A: move mode (left stick moves, right stick resizes, LB/RB picks the window); the lock state stays as it was."));
            showResizeGrip = Config.Bind("09 - Windows", "ShowResizeGrip", true,
                D("Resize grip in the bottom right corner of panel and menu (inventory open). "
                + "Drag = zoom (stops before the window leaves the screen), Shift + drag = width and height (the content rearranges, a scroll bar appears if needed), "
                + "double-click = default size and place (Shift + double-click: only the size)."));
            snapToVanilla = Config.Bind("09 - Windows", "SnapToVanilla", true,
                D("While you drag a GroupHUD window it also snaps to Valheim's own windows: inventory, crafting, character overview and an open chest."));
            avoidVanillaHud = Config.Bind("09 - Windows", "AvoidVanillaHud", true,
                D("GroupHUD windows never cover Valheim's health, food and guardian power in the bottom left – a window that would overlap moves up (or to the right) on its own."));
            // ChestOnTop is the default and the list's first entry. An old AvoidContainer of false
            // is turned into Off by the migration.
            chestOverlap = Config.Bind("09 - Windows", "ChestOverlap", "ChestOnTop",
                D("What happens when an open chest (or another container) and a GroupHUD window overlap. "
                + "ChestOnTop = the chest lies on top, GroupHUD stays where it is (while you control GroupHUD with the controller, GroupHUD comes to the front); "
                + "MoveAside = panel and menu move next to the chest while it is open; "
                + "Off = GroupHUD lies on top.",
                    new AcceptableValueList<string>("ChestOnTop", "MoveAside", "Off")));

            noticeStyle = Config.Bind("10 - Messages", "NoticeStyle", "GroupHUD",
                D("Look of group messages (joined, left, new leader …): GroupHUD (golden box like the warnings) or Vanilla (Valheim message in the middle / top left).",
                    new AcceptableValueList<string>("GroupHUD", "Vanilla")));
            noticeSeconds = Config.Bind("10 - Messages", "NoticeSeconds", 10f,
                D("How long group messages stay on screen (NoticeStyle = GroupHUD), in seconds.",
                    new AcceptableValueRange<float>(1f, 120f)));
            inviteNotice = Config.Bind("10 - Messages", "InviteNotice", true,
                D("Golden notice at the top while an invitation is open: who invites you and the keys – press InviteKey (E, controller: A) to accept, hold it to decline. "
                + "Stays until you answer or the invitation expires (60 s). Off = only in the group menu."));
            notifyDeath = Config.Bind("10 - Messages", "NotifyDeath", true, D("Message when a group member dies."));
            notifyLowHealth = Config.Bind("10 - Messages", "NotifyLowHealth", true,
                D("Message when a group member drops below LowHealthWarning."));
            alertsInChat = Config.Bind("10 - Messages", "AlertsInChat", false,
                D("Also write group messages and warnings to the chat (this opens the chat window briefly)."));
            // KeyboardShortcut takes the main key first and the modifiers after it, so this
            // default is Mouse2 with LeftAlt held.
            pingKey = Config.Bind("11 - Ping", "PingKey", new KeyboardShortcut(KeyCode.Mouse2, KeyCode.LeftAlt),
                D("Ping what your crosshair points at – your group sees a marker with name and distance (creatures are followed). "
                + "Default: Alt + middle mouse button; while Alt is held the middle mouse button does not trigger the secondary attack. "
                + "Press again on the same target to remove your ping. Empty = off."));
            pingKeyAlternative = Config.Bind("11 - Ping", "PingKeyAlternative", KeyboardShortcut.Empty,
                D("Optional second key for the ping, e.g. a side mouse button (Mouse3 / Mouse4). Empty = off."));
            // LB+R3 is the default and the fallback for unlisted values. The migration also moves
            // an Off value from files below stamp 27 back to it.
            controllerPing = Config.Bind("11 - Ping", "ControllerPing", "LB+R3",
                D("Controller ping: hold LB and press the second button (R3 = click the right stick). While LB is held, R3 neither draws or sheathes your weapon nor opens the quick wheel. Off = no ping with the controller.",
                    new AcceptableValueList<string>("LB+R3", "LB+DPadUp", "Off")));
            pingSeconds = Config.Bind("11 - Ping", "PingSeconds", 8f,
                D("How long a ping stays visible (seconds). A ping on a creature follows it until it dies or the time runs out.",
                    new AcceptableValueRange<float>(2f, 60f)));
            // Range 20..500 metres, limiting how far the crosshair target may be for a ping.
            pingRange = Config.Bind("11 - Ping", "PingRange", 200f,
                D("How far you can ping (meters).", new AcceptableValueRange<float>(20f, 500f)));
            pingSound = Config.Bind("11 - Ping", "PingSound", true,
                D("Short sound when someone in your group pings."));

            groupGraves = Config.Bind("12 - Map", "GroupGraves", true,
                D("Mark the graves of group members on your map and minimap – the marker goes away when the grave is emptied."));
            showPanelOnMap = Config.Bind("12 - Map", "ShowPanelOnMap", false,
                D("Show the panel while the large map is open. Off = the map stays free (group members are shown on the map anyway)."));
            mapCloseButton = Config.Bind("12 - Map", "MapCloseButton", true,
                D("Small X button in the top right corner of the large map to close it with the mouse."));
            clickNameForMap = Config.Bind("12 - Map", "ClickNameForMap", true,
                D("Click a member's name (inventory open) to show their position on the map."));

            colorNamesAboveHeads = Config.Bind("13 - Names", "ColorNamesAboveHeads", true,
                D("Color the names of group members above their heads (NameAboveHeadColor / NameAboveHeadColorPerPlayer)."));
            // GroupGreen is also the colour the migration writes for old files whose name colour
            // matches Gold or GroupOrange, or is nearly transparent.
            nameAboveHeadColor = Config.Bind("13 - Names", "NameAboveHeadColor", GroupGreen,
                D("Color of group member names above their heads (default: green like friendly health bars). In combat they turn amber, with low health red, when dead grey."));
            // One comma-separated text of Name=#RRGGBB pairs. This differs from the State lists
            // below, which use ; as the separator.
            nameAboveHeadColorPerPlayer = Config.Bind("13 - Names", "NameAboveHeadColorPerPlayer", "",
                D("Own color per player, overrides NameAboveHeadColor. Format: Name=#RRGGBB, separated by commas. Example: Alva=#55AAFF, Bjorn=#FF8800"));

            // The three-component Color constructor is used here and for the other colours in this
            // section, so each default has alpha 1.
            groupColor = Config.Bind("14 - Colors", "GroupColor", new Color(0.78f, 0.49f, 1f),
                D("The group color: group chat messages (/p <message>) in the chat and on the sender's card, pings (marker, text, arrow and map pin), the frame around the card of someone who pings, and the graves of group members on the map."));
            distanceColor = Config.Bind("14 - Colors", "DistanceColor", new Color(0.96f, 0.91f, 0.78f),
                D("Color of the distance, direction and arrow next to a member's name."));
            buffValueColor = Config.Bind("14 - Colors", "BuffValueColor", new Color(0.49f, 0.86f, 0.42f),
                D("Color of values of positive effects in tooltips."));
            debuffValueColor = Config.Bind("14 - Colors", "DebuffValueColor", new Color(1f, 0.5f, 0.5f),
                D("Color of values of negative effects in tooltips."));
            neutralValueColor = Config.Bind("14 - Colors", "NeutralValueColor", new Color(0.56f, 0.78f, 1f),
                D("Color of neutral values in tooltips (remaining time, duration)."));

            // Range 0.2..5 seconds between updates; the default 0.5 gives two updates per second.
            sendInterval = Config.Bind("15 - Advanced", "SendInterval", 0.5f,
                D("Seconds between updates sent to your group.", new AcceptableValueRange<float>(0.2f, 5f)));
            fontName = Config.Bind("15 - Advanced", "FontName", "AveriaSerifLibre-Bold",
                D("Font name. If the font is not found, all available fonts are listed in the log."));
            effectNameMinFontSize = Config.Bind("15 - Advanced", "EffectNameMinFontSize", 7,
                D("Smallest font size for long effect names. Long names are shrunk first and only shortened with … if this is not enough.",
                    new AcceptableValueRange<int>(6, 20)));
            // Comma-separated, unlike HiddenEffects, which uses ;.
            debuffNames = Config.Bind("15 - Advanced", "DebuffNames", "Wet,Smoked,Cold,Freezing,Encumbered,Tared,Slimed",
                D("Additional debuffs by internal effect name (comma separated). Burning, poison, frost, puke and harpooned are detected automatically. Use LogEffectNames to find internal names."));
            logEffectNames = Config.Bind("15 - Advanced", "LogEffectNames", false,
                D("Write the internal names of your active effects to the log once (helps with DebuffNames)."));
            inventoryLookSource = Config.Bind("15 - Advanced", "InventoryLookSource", "auto",
                D("Which inventory window panel and menu copy: auto (the character overview at the top) or a part of the window path as written in the log (lines with 'Inventory look')."));
            blockClicksBehind = Config.Bind("15 - Advanced", "BlockClicksBehind", true,
                D("Clicks on panel and menu do not reach inventory buttons that lie underneath."));
            // A one-shot switch like ShowAllEffectsAgain: the setting describes itself as
            // switching back off after use.
            resetWindows = Config.Bind("15 - Advanced", "ResetWindows", false,
                D("Set to true to put panel, menu and messages back to their default position and size and to join separated member cards again (switches itself off again)."));

            // The State section holds values the plugin writes itself, bound with DHidden instead
            // of D. Positions have no range limit, and -1 marks the default position.
            panelX = Config.Bind("State", "PanelX", -1f, DHidden("Panel position X in screen pixels. Set by dragging the panel. -1 = default position."));
            panelY = Config.Bind("State", "PanelY", -1f, DHidden("Panel position Y in screen pixels. -1 = default position."));
            menuX = Config.Bind("State", "MenuX", -1f, DHidden("Group menu position X in screen pixels. Set by dragging the menu. -1 = default position."));
            menuY = Config.Bind("State", "MenuY", -1f, DHidden("Group menu position Y in screen pixels. -1 = default position."));
            panelLinked = Config.Bind("State", "PanelLinked", true,
                DHidden("Member cards joined into one panel (chain button)."));
            // Each separated card is stored as Name=x,y, with entries joined by ;.
            cardPositions = Config.Bind("State", "CardPositions", "",
                DHidden("Positions of the separated member cards: Name=x,y;…"));
            // The default card width is 288 pixels, and 0 also means the default width.
            cardWidth = Config.Bind("State", "CardWidth", 288f,
                DHidden("Width of a member card, set with the resize grip. 0 = default."));
            // 0 lets the joined panel grow to fit its content. A smaller set height makes a scroll
            // bar appear.
            panelHeight = Config.Bind("State", "PanelHeight", 0f,
                DHidden("Height of the joined panel (cards below each other), set with the resize grip. 0 = as high as the content; smaller = scroll bar."));
            panelHeightHorizontal = Config.Bind("State", "PanelHeightHorizontal", 0f,
                DHidden("Height of the joined panel with the cards side by side. 0 = as high as the content; smaller = scroll bar."));
            // The vertical menu defaults to 368 pixels wide and the horizontal one to 476. Each
            // layout keeps its own width and height.
            menuWidthVertical = Config.Bind("State", "MenuWidthVertical", 368f,
                DHidden("Width of the vertical group menu, set with the resize grip. 0 = automatic."));
            menuHeightVertical = Config.Bind("State", "MenuHeightVertical", 0f,
                DHidden("Height of the vertical group menu. 0 = as high as the content; smaller = scroll bar."));
            menuWidthHorizontal = Config.Bind("State", "MenuWidthHorizontal", 476f,
                DHidden("Width of the horizontal group menu. 0 = automatic."));
            menuHeightHorizontal = Config.Bind("State", "MenuHeightHorizontal", 0f,
                DHidden("Height of the horizontal group menu. 0 = as high as the content."));
            // The four card lists (hidden, collapsed, food, effects) share one format: player
            // names separated by ;.
            hiddenCards = Config.Bind("State", "HiddenCards", "",
                DHidden("Member cards closed with X (shown again with the HUD button in the group menu), separated by ;"));
            collapsedCards = Config.Bind("State", "CollapsedCards", "",
                DHidden("Separated member cards showing only the bars, separated by ;"));
            foodCards = Config.Bind("State", "FoodCards", "",
                DHidden("Separated member cards showing bars and food, separated by ;"));
            effectCards = Config.Bind("State", "EffectCards", "",
                DHidden("Separated member cards showing bars and effects, separated by ;"));
            // The default 3 shows bars and effects. The migration computes this same numbering
            // from the old compact settings.
            panelView = Config.Bind("State", "PanelView", 3,
                DHidden("What the panel shows (inventory and playing): 0 = everything, 1 = bars and food, 2 = only bars, 3 = bars and effects. Set with the –/=/+ button or PanelViewKey."));
            menuCollapsed = Config.Bind("State", "MenuCollapsed", false,
                DHidden("Collapsed group menu. Switched with the –/+ button in the menu."));
            // Shares of the screen rather than pixels, so the message position follows resolution
            // changes. On a 1920-wide screen, 0.4938 puts the centre at about 948 pixels.
            alertPositionX = Config.Bind("State", "AlertPositionX", 0.4938f,
                DHidden("Center of warnings and group messages, share of the screen width. Set by dragging a message."));
            alertPositionY = Config.Bind("State", "AlertPositionY", 0.7523f,
                DHidden("Top of warnings and group messages, share of the screen height. Set by dragging a message."));

            // Not range-limited and 0 by default, so an existing file without this key reads 0,
            // which passes the < 28 check below.
            configVersion = Config.Bind("State", "ConfigVersion", 0,
                DHidden("Used internally. Please do not change."));

            // Handles the switch being turned on while the game runs. SettingChanged fires when
            // Value changes after this subscription.
            showAllEffectsAgain.SettingChanged += (_, _) => ResetHiddenEffects();
            // Handles the switch already saved as true in the file. Bind loaded that value before
            // the handler existed, so no SettingChanged reached it.
            ResetHiddenEffects();

            // The migration runs only for an existing file stamped below 28. Because the stamp is
            // set to 28 right after this block, a later start skips it.
            if (!firstStart && configVersion.Value < 28) {
                // Stays 0 when the old stamp is missing or unreadable, because TryParse writes 0
                // on failure. With 0, every version gate below applies.
                int oldVersion = 0;
                // The old stamp is read from the former section "5 - Advanced", not from State.
                if (previous.TryGetValue("5 - Advanced|ConfigVersion", out var oldVersionText))
                    int.TryParse(oldVersionText, NumberStyles.Integer, CultureInfo.InvariantCulture, out oldVersion);
                // Returns the old text for a key, trimmed, or null when the key is absent. The
                // comparisons below are exact and case-sensitive, so only the literal "true",
                // "false" or "0" match.
                Func<string, string> oldValue = key => previous.TryGetValue(key, out var v) ? v.Trim() : null;

                // Pairs each old "Section|Key" with the entry that now holds that value. Typing
                // the entry as ConfigEntryBase lets bool, int, float, string, Color and
                // KeyboardShortcut entries share one list and be set from text. Old and new key
                // names differ for some pairs: "4 - Panel|CalmSeconds" fills PopUpSeconds, "4 -
                // Panel|PanelOpacity" fills WindowOpacity and "3 - Layout|PlayView" fills
                // PanelView.
                var moves = new List<(string OldKey, ConfigEntryBase Entry)> {
                    ("1 - General|Enabled", modEnabled),
                    ("1 - General|Language", language),
                    ("1 - General|ShowPanel", showPanel),
                    ("1 - General|ShowMenu", showMenu),
                    ("1 - General|ShowSelf", showSelf),
                    ("1 - General|FollowVanillaHud", followVanillaHud),
                    ("2 - Hotkeys|TogglePanelKey", togglePanelKey),
                    ("2 - Hotkeys|CompactKey", panelViewKey),
                    ("2 - Hotkeys|InviteLookKey", inviteKey),
                    ("2 - Hotkeys|GamepadSupport", controllerSupport),
                    ("2 - Hotkeys|GamepadMenuToggle", controllerMenuAccess),
                    ("2 - Hotkeys|QuickStackOnlyInInventory", quickStackOnlyInInventory),
                    ("9 - Advanced|LogGamepadButtons", logControllerButtons),
                    ("3 - Group (server)|MaxGroupSize", maxGroupSize),
                    ("3 - Group (server)|NoFriendlyFire", noFriendlyFire),
                    ("3 - Group (server)|ShowOnMap", showOnMap),
                    ("4 - Panel|PanelLayout", panelLayout),
                    ("7 - Windows & look|ShowLayoutButton", showLayoutButton),
                    ("4 - Panel|SectionOrder", sectionOrder),
                    ("4 - Panel|LeaderFirst", leaderFirst),
                    ("4 - Panel|AutoFit", autoFit),
                    ("4 - Panel|PanelScale", panelScale),
                    ("4 - Panel|PanelOpacity", windowOpacity),
                    ("4 - Panel|CardPadding", cardPadding),
                    ("4 - Panel|BarSidePadding", barSidePadding),
                    ("4 - Panel|EffectsBottomGap", effectsBottomGap),
                    ("4 - Panel|AutoShow", autoShow),
                    ("4 - Panel|FadeOpacity", fadeOpacity),
                    ("4 - Panel|CalmSeconds", popUpSeconds),
                    ("4 - Panel|PopUpCombat", popUpCombat),
                    ("4 - Panel|PopUpLowHealth", popUpLowHealth),
                    ("4 - Panel|PopUpDeath", popUpDeath),
                    ("4 - Panel|PopUpFood", popUpFood),
                    ("4 - Panel|PopUpFoodSeconds", popUpFoodSeconds),
                    ("4 - Panel|PopUpBadEffect", popUpBadEffect),
                    ("4 - Panel|PopUpFarAway", popUpFarAway),
                    ("4 - Panel|PopUpFarMeters", popUpFarMeters),
                    ("5 - Panel content|ShowHealth", showHealth),
                    ("5 - Panel content|ShowStamina", showStamina),
                    ("5 - Panel content|ShowEitr", showEitr),
                    ("5 - Panel content|ShowAdrenaline", showAdrenaline),
                    ("5 - Panel content|ShowBarNumbers", showBarNumbers),
                    ("5 - Panel content|LowHealthWarning", lowHealthWarning),
                    ("5 - Panel content|ShowCrown", showCrown),
                    ("5 - Panel content|DistanceStyle", distanceStyleSetting),
                    ("5 - Panel content|ShowState", showState),
                    ("5 - Panel content|CombatStateSeconds", combatStateSeconds),
                    ("5 - Panel content|AfkMinutes", afkMinutes),
                    ("5 - Panel content|ShowFood", showFood),
                    ("5 - Panel content|ShowFoodIcons", showFoodIcons),
                    ("5 - Panel content|ShowFoodTime", showFoodTime),
                    ("5 - Panel content|ShowGuardianPower", showGuardianPower),
                    ("5 - Panel content|ShowEffects", showEffects),
                    ("5 - Panel content|ShowEffectNames", showEffectNames),
                    ("5 - Panel content|ShowEffectTimes", showEffectTimes),
                    ("5 - Panel content|ShowEffectsWithoutIcon", showEffectsWithoutIcon),
                    ("5 - Panel content|HiddenEffects", hiddenEffects),
                    ("5 - Panel content|ShowAllEffectsAgain", showAllEffectsAgain),
                    ("5 - Panel content|HighlightDebuffs", highlightDebuffs),
                    ("5 - Panel content|EffectAlignment", effectAlignment),
                    ("5 - Panel content|EffectsPerRow", effectsPerRow),
                    ("5 - Panel content|MaxEffectRows", maxEffectRows),
                    ("5 - Panel content|EffectNameLines", effectNameLines),
                    ("5 - Panel content|ShowTooltips", showTooltips),
                    ("5 - Panel content|TooltipScale", tooltipScale),
                    ("5 - Panel content|VanillaHudTooltips", vanillaHudTooltips),
                    ("5 - Panel content|ColorTooltipValues", colorTooltipValues),
                    ("6 - Group menu|MenuLayout", menuLayout),
                    ("6 - Group menu|MenuScale", menuScale),
                    ("6 - Group menu|MenuSidePadding", menuSidePadding),
                    ("6 - Group menu|MenuTopPadding", menuTopPadding),
                    ("6 - Group menu|MenuSlideIn", menuSlideIn),
                    ("6 - Group menu|MenuFollowInventory", menuFollowInventory),
                    ("6 - Group menu|InviteFrameThickness", inviteFrameThickness),
                    ("7 - Windows & look|MatchInventoryLook", matchInventoryLook),
                    ("7 - Windows & look|InventoryFrame", inventoryFrame),
                    ("7 - Windows & look|ShowSeparators", showSeparators),
                    ("7 - Windows & look|LockWindows", lockWindows),
                    ("7 - Windows & look|ShowResizeGrip", showResizeGrip),
                    ("7 - Windows & look|SnapToVanilla", snapToVanilla),
                    ("7 - Windows & look|AvoidVanillaHud", avoidVanillaHud),
                    ("7 - Windows & look|ChestOverlap", chestOverlap),
                    ("8 - Messages|NoticeStyle", noticeStyle),
                    ("8 - Messages|NoticeSeconds", noticeSeconds),
                    ("8 - Messages|InviteNotice", inviteNotice),
                    ("8 - Messages|NotifyDeath", notifyDeath),
                    ("8 - Messages|NotifyLowHealth", notifyLowHealth),
                    ("8 - Messages|AlertsInChat", alertsInChat),
                    ("2 - Hotkeys|PingKey", pingKey),
                    ("2 - Hotkeys|PingKeyAlternative", pingKeyAlternative),
                    ("2 - Hotkeys|PingGamepad", controllerPing),
                    ("8 - Messages|PingSeconds", pingSeconds),
                    ("8 - Messages|PingRange", pingRange),
                    ("8 - Messages|PingSound", pingSound),
                    ("8 - Messages|GroupGraves", groupGraves),
                    ("1 - General|ShowPanelOnMap", showPanelOnMap),
                    ("1 - General|MapCloseButton", mapCloseButton),
                    ("5 - Panel content|ClickNameForMap", clickNameForMap),
                    ("1 - General|ColorGroupNames", colorNamesAboveHeads),
                    ("1 - General|GroupNameColor", nameAboveHeadColor),
                    ("1 - General|MemberNameColors", nameAboveHeadColorPerPlayer),
                    ("8 - Messages|GroupChatColor", groupColor),
                    ("5 - Panel content|DistanceColor", distanceColor),
                    ("5 - Panel content|BuffValueColor", buffValueColor),
                    ("5 - Panel content|DebuffValueColor", debuffValueColor),
                    ("5 - Panel content|NeutralValueColor", neutralValueColor),
                    ("9 - Advanced|SendInterval", sendInterval),
                    ("9 - Advanced|Font", fontName),
                    ("9 - Advanced|EffectNameMinFontSize", effectNameMinFontSize),
                    ("9 - Advanced|DebuffNames", debuffNames),
                    ("9 - Advanced|LogEffectNames", logEffectNames),
                    ("9 - Advanced|InventoryLookSource", inventoryLookSource),
                    ("9 - Advanced|BlockClicksBehind", blockClicksBehind),
                    ("9 - Advanced|ResetWindows", resetWindows),
                    ("3 - Layout|PanelX", panelX),
                    ("3 - Layout|PanelY", panelY),
                    ("3 - Layout|MenuX", menuX),
                    ("3 - Layout|MenuY", menuY),
                    ("3 - Layout|PanelLinked", panelLinked),
                    ("3 - Layout|CardPositions", cardPositions),
                    ("3 - Layout|CardWidth", cardWidth),
                    ("3 - Layout|PanelHeight", panelHeight),
                    ("3 - Layout|PanelHeightHorizontal", panelHeightHorizontal),
                    ("3 - Layout|MenuWidthVertical", menuWidthVertical),
                    ("3 - Layout|MenuHeightVertical", menuHeightVertical),
                    ("3 - Layout|MenuWidthHorizontal", menuWidthHorizontal),
                    ("3 - Layout|MenuHeightHorizontal", menuHeightHorizontal),
                    ("3 - Layout|HiddenCards", hiddenCards),
                    ("3 - Layout|CollapsedCards", collapsedCards),
                    ("3 - Layout|FoodCards", foodCards),
                    ("3 - Layout|EffectCards", effectCards),
                    ("3 - Layout|PlayView", panelView),
                    ("3 - Layout|MenuCollapsed", menuCollapsed),
                    ("4 - Display|AlertPositionX", alertPositionX),
                    ("4 - Display|AlertPositionY", alertPositionY),
                };

                // Counts the values found in the snapshot, for the log line at the end of the
                // block.
                int takenOver = 0;
                foreach (var (oldKey, entry) in moves) {
                    // Old keys absent from the snapshot are skipped, so those entries keep
                    // whatever Bind read or defaulted.
                    if (!previous.TryGetValue(oldKey, out var text))
                        continue;
                    // An exception for one entry is logged and the loop moves on, so one
                    // unreadable value does not stop the others from being carried over.
                    try {
                        // SetSerializedValue converts the stored text with the entry's own type,
                        // reading it in the same text form the config file uses.
                        entry.SetSerializedValue(text);
                        takenOver++;
                    } catch (Exception ex) {
                        Logger.LogWarning("Could not take over " + oldKey + ": " + ex.Message);
                    }
                }

                // The adjustments below run after the moves so they see the values just carried
                // over. Each applies only when the old stamp is below its number. This one turns a
                // carried-over LT+RT back into LB/RB.
                if (oldVersion < 13 && controllerMenuAccess.Value == "LT+RT")
                    controllerMenuAccess.Value = "LB/RB";
                // Reads a key that no move maps. An old AvoidContainer of exactly "false" sets
                // ChestOverlap to Off; any other text, or no key, keeps the bound value.
                if (oldVersion < 14 && oldValue("7 - Windows & look|AvoidContainer") == "false")
                    chestOverlap.Value = "Off";
                // The value NoGroup, which is not in the list, is replaced with NoOwnCard.
                if (oldVersion < 15 && vanillaHudTooltips.Value == "NoGroup")
                    vanillaHudTooltips.Value = "NoOwnCard";
                // An old invite-notice duration of exactly "0" switches the notice off; any other
                // duration leaves InviteNotice as bound.
                if (oldVersion < 16 && oldValue("8 - Messages|InviteNoticeSeconds") == "0")
                    inviteNotice.Value = false;
                // Replaces name colours that should not stay. The comparison is taken against the
                // value already carried over into nameAboveHeadColor.
                if (oldVersion < 18) {
                    var current = nameAboveHeadColor.Value;
                    // Two colours count as the same when red, green and blue each differ by less
                    // than 0.01; alpha is not compared here. For example, (0.785, 0.49, 1) matches
                    // (0.78, 0.49, 1).
                    Func<Color, bool> sameColor = other =>
                        Mathf.Abs(current.r - other.r) < 0.01f
                        && Mathf.Abs(current.g - other.g) < 0.01f
                        && Mathf.Abs(current.b - other.b) < 0.01f;
                    // Any colour with alpha below 0.35 is also replaced, whatever its channels, so
                    // a name colour that is nearly invisible becomes GroupGreen.
                    if (sameColor(Gold) || sameColor(GroupOrange) || current.a < 0.35f)
                        nameAboveHeadColor.Value = GroupGreen;
                }
                // Every file stamped below 19 gets AutoShow Off, whatever it held, even though a
                // new file defaults to Fade.
                if (oldVersion < 19)
                    autoShow.Value = "Off";
                // Read before the gate, but only used inside the < 24 block.
                var oldViewKey = panelViewKey.Value.MainKey;
                if (oldVersion < 24) {
                    // F8 or F9 with no modifier is treated the same as no key. For example, F8
                    // alone becomes Insert, Ctrl+F8 stays, and an empty shortcut, whose MainKey is
                    // KeyCode.None, also becomes Insert.
                    bool oldDefaultKey = (oldViewKey == KeyCode.F8 || oldViewKey == KeyCode.F9)
                        && !panelViewKey.Value.Modifiers.Any();
                    if (oldViewKey == KeyCode.None || oldDefaultKey)
                        panelViewKey.Value = new KeyboardShortcut(KeyCode.Insert);
                }
                // Turns the old compact flags into a PanelView number. If AutoCompact is missing
                // or anything but "false", CompactOutsideInventory decides; otherwise CompactMode
                // does.
                if (oldVersion < 22) {
                    bool compactFood = oldValue("3 - Layout|CompactShowFood") == "true";
                    bool compactEffects = oldValue("3 - Layout|CompactShowEffects") == "true";
                    bool compact = oldValue("4 - Panel|AutoCompact") != "false"
                        ? oldValue("3 - Layout|CompactOutsideInventory") == "true"
                        : oldValue("3 - Layout|CompactMode") == "true";
                    // Compact with food gives 1 (food wins even when effects are also on), compact
                    // with only effects gives 3, compact with neither gives 2, and not compact
                    // gives 0. Example: AutoCompact absent, CompactOutsideInventory true and both
                    // show flags false gives compact = true and PanelView 2.
                    panelView.Value = compact ? (compactFood ? 1 : compactEffects ? 3 : 2) : 0;
                }
                // An Off controller ping from a file below stamp 27 is set back to LB+R3. Off
                // chosen in a file stamped 27 or later stays.
                if (oldVersion < 27 && controllerPing.Value == "Off")
                    controllerPing.Value = "LB+R3";
                // Called only on this migration path, after all values have been carried over and
                // adjusted.
                RemoveOrphanedEntries();
                Logger.LogInfo("Config: " + takenOver + " values taken over into the 1.0 sections.");
            }
            // Stamped on every start, first start included, so a fresh file never enters the
            // migration.
            configVersion.Value = 28;

            // The only write of the file in this startup, since autosave is off. It stores the
            // bound entries, the migrated values and the new stamp together.
            Config.Save();

            // The Harmony instance is keyed by the plugin GUID. Patching comes after the config is
            // fully set up, so the patches start with every setting bound and migrated.
            harmony = new Harmony(PluginGuid);
            // PatchAll applies every Harmony patch class declared in this assembly.
            harmony.PatchAll(Assembly.GetExecutingAssembly());
            LogControllerBlockState();
            CheckHotkeyConflicts();
            WriteTranslationTemplate();
            // Logged last, so it appears only when every earlier startup step returned without
            // throwing.
            Logger.LogInfo("GroupHUD loaded.");
        }

        // The ShowAllEffectsAgain switch: once on, every hidden effect shows again and the switch
        // turns itself off.
        private void ResetHiddenEffects() {
            // Returns at once while the switch is off, which is the normal case at startup.
            if (!showAllEffectsAgain.Value) return;
            // Cleared before ShowHiddenEffects runs. Setting Value raises SettingChanged, which
            // calls this method again, and that nested call sees false and returns at the check
            // above.
            showAllEffectsAgain.Value = false;
            // Emptying the hidden list itself is left to ShowHiddenEffects.
            ShowHiddenEffects();
        }
    }
}
