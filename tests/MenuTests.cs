using System;
using System.IO;
using System.Linq;
using HarmonyLib;
using LobbyWarden;
using UnityEngine;
using Xunit;
using U = UnityEngine.StandIn;

// The host menu, its look, search, settings pages, panels, overlay, slot viewer,
// profiles and conflict warnings.
public class MenuTests : Fresh
{
    static string Cfg() => File.ReadAllText(Path.Combine(BepInEx.Paths.ConfigPath, "lobbywarden.cfg"));
    /// <summary>
    /// Calls the game's static NoTextInputsActive by reflection with no arguments; the tests expect
    /// false while the search field has focus and true again once the menu is closed.
    /// </summary>
    static bool NoTextInput() => (bool)AccessTools.Method(typeof(SemiFunc), "NoTextInputsActive").Invoke(null, null);
    [Fact]
    public void MenuKeyOpensTheHostTabsAndClosingSavesItsPlace()
    {
        Warden();
        Menu();
        Assert.Contains("SPAWN", U.Drawn);
        Assert.Contains("HOST   Players 1/6   Manor", U.Drawn);
        // The expected X = 124 and Y = 74 below are read after this drag of 100 and 50 and the
        // menu's close.
        U.Frame(U.Drag("LOBBY WARDEN", 100, 50));
        U.Type("htsearch", "cash"); U.Frame(2);
        // Typing into the search box makes a text input active, so this flag turns false until the
        // menu closes.
        Assert.False(NoTextInput());
        U.Click("Heal the whole team"); U.Frame(2);
        Assert.Contains("Healed 1 player(s)", U.Drawn);
        U.Press(KeyCode.F1); U.Frame(2);
        Assert.DoesNotContain("LOBBY WARDEN", U.Drawn);
        Assert.True(NoTextInput());
        Assert.Contains("X = 124", Cfg());
        Assert.Contains("Y = 74", Cfg());
    }

    [Fact]
    public void ThemePastelLightnessScaleOpacityAndLanguageChangeTheMenu()
    {
        Warden();
        Menu("SETTINGS");
        var menu = Traverse.Create(GameObject.Find("LobbyWarden").GetComponent<HostMenu>());
        // Private theme and window style are read with Traverse; the background is sampled as one
        // pixel of the window texture at 25, 25.
        Color Accent() => menu.Field("_th").Field("Accent").GetValue<Color>();
        Color Bg() => menu.Field("_win").Field("normal").Field("background").GetValue<Texture2D>().GetPixel(25, 25);
        Color a0 = Accent(), b0 = Bg();
        U.Click("Neon"); U.Frame(2);
        Color a1 = Accent();
        Assert.NotEqual(a0, a1);
        Assert.NotEqual(b0, Bg());
        U.Slide("Pastel  (0 = strong, 1 = soft)", 1f); U.Frame(3);
        Assert.NotEqual(a1, Accent());
        Color b1 = Bg();
        U.Slide("Background lightness", 1f); U.Frame(3);
        // Raising lightness to 1 must lift the red channel by more than 0.05 over the previous
        // background.
        Assert.True(Bg().r > b1.r + 0.05f);
        U.Slide("Background", 0.01f); U.Frame(3);
        // A slider value of 0.01 still yields an alpha of 0.2, so the drawn opacity does not
        // follow the slider below that level.
        Assert.Equal(0.2f, Bg().a, 2);
        U.Click("1.5x"); U.Frame(60);
        // The scale is read from a static field after 60 frames, giving the change time to reach
        // 1.5.
        Assert.Equal(1.5f, Traverse.Create<HostMenu>().Field("_scaleNow").GetValue<float>(), 2);
        U.Click("English   v"); U.Frame(2); U.Click("Deutsch"); U.Frame(2);
        Assert.Contains("EINSTELLUNGEN", U.Drawn);
        Assert.Contains("-  SPRACHE", U.Drawn);
        Assert.DoesNotContain("SETTINGS", U.Drawn);
        Assert.Contains("Language = Deutsch", Cfg());
        // A German search term finds the level option; the tab name comes back as "Start" while
        // the option's text stays English.
        U.Type("htsearch", "Level setzen"); U.Frame(2);
        Assert.Contains("Start  -  Jump to another run level", U.Drawn);
    }

    [Fact]
    public void SearchListsAnOptionAndOpensItsTab()
    {
        Warden();
        Menu("SETTINGS");
        U.Type("htsearch", "Set level"); U.Frame(2);
        // "Set level" is expected on the Home tab while the Settings tab is open, so search covers
        // every tab.
        Assert.Contains("Home  -  Jump to another run level", U.Drawn);
        U.Type("Set level", "token"); U.Frame(2);
        Assert.Contains("Shop options  -  Cosmetic machine runs tokens faster; type a number or reset", U.Drawn);
        Assert.Contains("Shop options  -  Back to normal token speed", U.Drawn);
        U.Type("token", "crush list"); U.Frame(2);
        Assert.Contains("Map  -  Red list of what the extraction will crush", U.Drawn);
        U.Type("crush list", "Set level"); U.Frame(2);
        // Clicking the result switches tabs; "Random shop" being drawn shows the Home page is now
        // the one displayed.
        U.Click("Set level"); U.Frame(4);
        Assert.True(Logged("[SEARCH] 'Set level' found on Home (card 'Go to a level')"));
        Assert.Contains("Random shop", U.Drawn);
        U.Click("SETTINGS"); U.Frame(2); U.Click("Every setting"); U.Frame(2);
        // The search field here is labelled "Search", not htsearch as on the main search box.
        U.Type("Search", "LockJoining"); U.Frame(2);
        // "Go there" opens the tab that holds the LockJoining setting, here Late join, whose page
        // shows "Status text size".
        U.Click("Go there"); U.Frame(4);
        Assert.True(Logged("[SEARCH] 'Go there' for setting LockJoining"));
        Assert.True(Logged("found on Late join"));
        Assert.Contains("Status text size", U.Drawn);
    }

    [Fact]
    public void EverySettingHotkeyRebindResetAndCardOrderReachTheCfg()
    {
        Warden();
        Menu("SETTINGS");
        U.Click("Every setting"); U.Frame(2);
        U.Type("Search", "ColourTheme"); U.Frame(2);
        U.Click("Gold"); U.Frame(2);
        U.Type("ColourTheme", "Anticheat"); U.Frame(2);
        U.Click("Anticheat"); U.Frame(2);
        // Both values are expected in the cfg straight after the clicks, with no separate save
        // step.
        Assert.Contains("ColourTheme = Gold", Cfg());
        Assert.Contains("Anticheat = true", Cfg());
        U.Click("Menu"); U.Frame(2);
        U.Click("F1"); U.Seconds(1);   // past the guard of the press that opened the menu
        U.Press(KeyCode.F6); U.Frame(2);
        Assert.Contains("MenuKey = F6", Cfg());
        Assert.Contains("LOBBY WARDEN", U.Drawn);   // choosing it does not close the menu
        Click("None", 5);   // the overlay key row
        U.Press(KeyCode.O); U.Frame(2);
        Assert.Contains("PerfOverlay = O", Cfg());
        Assert.True(Rules.PerfOverlay.Value);   // still on, as by default
        U.Slide("Background lightness", 0.5f); U.Frame(3);
        U.Click("Reset slider settings"); U.Frame(2);
        // Only the lightness slider was moved, so the reset reports a count of 1.
        Assert.Contains("1 slider setting(s) back to default", U.Drawn);
        // F6 now closes the menu since it replaced F1; the 40 frames let the close finish before
        // the check.
        U.Press(KeyCode.F6); U.Frame(40);
        Assert.DoesNotContain("LOBBY WARDEN", U.Drawn);
        U.Press(KeyCode.F6); U.Frame(2); U.Click("HOME"); U.Frame(2);
        // Dragging the WORLD card header up by 600 reorders the Home cards; the new order is saved
        // as a pipe-separated list of card titles.
        U.Frame(U.Drag("-  WORLD", 0, -600));
        Assert.Contains("|Charger and batteries|World|Go to a level|", Cfg());
    }

    [Fact]
    public void PlayersPanelOpensFromTheMenuAndThenWithItsOwnKey()
    {
        Warden();
        // Bob is added so the Players tab has a player to list when the panel is reopened with K.
        StandIn.Avatar(Photon.Pun.StandIn.AddPlayer("Bob"), Vector3.one);
        Menu("PLAYERS");
        U.Click("Open standalone Players panel"); U.Frame(10);
        // After F1 closes the menu the standalone panel stays, as the absence of HOME and the
        // presence of the panel's hotkey note show.
        U.Press(KeyCode.F1); U.Frame(2);
        Assert.DoesNotContain("HOME", U.Drawn);
        Assert.Contains("no hotkey set", U.Drawn);
        U.Click("Settings"); U.Frame(2);
        U.Click("None"); U.Frame(2); U.Press(KeyCode.K); U.Frame(2);
        Assert.Contains("K = close", U.Drawn);
        U.Frame(U.Drag("PLAYERS", 100, 30));
        U.Click("X"); U.Frame(2);
        Assert.DoesNotContain("K = close", U.Drawn);
        Assert.Contains("PlayersPanel = K", Cfg());
        // The panel's position is kept apart from the menu's, under PanelX and PanelY.
        Assert.Contains("PanelX = 160", Cfg());
        Assert.Contains("PanelY = 70", Cfg());
        U.Press(KeyCode.K); U.Frame(2); U.Click("Players"); U.Frame(2);
        Assert.Contains("Bob", U.Drawn);
    }

    // For a guest: the guest tabs, and his own panel without the tabs the host did not grant.
    [Fact]
    public void GuestGetsTheGuestTabsAndHisOwnPanel()
    {
        Warden(host: false);
        Menu();
        Assert.Contains("GUEST", U.Drawn);
        Assert.Contains("MY TOOLS", U.Drawn);
        Assert.DoesNotContain("SPAWN", U.Drawn);
        Assert.DoesNotContain("CART", U.Drawn);
        U.Click("Open my standalone panel"); U.Frame(10);
        U.Press(KeyCode.F1); U.Frame(2);
        // The five texts after the panel's X button are its tabs, in this order, for a guest.
        Assert.Equal(new[] { "Players", "My tools", "Looks", "Upgrades", "Mods" }, U.Drawn.SkipWhile(t => t != "X").Skip(1).Take(5));
    }

    [Fact]
    public void PerfOverlayShowsFpsAndPingMovesWithTheMenuOpenAndLogs()
    {
        Warden();
        U.Seconds(1.5f);
        // At 20 ms per frame the overlay shows 1000 / 20 = 50 fps.
        Assert.Contains("50 fps   20.0 ms", U.Drawn);
        Assert.Contains("ping 20 ms   worst frame 20 ms", U.Drawn);
        Menu();
        U.Frame(U.Drag("LOBBY WARDEN", 0, 300));
        // The overlay is dragged while the menu is open, and its new X is saved as OverlayX.
        U.Frame(U.Drag("50 fps   20.0 ms", 300, 200));
        Assert.Contains("OverlayX = 310", Cfg());
        // After 30 simulated seconds the overlay logs its 30-second average.
        U.Seconds(30);
        Assert.True(Logged("[PERF] last 30 s: 50 fps on average"));
        U.Click("RULES"); U.Frame(2);
        U.Click("FPS + PING Performance Overlay"); U.Frame(2);
        Assert.DoesNotContain("50 fps   20.0 ms", U.Drawn);
        Assert.Contains("PerfOverlay = false", Cfg());
    }

    [Fact]
    public void SlotViewerListsWhatEachPlayerCarries()
    {
        Warden();
        var bob = StandIn.Avatar(Photon.Pun.StandIn.AddPlayer("Bob"), Vector3.one);
        StandIn.Carry(bob, "Shovel", 0); StandIn.Carry(bob, "Shovel", 2); StandIn.Carry(bob, "Gun", 1, SemiFunc.itemType.item_gun);
        U.Press(KeyCode.G); U.Frame(3);
        // Bob's two shovels in slots 0 and 2 are merged into "Shovel (2)"; the log counts all
        // three carried items.
        Assert.Equal(new[] { "PLAYER SLOT VIEWER", "▸ Bob", "Shovel (2)", "Gun (1)", "G: Show / hide  |  Drag to move" }, U.Drawn.SkipWhile(t => t != "PLAYER SLOT VIEWER"));
        Assert.True(Logged("[SLOTVIEW] reading the players' slots: 3 item(s)"));
        // The viewer frees the cursor; a click outside it gives the cursor back to the game.
        Assert.Equal(CursorLockMode.None, Cursor.lockState);
        U.Click("SERVER: "); U.Frame(4);
        Assert.Equal(CursorLockMode.Locked, Cursor.lockState);
        U.Press(KeyCode.G); U.Frame(2);
        Assert.DoesNotContain("PLAYER SLOT VIEWER", U.Drawn);
    }

    [Fact]
    public void ProfilesSaveLoadOverwriteDeleteAllOffAndDefaults()
    {
        Warden();
        Menu("MOD PROFILES");
        string file = Path.Combine(BepInEx.Paths.ConfigPath, "LobbyWarden", "profiles", "race.txt");
        U.Type("Name", "race"); U.Frame(2);
        U.Click("Save profile"); U.Frame(2);
        // Profile files hold tab-separated section, key and value lines.
        Assert.Contains("Rules\tPerfOverlay\ttrue", File.ReadAllText(file));
        U.Click("Switch every tick off"); U.Frame(2);
        Assert.Contains("PerfOverlay = false", Cfg());
        U.Click("Load"); U.Frame(2);
        Assert.Contains("PerfOverlay = true", Cfg());
        // Only the prefix and suffix of the load message are checked, so the changed count may
        // vary.
        Assert.Contains(U.Drawn, t => t.StartsWith("Loaded 'race': ") && t.EndsWith(" setting(s) changed"));
        U.Click("Switch every tick off"); U.Frame(2); U.Click("Overwrite"); U.Frame(2);
        Assert.Contains("Rules\tPerfOverlay\tfalse", File.ReadAllText(file));
        U.Click("Back to default settings"); U.Frame(2);
        Assert.Contains("PerfOverlay = true", Cfg());
        U.Click("Delete"); U.Frame(2);
        // The first Delete click only asks again; the file remains until "Really delete?" is
        // clicked.
        Assert.True(File.Exists(file));
        U.Click("Really delete?"); U.Frame(2);
        Assert.False(File.Exists(file));
        Assert.Contains("Deleted 'race'", U.Drawn);
        // The drawn header is upper case and is matched inside all drawn texts joined with "|".
        Assert.Contains("My profiles (0)".ToUpperInvariant(), string.Join("|", U.Drawn));
    }

    /// <summary>
    /// Empty postfix: patching it onto a method only adds another Harmony owner, which the conflict
    /// scan counts.
    /// </summary>
    static void Nop() { }

    [Fact]
    public void AnotherModsPatchesOnOurMethodsShowAsAConflict()
    {
        Warden();
        // With Slots enabled, the conflict entry names the More inventory slots feature as the one
        // affected.
        Slots.Enabled.Value = true;
        var ours = new[] { AccessTools.Method(typeof(InventorySpot), "Update"), AccessTools.Method(typeof(InventoryUI), "Awake") };
        // A second Harmony id patches two methods the mod also patches; its last segment is shown
        // capitalised as "Bigtweaks".
        foreach (var m in ours) new Harmony("com.someone.bigtweaks").Patch(m, postfix: new HarmonyMethod(typeof(MenuTests), nameof(Nop)));
        // The conflict banner is expected only after 5.1 simulated seconds.
        U.Seconds(5.1f);
        Assert.Contains("MOD CONFLICTS FOUND", U.Drawn);
        Assert.Contains("Both mods change 2 game methods.", U.Drawn);
        Menu();
        Assert.True(Logged("[CONFLICT] Bigtweaks (Medium risk) overlaps with Lobby Warden"));
        Assert.Contains("Bigtweaks  -  Medium risk: Both mods change 2 game methods.", U.Drawn);
        Assert.Contains("      - More inventory slots   (Me)", U.Drawn);
        // Clicking the header folds the list, turning its trailing "-" into "+" and hiding the
        // entries.
        U.Click("Mod conflicts found (1) -"); U.Frame(2);
        Assert.Contains("Mod conflicts found (1) +", U.Drawn);
        Assert.DoesNotContain("Bigtweaks  -  Medium risk: Both mods change 2 game methods.", U.Drawn);
        // After the menu closes, the banner is expected to be gone within 12 seconds.
        U.Press(KeyCode.F1); U.Seconds(12);
        Assert.DoesNotContain("MOD CONFLICTS FOUND", U.Drawn);
    }

    // The folded nav rail leaves its width to the page: in a narrow window the lobby tiles pair up again.
    [Fact]
    public void FoldedNavRailGivesItsWidthToThePage()
    {
        Directory.CreateDirectory(Path.Combine(Root, "BepInEx", "config"));
        // The cfg is written before Warden() so the 700-pixel width is already set when the menu
        // first opens.
        File.WriteAllText(Path.Combine(Root, "BepInEx", "config", "lobbywarden.cfg"), "[Menu]\nWidth = 700\n");
        Warden();
        Menu("LATE JOIN");
        // Different y values mean the two tiles sit in separate rows while the nav rail is open.
        Assert.NotEqual(U.Where("Late join").Value.y, U.Where("Lock lobby for players to join").Value.y);
        U.Click("«"); U.Frame(3);
        Assert.Contains("NavCollapsed = true", Cfg());
        Assert.Equal(U.Where("Late join").Value.y, U.Where("Lock lobby for players to join").Value.y);
    }

    // A mod sharing a single method, or a known compatible one, is no conflict; three shared is a high risk.
    [Fact]
    public void OnlyModsSharingTwoMethodsAndNotKnownCompatibleAreConflicts()
    {
        Warden();
        // Three methods patched by the mod's own Harmony id; the other ids overlap on one, two or
        // all three of them.
        var ours = Harmony.GetAllPatchedMethods().Where(m => Harmony.GetPatchInfo(m).Owners.Contains("lobbywarden")).Take(3).ToList();
        var nop = new HarmonyMethod(typeof(MenuTests), nameof(Nop));
        new Harmony("com.a.onething").Patch(ours[0], postfix: nop);
        foreach (var m in ours.Take(2)) new Harmony("com.b.repolib").Patch(m, postfix: nop);
        foreach (var m in ours) new Harmony("com.c.threeway").Patch(m, postfix: nop);
        U.Seconds(5.1f);
        // Only Threeway is listed: Onething shares one method, and Repolib, though it shares two,
        // is not reported.
        Assert.Equal(new[] { "MOD CONFLICTS FOUND", "Threeway", "High risk:" }, U.Drawn.SkipWhile(t => t != "MOD CONFLICTS FOUND").Take(3));
        Assert.DoesNotContain(U.Drawn, t => t.Contains("Onething") || t.Contains("Repolib"));
    }

    // Esc while rebinding clears a hotkey but keeps the menu key; the slot viewer key does nothing
    // while the menu is open.
    [Fact]
    public void EscClearsAHotkeyButKeepsTheMenuKey()
    {
        Warden();
        Menu("SETTINGS");
        U.Click("F1"); U.Frame(2); U.Press(KeyCode.Escape); U.Frame(2);
        // G is pressed while the menu is open, and the slot viewer must stay hidden.
        U.Press(KeyCode.G); U.Frame(2);
        Assert.DoesNotContain("PLAYER SLOT VIEWER", U.Drawn);
        U.Click("G"); U.Frame(2); U.Press(KeyCode.Escape); U.Frame(2);
        // Escape on the menu key row leaves F1, while on the slot viewer row it clears the key to
        // None.
        Assert.Contains("MenuKey = F1", Cfg());
        Assert.Contains("SlotViewer = None", Cfg());
    }

    // A guest's search lists only what his own tabs hold.
    [Fact]
    public void GuestSearchFindsOnlyGuestTabs()
    {
        Warden(host: false);
        Menu();
        U.Type("htsearch", "Kick"); U.Frame(2);
        // Kick is only in host tabs, so a guest's search finds nothing.
        Assert.Contains("Nothing found", U.Drawn);
        U.Type("Kick", "God mode"); U.Frame(2);
        Assert.Contains("My tools  -  Nothing can hurt you (only you)", U.Drawn);
        Assert.DoesNotContain("Me  -  Nothing can hurt you", U.Drawn);
    }

    // A profile needs a name; loading a copied file skips keys this version lacks and broken lines.
    [Fact]
    public void ProfileNeedsANameAndLoadSkipsUnknownLines()
    {
        Warden();
        string dir = Path.Combine(BepInEx.Paths.ConfigPath, "LobbyWarden", "profiles");
        Directory.CreateDirectory(dir);
        // Of these four lines only the ColourTheme one counts as a change: "Gone" is an unknown
        // key, "junk" has no tabs, and the "#live" line is not counted as a setting.
        File.WriteAllLines(Path.Combine(dir, "friend.txt"), new[] { "Menu\tColourTheme\tIce", "Menu\tGone\t1", "junk", "#live\t0,0" });
        Menu("MOD PROFILES");
        U.Click("Save profile"); U.Frame(2);
        // Saving with an empty name is refused with a message, and the Load button still works on
        // the copied file.
        Assert.Contains("Type a name for the profile first.", U.Drawn);
        U.Click("Load"); U.Frame(2);
        Assert.Contains("Loaded 'friend': 1 setting(s) changed", U.Drawn);
        Assert.Contains("ColourTheme = Ice", Cfg());
    }
}
