/*
 * Each test drives two or three players through Play, one tuple per player with a name, the
 * commands that player types (wait lines spacing them in seconds) and a settings text or null.
 * Each player's output comes back in the same order as o[0], o[1], o[2]. The first player hosts
 * and the rest join, so group actions travel between them and the waits set the order of events
 * across the scripts.
 */
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using Xunit;
using static HostRun;

// Jobs 6, 7, 12–17, 19 and 20 between two or three hosts on 127.0.0.1, as players type them.
public class NetworkTests
{
    /// <summary>
    /// Routes alerts into chat, where they appear as [chat] lines, and carries ConfigVersion = 28,
    /// the version Job1 in StartTests finds in a fresh file.
    /// </summary>
    const string Chat = "[10 - Messages]\nAlertsInChat = true\n[State]\nConfigVersion = 28\n";
    const string Join = "wait 1\n/group invite Bo\nwait 1\n";      // Ann (the server) invites Bo …
    const string Accept = "wait 2\n/group accept\n";                // … who accepts one second later

    [Fact]
    public void Job6_GroupCommandsBetweenThreePlayers()
    {
        string server = "[04 - Group]\nMaxGroupSize = 2\n" + Chat;
        // By the waits: the invites go out at 1 s, Cy declines and Bo accepts at 2 s, and at 3 s
        // the list reads 2/2 and a new invite hits MaxGroupSize 2. Bo leads from 4 s and leaves at
        // 5 s, which returns the lead to Ann. Cy, invited again at 6 s, accepts at 7 s and is
        // kicked at 8 s.
        string[] o = Play(
            ("Ann", "wait 1\n/group invite Bo\n/group invite Cy\nwait 2\n/group list\n/group invite Cy\nwait 1\n/group promote Bo\nwait 2\n"
                + "/group invite Cy\nwait 2\n/group kick Cy\nwait 1", server),
            ("Bo", "wait 2\n/group accept\nwait 1\n/group list\nwait 2\n/group leave\nwait 4", Chat),
            ("Cy", "wait 2\n/group decline\nwait 5\n/group accept\nwait 2", Chat));
        Assert.Contains("[Group] Bo joined the group.", o[0]);
        Assert.Contains("[Group] Cy declined the invitation.", o[0]);
        Assert.Contains("[chat] Group (2/2):\n[chat]  - Ann (leader)\n[chat]  - Bo\n", o[0]);
        Assert.Contains("  - Ann (leader)\n[chat]  - Bo\n", o[1]);
        Assert.Contains("[Group] The group is full.", o[0]);
        Assert.Contains("[Group] Bo is now the leader.", o[0]);
        Assert.Contains("[Group] You are now the group leader.", o[1]);
        Assert.Contains("[Group] You are now the group leader.", o[0]);   // Bo left: the lead comes back
        Assert.Contains("[Group] Cy was removed from the group.", o[0]);
        Assert.Contains("[Group] Invitation declined.", o[2]);
        Assert.Contains("[Group] You joined the group.", o[2]);
        Assert.Contains("[Group] You are no longer in the group.", o[2]);
    }

    [Fact]
    public void Job6_UnansweredInviteExpires()
    {
        // Bo answers at 63 s, 62 s after the invite, which is too late; Ann runs on to 64 s so her
        // expiry line is caught.
        string[] o = Play(("Ann", Join + "wait 62", Chat), ("Bo", "wait 63\n/group accept", Chat));
        Assert.Contains("[Group] Ann invites you to a group.", o[1]);
        Assert.Contains("[Group] Bo did not answer the invitation.", o[0]);
        Assert.Contains("[Group] No pending invitation.", o[1]);
    }

    [Fact]
    public void Job7_CardFollowsTheOthersStats()
    {
        string[] o = Play(
            ("Ann", Join + "wait 1.5\nscreen\nwait 2\nscreen", "[State]\nPanelView = 0\nConfigVersion = 28\n"),   // cards show everything
            ("Bo", Accept + "wait 1.5\ndamage 10\neat Bread\neffect Rested 100\nwait 2.5\nscreen", null));
        // Ann dumps the screen at 3.5 s and 5.5 s. Splitting at the last "] Bo\n" leaves the first
        // dump in before, which must still show Bo's values from before his changes at 3.5 s.
        string before = o[0].Substring(0, o[0].LastIndexOf("] Bo\n")), after = o[0].Substring(before.Length);
        Assert.Contains("] 25 / 25", before);
        Assert.Contains("] 38 / 48", after);       // 25 + 23 (bread) - 10
        Assert.Contains("] 120 / 120", after);     // 50 + 70
        Assert.Contains("] Rested", after);
        Assert.Contains("] 30m", after);           // bread lasts 30 minutes
        Assert.Contains("] Ann\n", o[1]);
    }

    [Fact]
    public void Job12_DeathAndLowHealthAlerts()
    {
        // Bo's 20 damage at 3 s leaves 5 of 25 health, the 20% shown. His death at 6 s reaches
        // Ann's chat before her script ends at 8.2 s.
        string[] o = Play(
            ("Ann", Join + "wait 2.5\nscreen\nwait 0.7\nscreen\nwait 3", Chat),
            ("Bo", Accept + "wait 1\ndamage 20\nwait 3\ndie\nwait 3", Chat));
        Assert.Contains("] Bo is low on health! (20%)", o[0]);
        Assert.Contains("[chat] [Group] Bo died!", o[0]);
    }

    [Fact]
    public void Job13_InviteKeysAndLookInvite()
    {
        // A tap of E sends an invite to the player under the crosshair (Ann at 1.2 s) and accepts
        // one (Bo at 2 s). Holding E for 1.2 s from 5.2 s declines Bo's invite of 4 s, which he
        // sent after Ann left at 3.2 s.
        string[] o = Play(
            ("Ann", "wait 1\nface 0 1 5\nwait 0.2\nscreen\nkey E\nwait 2\n/group leave\nwait 2\nhold E\nwait 1.2\nrelease E\nwait 1", Chat),
            ("Bo", "moveto 0 0 5\nwait 2\nkey E\nwait 2\n/group invite Ann\nwait 3", Chat));
        // Either "] " or "crosshair " may precede the name, a literal backslash-n follows it, and
        // the E may carry yellow bold tags.
        Assert.Matches(@"(\] |crosshair )Bo\\n\[(<color=yellow><b>)?E(</b></color>)?\] Invite", o[0]);   // the hint
        Assert.Contains("[Group] Invitation sent to Bo.", o[0]);
        Assert.Contains("[Group] You joined the group.", o[1]);
        Assert.Contains("[Group] Invitation declined.", o[0]);
        Assert.Contains("[Group] Ann declined the invitation.", o[1]);
    }

    [Fact]
    public void Job14_ReadyCheck()
    {
        string[] o = Play(
            ("Ann", "wait 1\n/group invite Bo\n/group invite Cy\nwait 2\n/group ready\nwait 3\nscreen", Chat),
            ("Bo", "wait 2\n/group accept\nwait 1.5\nscreen\nkey E\nwait 3", Chat),
            ("Cy", "wait 2\n/group accept\nwait 1.5\nhold E\nwait 1.2\nrelease E\nwait 2", Chat));
        Assert.Contains("] Ann asks: everyone ready?", o[1]);
        Assert.Contains("[sound]", o[1]);
        // The check starts at 3 s; Bo taps E and Cy holds it at 3.5 s, so with Ann counted as
        // ready the tally is 2 of 3.
        Assert.Contains("[Group] Ready: 2 of 3 · not ready: Cy", o[0]);
        Assert.Contains("] ready\n", o[0]);
        Assert.Contains("] not ready\n", o[0]);
    }

    [Fact]
    public void Job15_PingsReachTheGroup()
    {
        // ping holds LeftAlt around a Mouse2 press; look is a screen dump between two map
        // commands.
        const string ping = "hold LeftAlt\nkey Mouse2\nrelease LeftAlt\n", look = "map\nscreen\nmap\n";
        string[] o = Play(
            ("Ann", Join + "wait 1\nface 0 1 5\n" + ping + "wait 1\n" + ping + "wait 1\nchest\ninventory\nmoveto 5 0 0\nface 0 0.4 0\nwait 0.1\n" + ping + "wait 10", null),
            ("Bo", "moveto 0 0 5\n" + Accept + "wait 1.5\n" + look + "wait 1\n" + look + "face 0 0 0\nwait 1.5\n" + look + "wait 9\n" + look, null));
        Assert.Contains("] Bo · 2 m", o[1]);        // the marker over Bo's head
        Assert.Contains("] Chest\n", o[1]);
        Assert.Contains("] 5 m · Ann", o[1]);
        Assert.Contains("[sound]", o[1]);
        var pins = o[1].Split('\n').Where(l => l.StartsWith("  pin Ann:")).ToList();
        // one pin for each ping: the second ping at Bo removed the first, the chest's expired
        Assert.Equal(2, pins.Count);
        Assert.Equal("  pin Ann: Bo (0, 5)", pins[0]);
        Assert.StartsWith("  pin Ann: Chest (", pins[1]);
    }

    [Fact]
    public void Job16_GravePinUntilTheItemsAreTaken()
    {
        const string look = "map\nscreen\nmap\n";
        string[] o = Play(
            ("Ann", Join + "wait 3\n" + look + "wait 3\n" + look + "wait 4\n" + look, null),
            ("Bo", "moveto 0 0 5\n" + Accept + "wait 1\ndie\nwait 3\nheal\nface 0 0.5 5.1\nwait 1\nkey E\nwait 4", null));
        var graves = o[0].Split('\n').Where(l => l.StartsWith("  pin Bo's grave") || l.StartsWith("  map")).ToList();
        // There is one map centre line per look. The grave pin at Bo's death spot (0, 5) is in the
        // first two looks and absent from the third at 12 s, after Bo took the items with E at 7
        // s.
        Assert.Equal(new[] { "  map centre (0, 0)", "  pin Bo's grave (0, 5)", "  map centre (0, 0)", "  pin Bo's grave (0, 5)", "  map centre (0, 0)" }, graves);
        Assert.Contains("[message] Items recovered", o[1]);
    }

    [Fact]
    public void Job17_GroupChat()
    {
        string[] o = Play(("Ann", Join + "wait 2.5\nscreen", null), ("Bo", Accept + "wait 1\n/p hello\nwait 2", null));
        Assert.Contains("[Group] Bo: hello", o[0]);
        Assert.Contains("] \"hello\"", o[0]);
    }

    [Fact]
    public void Job19_MemberPinsOnTheMap()
    {
        string[] o = Play(("Ann", Join + "wait 2\nmap\nscreen", null), ("Bo", "moveto 30 0 40\n" + Accept + "wait 2", null));
        // Bo's (30, 0, 40) shows as (30, 40): the pin uses x and z and drops the height.
        Assert.Contains("  pin Bo (30, 40)", o[0]);
    }

    [Fact]
    public void Job20_ServerSettingsReachTheClient()
    {
        // Bo, a client, joins the group of Ann, the host, so her [04 - Group] values reach him.
        // They show as 2/12 in his list, as 15 of 25 health for her after his hit of 10, and as no
        // pin for her on his map.
        string[] o = Play(
            ("Ann", "wait 2\n/group accept\nwait 8", "[04 - Group]\nMaxGroupSize = 12\nNoFriendlyFire = false\nShowOnMap = false\n" + Chat),
            ("Bo", "wait 1\n/group invite Ann\nwait 6\n/group list\nhit Ann 10\nwait 1.5\nmap\nscreen", Chat));
        Assert.Contains("Server settings applied: MaxGroupSize=12, NoFriendlyFire=False, ShowOnMap=False", o[1]);
        Assert.Contains("[chat] Group (2/12):", o[1]);
        Assert.Contains("] 15 / 25", o[1]);          // Bo's own NoFriendlyFire = true gave way to the server's
        Assert.DoesNotContain("  pin Ann", o[1]);
        Assert.DoesNotContain("Server settings applied", o[0]);
    }
}
