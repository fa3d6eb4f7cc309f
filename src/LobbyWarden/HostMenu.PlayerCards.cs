using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using static LobbyWarden.Lang;

namespace LobbyWarden
{
    internal partial class HostMenu : MonoBehaviour
    {
        // Every carried thing of a player as "Name (count)", with the colour for its kind.
        List<KeyValuePair<string,Color>> CarriedColoured(PlayerAvatar p)
        {
            var list = new List<KeyValuePair<string,Color>>();
            foreach (var c in MoreTools.CarriedOf(p))
                list.Add(new KeyValuePair<string,Color>(
                    c.Name + " (" + c.Count + ")",
                    SlotItemColour(c.Kind, c.Name)));
            return list;
        }
        // Draws "Name (1)   Name2 (1)", each name in its own colour. IMGUI inline colour is a
        // "<color=#rrggbb>...</color>" tag, which only works when richText is on, so this uses its
        // own bold label style taken from the small style. Fit and the tooltip get the text
        // without markup, which is why that is built on its own first.
        void SlotLineLabel(List<KeyValuePair<string,Color>> items, float width, params GUILayoutOption[] opt)
        {
            if (_slotBold == null || _slotBoldBase != _small) // rebuild if the base style changed
            {
                _slotBoldBase = _small;
                _slotBold = new GUIStyle(_small) { fontStyle = FontStyle.Bold };
            }
            string s  = string.Join("   ", items.Select(x => x.Key).ToArray());
            string cs = string.Join("   ", items.Select(x =>
                "<color=#" + ColorUtility.ToHtmlStringRGB(x.Value) + ">" + x.Key + "</color>").ToArray());
            GUIStyle st = Fit(_slotBold, s, width, 9);
            st.richText = true;
            GUILayout.Label(cs, st, opt);
            TipLast(s);
        }

        // One carried thing as a tag: the colour says what it is, the name is not shortened.
        void SlotTag(string text, Color c)
        {
            if (_slotTag == null || _slotTagBase != _tag)
            { _slotTagBase = _tag; _slotTag = new GUIStyle(_tag){fontStyle = FontStyle.Bold}; }
            text = T(text);
            // About 8 pixels a character plus 24, capped at 230. Example: 10 characters give 104.
            // FlowNeed gets 6 more for the gap, so the row wraps before the tag.
            float w = Mathf.Min(230f, 24f + text.Length * 8f);
            FlowNeed(w + 6f);
            _slotTag.normal.textColor = c;
            GUILayout.Label(text, _slotTag, GUILayout.Width(w));
        }

        void PlayerCards(PlayerAvatar me, bool panel)
        {
            var all = _players.Where(p=>p!=null).ToList();
            // The panel leaves 24 pixels of margin, other pages 34.
            float avail = PageW() - (panel ? 24 : 34);
            float minCard = _compact ? 446f : 640f;   // narrowest a player card may become
            // n cards need n*minCard + (n-1)*8 of width, so cols = floor((avail+8)/(minCard+8)).
            // Example: avail 1300, minCard 640 gives 1308/648 = 2.01, so 2 columns.
            int cols = Mathf.Max(1, Mathf.FloorToInt((avail + 8) / (minCard + 8)));
            // With one column no grid is opened, so _inGrid stays false and _rowWidth is left as
            // it was.
            if (cols < 2) { foreach (var p in all) PlayerRow(p, me, panel); return; }
            // Width left after the 8-pixel gaps, split evenly. Example: (1300 - 8) / 2 = 646 per
            // card.
            float cardW = Mathf.Floor((avail - 8f*(cols-1)) / cols);
            float savedW = _rowWidth;
            _rowWidth = cardW + 34f;
            // Each column is its own layout group, so nothing in it can move. The number of
            // columns is chosen from the available width and the cards follow it. _inGrid tells
            // PlayerRow to use the narrower card widths until this grid closes.
            _inGrid = true;
            // The finally puts back _rowWidth and _inGrid even if a row throws, so later rows
            // never keep the narrow card widths.
            try
            {
                GUILayout.BeginHorizontal();
                // Capped at the player count so fewer players than columns never leaves empty
                // columns.
                for (int c = 0; c < Mathf.Min(cols, all.Count); c++)
                {
                    if (c > 0) GUILayout.Space(8);
                    GUILayout.BeginVertical(GUILayout.MinWidth(cardW), GUILayout.ExpandWidth(false));
                    // Player i goes to column i % cols, so the order reads across the rows.
                    // Example: 5 players in 2 columns gives 0,2,4 and 1,3.
                    for (int i = c; i < all.Count; i += cols)
                    {
                        PlayerRow(all[i], me, panel);
                        GUILayout.Space(8);
                    }
                    GUILayout.EndVertical();
                }
                GUILayout.FlexibleSpace();  // keep spare width to the right, do not stretch an odd count
                GUILayout.EndHorizontal();
            }
            finally { _rowWidth = savedW; _inGrid = false; }
        }

        void PlayerRow(PlayerAvatar p, PlayerAvatar me, bool panel = false)
        {
            bool isMe = Game.IsLocal(p);
            bool dead = Game.IsDead(p);
            int hp=0, mx=100;
            // Without a health component the row shows 0/100 and counts as low health.
            if (p.playerHealth!=null){hp=Game.Get<int>(p.playerHealth,"health",0);mx=Game.Get<int>(p.playerHealth,"maxHealth",100);}
            var mods = ModsFor(p);
            string sid = Extras.SteamId(p);
            string key = PKey(p);
            // Rights can be set only for another player whose Lobby Warden is known and new
            // enough. allowed is never true without allowable.
            bool allowable = !isMe && mods != null && mods.LobbyWarden && Perms.VersionOk(mods.HtVersion);
            bool allowed = allowable && Perms.IsAllowed(p);
            // The panel remembers the opened cards, so a new player starts closed there. Elsewhere
            // it remembers the closed cards, so a new player starts open.
            bool open = panel ? _plOpen.Contains(key) : !_plClosed.Contains(key);   // panel starts all closed
            bool inGrid = _inGrid;
            float manageW = _compact ? (inGrid ? 108f : 118f) : 150f;                   // column of manage buttons
            float tokW = _compact ? (inGrid ? 140f : 150f) : (inGrid ? 170f : 190f); // columns of on/off ticks
            GUILayout.BeginVertical(_cardSt);
            GUILayout.BeginHorizontal();
            if (FoldButton(open))
            {
                // Remove returns false when the key is absent, so one click always flips it in or
                // out.
                if (panel) { if (!_plOpen.Remove(key)) _plOpen.Add(key); }
                else       { if (!_plClosed.Remove(key)) _plClosed.Add(key); }
            }
            // The whole-block tick: clicking adds this player to the ticked ones, or takes him out.
            bool tick = TickBox(IsTicked(p));
            // Tick is called only when the click changed the state, never every frame.
            if (tick != IsTicked(p)) Tick(p, tick);
            string name = (isMe?T("You - "):"")
                + Game.NameOf(p);
            // The name gets a fitting size of its own so it stays on one line.
            float nameW = _compact ? (inGrid ? 104f : 150f) : (inGrid ? 180f : 200f);
            // A copy, because the per-player colour set next would otherwise stick to the style
            // Fit returned and reach other labels.
            GUIStyle nameSt = new GUIStyle(Fit(_h2, name, nameW - 6f, 10));
            nameSt.normal.textColor = MoreTools.ColourOf(p);  // Same colour as their name over their head
            GUILayout.Label(name, nameSt, GUILayout.Width(nameW), GUILayout.Height(30));
            if (panel) VoiceLine(p, GUILayoutUtility.GetLastRect());
            PlayerVoiceIcons(p, panel);
            // "CHEAT" in red when Lobby Guard flagged this player, for everybody but yourself.
            if (!isMe && LobbyGuard.IsCheater(p))
            {
                // The red is saved and restored so it cannot tint the controls drawn after this
                // tag.
                Color icCol = GUI.contentColor;
                GUI.contentColor = new Color(1f, 0.30f, 0.30f);
                GUILayout.Label(T("CHEAT"), _tag, GUILayout.Width(64));
                GUI.contentColor = icCol;
                TipLast(LobbyGuard.Reason(p));
            }
            // Integer products avoid rounding from a division. With mx 100, hp 25 shows red, 50
            // shows amber and 51 shows green. A dead player is always red.
            Color hc = dead||hp*4<=mx ? _th.Bad : hp*2<=mx ? _th.Warn : _th.Good;
            string hl = dead? T("DEAD") : hp+"/"+mx;
            if (inGrid)
            {
                // In a card the health gets a fixed width on the name row.
                float hpW = _compact ? 66f : 96f;
                // _strong is shared. The health colour is set just before this label, and the
                // upgrade label sets its own colour again.
                _strong.normal.textColor = hc;
                GUILayout.Label(hl, Fit(_strong, hl, hpW - 4f, 10), GUILayout.Width(hpW), GUILayout.Height(30));
            }
            else StrongLabel(hl, hc, _compact ? 84 : 104);
            // In a card the slot list goes on its own row below: its length depends on which slots
            // are filled this frame, and next to the +/- buttons it would move them around.
            List<KeyValuePair<string,Color>> cardSlotItems = null;
            if (MoreTools.SlotView != null && MoreTools.SlotView.Value && Game.IsHost())
            {
                var cs = CarriedColoured(p);
                if (cs.Count > 0)
                {
                    // Inside a card the list is kept until after the header row closes, and then
                    // drawn under it.
                    if (inGrid) cardSlotItems = cs;
                    else SlotLineLabel(cs, 380f,
                        GUILayout.MaxWidth(380f), GUILayout.Height(30));
                }
            }
            GUILayout.FlexibleSpace();
            // Upgrades, one row: the selected one's level, then + and - by the same amount
            string upName = Extras.UpgradeNames[_upgIdx];
            Color upCol = UpgradeColour(upName);
            string famName = T(Extras.Pretty(upName));
            string lvlStr = famName + " " + Lvl(p, upName);
            float upW = _compact ? (inGrid ? 84f : 120f) : (inGrid ? 140f : 170f);    // level column
            float bW  = _compact ? (inGrid ? 38f : 44f) : 60f;  // + and - buttons
            _strong.normal.textColor = upCol;
            GUILayout.Label(lvlStr, Fit(_strong, lvlStr, upW - 6f, 9), GUILayout.Width(upW), GUILayout.Height(30));
            // Multi mode applies only when something is selected. With nothing selected the single
            // upgrade picked in the list is used.
            bool multiNow = _upgMulti && _upgSel.Count > 0;
            if (Button("+" + _upgAmount, Kind.Good, GUILayout.Width(bW)))
            {
                bool ok=true;
                // `&=` on a bool does not short-circuit, so every selected upgrade is still tried
                // after one fails; ok ends false if any failed. ToList copies _upgSel so the loop
                // never enumerates the live set.
                if(multiNow){foreach(var u in _upgSel.ToList())ok&=Extras.Upgrade(p,u,_upgAmount,true);}
                else ok=Extras.Upgrade(p,upName,_upgAmount,true);
                Say(ok ? "Upgraded "+Game.NameOf(p) : "Upgrade failed");
                _lvlAt = 0;   // refresh the shown level right away
            }
            if (Button("-" + _upgAmount, Kind.Warn, GUILayout.Width(bW)))
            {
                bool ok=true;
                // Same rule as for +: every selected upgrade gets the negative amount, and one
                // failure makes the whole message "Upgrade failed".
                if(multiNow){foreach(var u in _upgSel.ToList())ok&=Extras.Upgrade(p,u,-_upgAmount,true);}
                else ok=Extras.Upgrade(p,upName,-_upgAmount,true);
                Say(ok ? "Downgraded "+Game.NameOf(p) : "Upgrade failed");
                _lvlAt = 0;   // refresh the shown level right away
            }
            GUILayout.EndHorizontal();
            if (cardSlotItems != null)
            {
                // MaxWidth sized from this card's own room, so a long list does not widen the card.
                float maxW = Mathf.Max(120f, FlowRoom() - 10f);
                SlotLineLabel(cardSlotItems, maxW, GUILayout.MaxWidth(maxW));
            }

            // The card's vertical group is closed before returning, so IMGUI's Begin and End calls
            // stay paired.
            if (!open) { GUILayout.EndVertical(); return; }   // collapsed: header row only

            GUILayout.Space(2);
            GUILayout.BeginHorizontal();
            // Manage column
            GUILayout.BeginVertical(GUILayout.Width(manageW + 6));
            if (Button("Kill",Kind.Bad,GUILayout.Width(manageW))) Say(Actions.Kill(p)?"Killed "+Game.NameOf(p):"Failed");
            if (Button("Revive",Kind.Good,GUILayout.Width(manageW))) Say(Actions.Revive(p)?"Revived "+Game.NameOf(p):"Not dead / failed");
            if (Button("Heal",Kind.Good,GUILayout.Width(manageW))) Say(Actions.Heal(p)?"Healed "+Game.NameOf(p):"Heal failed");
            if (Button("Crown",Kind.Accent,GUILayout.Width(manageW))) Say(Actions.GiveCrown(p) ? Game.NameOf(p)+" got the crown" : "Failed: "+Game.LastError);
            TipLast("Puts the king's crown on this player.");
            if (Button("To truck",Kind.Info,GUILayout.Width(manageW))) Say(Actions.ToTruck(p,0)?"Moved to the truck":"Failed: "+Game.LastError);
            if (Button("To extraction",Kind.Info,GUILayout.Width(manageW))) Say(Actions.ToExtraction(p,SelectedEx(),0f)?"Sent to "+ExName(SelectedEx()):"Failed: "+Game.LastError);
            // The tooltip below repeats this condition so it lands on "To me" only when that
            // button was drawn. Otherwise it would attach to "To extraction". The player is placed
            // 1.5 units in front of you.
            if (!isMe && me!=null && Button("To me",Kind.Info,GUILayout.Width(manageW))) Say(Game.TeleportPlayer(p, me.transform.position + me.transform.forward*1.5f, me.transform.rotation, "to me", true)?Game.NameOf(p)+" came to you":"Failed: "+Game.LastError);
            if (!isMe && me!=null) TipLast("Brings this player to where you stand.");
            if (Button("Clear all",Kind.Bad,GUILayout.Width(manageW))) { Extras.ClearUpgrades(p, true); Say("Cleared "+Game.NameOf(p)); _lvlAt=0; }
            TipLast("Clear all their upgrades");
            if (!isMe && Game.IsHost())
            {
                // _modKey holds the one card whose kick or ban prompt is open, and _modBan picks
                // which prompt. Opening a prompt on another card closes this one.
                if (_modKey == key && _modBan)
                {
                    // How long to ban. Every choice but "Forever" expires on its own.
                    GUILayout.Label(T("Ban for"), _small, GUILayout.Width(manageW));
                    int[] days = { 1, 7, 31, 0 };   // 0 = forever
                    foreach (var dd in days)
                        if (Button(dd == 0 ? "Forever" : dd + " day" + (dd > 1 ? "s" : ""), Kind.Bad, GUILayout.Width(manageW)))
                        {
                            // The name is taken before the ban acts on the player, and the message
                            // is built from it.
                            string bn = Game.NameOf(p);
                            bool ok = Moderation.BanPlayer(p, dd);
                            Say(ok ? bn + T(" is banned") + (dd == 0 ? T(" forever") : T(" for ") + dd + (dd > 1 ? T(" days") : T(" day"))) : T("Ban failed: ") + Game.LastError);
                            // The prompt closes whether the ban worked or not. The message says
                            // which.
                            _modKey = null;
                        }
                    if (Button("Cancel", Kind.Normal, GUILayout.Width(manageW))) _modKey = null;
                }
                else if (_modKey == key)
                {
                    // Yes stays disabled for a quarter second after Kick was clicked, so a double
                    // click on Kick cannot also confirm the kick.
                    bool enabled = Time.unscaledTime - _modAskedAt > 0.25f;
                    GUILayout.Label(T("Kick?"), _small, GUILayout.Width(manageW));
                    GUI.enabled = enabled;
                    if (Button("Yes", Kind.Bad, GUILayout.Width(manageW)) && enabled) { string bn = Game.NameOf(p); bool ok=Moderation.Kick(p); Say(ok?bn+" was kicked (can join again later)":"Kick failed: "+Game.LastError); _modKey=null; }
                    // Set back to true so the controls after the prompt take clicks again.
                    GUI.enabled = true;
                    if (Button("No", Kind.Normal, GUILayout.Width(manageW))) _modKey = null;
                }
                else
                {
                    if (Button("Kick", Kind.Warn, GUILayout.Width(manageW))) { _modKey = key; _modBan = false; _modAskedAt = Time.unscaledTime; }
                    TipKick("Kick: removes this player from your lobby. They can join again later.");
                    if (Button("Ban", Kind.Bad, GUILayout.Width(manageW))) { _modKey = key; _modBan = true; _modAskedAt = Time.unscaledTime; }
                    TipKick("Ban: kicks this player and keeps removing them every time they come back, for however long you pick (1 day / 7 days / 31 days / forever). Saved to disk, so it survives a restart. Undo it any time under 'Banned players'.");
                }
            }
            GUILayout.EndVertical();
            // Game powers column
            GUILayout.BeginVertical(GUILayout.Width(tokW + 12));
            if (isMe)
            {
                if (Tog("God", Actions.GodMe, tokW)) Actions.GodMe=!Actions.GodMe;
                // Defaults to off when the field can't be read. The click writes the game's field
                // and Powers.NoTumble together so they stay in step.
                bool nt = Game.Get<bool>(PlayerController.instance, "DebugNoTumble", false);
                if (Tog("No tumbling", nt, tokW)) { Game.Set(PlayerController.instance, "DebugNoTumble", !nt); Powers.NoTumble = !nt; }
            }
            else
            {
                if (Tog("God", Actions.InSet(Actions.GodSet,p), tokW)) Actions.Toggle(Actions.GodSet,p);
                TipLast("God mode for this player: hits from monsters and traps never reach him, his health is kept full and he is put back up at once if he still dies. Handled by the host, so it works without Lobby Warden too.");
                if (Tog("No tumbling", Actions.InSet(PlayerPowers.NoTumble,p), tokW)) Actions.Toggle(PlayerPowers.NoTumble,p);
                if (Tog("Enemies ignore", Actions.InSet(PlayerPowers.EnemiesIgnore,p), tokW)) Actions.Toggle(PlayerPowers.EnemiesIgnore,p);
                TipLast("Monsters don't notice or attack this player at all.");
            }
            if (Tog("Cart can't hit", Actions.InSet(PlayerPowers.CartSafe,p), tokW)) Actions.Toggle(PlayerPowers.CartSafe,p);
            TipLast("Nobody can knock this player over: not carts, hits or throws. The player can still tumble or launch himself with the tumble key.");
            if (Tog("Repeat kill (Punish)", Actions.InSet(Actions.KillLoop,p), tokW)) Actions.Toggle(Actions.KillLoop,p);
            TipLast("Kills and revives this player again and again until you switch it off.");
            if (Tog("Wings pink", Wings.IsPink(p), tokW)) Wings.Set(p, true);
            TipLast("Pink flapping wings on this player's back, all the time. Tick again to take them off. Everybody in the room sees them; players with Lobby Warden see the wings moving also when he stands still.");
            if (Tog("Wings blue", Wings.IsBlue(p), tokW)) Wings.Set(p, false);
            TipLast("Blue flapping wings on this player's back (the game's own colour), all the time. Tick again to take them off.");
            GUILayout.EndVertical();
            // The other mods are computed here once and the Mods tag below reuses them.
            var otherMods = (!isMe && mods != null)
                ? ModGate.Names(mods).Where(n => !n.StartsWith("lw", StringComparison.OrdinalIgnoreCase)).ToList()
                : new List<string>();
            // Lobby Warden's own rights (teleport, cart runner, carry, wings, kill): only players
            // we know carry Lobby Warden can hold them, and this host sets them.
            GUILayout.BeginVertical();
            if (allowable)
            {
                bool cart = Perms.IsCart(p);
                // FULL counts as every right. A right covered only by FULL shows ticked, and
                // clicking it gives a message instead of changing the separate flag.
                bool full = Perms.AllowFull.Contains(sid);
                if (Tog("Allow Lobby Warden", allowed, tokW)) { Perms.SetAllowed(p, !allowed); Say(!allowed?Game.NameOf(p)+" may now use the Lobby Warden teleports":Game.NameOf(p)+" may no longer use Lobby Warden"); }
                TipLast("What they get: they can teleport THEMSELVES to the truck, to the extraction point or to another player, and use their own God mode, never-tire and no-tumbling, from their own Lobby Warden menu. Nothing else. You do the teleport and can switch it off any time. The ticks next to it add more rights.");
                if (Tog("Allow Cart runner", cart || full, tokW)) { if (full&&!cart) Say("FULL access already includes the cart runner"); else { Perms.SetCart(p,!cart); Say(!cart?Game.NameOf(p)+" may now use the cart runner":Game.NameOf(p)+" may no longer use the cart runner"); } }
                TipLast("They get the Cart runner in their own Lobby Warden menu: call a cart to them, send it to the extraction, back to the truck, open an extraction, switch cart, stop. YOUR Lobby Warden drives the cart, and the Cart runner has to be on in your 'Cart options'. Works without 'Allow Lobby Warden'.");
                bool carry = Perms.IsCarry(p);
                if (Tog("Allow carry players", carry || full, tokW)) { if (full&&!carry) Say("FULL access already includes carrying players"); else Perms.SetCarry(p, !carry); }
                TipLast("They may pick up other players (and dead players' heads) and carry them on their back in your server. 'Carry on your back' has to be on in your Players rules. Also for players who carry with CarryFriend: without this tick they cannot carry here.");
                bool wings = Perms.IsWings(p);
                if (Tog("Allow give wings", wings || full, tokW)) { if (full&&!wings) Say("FULL access already includes giving wings"); else Perms.SetWings(p, !wings); }
                TipLast("They may switch wings on for the other players in your server, from their own Lobby Warden menu. YOUR Lobby Warden hands them out, which is what makes the game's own wings show for everybody - also for players without the mod. Works without 'Allow Lobby Warden'.");
                bool kill = Perms.IsKill(p);
                if (Tog("Allow kill players", kill || full, tokW)) { if (full&&!kill) Say("FULL access already includes killing players"); else Perms.SetKill(p, !kill); }
                TipLast("They may kill other players in your server from their own Lobby Warden menu (never you, the host). Works without 'Allow Lobby Warden'.");
                // The teleport scopes appear only once the base right is on.
                if (allowed)
                {
                    // The tick shows the set or FULL, but a click toggles only the set. Under FULL
                    // the tick stays on either way.
                    if (Tog("Allow item teleport", Perms.AllowValuables.Contains(sid)||full, tokW)) Perms.SetScope(p, Perms.AllowValuables, !Perms.AllowValuables.Contains(sid));
                    TipLast("Right: they can ask your Lobby Warden to bring valuables (loot) to where they stand.");
                    if (Tog("Allow player teleport", Perms.AllowOtherPlayers.Contains(sid)||full, tokW)) Perms.SetScope(p, Perms.AllowOtherPlayers, !Perms.AllowOtherPlayers.Contains(sid));
                    TipLast("Right: they can bring other players to themselves, or send other players to the truck or the extraction point. Moving only themselves is already included in 'Allow Lobby Warden'.");
                    if (Tog("Allow extraction", Perms.AllowExtraction.Contains(sid)||full, tokW)) Perms.SetScope(p, Perms.AllowExtraction, !Perms.AllowExtraction.Contains(sid));
                    TipLast("Right: they can open an extraction point and finish one for no money.");
                    if (Tog("FULL Lobby Warden access", full, tokW)) Perms.SetScope(p, Perms.AllowFull, !full);
                    TipLast("Every right above at once, including anything new added later, and on top of that: Cart can't hit for themselves, revive themselves and other dead players, kick players (never ban), give other players pink or blue wings, and destroy / bring / despawn monsters. Only for people you trust completely.");
                }
            }
            else if (!isMe && Game.IsHost() && CarryBridge.HasCarryFriend(p))
            {
                // Players who carry with CarryFriend but have no usable Lobby Warden still get the carry right.
                bool on = Perms.IsCarry(p);
                // This branch is reached only when the player's Lobby Warden is missing or too old
                // but CarryFriend is found.
                if (Tog("Allow carry players", on, tokW)) Perms.SetCarry(p, !on);
                TipLast("They may pick up other players (and dead players' heads) and carry them on their back in your server. 'Carry on your back' has to be on in your Players rules. Also for players who carry with CarryFriend: without this tick they cannot carry here.");
            }
            // Whether their other mods may act on OTHER players. Only shown when they run other mods.
            if (!isMe && mods != null && otherMods.Count > 0 && Game.IsHost())
            {
                // Only used to pick the tooltip: whether blocking changes anything for this
                // player.
                var ctrl = ModGate.ControlNames(mods);
                bool gateOn = ModGate.IsAllowed(sid);
                if (Tog("Allow their mods", gateOn, tokW))
                {
                    ModGate.SetAllowed(sid, !gateOn);
                    Say(!gateOn ? Game.NameOf(p) + " may use their mods on other players" : Game.NameOf(p) + "'s mods are blocked on other players");
                }
                TipLast(ctrl.Count > 0
                    ? "Off: kill, revive and heal on other players from their mod are blocked. On: allowed."
                    : "They run mods, but none that act on other players.");
            }
            GUILayout.EndVertical();
            GUILayout.FlexibleSpace();
            GUILayout.EndHorizontal();
            // Data row. One tag per mod, in the same tag row as Slots and To player - so a player
            // with many mods wraps exactly like the ones above instead of taking its own grid.
            if (!isMe && mods != null)
            {
                // Example: three mods on a player without Lobby Warden read "3 other mods
                // detected".
                string modsShown=otherMods.Count==0?T("no other mods"):otherMods.Count+T(otherMods.Count==1?" other mod":" other mods")
                    +(otherMods.Count>0 && !mods.LobbyWarden ? T(" detected") : "");
                FlowBegin("Mods");
                // About 8 pixels a character plus 50, capped at 260. Example: "3 other mods" is 12
                // characters, so 146.
                string modsLabel=modsShown; float modsW=Mathf.Min(260f,50f+modsShown.Length*8);
                // Only the first 20 mods are named. Example: with 25 mods the tooltip ends with
                // "and 5 more".
                string modsTip = otherMods.Count>0
                    ? "Mods found on this player: "+string.Join(", ",otherMods.Take(20).ToArray())+(otherMods.Count>20?T(" and ")+(otherMods.Count-20)+" "+T("more"):"")+(mods.LobbyWarden?".":". Without Lobby Warden only the mods that leave a trace in the game's player data can be seen, so he may have more.")
                    : (mods.GameKeys.Count>0
                        ? "No mods found. The only extra data on this player is the game's own: "+string.Join(", ",mods.GameKeys.Select(k=>k+" - "+Mods.GameData[k]).ToArray())
                        : (mods.LobbyWarden?"This player's mod list is not shared with you.":"No mods found on this player."));
                FTag(modsLabel, modsW, modsTip);
                var ctrlTag = ModGate.ControlNames(mods);
                // The second tag appears only when some of their mods act on other players.
                if (otherMods.Count > 0 && Game.IsHost() && ctrlTag.Count > 0)
                {
                    string modsShown2 = string.Join(", ", ctrlTag.ToArray());
                    FTag(modsShown2, Mathf.Min(220f, 40f + modsShown2.Length * 8),
                        "Mods of this player that act on other players.");
                }
                if (mods.LobbyWarden) FTag("Lobby Warden "+mods.HtVersion+(Perms.VersionOk(mods.HtVersion)?"":" "+T("(too old)")), 170f, null);
                FlowEnd();
            }
            // Carried things, one tag each; the colour says what it is.
            if (MoreTools.SlotView != null && MoreTools.SlotView.Value && Game.IsHost())
            {
                var cp = CarriedColoured(p);
                if (cp.Count > 0) { FlowBegin("Slots"); foreach (var it in cp) SlotTag(it.Key, it.Value); FlowEnd(); }
            }
            // Quick row: send this player to another player, directly (not a 'to me' click away)
            var otherP = _players.Where(o => o != null && o != p && !Game.IsLocal(o)).ToList();
            if (otherP.Count > 0)
            {
                FlowBegin("To player");
                foreach (var o in otherP)
                    if (FBtn(Trunc(Game.NameOf(o),13), Kind.Normal, _compact ? 96 : 118, null))
                        Say(Game.TeleportPlayer(p, o.transform.position + o.transform.right*1f + Vector3.up*0.3f, o.transform.rotation, "to player", true)
                            ? Game.NameOf(p)+" sent to "+Game.NameOf(o) : "Failed: "+Game.LastError);
                FlowEnd();
            }
            GUILayout.EndVertical();   // outer card column
        }

        void ModPanelAmountRow()
        {
            GUILayout.Label(T("Amount"), _small, GUILayout.Width(58), GUILayout.Height(30));
            int[] amtOpt = { 1, 5, 10, 20, 50 };
            foreach (var a in amtOpt)
                if (Chip(a.ToString(), _upgAmount == a, GUILayout.Width(40))) _upgAmount = a;
            // The chips set the usual amounts. The field takes any other, with 1 and 999 passed as
            // its bounds.
            _upgAmount = NumField("upgAmountPanel", ref _upgText, _upgAmount, 1, 999, 54);
        }
        // The Extra shop tab: cosmetic tokens and revive in the shop, grouped in cards.
        void DrawExtraShop()
        {
            Card("Cosmetic tokens", () =>
            {
                TokenSpeedBody();
                GiveTokensRows();
            });
            Card("Revive in the shop", () =>
            {
                Sw(ExtraShop.ReviveOn, "Revive in the shop",
                    "A player who dies in the shop comes back by himself.");
                SlideCfg(ExtraShop.ReviveAfter, "After (seconds)", 1f, 60f, "0.0");
            });
        }

        // Cosmetic tokens for yourself: one rarity (or several), an amount, then give or take away.
        void GiveTokensRows()
        {
            GUILayout.BeginHorizontal();
            GUILayout.Label(T("Rarity"), _lbl, GUILayout.Width(80f));
            // _tokSel holds the picked rarities as their int values, as the game stores its tokens.
            foreach (SemiFunc.Rarity r in Enum.GetValues(typeof(SemiFunc.Rarity)))
            {
                string nm = System.Text.RegularExpressions.Regex.Replace(r.ToString(), "([a-z])([A-Z])", "$1 $2");
                if (ChipCol(nm, _tokSel.Contains((int)r), CrateColour(nm), GUILayout.Width(120f)))
                {
                    // Several: a click adds or removes the rarity. One: it becomes the only one.
                    if (!_tokMulti) _tokSel.Clear();
                    if (!_tokSel.Remove((int)r)) _tokSel.Add((int)r);
                }
            }
            if (Chip("Several", _tokMulti, GUILayout.Width(100f)))
            {
                _tokMulti = !_tokMulti;
                // Back to one rarity: the lowest picked one stays.
                if (!_tokMulti && _tokSel.Count > 1) { int keep = _tokSel.Min(); _tokSel.Clear(); _tokSel.Add(keep); }
            }
            GUILayout.FlexibleSpace();
            GUILayout.EndHorizontal();

            GUILayout.BeginHorizontal();
            GUILayout.Label(T("Amount"), _lbl, GUILayout.Width(80f));
            foreach (int v in new[] { 1, 5, 10, 50 })
                if (Chip(v.ToString(), _tokAmount == v, GUILayout.Width(56f))) _tokAmount = v;
            _tokAmount = NumField("tokAmount", ref _tokText, _tokAmount, 1, 999, 70f);
            GUILayout.Space(10f);
            // Both buttons are greyed out while no rarity is picked.
            GUI.enabled = _tokSel.Count > 0;
            if (Button("Give", Kind.Good, GUILayout.Width(100f)))
            {
                int n = 0;
                foreach (int r in _tokSel.ToList()) n += Extras.GiveCosmeticTokens((SemiFunc.Rarity)r, _tokAmount);
                Say(n > 0 ? "Gave yourself " + n + " token(s)" : "No tokens given (only in a run)");
            }
            if (Button("Take away", Kind.Warn, GUILayout.Width(120f)))
            {
                int n = 0;
                foreach (int r in _tokSel.ToList()) n += Extras.TakeCosmeticTokens((SemiFunc.Rarity)r, _tokAmount);
                Say("Took " + n + " token(s) away");
            }
            GUI.enabled = true;
            GUILayout.FlexibleSpace();
            GUILayout.EndHorizontal();
        }
    }
}
