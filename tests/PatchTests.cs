using System.Collections.Generic;
using System.Text.RegularExpressions;
using Xunit;
using static HostRun;
using static UiTests;

// The plug-in's hooks into the game, as a player meets them through the host: jobs 24 (controller),
// 27 (another mod's controller handler), 21 (no friendly fire), 22 (names over heads) and the
// invite hint and key of 13; the shared grave (16) is in NetworkTests.
public class PatchTests
{
    static string Controller(string lines) { return Settings("[03 - Controller]\nLogControllerButtons = true\n" + lines); }

    // Ann is the game server (and a player), Bo joins; each runs a script; both outputs.
    static (string Ann, string Bo) TwoPlayers(string annScript, string boScript, string annSettings = "")
    {
        string[] o = Play(("Ann", annScript, Settings(annSettings)), ("Bo", boScript, null));
        return (o[0], o[1]);
    }

    [Fact]
    public void Job24_LbRbReachesTheMenuAndTheLockButtonMovesWindows()
    {
        using var h = new HostRun();
        h.Write(Cfg, Controller(""));
        // RB to the menu, D-pad up and right to the lock, A: move; B cancels; A, move, A saves.
        string output = h.Run("pad JoyInventory\nwait 1\nscreen\npad JoyTabRight\nwait 0.3\npad JoyDPadUp\nwait 0.3\npad JoyDPadRight\nwait 0.3\nscreen\n"
            + "pad JoyButtonA\nwait 0.3\nstick L 1 0\nwait 0.5\nstick L 0 0\npad JoyButtonB\nwait 0.3\nscreen\n"
            + "pad JoyButtonA\nwait 0.3\nstick L 1 0\nwait 0.5\nstick L 0 0\nscreen\npad JoyButtonA\nwait 0.3\nscreen");
        List<string> s = Screens(output);
        Assert.Contains("Controller lock ready: ZInput.GetButtonDown, ZInput.GetButton, ZInput.GetButtonUp", output);
        Assert.True(s[0].Contains("(LB / RB)") && s[0].Contains("inventory window Player"), s[0]);
        Assert.Contains("JoyRBumper + JoyTabRight | inventory open | GroupHUD menu ACTIVE", output);
        Assert.Contains("Controller lock: blocked JoyTabRight for InventoryGui.Update", output);
        Assert.True(s[1].Contains("Now: locked – nothing moves") && !s[1].Contains("(LB / RB)") && !s[1].Contains("inventory window"), s[1]);
        Assert.Contains("] Window moving cancelled.", s[2]);
        Assert.Contains("Left stick move  ·  Right stick size", s[3]);
        Assert.Contains("] Window position saved.", s[4]);
        // B and Y belong to the move: the inventory stayed open.
        Assert.DoesNotContain("inventory closed", output);
        Assert.True(float.Parse(Setting(h, "MenuX"), System.Globalization.CultureInfo.InvariantCulture) > 1200f);
        // LB to the cards, D-pad down; the cards go while selected: the next frames find no item.
        string gone = h.Run("/group demo 1\nwait 1\npad JoyInventory\nwait 1\npad JoyTabLeft\nwait 0.3\npad JoyDPadDown\nwait 0.3\n/group demo off\nwait 0.5");
        Assert.Contains("Demo off.", gone);
        Assert.DoesNotContain("Exception", gone);
    }

    [Theory]
    [InlineData("LT+RT", "padhold JoyLTrigger\npad JoyRTrigger\npadrelease JoyLTrigger", "(LT + RT)")]
    [InlineData("JoyBack", "pad JoyBack", "(View)")]
    [InlineData("JoyLStick", "pad JoyLStick", "(L3)")]
    [InlineData("JoyRStick", "pad JoyRStick", "(R3)")]
    public void Job24_MenuButtonOpensTheMenuAndTheGameSeesNoB(string access, string press, string hint)
    {
        using var h = new HostRun();
        h.Write(Cfg, Controller("ControllerMenuAccess = " + access));
        string output = h.Run("pad JoyInventory\nwait 1\nscreen\n" + press + "\nwait 0.3\npad JoyButtonB\nwait 0.3\npad JoyButtonB\nwait 0.3");
        Assert.Contains(hint, Screens(output)[0]);
        Assert.Contains("Controller lock: blocked JoyButtonB for InventoryGui.Update", output);
        // The first B only leaves the menu; the second closes the inventory.
        Assert.Matches("JoyButtonB \\| inventory open \\| GroupHUD menu ACTIVE[^\n]*\n[^\n]*JoyButtonB \\| inventory closed \\| GroupHUD menu inactive", output);
    }

    [Fact]
    public void Job24_InventoryReopensWhereItWasClosed()
    {
        using var h = new HostRun();
        string output = h.Run("pad JoyInventory\nwait 1\npad JoyTabRight\nwait 0.3\npad JoyButtonB\nwait 1\npad JoyInventory\nwait 1\nscreen\n"
            + "pad JoyTabRight\nwait 0.3\npad JoyButtonB\nwait 1\npad JoyInventory\nwait 1\nscreen");
        List<string> s = Screens(output);
        Assert.Contains("Controller: inventory reopened – back in group menu", output);
        Assert.True(s[0].Contains("] Group") && !s[0].Contains("(LB / RB)") && !s[0].Contains("inventory window"), s[0]);
        Assert.Contains("inventory window Info", s[1]);
    }

    [Fact]
    public void Job24_PingChordsAreNoAttackAndDrawNoWeapon()
    {
        using var h = new HostRun();
        h.Write(Cfg, Controller(""));
        Assert.Contains("Controller lock: blocked SecondaryAttack for Player.UpdateLocalInput", h.Run("key LeftAlt+Mouse2\nwait 0.2"));
        // R3 alone draws the weapon; LB + R3 pings and leaves it drawn.
        string output = h.Run("pad JoyRStick\nwait 0.3\npadhold JoyLBumper\npad JoyRStick\nscreen\npadrelease JoyLBumper\nwait 0.3");
        Assert.Contains("Ping: nothing in sight", output);
        Assert.Single(Regex.Matches(output, @"\[game\] weapon"));
    }

    [Fact]
    public void Job27_QuickStackStoreWaitsOutsideTheInventoryWindow()
    {
        using var h = new HostRun();
        // D-pad left in the inventory window, the group menu, the character window, the inventory.
        string output = h.Run("pad JoyInventory\nwait 1\npad JoyDPadLeft\nwait 0.2\npad JoyTabRight\nwait 0.2\npad JoyDPadLeft\nwait 0.2\n"
            + "pad JoyTabRight\nwait 0.2\npad JoyDPadLeft\nwait 0.2\npad JoyTabLeft\nwait 0.2\npad JoyTabLeft\nwait 0.2\npad JoyDPadLeft\nwait 0.2");
        Assert.Contains("Controller: Quick Stack Store is held back while GroupHUD has the controller.", output);
        Assert.Equal(2, Regex.Matches(output, @"\[Quick Stack Store\] quick stack").Count);

        h.Write(Cfg, Controller("QuickStackOnlyInInventory = false"));
        Assert.Contains("[Quick Stack Store] quick stack", h.Run("pad JoyInventory\nwait 1\npad JoyTabRight\nwait 0.2\npad JoyTabRight\nwait 0.2\npad JoyDPadLeft\nwait 0.2"));
    }

    // Ann looks at Bo and hits him, invites him, hits him again as a member, later leaves.
    [Fact]
    public void Job13_21_22_CrosshairHintNoFriendlyFireAndNamesOverHeads()
    {
        var (ann, _) = TwoPlayers("wait 2\nscreen\nhit Bo 10\n/group invite Bo\nwait 4\nscreen\nhit Bo 10\nwait 7\nscreen\n/group leave\nwait 0.5\nscreen",
            "moveto 0 0 3\nwait 3\n/group accept\nwait 12", "[13 - Names]\nNameAboveHeadColorPerPlayer = Bo=#55AAFF");
        List<string> s = Screens(ann);
        Assert.True(s[0].Contains("crosshair Bo\\n[<color=yellow><b>E</b></color>] Invite") && s[0].Contains("head Bo #FFFFFF"), s[0]);
        Assert.DoesNotContain("] Bo\\n", s[0]);
        // In combat from the first hit; the second, between members, was dropped.
        Assert.True(Shows(s[1], "15 / 25") && s[1].Contains("head Bo #FFD138"), s[1]);
        Assert.True(Shows(s[2], "15 / 25") && s[2].Contains("head Bo #55AAFF"), s[2]);
        Assert.Contains("head Bo #FFFFFF", s[3]);
    }

    [Fact]
    public void Job13_HoldingEInTheInventoryDeclinesAndKeepsItOpen()
    {
        var (ann, bo) = TwoPlayers("wait 1.5\n/group invite Bo\nwait 6\nscreen", "wait 2.5\ninventory\nwait 0.3\nhold E\nwait 1.2\nrelease E\nwait 0.5\nscreen");
        string s = Screens(bo)[0];
        Assert.True(Shows(s, "Invitation declined.") && Shows(s, "Group"), s);
        Assert.Contains("Bo declined the invitation.", ann);
    }
}
