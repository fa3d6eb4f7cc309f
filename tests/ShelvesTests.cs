// ExtraShelves: one test a job, each started through the plug-in's Awake on a shop scene
// built here, then the rules and error paths the jobs rest on.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using ExitGames.Client.Photon;
using ExtraShelves;
using Photon.Pun;
using UnityEngine;
using Xunit;

public class ShelvesTests : Fresh
{
    /// <summary>
    /// Shop creates root objects with these exact names, and Find looks them up again by name, so
    /// both must match.
    /// </summary>
    const string Corner = "Module - Shop - N - Corner Stands (Clone)";
    const string Center = "Module - Shop - N - Center Extract (Clone)";
    const string Diner = "Module - Shop - DE - Diner (Clone)";

    // Three rooms with what corner-fridge, centerextract-upgrades and diner-counter need, and a
    // prop each that they clear, hide or move. No other spot finds its room or parent.
    static void Shop()
    {
        Room(Corner, 0f, "WALLS/RIGHT/Not Connected/Shop prop fridge", "PROPS/Shop Radio");
        Room(Center, 20f, "WALLS/TOP/Not Connected/Window Shop (1)", "ITEM STANDS/valuable shelf", "ITEM STANDS/Upgrade Stand");
        Room(Diner, 40f, "Diner Counter Shelf", "Plate", "Shop Chair (1)");
    }

    /// <summary>
    /// Builds a root at x, then walks each slash path, reusing a child already found by name and
    /// creating only what is missing, so "ITEM STANDS/valuable shelf" and "ITEM STANDS/Upgrade
    /// Stand" share one "ITEM STANDS" node.
    /// </summary>
    static void Room(string name, float x, params string[] paths)
    {
        var room = new GameObject(name).transform;
        room.position = new Vector3(x, 0f, 0f);
        foreach (var path in paths)
        {
            var t = room;
            foreach (var n in path.Split('/'))
            {
                var c = t.Find(n);
                // SetParent with worldPositionStays false keeps the new child at zero local
                // offset, so every node sits at its room's position.
                if (c == null) { c = new GameObject(n).transform; c.SetParent(t, false); }
                t = c;
            }
        }
    }

    /// <summary>
    /// GameObject.Find returns null for a missing room, and reading .transform on it then throws.
    /// </summary>
    static Transform Find(string room, string path) => GameObject.Find(room).transform.Find(path);

    // The plug-in as the loader starts it, in a room, with these lines in its .cfg.
    ShelvesPlugin Start(bool master = true, string cfg = "")
    {
        // The room is joined before the config is written and the plug-in loaded, so Awake already
        // sees the role and these settings; an empty cfg leaves every setting at its default.
        Photon.Pun.StandIn.Join("room", master, master ? "Host" : "Guest");
        Directory.CreateDirectory(Path.Combine(Root, "BepInEx", "config"));
        File.WriteAllText(Path.Combine(Root, "BepInEx", "config", "extrashelves.cfg"), cfg);
        return (ShelvesPlugin)BepInEx.StandIn.Load(typeof(ShelvesPlugin), Root);
    }

    // The game sets up its shop.
    static void Open() => new GameObject("Shop").AddComponent<ShopManager>().ShopInitialize();

    /// <summary>
    /// Keeps the order of Placer.Live, which the guest test compares; the null check also drops
    /// destroyed Unity objects.
    /// </summary>
    static List<string> Ids() => Placer.Live.Where(s => s != null).Select(s => s.SpotId).ToList();

    /// <summary>
    /// The cast to string yields null when the key was never set.
    /// </summary>
    static string Published() => (string)PhotonNetwork.CurrentRoom.CustomProperties[Placer.RoomKey];

    [Fact]
    public void HostPlacesShelvesAndMakesRoom()
    {
        Shop(); Start(); Open();
        // Sorted, since placement order is not what this test checks.
        Assert.Equal(new[] { "centerextract-upgrades", "corner-fridge", "diner-counter" }, Ids().OrderBy(i => i));
        var shelf = Find(Corner, "WALLS/RIGHT/Not Connected/ESS Shelf corner-fridge");
        // Counts inactive children too, so hidden item slots are included.
        Assert.Equal(72, shelf.GetComponentsInChildren<ItemVolume>(true).Length);
        Assert.NotNull(shelf.Find("ESS Body"));
        Assert.False(Find(Corner, "WALLS/RIGHT/Not Connected/Shop prop fridge").gameObject.activeSelf);
        Assert.False(Find(Corner, "PROPS/Shop Radio").gameObject.activeSelf);
        Assert.False(Find(Diner, "Diner Counter Shelf").gameObject.activeSelf);
        Assert.False(Find(Diner, "Plate").gameObject.activeSelf);
        Assert.Equal(new Vector3(0.623f, 0f, -2.446f), Find(Diner, "Shop Chair (1)").localPosition);
        Assert.Equal(new Vector3(-3.386f, 0.026f, 6.199f), Find(Center, "ITEM STANDS/Upgrade Stand").localPosition);
    }

    [Fact]
    public void GuestBuildsTheHostsListInItsOrder()
    {
        Shop(); Start(); Open();
        var host = Ids();
        var raw = Published();
        // Round trip: the published value parses back to the host's spot ids in the host's order.
        Assert.True(Placer.Parse(raw, out _, out var theme, out var ids));
        Assert.Equal(host, ids);

        // The scene is rebuilt as a guest without Open, so the guest's shelves come only from the
        // room property set next.
        Reset();
        Shop(); Start(master: false);
        PhotonNetwork.CurrentRoom.SetCustomProperties(new Hashtable { { Placer.RoomKey, raw } });
        Assert.Equal(host, Ids());
        Assert.All(Placer.Live.Where(s => s != null), s => Assert.Equal(theme, s.Theme));
        // A guest gets shelves and their theme but no item volumes, while props are still hidden
        // as on the host.
        Assert.Empty(UnityEngine.Object.FindObjectsOfType<ItemVolume>());
        Assert.False(Find(Corner, "PROPS/Shop Radio").gameObject.activeSelf);
    }

    [Fact]
    public void ThemeOutOfSeasonFallsBackToTheDate()
    {
        // Uses Spring if it is closed today, otherwise NewYear, and takes whichever is picked as
        // the closed theme.
        var closed = Themes.IsOpen(ShelfTheme.Spring) ? ShelfTheme.NewYear : ShelfTheme.Spring;
        Shop(); Start(cfg: "[Shelves]\nTheme = " + closed + "\n"); Open();
        // A closed theme chosen in the config is replaced by the date's theme, and the lock text
        // for it is logged.
        Assert.All(Placer.Live, s => Assert.Equal(Themes.ByDate(DateTime.Now), s.Theme));
        Assert.Contains(BepInEx.StandIn.Log, l => l.Contains(Themes.LockText(closed)));
    }

    [Fact]
    public void LookSettingsShapeTheShelf()
    {
        // Lamps off leaves no Light even among inactive children, Step off leaves no slope, and
        // Log on writes a "[SHELF] id: " line per shelf.
        Shop(); Start(cfg: "[Shelves]\nLamps = false\nStep = false\nLog = true\n"); Open();
        var shelf = Find(Corner, "WALLS/RIGHT/Not Connected/ESS Shelf corner-fridge");
        Assert.Empty(shelf.GetComponentsInChildren<Light>(true));
        Assert.Null(shelf.Find("ESS Body/ESS Step Slope"));
        Assert.Contains(BepInEx.StandIn.Log, l => l.Contains("[SHELF] corner-fridge: "));
        // After start the file holds every top-level key plus one key per catalog piece's
        // ConfigName.
        var cfg = File.ReadAllText(Path.Combine(Root, "BepInEx", "config", "extrashelves.cfg"));
        Assert.All(new[] { "Theme", "Amount", "Glow", "Animate" }.Concat(Themes.Catalog.Select(p => p.ConfigName)),
            key => Assert.Contains(key + " = ", cfg));
    }

    /// <summary>
    /// Reads the newest log line for the spot and parses the number before " pieces"; a line
    /// holding "12 pieces" yields 12. Last throws when no line matches, so Log must be on.
    /// </summary>
    static int Pieces(string id) =>
        int.Parse(Regex.Match(BepInEx.StandIn.Log.Last(l => l.Contains("[SHELF] " + id + ":")), @"(\d+) pieces").Groups[1].Value);

    [Fact]
    public void SettingChangeRestylesAtOnce()
    {
        Shop(); var plugin = Start(cfg: "[Shelves]\nTheme = Classic\nLog = true\n"); Open();
        int before = Pieces("corner-fridge");
        // BepInEx Bind returns the already bound entry for the same section and key, so setting
        // Value here changes the live setting and must restyle before the next line reads the log.
        plugin.Config.Bind("Pieces", "Classic - Neon Sign", true).Value = false;
        Assert.True(Pieces("corner-fridge") < before);
        // The theme change must reach both the live shelves and the published room value at once.
        plugin.Config.Bind("Shelves", "Theme", ShelfTheme.Auto).Value = ShelfTheme.Halloween;
        Assert.All(Placer.Live, s => Assert.Equal(ShelfTheme.Halloween, s.Theme));
        Assert.True(Placer.Parse(Published(), out _, out var theme, out _));
        Assert.Equal(ShelfTheme.Halloween, theme);
    }

    [Fact]
    public void HalloweenShelfMoves()
    {
        Shop(); Start(cfg: "[Shelves]\nTheme = Halloween\n"); Open();
        var shelf = Placer.Live.First(s => s != null).transform; // the first placed: variant 0, with the ghost
        // Four readings joined by "|": light intensities, the float's height, the lights mesh UVs
        // and each snow mesh's first vertex.
        string Snap() => string.Join(";", shelf.GetComponentsInChildren<Light>().Select(l => l.intensity))
            + "|" + shelf.Find("ESS Look/ESS Float").localPosition.y
            + "|" + string.Join(";", shelf.GetComponentInChildren<LightsFx>().GetComponent<MeshFilter>().sharedMesh.uv)
            + "|" + string.Join(";", shelf.GetComponentsInChildren<SnowFx>().Select(s => s.GetComponent<MeshFilter>().sharedMesh.vertices[0]));
        // One frame first, so the baseline is taken after the first update.
        UnityEngine.StandIn.Frame();
        var a = Snap().Split('|');
        UnityEngine.StandIn.Seconds(0.7f);
        var b = Snap().Split('|');
        // Each of the four readings must differ after 0.7 seconds.
        Assert.All(Enumerable.Range(0, 4), i => Assert.NotEqual(a[i], b[i]));
    }

    // An item on layer 16 standing in the shelf's guard box, with one lamp.
    static GameObject Item(Transform shelf, string lamp, bool on)
    {
        var item = new GameObject("Item") { layer = 16 };
        item.AddComponent<ItemAttributes>();
        item.AddComponent<BoxCollider>().size = Vector3.one * 0.3f;
        // GuardCenter is rotated by the shelf, so the item lands in the guard box however the
        // shelf is turned.
        item.transform.position = shelf.position + shelf.rotation * ShelfModel.GuardCenter;
        var l = new GameObject(lamp);
        l.transform.SetParent(item.transform, false);
        l.SetActive(on);
        return l;
    }

    [Fact] // a lamp that was off when its item came in stays off when it leaves
    public void ItemLampIsOffWhileInside()
    {
        Shop(); Start(); Open();
        var shelf = Find(Corner, "WALLS/RIGHT/Not Connected/ESS Shelf corner-fridge");
        // One lamp lit on entry, one dark; their names differ so both lamp names are covered.
        var lamp = Item(shelf, "Item Light", true);
        var dark = Item(shelf, "Light", false);
        UnityEngine.StandIn.Seconds(0.5f);
        Assert.False(lamp.activeSelf);
        dark.SetActive(true); // switched on by something else while it stands inside
        UnityEngine.StandIn.Seconds(0.5f);
        Assert.False(dark.activeSelf);
        // Lifting 50 units takes both items out of the guard box.
        lamp.transform.parent.position += new Vector3(0f, 50f, 0f);
        dark.transform.parent.position += new Vector3(0f, 50f, 0f);
        UnityEngine.StandIn.Seconds(0.5f);
        // The lamp that was lit on entry comes back on; the one that was dark on entry stays off,
        // though it was switched on while inside.
        Assert.True(lamp.activeSelf);
        Assert.False(dark.activeSelf);
    }

    [Fact] // slip: the 2nd New Year shelf floats gold, silver and black balloons, two colours an end
    public void BalloonsShowThreeColours()
    {
        var b = new Baker();
        Themes.Decorate(b, new ShelfLook { Theme = ShelfTheme.NewYear, Variant = 1, PieceOn = p => p.Id == "Champagne" }, "x");
        // Reads the private _layers array of b.Floating by reflection and takes the Shiny layer's
        // bucket, whose V and U lists hold matching vertices and UVs.
        var bucket = ((Array)typeof(Baker).GetField("_layers", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance)
            .GetValue(b.Floating)).GetValue((int)ExtraShelves.Layer.Shiny);
        var v = (List<Vector3>)bucket.GetType().GetField("V").GetValue(bucket);
        var uv = (List<Vector2>)bucket.GetType().GetField("U").GetValue(bucket);
        // Counts distinct UVs over vertices whose z passes the test; the test treats each UV as
        // one colour.
        int Colours(Func<float, bool> end) => Enumerable.Range(0, v.Count).Where(i => end(v[i].z)).Select(i => uv[i]).Distinct().Count();
        // Two colours on each end, three over both.
        Assert.Equal(2, Colours(z => z < 0f));
        Assert.Equal(2, Colours(z => z > 0f));
        Assert.Equal(3, Colours(z => true));
    }

    /// <summary>
    /// Edges: 26 December is still Christmas and 27 December starts New Year; 1 April is Easter and
    /// 2 April Spring.
    /// </summary>
    [Theory] // Auto: the date picks
    [InlineData("2024-12-27", "NewYear")]
    [InlineData("2025-01-06", "NewYear")]
    [InlineData("2024-12-26", "Christmas")]
    [InlineData("2024-11-02", "Halloween")]
    [InlineData("2024-03-24", "Easter")]
    [InlineData("2024-04-01", "Easter")]
    [InlineData("2024-04-02", "Spring")]
    [InlineData("2024-06-21", "Classic")]
    public void ByDatePicksTheSeason(string day, string expected)
    {
        Assert.Equal(expected, Themes.ByDate(DateTime.Parse(day)).ToString());
    }

    [Fact] // a chosen theme stands while open; Auto and a closed one fall back to the date
    public void SeasonsLockAndOpen()
    {
        Assert.Equal(Themes.ByDate(DateTime.Now), Themes.Resolve(ShelfTheme.Auto));
        Assert.Equal(ShelfTheme.Christmas, Themes.Resolve(ShelfTheme.Christmas));
        Assert.Null(Themes.LockText(ShelfTheme.Halloween));
        // The out value is the next opening date: Spring closed on 15 December 2024 opens 1
        // February 2025, and Easter closed on 2 April 2024 opens 1 March 2025.
        Assert.False(Themes.IsOpen(ShelfTheme.Spring, new DateTime(2024, 12, 15), out var opens));
        Assert.Equal(new DateTime(2025, 2, 1), opens);
        Assert.False(Themes.IsOpen(ShelfTheme.Easter, new DateTime(2024, 4, 2), out opens));
        Assert.Equal(new DateTime(2025, 3, 1), opens);
        var closed = Themes.IsOpen(ShelfTheme.Spring) ? ShelfTheme.NewYear : ShelfTheme.Spring;
        // The message names the theme, the weekday and the full opening date.
        Assert.Matches(@"^Locked\. (Spring|New Year) opens on [A-Z][a-z]+day 1 (February|December) \d{4}\.$", Themes.LockText(closed));
    }

    /// <summary>
    /// Cases: no value, too few fields, a theme field that is not a number, and one outside the
    /// themes.
    /// </summary>
    [Theory] // a bad room value builds nothing
    [InlineData(null)]
    [InlineData("tok|2")]
    [InlineData("tok|x|a;b")]
    [InlineData("tok|99|a;b")]
    public void ParseRefusesBadValues(string raw)
    {
        // On failure every out value is reset: no token, Classic theme and no ids.
        Assert.False(Placer.Parse(raw, out var token, out var theme, out var ids));
        Assert.Null(token);
        Assert.Equal(ShelfTheme.Classic, theme);
        Assert.Null(ids);
    }
}
