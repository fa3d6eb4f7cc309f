/*
 * Holds the host menu's UI state and the card system that lets pages be rearranged by dragging,
 * plus the guest player's own panel. Card order per page is kept in `_orders`, which is parsed
 * from and written back to a config string shaped like `tab:title|title;tab:...`. `TitleInput`
 * tells a click on a card's title (collapse or expand) from a drag and stores the pointer in
 * `_dragY`. During Layout, `FlushCards` sorts the collected cards by the saved order and swaps the
 * dragged card with a neighbour. On Repaint, `CardOffset` makes cards glide to their new slots and
 * `DragAutoScroll` scrolls near the view's edges.
 */
using BepInEx.Configuration;
using System;
using System.Collections.Generic;
using System.Linq;
using Photon.Pun;
using UnityEngine;
using ExitGames.Client.Photon;

namespace LobbyWarden
{
partial class HostMenu : MonoBehaviour
{
    private Theme _th = MakeTheme("Violet", Col(0.06f, 0.035f, 0.09f, 1f), Col(0.78f, 0.52f, 1f, 1f), Col(1f, 0.7f, 0.95f, 1f), .5f, .3f);
    private string _tipText = "";
    private string _upgText = "1", _spawnText = "1";
    private string _lobbyText = "6";
    /// <summary>
    /// Starts at 6, the same number `_lobbyText` shows, so the typed text and its parsed value
    /// agree before any edit.
    /// </summary>
    private int _lobbyTyped = 6;
    private float _winW = FixedW, _winH = FixedH;
    private Rect _rect = new Rect(24, 24, FixedW, FixedH);
    private string _tabName = "Home";
    private Rect _modPanelRect = new Rect(60, 40, 920f, 720f);
    private string _modPanelTab = "Players";
    private List<PlayerAvatar> _players = new List<PlayerAvatar>();
    private string _status = "";
    private int _upgAmount = 1;
    private HashSet<string> _upgSel = new HashSet<string>();
    private string _cashText = "";
    private string _levelText = "";
    private Dictionary<string, GUIStyle> _fitCache = new Dictionary<string, GUIStyle>();  // names shrunk to fit
    private Dictionary<string, GUIStyle> _descCache = new Dictionary<string, GUIStyle>();
    private Dictionary<string, float> _needCache = new Dictionary<string, float>();
    private HashSet<string> _cardCollapsed = new HashSet<string>();      // cards shown as a title only
    private string _needMsg = "";
    private float _needAt = -100f;
    private HashSet<string> _sel = new HashSet<string>();      // the players selected in the list
    private Dictionary<string, int> _lvlCache = new Dictionary<string, int>();
    private List<Mods.PlayerMods> _modsCache = new List<Mods.PlayerMods>();
    private float _modsAt = -10f;
    private float _toggleAt = -9f;
    private Rect _slotWinRect = new Rect(60f, 140f, 232f, 200f);
    private float _ovAt = -9f;
    private string _ovL1 = "", _ovL2 = "", _ovL3 = "";
    private float _ovBottom = 10f, _ovH = 60f;
    private List<Round.Ex> _exCache = new List<Round.Ex>();
    private float _exAt = -10f;
    private string _guardId = "";
    private HashSet<string> _plClosed = new HashSet<string>();
    private HashSet<string> _plOpen = new HashSet<string>();
    private List<Game.LevelEntry> _levels = new List<Game.LevelEntry>();
    private string _levelFilter = "";
    private string _emptyReloadFor = "";
    private float _spawnReloadAt = -9f;
    private List<Spawner.Entry> _shown = new List<Spawner.Entry>(); private string _shownKey = ""; private int _spawnKind = -1;
    private string _search = "";
    private string _itemCat = "";
    private List<SpawnSection> _sections = new List<SpawnSection>();
    private string _fillText = "";
    /// <summary>
    /// Starts with one group, "Valuables", already in the set.
    /// </summary>
    private HashSet<string> _tpGroups = new HashSet<string> { "Valuables" };
    private HashSet<string> _spawnSel = new HashSet<string>();
    private float _scaleTmp = -1f;
    private string _modSearch = "";
    private string _allSearch = "";
    private HashSet<string> _openSections = new HashSet<string>();   // which groups are expanded
    private Dictionary<string, string> _textBuf = new Dictionary<string, string>();   // the typed text while a box is selected
    private int _myGive = 5;
    private string _myGiveBuf = "5";
    private string _profName = "", _profSure = "";
    private string _optSearch = "";
    private string _fNorm = "";
    private string _fKeyNorm = "";
    private int _fDrawnFrame = -1;
    private List<string[]> _fPlan = new List<string[]>();
    private bool _conflictOpen = true;
    private string _tokenText = "1.0";
    /// <summary>
    /// Index 0 starts selected, and `_tokText` and `_tokAmount` both start at 1.
    /// </summary>
    private HashSet<int> _tokSel = new HashSet<int>() { 0 };
    private int _tokAmount = 1;
    private string _tokText = "1";
    private List<EnemyParent> _gMons = new List<EnemyParent>();
    private Dictionary<string, int> _gUpg = new Dictionary<string, int>();
    private string _guestPanelTab = "";

    // ---- dragging the cards into another order -----------------------------
    // A press on a card's title row that turns into a drag (real movement) moves the card;
    // a press that stays is the click that opens/closes it.
    private Dictionary<string, Rect> _cardRects = new Dictionary<string, Rect>();  // last measured spot, per title
    /// <summary>
    /// Starts at -9 so that the 0.1 s gap `FlushCards` requires after a swap is already met for the
    /// first swap.
    /// </summary>
    private float _swapAt = -9f;                // when the visible order last changed
    /// <summary>
    /// Starts at -9 so that `Time.frameCount &gt; _swapFrame + 2` holds from the first frame.
    /// </summary>
    private int _swapFrame = -9;
    private Dictionary<string, float> _cardOff = new Dictionary<string, float>();  // where each card is drawn minus its measured spot
    /// <summary>
    /// Maps a tab name to the card titles in their saved order.
    /// </summary>
    private Dictionary<string, List<string>> _orders = new Dictionary<string, List<string>>();  // parsed from the cfg string
    /// <summary>
    /// `SaveOrders` then writes an empty string, so every page falls back to its default order.
    /// </summary>
    internal void ResetCardOrder() { _orders.Clear(); SaveOrders(); }

    // The default card order of a page, parsed once from DefaultCardOrder.
    private List<string> DefaultOrderOf(string tab)
    {
        // Parsed lazily on first use and then kept for all later calls.
        if (_defaultOrders == null)
        {
            _defaultOrders = new Dictionary<string, List<string>>();
            // Parts with no colon, or with the colon first (`n > 0` fails), are skipped; if a tab
            // appears twice, the later part wins.
            foreach (string s in DefaultCardOrder.Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries))
            {
                int n = s.IndexOf(':');
                if (n > 0) _defaultOrders[s.Substring(0, n)] = s.Substring(n + 1).Split(new[] { '|' }, StringSplitOptions.RemoveEmptyEntries).ToList();
            }
        }
        // A null tab is looked up as "", and an unknown tab gives null.
        if (!_defaultOrders.TryGetValue(tab ?? "", out List<string> list)) return null;
        // A copy is returned because `FlushCards` may rename an entry in place, and that must not
        // change the cached default.
        return new List<string>(list);
    }

    void LoadOrders()
    {
        // A missing config entry or a null value both count as an empty order string.
        string s = Cfg.CardOrder != null ? Cfg.CardOrder.Value ?? "" : "";
        // Parsing runs only when the string differs from the last one seen, so `_orders` persists
        // across frames until the config value changes.
        if (s == _ordersSrc) return;
        _ordersSrc = s;
        // Cleared first so that tabs dropped from the string do not linger.
        _orders.Clear();
        foreach (string part in s.Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries))
        {
            int i = part.IndexOf(':');
            if (i > 0) _orders[part.Substring(0, i)] = part.Substring(i + 1).Split(new[] { '|' }, StringSplitOptions.RemoveEmptyEntries).ToList();
        }
    }
    void SaveOrders()
    {
        if (Cfg.CardOrder == null) return;
        // Tabs with empty lists are left out; for example, `{Home: [Lobby, World]}` becomes
        // `Home:Lobby|World`.
        string s = string.Join(";", _orders.Where(x => x.Value.Count > 0).Select(x => x.Key + ":" + string.Join("|", x.Value.ToArray())).ToArray());
        // Recorded before the write so the next `LoadOrders` sees its own string and does not
        // re-parse `_orders`.
        _ordersSrc = s;
        Cfg.CardOrder.Value = s;
    }
    // The press on a card's title row: a click toggles the card, a drag (when allowed) moves it.
    void TitleInput(string title, Rect tr, ref bool collapsed)
    {
        Event e = Event.current;
        // Dragging is refused while `_collect` is set, cards are fixed, the lock setting is
        // missing or on, or `_tipKickBanOnly` is true (`DrawGuestPanel` sets it); clicks still
        // toggle in all of these cases.
        bool allowed = _collect == null && !_fixedCards && Cfg.CardsLocked != null && !Cfg.CardsLocked.Value && !_tipKickBanOnly;
        if (e.type == EventType.MouseDown && e.button == 0 && GUI.enabled && tr.Contains(e.mousePosition))
        {
            _pressTitle = title; _pressPos = e.mousePosition; _dragging = false;
            // The pointer's distance below the card's measured top keeps the card under the cursor
            // while dragged; 12 px is used if the card has no measured rect yet.
            _grabDY = _cardRects.TryGetValue(title, out Rect rr) ? e.mousePosition.y - rr.y : 12f;
            e.Use(); return;
        }
        // While one title is pressed, events reaching other cards' titles are ignored here.
        if (_pressTitle != title) return;
        if (e.type == EventType.MouseUp && e.button == 0)
        {
            // Toggles membership in `_cardCollapsed` and flips the caller's `ref` flag, so the
            // caller sees the new state in the same event.
            if (!_dragging) { if (collapsed) _cardCollapsed.Remove(title); else _cardCollapsed.Add(title); collapsed = !collapsed; }  // the click
            _pressTitle = null; _dragging = false; e.Use(); return;
        }
        // When dragging is not allowed, a MouseDrag falls through to the `rawType` check below;
        // the press stays open and ends as a click.
        if (e.type == EventType.MouseDrag & allowed)
        {
            // Movement of up to 8 px still counts as a click.
            if (!_dragging && (e.mousePosition - _pressPos).magnitude > 8f) _dragging = true;
            // `_dragY` is the pointer's y that `CardOffset`, `FlushCards` and `DragAutoScroll` all
            // read.
            if (_dragging) { _dragY = e.mousePosition.y; e.Use(); return; }
        }
        else if (e.rawType == EventType.MouseUp) { _pressTitle = null; _dragging = false; }
    }
    // where this card is drawn, minus where its layout cell is: the measured cell stays where it is, the card itself glides
    float CardOffset(string title)
    {
        // The offset advances only on Repaint, once per frame; other events get 0, so layout and
        // input use the measured cell.
        if (Event.current.type != EventType.Repaint) return 0f;
        _cardOff.TryGetValue(title, out float cur);
        if (_dragging && _pressTitle == title)
        {
            // The drawn top is `_dragY - _grabDY`; for example, measured y 200, grab 12 and
            // pointer 260 give a drawn top of 248 and an offset of 48.
            if (_cardRects.TryGetValue(title, out Rect r)) cur = _dragY - _grabDY - r.y;
        }
        else if (cur != 0f)
        {
            // Exponential ease toward 0.
            cur = Mathf.Lerp(cur, 0f, 1f - Mathf.Exp(-16f * Mathf.Min(0.05f, Time.unscaledDeltaTime)));
            // Snaps to 0 below 0.4 px so the glide ends. With dt capped at 0.05 s, each frame
            // keeps `exp(-16*dt)` of the offset: about 0.77 at 60 fps, and 0.45 at the cap.
            if (Mathf.Abs(cur) < 0.4f) cur = 0f;
        }
        _cardOff[title] = cur;
        return cur;
    }
    // Cards are collected during the page code, then sorted into the saved order and drawn here;
    // while a card is dragged, it swaps with a neighbour once its centre passes the neighbour's.
    void FlushCards(List<CardRec> list, string tab)
    {
        // An empty page draws nothing and changes no order.
        if (list.Count == 0) return;
        try
        {
            // Order source priority: the saved config for this tab, then `DefaultCardOrder`, then
            // the hard-coded Home list.
            LoadOrders();
            _orders.TryGetValue(tab, out List<string> saved);
            if (saved == null || saved.Count == 0) saved = DefaultOrderOf(tab);
            if (saved == null || saved.Count == 0) { if (tab == "Home") saved = new List<string> { "Lobby", "Everyone + world / extraction", "World", "Charger and batteries", "Go to a level" }; }
            // a card that was renamed keeps its saved position
            if (saved != null && tab == "Home")
            {
                // Only on Home: an old "Everyone" entry takes the new title, unless that title is
                // already listed.
                int oi = saved.IndexOf("Everyone");
                if (oi >= 0 && !saved.Contains("Everyone + world / extraction")) saved[oi] = "Everyone + world / extraction";
            }
            if (saved != null && saved.Count > 0)
                list = list.Select((c, i) => new { c, i }).OrderBy(x => { int p = saved.IndexOf(x.c.Title); if (p < 0 && x.c.Title == "All loot on the map") return -1; return p >= 0 ? p : 100000 + x.i; }).Select(x => x.c).ToList();
            // Swaps happen only in Layout, so the Repaint pass in the same frame draws the same
            // list. They are throttled to one per 0.1 s and 2 frames so that rects are re-measured
            // before the next comparison.
            if (_dragging && _pressTitle != null && Event.current.type == EventType.Layout && Time.unscaledTime - _swapAt > 0.1f && Time.frameCount > _swapFrame + 2)
            {
                int di = list.FindIndex(c => c.Title == _pressTitle);
                if (di >= 0 && _cardRects.TryGetValue(_pressTitle, out Rect dr))
                {
                    // The dragged card's vertical centre as drawn, not as laid out.
                    float cy = _dragY - _grabDY + dr.height * 0.5f;
                    int target = -1;
                    // Moving down is tested first: passing the next card's centre swaps with it;
                    // otherwise, passing the previous card's centre swaps upward.
                    if (di + 1 < list.Count && _cardRects.TryGetValue(list[di + 1].Title, out Rect nr) && cy > nr.y + nr.height * 0.5f) target = di + 1;
                    else if (di > 0 && _cardRects.TryGetValue(list[di - 1].Title, out Rect pr) && cy < pr.y + pr.height * 0.5f) target = di - 1;
                    if (target >= 0)
                    {
                        string neighbourTitle = list[target].Title;
                        Rect nb = _cardRects[neighbourTitle];
                        float gap = target > di ? nb.y - dr.yMax : dr.y - nb.yMax;
                        float newDrawnTop = target > di ? dr.y : nb.y + dr.height + gap;
                        _cardOff.TryGetValue(neighbourTitle, out float curOff);
                        // The neighbour gets an offset that keeps it drawn where it was, then
                        // eases into its new slot. For example, moving down with `dr.y` 100 and
                        // `nb.y` 160 moves the neighbour's slot to 100, so its offset becomes 60
                        // plus any current offset.
                        _cardOff[neighbourTitle] = nb.y + curOff - newDrawnTop;
                        CardRec mv = list[di]; list.RemoveAt(di); list.Insert(target, mv);
                        var onPage = new HashSet<string>(list.Select(c => c.Title));
                        var order = list.Select(c => c.Title).ToList();
                        // Titles saved for this tab but not on the page now are appended, so they
                        // keep their place in the order.
                        if (saved != null) order.AddRange(saved.Where(t => !onPage.Contains(t)));
                        _orders[tab] = order; SaveOrders();
                        _swapAt = Time.unscaledTime; _swapFrame = Time.frameCount;
                    }
                }
            }
        }
        catch { }
        // Runs even if sorting or swapping threw, drawing the cards in whatever order the list had
        // reached.
        foreach (CardRec c in list) Card(c.Title, c.Body);
    }
    // the player's own panel
    void DrawGuestPanel(int id)
    {
        // The flag stays set for the whole panel and is cleared near the end; the hover text
        // resets once per frame on Repaint.
        _tipKickBanOnly = true; if (Event.current.type == EventType.Repaint) _tipText = "";
        GUI.Label(new Rect(22, 12, 300, 32), "LOBBY WARDEN", new GUIStyle(_lbl) { fontSize = 22, fontStyle = FontStyle.Bold, normal = { textColor = _th.Accent } });
        // A key value of 0 is shown as no hotkey.
        string keyName = (int)Cfg.PlayersPanelKey.Value != 0 ? Cfg.PlayersPanelKey.Value + " " + Lang.T("= close") : Lang.T("no hotkey set");
        GUI.Label(new Rect(_modPanelRect.width - 190, 18, 175, 24), keyName, new GUIStyle(_h1) { alignment = TextAnchor.MiddleRight });
        if (GUI.Button(new Rect(_modPanelRect.width - 34, 10, 24, 24), "X", _h2)) ToggleModPanel();
        Fill(new Rect(18, TileH, _modPanelRect.width - 36, 1), _th.Line);
        _rowWidth = _modPanelRect.width - 36;
        GUILayout.BeginArea(new Rect(18, 58, _rowWidth, _modPanelRect.height - 70));
        List<string> gt = GuestPanelTabs();
        // `gt[0]` needs `GuestPanelTabs` to return at least one tab.
        if (!gt.Contains(_guestPanelTab)) _guestPanelTab = gt[0];   // its rule went away
        GUILayout.BeginHorizontal();
        foreach (string gtab in gt)
            if (Chip(gtab, gtab == _guestPanelTab, GUILayout.Width(110)))
            { _guestPanelTab = gtab; _modPanelKey = null; _modScroll = Vector2.zero; }
        GUILayout.FlexibleSpace();
        GUILayout.EndHorizontal(); GUILayout.Space(6);
        _modScroll = GUILayout.BeginScrollView(_modScroll);
        if (_guestPanelTab == "Players")
        {
            if (_guestAllowed) GuestCardTravel();
            GuestCardPlayers();
        }
        else if (_guestPanelTab == "Cart") GuestCardCart();
        else if (_guestPanelTab == "Monsters") GuestCardMonsters();
        else if (_guestPanelTab == "Looks") GuestCardLooks();
        else if (_guestPanelTab == "Mods") Card("Mods per player", ModsPerPlayerBody);
        else if (_guestPanelTab == "Upgrades") { GuestCardTeamUpgrades(); GuestCardOwnCaps(); }
        else
        {
            // Any tab name not matched above shows these cards.
            GuestCardInfo(); GuestCardSelf(); GuestCardEveryServer();
            Card("Cosmetic tokens (only for you)", GiveTokensRows);
        }
        GUILayout.EndScrollView();
        GUILayout.EndArea();
        // Reset after the area so later drawing outside this panel does not use the panel's row
        // width.
        _rowWidth = 0f;
        // Resize grip
        if (!Cfg.MenuLocked.Value)
        {
            Rect grip = new Rect(_modPanelRect.width - 30, _modPanelRect.height - 30, 28, 28);
            Color gc = Col(.35f, .9f, .45f, 1f);
            // 14 strips 2 px tall, each 2 px wider than the one above and right-aligned, form a
            // stair triangle in the 28 px corner.
            for (int k = 0; k < 14; k++) Fill(new Rect(grip.xMax - (k + 1) * 2, grip.y + k * 2, (k + 1) * 2, 2), gc);
            Event ge = Event.current;
            if (ge.type == EventType.MouseDown && grip.Contains(ge.mousePosition))
            { _modResizing = true; _panelGripOff = new Vector2(_modPanelRect.width - ge.mousePosition.x, _modPanelRect.height - ge.mousePosition.y); ge.Use(); }
            // Drag events are consumed while resizing, so they do not reach `GUI.DragWindow`
            // below.
            if (_modResizing && ge.type == EventType.MouseDrag) ge.Use();
        }
        // Drawn before `_tipKickBanOnly` is cleared.
        DrawTipIn(_modPanelRect.width, _modPanelRect.height, true);   // the hover text, inside THIS window
        _tipKickBanOnly = false;
        // The top 46 px band moves the window; this is called last so controls drawn earlier
        // receive their events first.
        GUI.DragWindow(new Rect(0, 0, 10000, 46));
    }
    void DrawGuestLooksTab() { GuestCardLooks(); }
    void DrawGuestUpgradesTab() { GuestCardTeamUpgrades(); GuestCardOwnCaps(); }
    void DrawGuestEveryServerTab() { GuestCardEveryServer(); GuestCardCarry(); VoiceSuppressCard(); VoiceModCard(); }
    void GuestCardCarry()
    {
        Card("Carry on your back", () =>
        {
            KeyRow("Carry key", BackCarry.Key);
            KeyRow("Lock players on your back", BackCarry.LockKey);
            KeyRow("Get on a back key", BackCarry.RideKey);
            SlideCfg(BackCarry.Hold, "Hold the key (seconds)", 0f, 3f, "0.0");
            // Hint priority: rule on but this player not allowed, rule on, host runs CarryFriend,
            // neither.
            Hint(BackCarry.RuleOn && !Perms.AmAllowedCarry() ? "The host has not allowed you to carry players yet."
                : BackCarry.RuleOn ? "This host lets players carry: look at a player or a dead head and press the key; the key again puts everything down."
                : CarryBridge.HostHasCarryFriend ? "This host runs CarryFriend: carrying works through it with the same key."
                : "This host does not allow carrying (Lobby Warden's rule is off and there is no CarryFriend).");
            // The longer explanation appears only when no carrying route exists on the host.
            if (!BackCarry.RuleOn && !CarryBridge.HostHasCarryFriend)
                Hint("Your own PC cannot do this on its own: in this game every body that can be picked up belongs to the HOST (the game gives every PhysGrabObject to the master client and he moves it). Whatever your PC would do to another player's body is overwritten by the host a moment later. So carrying always needs Lobby Warden or CarryFriend on the host's side.");
        });
    }
    // While a card is dragged near the top or bottom edge of a scroll view, scroll it that way.
    void DragAutoScroll(ref Vector2 scroll, float viewH)
    {
        try
        {
            // Runs only on Repaint during a card drag; views shorter than 60 px are left alone.
            if (!_dragging || _pressTitle == null || viewH < 60f || Event.current.type != EventType.Repaint) return;
            const float band = 50f, rate = 12f;
            // `dy` is the pointer's height measured from the top of the visible part of the view.
            float dy = _dragY - scroll.y;
            float dt = Mathf.Min(Time.unscaledDeltaTime, 0.05f);
            if (dy < band)
                scroll.y = Mathf.Max(0f, scroll.y - (band - Mathf.Max(dy, -band)) * rate * dt);
            else if (dy > viewH - band)
                scroll.y += (dy - (viewH - band)) * rate * dt;
        }
        catch { }
    }
}
}
