/*
 * Builds the guest side of the menu, shown when the local player is not the host: cached
 * permission flags decide which cards and tabs appear, and each card either switches a local-only
 * setting or sends a numbered action request to the host. RefreshGuestState runs at most four
 * times a second, copies the permission checks from Perms into fields, and for non-hosts rebuilds
 * a monster list and a per-player upgrade table. The cards then read those caches instead of
 * querying every frame. The card bodies run inside IMGUI layout passes, so every Begin call needs
 * its matching End on every path, including early exits. GuestPanelTabs uses the same flags, so
 * tabs come and go as the host changes permissions.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.SceneManagement;
using Object = UnityEngine.Object;

namespace LobbyWarden
{
    internal partial class HostMenu : MonoBehaviour
    {
        #region guest menu
        /// <summary>
        /// Refreshes the guest caches, throttled to once per 0.25 s. Called at 10.00 s and 10.10 s,
        /// the second call returns at once; a call at 10.26 s runs again. Any exception is
        /// swallowed, so a failing lookup can leave the upgrade table only partly filled until the
        /// next run.
        /// </summary>
        private void RefreshGuestState()
        {
            // Unscaled time keeps the throttle ticking even when the game's time scale is slowed
            // or zero.
            if (Time.unscaledTime - _gAt < 0.25f) return;
            _gAt = Time.unscaledTime;
            _guestAllowed = Perms.AmAllowed();
            _gCart = Perms.AmAllowedCart();
            _gFull = Perms.AmAllowedFull();
            _gVal = Perms.AmAllowedValuables();
            _gOth = Perms.AmAllowedOtherPlayers();
            _gEx = Perms.AmAllowedExtraction();
            // True when the host granted either teleports or the cart runner.
            _gAny = _guestAllowed || _gCart;
            // The host stops here, after the flags: the monster list and upgrade table keep
            // whatever they last held.
            if (Game.IsHost()) return;
            try
            {
                // The monster list is only built with full access inside a level. It keeps enemies
                // that are non-null, active in the hierarchy and whose "Spawned" value read
                // through Game.Get is true. In every other case it is emptied, so the Monsters
                // card shows nothing.
                if (_gFull && Game.InLevel())
                    _gMons = FindObjectsByType<EnemyParent>(FindObjectsSortMode.None)
                        .Where(e => e != null && e.gameObject.activeInHierarchy && Game.Get<bool>(e, "Spawned", true)).ToList();
                else _gMons.Clear();
                // Cleared before rebuilding, so players who have left drop out of the table.
                _gUpg.Clear();
                foreach (var o in _players)
                {
                    // Entries that are null or have no id are skipped. Such players later read as
                    // level 0 through GUpg.
                    var id = o == null ? null : Extras.SteamId(o);
                    if (string.IsNullOrEmpty(id)) continue;
                    // Each entry is keyed by player id and upgrade name joined with a bar: id "A"
                    // and upgrade "K" give the key "A|K".
                    foreach (var k in Extras.UpgradeNames) _gUpg[id + "|" + k] = Extras.UpgradeLevelById(id, k);
                }
            }
            catch { }
        }

        /// <summary>
        /// Looks up a cached upgrade level using the same "id|name" key built in RefreshGuestState.
        /// A missing key gives 0, so unknown players, or a host whose table is never filled, show
        /// no upgrades.
        /// </summary>
        private int GUpg(string pid, string key)
        {
            return _gUpg.TryGetValue(pid + "|" + key, out var v) ? v : 0;
        }

        /// <summary>
        /// Sends one request to the host and reports the outcome in the status line. A null target
        /// becomes an empty string. A true result from Perms.Request shows "Request sent:" plus the
        /// given text; false asks the player to retry.
        /// </summary>
        private void AskRaw(int action, string targetId, int point, string text)
        {
            Say(Perms.Request(action, targetId ?? "", point) ? "Request sent: " + text : "Wait a moment and try again.");
        }

        /// <summary>
        /// Lists what the host has granted, read from the cached flags rather than asking Perms
        /// again.
        /// </summary>
        private void GuestCardInfo()
        {
            Card("You are a guest", delegate
            {
                Hint("This is somebody else's lobby. Lobby Warden changes nothing in the game for the others: no cheats, no spawning, nothing for the round. Everything that only changes YOU (God mode, never tire, no tumbling, cart can't hit, third person, wings, looks, overlay, caps, never-empty items) is yours without anybody's tick. What touches the whole server (teleports, items, extraction) the host has to allow.");
                var got = new List<string>();
                if (_guestAllowed) got.Add("teleport yourself");
                if (_gCart) got.Add("cart runner");
                if (_gVal) got.Add("bring items");
                if (_gOth) got.Add("move other players");
                if (_gEx) got.Add("open / finish extraction");
                if (_gFull) got.Add("FULL access: revive, kick, wings for others, monsters");
                // Only the prefix goes through Lang.T; the permission names are joined as written.
                // With nothing granted, a hint explains how to ask for access instead.
                if (got.Count > 0)
                    GUILayout.Label(Lang.T("The host has allowed you: ") + string.Join(", ", got.ToArray()) + ".", _hint);
                else Hint("Want more? Ask the host to tick 'Allow Lobby Warden' and / or 'Allow Cart runner' behind your name in their Players tab. The tabs for them appear here by themselves.");
            });
        }

        /// <summary>
        /// Card for the player's own toggles. Most need no host permission; the exceptions are
        /// "Enemies ignore me", which needs the mod on the host, and "Revive me", which needs full
        /// access.
        /// </summary>
        private void GuestCardSelf()
        {
            Card("My tools (only for you)", delegate
            {
                // SwVar returns the switch state after this frame's input, so the field is simply
                // reassigned each frame.
                Actions.GodMe = SwVar("God mode", "Nothing hurts you and you stay alive. Only you; it does not touch anybody else.", Actions.GodMe);
                bool ns = SwVar("Never tire", "Your stamina bar never runs out.", Powers.InfStamina);
                // The value is compared first so the property is only written when the switch
                // actually changed.
                if (ns != Powers.InfStamina) Powers.InfStamina = ns;
                bool oc = SwVar("Grabber doesn't overcharge on enemies", "Hold a monster without your beam charging up.", Powers.NoOvercharge);
                if (oc != Powers.NoOvercharge) Powers.NoOvercharge = oc;
                TipLast("From the deeper levels on, the game charges your grab beam up every time you hold a monster, until it throws it off. This keeps the beam calm, like on level 1. Only your own beam: nobody else notices it and the host does not need the mod.");
                bool nf = SwVar("Fly", "Space up, Ctrl down, Shift faster (" + Rules.FlyKey.Value + "). Only you; the host does not have to allow it.", Powers.Fly);
                // Fly and Noclip change through setter methods instead of direct assignment, and
                // only when the switch moved.
                if (nf != Powers.Fly) Powers.SetFly(nf);
                bool nn = SwVar("Noclip", "Walk through walls (on together with the Fly key " + Rules.FlyKey.Value + "). Only you; the host does not have to allow it.", Powers.Noclip);
                if (nn != Powers.Noclip) Powers.SetNoclip(nn);
                SlideCfg(Cfg.FlightSpeed, "Fly speed (m/s)", 1f, 40f, "0.0");
                Powers.OneShot = SwVar("One shot kills monsters", "Any hit of yours on a monster kills it. Only you.", Powers.OneShot);
                // The switch shows the effective state: the player's own setting, or protection
                // granted through the host when the host runs the mod. While the host grants it,
                // turning the switch off stores false, but it reads true again on the next frame.
                bool effSf = Perms.HostHasMod() && Perms.AmCartSafe();
                bool cur = Cfg.OwnCartSafe.Value || effSf;
                bool nsf = SwVar("Cart can't hit", "Nobody can knock you over: not carts, hits or throws. You can still tumble or launch yourself with the tumble key.", cur);
                // On a change, the setting is saved and reported through Perms.OwnCartSafeChanged.
                // If the game's DebugNoTumble flag is set, it is switched off and Powers.NoTumble
                // is cleared with it.
                if (nsf != cur)
                {
                    Cfg.OwnCartSafe.Value = nsf;
                    Perms.OwnCartSafeChanged(nsf);
                    if (Game.Get<bool>(PlayerController.instance, "DebugNoTumble"))
                    {
                        Game.Set(PlayerController.instance, "DebugNoTumble", false);
                        Powers.NoTumble = false;
                    }
                }
                TipLast(Perms.HostHasMod() ? "The host runs Lobby Warden: his game blocks the knock-over itself, the same as the host's own 'Cart can't hit'. Needs nobody's tick." : "The host's game decides the fall, so Lobby Warden stands you up again at once: a very short flicker is possible. Needs nobody's tick and no Lobby Warden on the host.");
                // Here the switch shows what Perms.AmIgnored reports, not a local value. A change
                // only sends action 23 with point 1 for on or 0 for off, so the switch keeps its
                // old look until the host's state changes.
                if (Perms.HostHasMod())
                {
                    bool ign = Perms.AmIgnored();
                    bool nig = SwVar("Enemies ignore me", "Monsters never target you. Only you.", ign);
                    if (nig != ign) AskRaw(23, "", nig ? 1 : 0, "Enemies ignore me " + (nig ? "on" : "off"));
                }
                else Hint("'Enemies ignore me' needs Lobby Warden on the host: only the host's game decides who the monsters see.");
                if (_gFull)
                {
                    GUILayout.BeginHorizontal();
                    var me = Game.Me();
                    // Revive is only clickable while the local player exists and is dead.
                    // GUI.enabled is reset right after so later controls stay usable.
                    GUI.enabled = me != null && Game.IsDead(me);
                    if (Button("Revive me", Kind.Good, GUILayout.Width(150))) AskRaw(16, "", 0, "revive me");
                    GUI.enabled = true;
                    TipLast("Brings you back when you are dead. The host gave you FULL access for this.");
                    GUILayout.FlexibleSpace();
                    GUILayout.EndHorizontal();
                }
                Hint("Items, loot, weapons and other players are not part of this: that is only what the host ticks for you separately.");
            });
        }

        /// <summary>
        /// Body of the third-person card, passed as the card delegate from GuestCardLooks.
        /// </summary>
        private void ThirdPersonBody()
        {
            Sw(ThirdPerson.On, "Third person", "See yourself from behind. Only on your own screen, in every lobby.");
            TipLast("The camera is placed behind and above you (it pulls in when a wall is in the way). Your own body, the grab beam and the flashlight switch to their third person look. Other players see nothing different.");
            SlideCfg(ThirdPerson.Distance, "Camera distance", 1f, 8f, "0.0");
            SlideCfg(ThirdPerson.Height, "Camera height", -1f, 3f, "0.0");
            SlideCfg(ThirdPerson.Side, "Camera side shift", -2f, 2f, "0.0");
            KeyRow("Third person key", ThirdPerson.Key);
            Hint("Only players who run Lobby Warden can use it: the camera lives on every player's own PC. The game itself only has a third person view for dead players watching somebody.");
        }

        /// <summary>
        /// Travel card. Truck and extraction moves always go through the host. The open and finish
        /// buttons appear only with the extraction permission.
        /// </summary>
        private void GuestCardTravel()
        {
            Card("Truck and extraction", delegate
            {
                Hint(_gEx ? "The host executes every request." : "The host executes every request. The host hasn't allowed you to open or finish extraction points.");
                FlowBegin("Me to");
                if (FBtn("Truck", Kind.Info, 150f)) Ask(0, null, "me to the truck");
                // Both the button label and the request text use the extraction currently
                // selected, so they change with the picker drawn below.
                if (FBtn(ExName(SelectedEx()), Kind.Info, 240f)) Ask(1, null, "me to " + ExName(SelectedEx()));
                FlowEnd();
                DrawGuestExtractionPick();
                if (_gEx)
                {
                    FlowBegin("Extraction");
                    if (FBtn("Open " + ExName(SelectedEx()), Kind.Good, 200f)) Ask(7, null, "open " + ExName(SelectedEx()));
                    if (FBtn("Finish " + ExName(SelectedEx()), Kind.Warn, 200f)) Ask(8, null, "finish " + ExName(SelectedEx()));
                    FlowEnd();
                }
            });
            // Only drawn with the valuables permission. It sends action 6 directly with an empty
            // target and point 0, the same way AskRaw would.
            if (_gVal) Card("Valuables", delegate
            {
                if (Button("Bring valuables to me", Kind.Info, GUILayout.Width(220)))
                    Say(Perms.Request(6, "", 0) ? "Request sent: valuables to me" : "Wait a moment and try again.");
            });
        }

        /// <summary>
        /// One card per other player, with health, host-gated actions and a foldable section for
        /// teleports and moderation.
        /// </summary>
        private void GuestCardPlayers()
        {
            Card("Players", delegate
            {
                int cnt = 0;
                foreach (var p in _players)
                {
                    // The local player is skipped and not counted, so cnt only reaches 0 when
                    // nobody else is listed.
                    if (p == null || Game.IsLocal(p)) continue;
                    cnt++;
                    bool isM = IsMasterAvatar(p);
                    bool dead = Game.IsDead(p);
                    int hp = 0, mh = 100;
                    // Without a health component the row shows 0 of 100.
                    if (p.playerHealth != null) { hp = Game.Get<int>(p.playerHealth, "health"); mh = Game.Get<int>(p.playerHealth, "maxHealth", 100); }
                    GUILayout.BeginVertical(_cardSt);
                    GUILayout.BeginHorizontal();
                    string gpk = PKey(p);
                    // _plClosed holds the keys of folded rows, so a new player starts unfolded.
                    // The unfolded state is read before the fold button is handled, so a click
                    // takes effect on the next frame.
                    bool unfolded = !_plClosed.Contains(gpk);
                    // A click toggles the key: if Remove finds nothing to remove, the key is added
                    // and the row folds.
                    if (FoldButton(unfolded) && !_plClosed.Remove(gpk)) _plClosed.Add(gpk);
                    var gnm = Game.NameOf(p) + (isM ? "  (host)" : "");
                    GUILayout.Label(gnm, Fit(_h2, gnm, 194f), GUILayout.Width(200), GUILayout.Height(30));
                    // Health colour uses integer math without division. With a maximum of 100, a
                    // health of 25 or less is bad, up to 50 is a warning, and 51 or more is good;
                    // dead players are always bad.
                    Color hc = dead ? _th.Bad : (hp * 4 <= mh ? _th.Bad : (hp * 2 <= mh ? _th.Warn : _th.Good));
                    StrongLabel(dead ? "DEAD" : (hp + "/" + mh), hc, 96);
                    // Wing toggles need the mod on the host plus the wings permission.
                    // Wings.PickOf reads 2 as pink and 1 as blue.
                    if (Perms.HostHasMod() && Perms.AmAllowedWings())
                    {
                        var w = Wings.PickOf(p);
                        if (Tog("Wings pink", w == 2, 110)) Wings.Pick(p, true);
                        if (Tog("Wings blue", w == 1, 110)) Wings.Pick(p, false);
                    }
                    // Kill is never offered for the host's avatar or for a player who is already
                    // dead.
                    if (Perms.HostHasMod() && Perms.AmAllowedKill() && !isM && !dead)
                    {
                        if (Button("Kill", Kind.Bad, GUILayout.Width(80), GUILayout.Height(28))) Ask(24, p, "kill " + Game.NameOf(p));
                        TipLast("The host allowed you to kill other players in this server.");
                    }
                    GUILayout.Space(6);
                    PlayerVoiceIcons(p, true);
                    GUILayout.FlexibleSpace();
                    GUILayout.EndHorizontal();
                    // A folded row closes its vertical group here, so the layout stays balanced
                    // before skipping the rest.
                    if (!unfolded) { GUILayout.EndVertical(); continue; }
                    if (_guestAllowed)
                    {
                        FlowBegin("Teleport");
                        if (FBtn("Go to", Kind.Info, 90f)) Ask(2, p, "me to " + Game.NameOf(p));
                        // Only "Go to" needs nothing beyond teleport permission. Moving someone
                        // else also needs the other-players permission and is never offered for
                        // the host.
                        if (!isM && _gOth)
                        {
                            if (FBtn("Bring", Kind.Info, 90f)) Ask(3, p, Game.NameOf(p) + " to me");
                            if (FBtn("To truck", Kind.Info, 100f)) Ask(4, p, Game.NameOf(p) + " to the truck");
                            if (FBtn("To extraction", Kind.Info, 130f)) Ask(5, p, Game.NameOf(p) + " to " + ExName(SelectedEx()));
                        }
                        FlowEnd();
                    }
                    if (_gFull)
                    {
                        FlowBegin("Actions");
                        if (dead && FBtn("Revive", Kind.Good, 96f, "Brings this dead player back.")) Ask(17, p, "revive " + Game.NameOf(p));
                        if (!isM)
                        {
                            // Kicking takes two steps. The first click stores the player key in
                            // _modKey and the time, and this row turns into a Yes / No prompt. Yes
                            // stays disabled for 0.25 s, so a quick double click does not confirm
                            // the kick by mistake.
                            if (_modKey == PKey(p))
                            {
                                bool ready = Time.unscaledTime - _modAskedAt > 0.25f;
                                FText("Kick?", 50f);
                                GUI.enabled = ready;
                                // The ready check repeats the disabled state, so a click that
                                // still gets through before 0.25 s does nothing. Confirming or
                                // refusing clears _modKey, which restores the Kick button.
                                if (FBtn("Yes", Kind.Bad, 50f) && ready) { Ask(18, p, "kick " + Game.NameOf(p)); _modKey = null; }
                                GUI.enabled = true;
                                if (FBtn("No", Kind.Normal, TileH)) _modKey = null;
                            }
                            else if (FBtn("Kick", Kind.Warn, 76f, "Removes this player from the lobby. They can join again later. Only a kick: you cannot ban.")) { _modKey = PKey(p); _modBan = false; _modAskedAt = Time.unscaledTime; }
                        }
                        FlowEnd();
                    }
                    GUILayout.EndVertical();
                }
                if (cnt == 0) Hint("You are alone in here.");
                // Explains why teleport rows only show "Go to" when moving others is not allowed.
                if (_guestAllowed && !_gOth) Hint("The host hasn't allowed you to move other players.");
            });
        }

        /// <summary>
        /// Cart runner remote. Every button sends one action from 9 to 14 with an empty target and
        /// point -1; the host's cart runner carries it out.
        /// </summary>
        private void GuestCardCart()
        {
            Card("Cart runner (allowed by the host)", delegate
            {
                var st = Perms.CartStatus();
                // An empty status from the host shows a placeholder rather than a blank line.
                GUILayout.Label(Lang.T("Now: ") + (string.IsNullOrEmpty(st) ? Lang.T("no news from the host yet") : st), _h2);
                TipLast("What the host's cart runner is doing right now. The host's Lobby Warden drives the cart for you, so the Cart runner has to be on in the host's Cart options.");
                FlowBegin("Cart");
                if (FBtn("Come to me", Kind.Info, 150f, "The cart rolls to where you stand. Press again to stop.")) AskRaw(9, "", -1, "cart: come to me");
                if (FBtn("Go to extraction", Kind.Info, 170f, "The cart drives to the extraction point, presses the button and waits in front of it. Press again to stop.")) AskRaw(10, "", -1, "cart: go to extraction");
                if (FBtn("Return to truck", Kind.Info, 160f, "The cart drives back to the truck. Press again to stop.")) AskRaw(11, "", -1, "cart: back to the truck");
                if (FBtn("Open extraction", Kind.Good, 160f, "The cart opens the extraction and drives in. Press again to stop.")) AskRaw(12, "", -1, "cart: open the extraction");
                FlowEnd();
                FlowBegin("Choose");
                if (FBtn("Next cart", Kind.Normal, 130f, "Switch to the next cart in the level.")) AskRaw(13, "", -1, "next cart");
                if (FBtn("Stop the cart", Kind.Warn, 150f, "Stops the cart right away.")) AskRaw(14, "", -1, "stop the cart");
                FlowEnd();
                Hint("Each button is one request to the host. The same button again stops the cart.");
                // The same commands on hotkeys, set from the player's own config entries.
                KeyRow("Come to me", Cfg.KeyCartToMe);
                KeyRow("Go to extraction (wait outside)", Cfg.KeyCartToExtraction);
                KeyRow("Return to the truck", Cfg.KeyCartToTruck);
                KeyRow("Open extraction and drive in", Cfg.KeyCartOpenExtraction);
                KeyRow("Switch to the next cart", Cfg.KeyCartSelect);
            });
        }

        /// <summary>
        /// Lists the cached monsters from RefreshGuestState, so the list trails the level by up to
        /// 0.25 s.
        /// </summary>
        private void GuestCardMonsters()
        {
            Card("Monsters (FULL access)", delegate
            {
                // Both early returns leave only a hint inside the card, with no rows opened.
                if (!Game.InLevel()) { Hint("Monsters show up here inside a level."); return; }
                if (_gMons.Count == 0) { Hint("No monsters in the level right now."); return; }
                Hint("Kill = destroy, Bring = to where you stand, Despawn = remove it for now. The host carries it out.");
                int n = 0;
                foreach (var e in _gMons)
                {
                    if (e == null) continue;
                    // At most 40 rows. The count only rises for non-null entries, so the 41st live
                    // monster prints "...and more." and the loop stops.
                    if (n++ >= 40) { Hint("...and more."); break; }
                    // Requests name the monster by the number from Perms.MonsterId, sent as text
                    // in the target field. Kill, bring and despawn are actions 20, 21 and 22.
                    int id = Perms.MonsterId(e);
                    GUILayout.BeginHorizontal();
                    GUILayout.Label(Bestiary.TitleOf(e), _lbl, GUILayout.Width(250));
                    var gdesc = Bestiary.Describe(e.name);
                    if (gdesc.Length > 0) TipLast(gdesc);
                    if (Button("Kill", Kind.Bad, GUILayout.Width(80))) AskRaw(20, id.ToString(), 0, "kill " + Bestiary.TitleOf(e));
                    if (Button("Bring", Kind.Info, GUILayout.Width(80))) AskRaw(21, id.ToString(), 0, "bring " + Bestiary.TitleOf(e));
                    if (Button("Despawn", Kind.Warn, GUILayout.Width(100))) AskRaw(22, id.ToString(), 0, "despawn " + Bestiary.TitleOf(e));
                    GUILayout.FlexibleSpace();
                    GUILayout.EndHorizontal();
                }
            });
        }

        /// <summary>
        /// Settings that only touch the local screen and items, so they work whatever the host
        /// runs.
        /// </summary>
        private void GuestCardEveryServer()
        {
            Card("In every server (only for you)", delegate
            {
                Hint("These work in any lobby, also when the host does not have Lobby Warden. They only change YOUR screen and YOUR items; nobody else notices.");
                Sw(Rules.PerfOverlay, "FPS + PING overlay", "Box on the left of the screen with your fps, frame time and ping.");
                SlideCfg(Cfg.PerfOverlaySize, "Overlay size", 0.7f, 3f, "0.0");
                Hint("Drag the box anywhere on the screen with the mouse while this menu is open.");
                Sw(Cfg.LobbyStatusOn, "Server status on screen", "Bottom-left: the server's name, open / closed, players, who is loading in or leaving.");
                SlideCfg(Cfg.LobbyStatusSize, "Server status size", 0.7f, 2.5f, "0.0");
                Sw(Cfg.InviteButton, "INVITE button in the pause menu", "Adds an INVITE button to the pause menu that opens the Steam friends window, so you can invite your own friends.");
                GUILayout.BeginHorizontal();
                if (Button("Invite friends", Kind.Info, GUILayout.Width(180)))
                {
                    // OpenInvite returns false when there is no lobby to invite into, and the
                    // player is told so.
                    if (!Lobby.OpenInvite()) Say("There is no Steam lobby to invite to (offline or solo).");
                }
                TipLast("Opens the Steam friends window for this lobby.");
                GUILayout.FlexibleSpace();
                GUILayout.EndHorizontal();
                Sw(Cfg.OwnNeverEmpty, "My weapons and drones never run empty", "The batteries of the items YOU hold stay full. Only your own items, only on your PC.");
                Sw(Rules.KeepInv, "Keep inventory", "Items in your inventory slots stay when you die: in the truck, in the shop and in the next level. Items in your hands still drop.");
                TipLast("Only your own slots, on your own PC: every player with Lobby Warden switches it on for himself, in any lobby, without the host.");
                Sw(Cfg.JoinSoundOn, "Join sound", "A sound when somebody joins the lobby. Only you hear it.");
                SlideCfg(Cfg.JoinSoundVolume, "Join sound volume (0 = off)", 0f, 1f, "0.00");
                GUILayout.BeginHorizontal();
                // Plays the join sound on demand so the volume can be checked.
                if (Button("Test join sound", Kind.Normal, GUILayout.Width(190))) JoinSound.Play(true);
                GUILayout.FlexibleSpace();
                GUILayout.EndHorizontal();
            });
        }

        /// <summary>
        /// Looks card, followed by the third-person and extra-slot cards, all local to this player.
        /// </summary>
        private void GuestCardLooks()
        {
            Card("Looks (only for you)", delegate
            {
                GUILayout.BeginHorizontal();
                GUILayout.Label(Lang.T("Eyes"), _lbl, GUILayout.Width(60));
                GUILayout.EndHorizontal();
                // Eye chips per row from the free width, at least 3. With 620 px free: (620 - 20)
                // / 150 = 4 per row. With 300 px the result is 1, so 3 are used.
                int perR = Mathf.Max(3, Mathf.FloorToInt((FlowRoom() - 20f) / 150f));
                var eyes = Cfg.EyeEffects;
                // Steps through the effects one row at a time. The inner bound cuts the last row
                // short when the effects run out.
                for (int e = 0; e < eyes.Length; e += perR)
                {
                    GUILayout.BeginHorizontal();
                    for (int col = e; col < Mathf.Min(e + perR, eyes.Length); col++)
                        if (Chip(eyes[col], Cfg.EyeEffect.Value == eyes[col], GUILayout.Width(140))) Cfg.EyeEffect.Value = eyes[col];
                    GUILayout.FlexibleSpace();
                    GUILayout.EndHorizontal();
                }
                Hint("The game shows your eye effect to everybody in the lobby, also to players without Lobby Warden. It is kept for every server you join.");
                GUILayout.Space(4);
                // Without a wings config entry, wings count as off (0).
                var mine = Cfg.OwnWings != null ? Cfg.OwnWings.Value : 0;
                FlowBegin("Wings");
                // Ticking the colour already worn sets 0 and removes the wings. Otherwise it
                // switches to that colour: 2 for pink, 1 for blue.
                if (FTog("Wings pink", mine == 2, 130f, "Pink flapping wings on your back, all the time. Tick again to take them off. Everybody sees them as soon as you have the game's own Tumble Wings upgrade; without that upgrade only players with Lobby Warden see them. As the host you give wings to anybody, and then everybody sees those too.")) Wings.SetOwn(mine == 2 ? 0 : 2);
                if (FTog("Wings blue", mine == 1, 130f, "Blue flapping wings on your back, all the time. Tick again to take them off. Everybody sees them as soon as you have the game's own Tumble Wings upgrade; without that upgrade only players with Lobby Warden see them. As the host you give wings to anybody, and then everybody sees those too.")) Wings.SetOwn(mine == 1 ? 0 : 1);
                FlowEnd();
                WingPlaceSliders();
            });
            Card("Third person (only for you)", ThirdPersonBody);
            Card("Extra inventory slots (only for you)", delegate
            {
                Sw(Slots.Enabled, "More inventory slots", "Extra slots next to your three. A new number is used when the next level starts, or after Home > Reload this scene.");
                // The slider shows the total with the game's three slots included. The stored
                // extra count is clamped to 0..7, so the total shows 3..10.
                int total = 3 + Mathf.Clamp(Slots.Extra.Value, 0, 7);
                // The slider's default mark is three plus the config default when that default is
                // an int; otherwise it is three.
                int def = 3 + (Slots.Extra.DefaultValue is int _d ? _d : 0);
                // _curKey is set only around this Slide call and cleared right after, so it
                // belongs to this slider alone.
                _curKey = Slots.Extra.Definition.Key;
                int t = Mathf.RoundToInt(Slide("Slots in total", total, 3f, 10f, "0", def));
                _curKey = null;
                // A moved slider stores the total minus three, clamped to 1..7.
                if (t != total) Slots.Extra.Value = Mathf.Clamp(t - 3, 1, 7);
                // Slots.Total is shown separately from the slider, since a new count only applies
                // from the next level or a scene reload.
                GUILayout.Label(Lang.T("Slots in total:") + " " + Slots.Total, _h2);
                TipLast("The game's own three plus the extra ones. This is what you have from the next level on.");
                GUILayout.BeginHorizontal();
                if (Button(MoreTools.SlotWindowOpen ? "Close player slot viewer" : "Player slot viewer", Kind.Info, GUILayout.Width(240))) MoreTools.SlotWindowOpen = !MoreTools.SlotWindowOpen;
                TipLast("A small window with every player and what he carries in his slots. Set the key under Settings > Hotkeys.");
                GUILayout.FlexibleSpace();
                GUILayout.EndHorizontal();
                Hint("The slots are made on your PC, with the keys set under Settings. Whether the server accepts an item in an extra slot depends on the host: it works best when the host runs Lobby Warden too.");
            });
        }

        /// <summary>
        /// Read-only upgrade table from the cached levels. Team is the player's own level plus
        /// every other player's. Own 2 with others at 1 and 3 gives a team total of 6.
        /// </summary>
        private void GuestCardTeamUpgrades()
        {
            Card("Team upgrades (what everyone has)", delegate
            {
                var others = _players.Where(o => o != null && !Game.IsLocal(o)).ToList();
                // If no id can be read for the local player, own levels show 0, but the team total
                // still adds the others.
                var me = Extras.SteamId(Game.Me());
                FlowBeginAfter(0);
                GUILayout.Label(Lang.T("Upgrade"), _small, GUILayout.Width(150));
                GUILayout.Label(Lang.T("You"), _small, GUILayout.Width(60));
                GUILayout.Label(Lang.T("Team"), _small, GUILayout.Width(60));
                GUILayout.Label(Lang.T("Each other player"), _small);
                FlowEnd();
                foreach (var k in Extras.UpgradeNames)
                {
                    var hue = UpgradeColour(k);
                    int own = string.IsNullOrEmpty(me) ? 0 : GUpg(me, k);
                    int team = own;
                    foreach (var o in others)
                    {
                        var oid = Extras.SteamId(o);
                        if (!string.IsNullOrEmpty(oid)) team += GUpg(oid, k);
                    }
                    FlowBeginAfter(288f);
                    StrongLabel(Lang.T(Extras.Pretty(k)), hue, 150f);
                    StrongLabel(own.ToString(), own > 0 ? hue : _th.Dim, 60f);
                    StrongLabel(team.ToString(), team > 0 ? hue : _th.Dim, 60f);
                    bool any = false;
                    foreach (var o in others)
                    {
                        var oid = Extras.SteamId(o);
                        int lv = string.IsNullOrEmpty(oid) ? 0 : GUpg(oid, k);
                        if (lv <= 0) continue;
                        any = true;
                        // Names are cut to 10 characters. Each piece is sized to its text plus 14
                        // px so FlowNeed can wrap to a new line before it overflows.
                        string piece = Trunc(Game.NameOf(o), 10) + " " + lv;
                        float w = TextNeed(_small, piece) + 14f;
                        FlowNeed(w);
                        GUILayout.Label(piece, _small, GUILayout.Width(w));
                    }
                    // A dash marks upgrades no other player has.
                    if (!any) GUILayout.Label(Lang.T("-"), _small);
                    FlowEnd();
                }
                Hint("Read-only. These are the numbers the game keeps for every player; they refresh by themselves.");
            });
        }

        /// <summary>
        /// Cap settings for the player's own upgrades: one overall cap plus a cell per upgrade,
        /// grouped by UpgradeGroups.
        /// </summary>
        private void GuestCardOwnCaps()
        {
            Card("My upgrade caps (only for you)", delegate
            {
                Sw(Cfg.OwnCapsEnabled, "Keep my own caps", "Your upgrades never go above the caps below, in any lobby. If the server has 30 Sprint Speed and your cap is 7, you keep 7; the others keep 30. Nobody else is touched.");
                SlideCfg(Cfg.OwnUpgradeCap, "My cap for every upgrade (0 = off)", 0, 100);
                Hint("Below: a cap for each upgrade on its own. - and + change it, 'none' means no cap. It follows you into every server.");
                float cellW = 330f;
                // Cells per row from the free width, between 1 and 4. With 700 px: (700 + 40) /
                // (330 + 8) gives 2.
                int per = Mathf.Clamp(Mathf.FloorToInt((FlowRoom() + 40f) / (cellW + 8)), 1, 4);
                for (int grp = 0; grp < UpgradeGroups.Length; grp++)
                {
                    var names = UpgradeGroups[grp];
                    // UpgradeGroupNames is read at the same index as UpgradeGroups, so both arrays
                    // need the same length and order.
                    SecHeader(UpgradeGroupNames[grp], "", _th.Accent);
                    for (int col = 0; col < names.Length; col += per)
                    {
                        GUILayout.BeginHorizontal();
                        for (int k = col; k < Mathf.Min(col + per, names.Length); k++) { CapCell(names[k], cellW, true); GUILayout.Space(6f); }
                        GUILayout.FlexibleSpace();
                        GUILayout.EndHorizontal();
                    }
                    GUILayout.Space(2f);
                }
            });
        }

        /// <summary>
        /// Tab names in fixed order. Players, My tools, Looks, Upgrades and Mods are always there;
        /// Cart needs the cart permission and Monsters needs full access. The list is rebuilt on
        /// each call from the cached flags.
        /// </summary>
        private List<string> GuestPanelTabs()
        {
            var list = new List<string>();
            list.Add("Players");
            if (_gCart) list.Add("Cart");
            if (_gFull) list.Add("Monsters");
            list.Add("My tools");
            list.Add("Looks");
            list.Add("Upgrades");
            list.Add("Mods");
            return list;
        }
        #endregion
    }
}
