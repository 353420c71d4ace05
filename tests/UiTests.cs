using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Xunit;
using static HostRun;

// The panel, the cards and the group menu as a player sees them on `screen`: jobs 8–11, 18, 19, 23,
// 25 and 26. Clicks go where `screen` and the hover hints show the controls at 1920x1080.
public class UiTests
{
    internal static string Settings(string lines) { return lines + "\n[State]\nConfigVersion = 28\n"; }

    // The screens in the output (each ends with an empty line), as their indented lines.
    internal static List<string> Screens(string output)
    {
        var screens = new List<string>();
        string cur = "";
        foreach (string l in output.Replace("\r", "").Split('\n').SkipLast(1))
        {
            if (l.StartsWith("  ")) cur += l + "\n";
            else if (l.Length == 0) { screens.Add(cur); cur = ""; }
        }
        return screens;
    }

    // Top-left corner of the first drawn text equal to text.
    internal static (float X, float Y) At(string screen, string text)
    {
        Match m = Regex.Match(screen, @"^  \[(-?\d+),(-?\d+) \d+x\d+\] " + Regex.Escape(text) + "$", RegexOptions.Multiline);
        Assert.True(m.Success, "'" + text + "' not on screen:\n" + screen);
        return (float.Parse(m.Groups[1].Value), float.Parse(m.Groups[2].Value));
    }

    // A card's lines: from its name to the next card's × button or the menu's title.
    internal static string Card(string screen, string name)
    {
        int at = screen.IndexOf("] " + name + "\n");
        Assert.True(at >= 0, name + " not on screen:\n" + screen);
        Match end = new Regex(@"\] (×|Group)\n").Match(screen, at);
        return end.Success ? screen.Substring(at, end.Index - at) : screen.Substring(at);
    }

    internal static bool Shows(string screen, string text) { return screen.Contains("] " + text + "\n"); }

    internal static string Setting(HostRun h, string key)
    {
        return Regex.Match(File.ReadAllText(h.File(Cfg)), "\n" + key + " = ([^\n]*)").Groups[1].Value;
    }

    // Ann (the server; ShowSelf, everything shown, Bo's card hidden) invites Bo (AutoShow = Hide),
    // who accepts; Ann eats, rests and is hit. Run once for the tests that need a group.
    internal static readonly Lazy<(string Ann, string Bo)> Group = new Lazy<(string, string)>(() =>
    {
        // Bo's screens come before and after Ann's hit.
        string[] o = Play(
            ("Ann", "wait 2\n/group invite Bo\neat CookedMeat\neffect Rested 100\nwait 4\nscreen\ndamage 10\nwait 1\nscreen\nwait 2",
                Settings("[01 - General]\nShowSelf = true\n[State]\nPanelView = 0\nHiddenCards = Bo")),
            ("Bo", "wait 3\n/group accept\nwait 1.5\nscreen\nwait 2.5\nscreen\nwait 1.5", Settings("[06 - PopUps]\nAutoShow = Hide")));
        return (o[0], o[1]);
    });

    [Fact]
    public void Job8_OwnCardShowsNameBarsFoodAndEffectsAndFollowsDamage()
    {
        List<string> s = Screens(Group.Value.Ann);
        Assert.True(Shows(s[0], "Ann") && Shows(s[0], "Rested") && Shows(s[0], "20m") && Shows(s[0], "55 / 55"), s[0]);
        Assert.True(Shows(s[1], "45 / 55"), s[1]);
    }

    [Fact]
    public void Job9_ViewKeyAndTheCardButtons()
    {
        using var h = new HostRun();
        // The first card's header buttons from the right: × at 1511, level 1499, layout 1486.
        List<string> s = Screens(h.Run("/group demo 3\nwait 1\nkey Insert\nwait 0.2\nscreen\ninventory\nwait 1\n"
            + "click 1499 381\nwait 0.3\nclick 1511 381\nwait 0.3\nclick 1486 381\nwait 0.3\ninventory\nwait 3\nscreen"));
        Assert.True(Shows(s[0], "GroupHUD while playing: everything") && Shows(s[0], "19m"), s[0]);
        // Only bars, Astrid hidden, the other two side by side.
        Assert.False(Shows(s[1], "Astrid") || Shows(s[1], "Rested") || Shows(s[1], "19m"), s[1]);
        Assert.Equal(At(s[1], "Bjorn").Y, At(s[1], "Sigrid").Y);
        Assert.True(At(s[1], "Sigrid").X > At(s[1], "Bjorn").X + 150f, s[1]);
        Assert.Equal("Astrid", Setting(h, "HiddenCards"));
    }

    [Fact]
    public void Job10_MenuCollapsesUnlocksAndSwitchesLayoutByClick()
    {
        using var h = new HostRun();
        // Collapse at 1362,40, layout at 1308,40; collapsed, the menu is narrower: lock at 1183, collapse at 1207.
        string output = h.Run("inventory\nwait 1\nclick 1362 40\nwait 0.3\nscreen\nclick 1183 40\nwait 0.3\nclick 1207 40\nwait 0.3\nscreen\nclick 1308 40\nwait 0.3");
        List<string> s = Screens(output);
        Assert.True(Shows(s[0], "No group") && !Shows(s[0], "Players online"), s[0]);
        Assert.True(Shows(s[1], "Players online"), s[1]);
        Assert.Contains("] Windows unlocked – move, resize and separate the players' cards (chain button).", s[1]);
        Assert.Equal("false", Setting(h, "LockWindows"));
        Assert.Equal("Vertical", Setting(h, "MenuLayout"));
    }

    [Fact]
    public void Job11_WindowsMoveAndResizeOnlyUnlockedAndResetComesBack()
    {
        using var h = new HostRun();
        // Locked, the drag does nothing; unlocked (lock button 1338,40), the corner grip zooms the
        // menu and a drag moves it.
        List<string> s = Screens(h.Run("inventory\nwait 1\ndrag 1100 70 700 300\nwait 0.3\nscreen\nclick 1338 40\nwait 0.3\n"
            + "drag 1382 116 1482 176\nwait 0.3\ndrag 1100 70 700 300\nwait 0.3\nscreen"));
        Assert.Equal((1152f, 33f), At(s[0], "Group"));
        Assert.True(At(s[1], "Group").X < 900f && At(s[1], "Group").Y > 200f, s[1]);
        Assert.InRange(float.Parse(Setting(h, "MenuX"), CultureInfo.InvariantCulture), 600f, 620f);
        Assert.Equal("1", Setting(h, "MenuScale"));
        File.WriteAllText(h.File(Cfg), File.ReadAllText(h.File(Cfg)).Replace("ResetWindows = false", "ResetWindows = true"));
        Assert.Equal((1152f, 33f), At(Screens(h.Run("inventory\nwait 1\nscreen"))[0], "Group"));
        Assert.Equal("false", Setting(h, "ResetWindows"));
    }

    [Fact]
    public void Job18_DemoCardsComeAndGo()
    {
        using var h = new HostRun();
        List<string> s = Screens(h.Run("/group demo 3\nwait 1\nscreen\n/group demo off\nwait 0.5\nscreen"));
        Assert.True(Shows(s[0], "Astrid") && Shows(s[0], "Bjorn") && Shows(s[0], "Sigrid"), s[0]);
        Assert.Equal("", s[1]);
    }

    [Fact]
    public void Job19_NameShowsItsPlaceOnTheMapAndXClosesIt()
    {
        using var h = new HostRun();
        List<string> s = Screens(h.Run("/group demo 1\ninventory\nwait 1\nclick 1345 382\nwait 0.5\nscreen\nclick 1796 136\nwait 0.5\nscreen"));
        // Astrid is 6 m east of the player at the start of the demo.
        Assert.Contains("  map centre (6, 0)\n", s[0]);
        Assert.True(Shows(s[0], "X") && !Shows(s[0], "Astrid"), s[0]);
        Assert.True(!s[1].Contains("map centre") && Shows(s[1], "Astrid"), s[1]);
    }

    [Fact]
    public void Job23_TooltipsAndHidingEffects()
    {
        using var h = new HostRun();
        // Rested is the first effect of Astrid's card; hidden, Campfire takes its place.
        string output = h.Run("/group demo 1\ninventory\nwait 1\nmouse 1364 400\nwait 0.3\nscreen\nclick 1364 400 right\nwait 0.5\n"
            + "click 1364 400 right\nwait 0.5\nscreen\nclick 1329 123\nwait 0.5\nscreen\ninventory\neat CookedMeat\ninventory\nwait 0.5\nmouse 187 1018\nwait 0.3\nscreen");
        List<string> s = Screens(output);
        Assert.Contains("] Health regen +50%\\nStamina regen +100%\\nRemaining: ", s[0]);
        Assert.Contains("Effect hidden in the panel: Campfire [$se_campfire]", output);
        Assert.True(!Shows(Card(s[1], "Astrid"), "Rested") && !Shows(Card(s[1], "Astrid"), "Campfire") && Shows(s[1], "Hidden effects: 2"), s[1]);
        Assert.True(Shows(Card(s[2], "Astrid"), "Rested") && Shows(Card(s[2], "Astrid"), "Campfire") && !s[2].Contains("Hidden effects"), s[2]);
        // The game HUD's own food icon, bottom left, while there is no own card.
        Assert.Contains("] Cooked meat\n", s[3]);
    }

    [Fact]
    public void Job25_CalmCardsHideAndPopUpOnDamage()
    {
        // Bo plays with AutoShow = Hide: Ann's card stays away until she is hit.
        List<string> s = Screens(Group.Value.Bo);
        Assert.False(Shows(s[0], "Ann"), s[0]);
        Assert.True(Shows(s[1], "Ann") && Shows(s[1], "in combat") && Shows(s[1], "45 / 55"), s[1]);
    }

    [Fact]
    public void Job26_InventoryLookBlocksClicksAndTheMenuSlidesIn()
    {
        using var h = new HostRun();
        // The menu lies over the inventory's first button (655,65), whose game tooltip is "PvP".
        h.Write(Cfg, Settings("[State]\nMenuX = 600\nMenuY = 30"));
        string output = h.Run("mouse 655 65\ninventory\nwait 0.03\nscreen\nwait 1\nscreen");
        Assert.Contains("Inventory look: using Inventory_screen/Info (Sprite 'panel_bkg')", output);
        List<string> s = Screens(output);
        Assert.True(At(s[0], "You are not in a group.").Y < At(s[1], "You are not in a group.").Y, output);
        Assert.DoesNotContain("tooltip", s[1]);
        File.WriteAllText(h.File(Cfg), File.ReadAllText(h.File(Cfg)).Replace("BlockClicksBehind = true", "BlockClicksBehind = false"));
        Assert.Contains("  tooltip PvP\n", h.Run("mouse 655 65\ninventory\nwait 1\nscreen"));
    }

    [Theory]
    [InlineData("ChestOnTop")]
    [InlineData("MoveAside")]
    public void Job26_AnOpenChestStaysOnTopOrTheMenuMovesAside(string overlap)
    {
        using var h = new HostRun();
        // The chest (610–1310, 480–830) opens over the menu.
        h.Write(Cfg, Settings("[09 - Windows]\nChestOverlap = " + overlap + "\n[State]\nMenuX = 700\nMenuY = 600"));
        string screen = Screens(h.Run("chest\nwait 1\nscreen"))[0];
        if (overlap == "ChestOnTop") Assert.DoesNotContain("  [", screen);   // no text drawn
        else Assert.True(At(screen, "Group").X > 1310f, screen);
    }
}

// The rules that version A's added members carry, on demo cards and in the group of UiTests.Group.
public class RuleTests
{
    [Fact]
    public void CardHeightIsTheSameMeasuredAndDrawn()
    {
        using var h = new HostRun();
        h.Write(Cfg, UiTests.Settings("[State]\nPanelView = 0"));
        string screen = UiTests.Screens(h.Run("/group demo 3\nwait 1\nscreen"))[0];
        // From a card's last drawn line (a bar) to the next card's name: the same for cards of
        // different content, so each card ends where its measured height says.
        var lines = Regex.Matches(screen, @"\[\d+,(\d+) \d+x\d+\] (Bjorn|Sigrid|\d+ / \d+)\n").Select(m => (Y: int.Parse(m.Groups[1].Value), T: m.Groups[2].Value)).ToList();
        var gaps = new List<int>();
        for (int i = 1; i < lines.Count; i++)
            if (!char.IsDigit(lines[i].T[0])) gaps.Add(lines[i].Y - lines[i - 1].Y);
        Assert.Equal(2, gaps.Count);
        Assert.InRange(gaps[1] - gaps[0], -1, 1);
    }

    [Fact]
    public void HiddenEffectAndCardStayOut()
    {
        using var h = new HostRun();
        // Entries as typed by hand: a shown name and a token.
        h.Write(Cfg, UiTests.Settings("[07 - Content]\nHiddenEffects = Rested; $se_campfire"));
        List<string> s = UiTests.Screens(h.Run("/group demo 1\nwait 1\nscreen\ninventory\nwait 1\nscreen"));
        foreach (string screen in s)
            Assert.True(!UiTests.Shows(UiTests.Card(screen, "Astrid"), "Rested") && !UiTests.Shows(UiTests.Card(screen, "Astrid"), "Campfire"), screen);
        Assert.True(UiTests.Shows(s[1], "Hidden effects: 2"), s[1]);
        // Ann hides Bo's card (HiddenCards = Bo): it stays out while he is in her group.
        foreach (string screen in UiTests.Screens(UiTests.Group.Value.Ann))
            Assert.True(UiTests.Shows(screen, "Ann") && !UiTests.Shows(screen, "Bo"), screen);
    }

    [Fact]
    public void LevelButtonStepsTheShownLevel()
    {
        using var h = new HostRun();
        // Separate cards; the level button of the first card (Astrid) at 1499,381 steps only her card.
        h.Write(Cfg, UiTests.Settings("[09 - Windows]\nLockWindows = false\n[State]\nPanelView = 0\nPanelLinked = false\n"
            + "CardPositions = Astrid=1318,359;Bjorn=1318,554.75"));
        List<string> s = UiTests.Screens(h.Run("/group demo 2\ninventory\nwait 1\nclick 1499 381\nwait 0.3\nscreen\nclick 1499 381\nwait 0.3\nscreen\n"
            + "click 1499 381\nwait 0.3\nscreen\nclick 1499 381\nwait 0.3\nscreen"));
        // Only bars, bars and food, bars and effects, everything; Bjorn keeps everything.
        bool[][] shown = { new[] { false, false }, new[] { true, false }, new[] { false, true }, new[] { true, true } };
        for (int i = 0; i < 4; i++)
        {
            Assert.True(Food(UiTests.Card(s[i], "Astrid")) == shown[i][0] && UiTests.Shows(UiTests.Card(s[i], "Astrid"), "Campfire") == shown[i][1], s[i]);
            Assert.True(Food(UiTests.Card(s[i], "Bjorn")) && UiTests.Shows(UiTests.Card(s[i], "Bjorn"), "Major healing"), s[i]);
        }
    }

    static bool Food(string card) { return Regex.IsMatch(card, @"\] \d+m\n"); }

    [Fact]
    public void OneArgumentNoticeShows()
    {
        // "You joined the group." is a notice with one argument (centred, copied to the chat).
        Assert.Contains("] You joined the group.\n", UiTests.Screens(UiTests.Group.Value.Bo)[0]);
    }
}
