/*
 * Each test makes its own HostRun, disposed when the test ends, and may write files into it before
 * Run. It then runs a short script and checks both the printed output and the files read back
 * through h.File, chiefly the settings file Cfg.
 */
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Xunit;
using static HostRun;

// Jobs 1–5 and 28, through the host as a player starts and quits the game.
public class StartTests
{

    [Fact]
    public void Job1_LoadWritesTheSettingsFile()
    {
        using var h = new HostRun();
        Assert.Contains("GroupHUD loaded.", h.Run("wait 0.1"));
        string cfg = File.ReadAllText(h.File(Cfg));
        foreach (string section in new[] { "[01 - General]", "[02 - Keys]", "[15 - Advanced]", "[State]" }) Assert.Contains(section, cfg);
        Assert.Contains("ConfigVersion = 28", cfg);
    }

    [Fact]
    public void Job2_OldLayoutIsTakenOver()
    {
        using var h = new HostRun();
        h.Write(Cfg, "[1 - General]\nShowSelf = true\n[4 - Panel]\nPanelScale = 1.5\n[5 - Advanced]\nConfigVersion = 20\n[9 - Advanced]\nSendInterval = 2\n");
        // Of the four old keys, the asserts find ShowSelf, PanelScale and SendInterval moved,
        // matching the count of 3, and the old section names are gone.
        Assert.Contains("Config: 3 values taken over", h.Run("wait 0.1"));
        string cfg = File.ReadAllText(h.File(Cfg));
        Assert.Matches(@"\[01 - General\][^\[]*ShowSelf = true", cfg);
        Assert.Contains("PanelScale = 1.5", cfg);
        Assert.Contains("SendInterval = 2", cfg);
        Assert.DoesNotContain("[1 - General]", cfg);
        Assert.DoesNotContain("[5 - Advanced]", cfg);
    }

    [Fact]
    public void Job3_HotkeyConflictNamesTheOtherFile()
    {
        using var h = new HostRun();
        h.Write("other.mod.cfg", "[Keys]\nOpenMenu = Insert\nOther = F7\n");
        string output = h.Run("wait 0.1");
        // Only Insert clashes, with PanelViewKey's value; F7 in the other file gives no hit, hence
        // 1 conflict.
        Assert.Contains("PanelViewKey (Insert) is also bound in other.mod.cfg: OpenMenu = Insert", output);
        Assert.Contains("Key check: 1 possible conflict(s) found", output);
    }

    [Fact]
    public void Job4_GermanAndOwnTranslation()
    {
        using var h = new HostRun();
        h.Write(Cfg, "[01 - General]\nLanguage = de\n[State]\nConfigVersion = 28\n");
        // The own file overrides only "No group"; "Gruppe" and "Du bist in keiner Gruppe." must
        // still appear in German although de.txt holds neither.
        h.Write("GroupHUD_Translations/de.txt", "No group = Allein\n");
        string output = h.Run("inventory\nwait 0.5\nscreen");
        Assert.Contains("Own translation loaded", output);
        // Removing \r lets the \n in the pattern match on CRLF line ends.
        Assert.Matches(@"\] Gruppe\n", output.Replace("\r", ""));
        Assert.Contains("] Allein", output);
        Assert.Contains("Du bist in keiner Gruppe.", output);
        Assert.Contains("Group = Group", File.ReadAllText(h.File("GroupHUD_Translations/_template.txt")));
    }

    [Fact]
    public void Job5_RpcsRegisteredOncePerWorld()
    {
        using var h = new HostRun();
        string output = h.Run("wait 3");
        // Three seconds of play must log the registration exactly once.
        Assert.Single(Regex.Matches(output, "RPCs registered."));
    }

    [Fact]
    public void Job28_QuitKeepsTheMovedPanel()
    {
        using var h = new HostRun();
        h.Write(Cfg, "[09 - Windows]\nLockWindows = false\n[State]\nConfigVersion = 28\n");
        string output = h.Run("/group demo 1\ninventory\nwait 1\ndrag 1480 450 1000 300\nwait 0.5");
        Assert.DoesNotContain("Exception", output);
        string panelX = File.ReadAllLines(h.File(Cfg)).Single(l => l.StartsWith("PanelX = "));
        // Substring(9) skips "PanelX = ". The file is read after Run returns and parsed with the
        // invariant culture, and panelX serves as the failure message.
        Assert.True(float.Parse(panelX.Substring(9), System.Globalization.CultureInfo.InvariantCulture) > 100f, panelX);
    }
}
