// Left out of the build (LobbyWarden.csproj): old bodies of Players > People and of the Me tab that call members defined nowhere; TargetPages and MePages (HostMenu.TargetPages.cs) draw these pages now.
namespace LobbyWarden
{
internal partial class HostMenu
{
    // HostMenu.Pages.cs, DrawPlayers: the "People" sub-page, after the other sub-pages return.
    private void DrawPeople()
    {
        // Rows are matched against this by reference: if it comes back null, no row counts as
        // yours, so every player, you included, gets move buttons.
        var me = Game.Me();
        // Null entries are left out of the count, and the loop below skips them, so the title
        // matches the rows.
        var n = _players.Count(p => p != null);
        // The count in the title is computed before the card and its rows are drawn, from the same
        // _players list the rows walk.
        Card("Players (" + n + ")", delegate
        {
            foreach (var p in _players)
            {
                if (p == null)
                    continue;
                // Every row opens a horizontal group that is closed after the Profile button,
                // whether or not that button was pressed.
                GUILayout.BeginHorizontal();
                var self = p == me;
                // Names can carry decorations from other mods; show them plain.
                var pName = AvatarTag.Plain(p.playerName);
                // "extracted" is checked first, so a player whose head is in the extraction point
                // shows as extracted even while their avatar is disabled.
                GUILayout.Label((self ? "You   " : "      ") + pName + (p.playerDeathHead.inExtractionPoint ? "   " + Lang.T("extracted") : p.playerAvatarVisuals.isDisabled ? "   " + Lang.T("dead") : ""), _lbl);
                GUILayout.FlexibleSpace();
                // The message depends on whether Profile.Open reports success, and it is shown
                // through Say while the row's group is still open.
                if (Button("Profile", Kind.Normal, GUILayout.Width(82f)))
                    Say(Profile.Open(p.steamID) ? "Opened the profile" : "Could not open a profile window");
                GUILayout.EndHorizontal();
                // You get no move buttons for yourself.
                if (!self)
                {
                    GUILayout.BeginHorizontal();
                    GUILayout.Space(14f);
                    // This is the width of each of two buttons, after the indent and the Profile
                    // column.
                    var half = GUILayout.Width((PageW() - 160f) / 2f);
                    // The second argument picks the destination: 0 beside you, 1 the truck, and 2
                    // the selected extraction. Option 2 is used only on the Actions card and is
                    // the only call with a non-null target. With a page 760 wide, each of these
                    // two buttons is (760 − 160) / 2 = 300.
                    if (Button("One to me", Kind.Normal, half))
                        Say(_tp.MovePlayer(p, 0, null) ? "Sent " + pName + " to you" : "Failed");
                    if (Button("One to the truck", Kind.Normal, half))
                        Say(_tp.MovePlayer(p, 1, null) ? "Sent " + pName + " to the truck" : "Failed");
                    GUILayout.EndHorizontal();
                }
            }
        });

        // Heal, Revive and Scare go through Every with the text to report; the move, warn, kick
        // and ban buttons go through ForOne with a lambda that acts on one player.
        Card("Actions for " + Who(), delegate
        {
            // Cols draws the two delegates side by side: the battery and sound switches on the
            // left, revive and truck lock on the right.
            Cols(
                () =>
                {
                    Sw(Actions.ChargeBats, "Batteries stay full", "This player's items do not run out.");
                    Sw(Actions.SoundSpam, "Screamer and microphone filter", "One-shot screams are cut off, and if Voice suppression is switched on it is switched on for them as well.");
                    Sw(Actions.SoundFilter, "Microphone filter on", "The noise filter on their microphone: keyboard, dice and button noise is not streamed.");
                },
                () =>
                {
                    Sw(Actions.AutoReviveYou, "Auto-revive for them", "When they die, they come back by themselves.");
                    SlideCfg(Actions.Point("AutoRevive"), "Revived at", 0, 2, Place(0));
                    Sw(Actions.Locked, "Lock in the truck", "They may not leave the truck on their own.");
                });
            GUILayout.BeginHorizontal();
            // This is the width of each of three buttons per row; 44 allows for the card's
            // margins.
            var half = GUILayout.Width((PageW() - 44f) / 3f);
            // All three button rows reuse this width. On a page 760 wide, each button is (760 −
            // 44) / 3 ≈ 238.7, and FlexibleSpace takes whatever is left.
            if (Button("Heal", Kind.Good, half)) Every(Actions.Heal, "Healed");
            if (Button("Revive", Kind.Good, half)) Every(Actions.Revive, "Revived");
            if (Button("Scare", Kind.Bad, half)) Every(Actions.Scare, "Screamed");
            GUILayout.FlexibleSpace();
            GUILayout.EndHorizontal();
            GUILayout.BeginHorizontal();
            // GUI.enabled is global IMGUI state that applies to every control drawn after it. So
            // only the three move buttons are greyed out while _tp.Busy is true, and the reset to
            // true below must run before Warn, Kick and Ban are drawn.
            GUI.enabled = !_tp.Busy;
            if (Button("To me", Kind.Info, half)) ForOne(p => _tp.MovePlayer(p, 0, null));
            if (Button("To the truck", Kind.Info, half)) ForOne(p => _tp.MovePlayer(p, 1, null));
            // SelectedEx is read twice: once for the label now, and again inside the lambda when
            // it runs, so the target is whatever is selected at that moment.
            if (Button("To " + ExName(SelectedEx()), Kind.Info, half)) ForOne(p => _tp.MovePlayer(p, 2, SelectedEx()));
            GUI.enabled = true;
            GUILayout.FlexibleSpace();
            GUILayout.EndHorizontal();
            GUILayout.BeginHorizontal();
            // These three stay clickable even while _tp.Busy is true, since GUI.enabled was set
            // back to true above.
            if (Button("Warn", Kind.Warn, half)) ForOne(p => _tp.Warn(p));
            if (Button("Kick", Kind.Bad, half)) ForOne(p => _tp.Kick(p, "Kicked by host"));
            if (Button("Ban", Kind.Bad, half)) ForOne(p => _tp.Ban(p, "Banned by host"));
            GUILayout.FlexibleSpace();
            GUILayout.EndHorizontal();
        });

        Card("Upgrade to give to " + Who(), delegate
        {
            GUILayout.BeginHorizontal();
            GUILayout.Label(Lang.T("Stat"), _lbl, GUILayout.Width(50f));
            // The level is clamped every frame, so it stays between 1 and 20 before any upgrade
            // button uses it.
            _level = Mathf.Clamp(_level, 1, 20);
            // Each step is clamped again, so pressing < at 1 keeps 1 and > at 20 keeps 20.
            if (Button("<", Kind.Normal, GUILayout.Width(36f))) _level = Mathf.Max(1, _level - 1);
            GUILayout.Label(_level.ToString(), _lbl, GUILayout.Width(32f));
            if (Button(">", Kind.Normal, GUILayout.Width(36f))) _level = Mathf.Min(20, _level + 1);
            GUILayout.Space(16f);
            GUILayout.Label(Lang.T("Extra:"), _lbl, GUILayout.Width(50f));
            // The keys Oth, Med and Hea name the fields that the buttons below read back through
            // Extras.Texts: Oth for the lantern and roomba rows, Med for both medical-kit rows,
            // and Hea for both heartbeat rows.
            ExtraField("Oth");
            GUILayout.Label(Lang.T("roombas"), _small, GUILayout.Width(45f));
            ExtraField("Med");
            GUILayout.Label(Lang.T("meds"), _small, GUILayout.Width(35f));
            ExtraField("Hea");
            GUILayout.Label(Lang.T("health"), _small, GUILayout.Width(45f));
            GUILayout.EndHorizontal();

            // This is the same three-column width as on the Actions card, recomputed from PageW
            // for this card.
            var half = GUILayout.Width((PageW() - 44f) / 3f);
            GUILayout.BeginHorizontal();
            // Apply receives a lambda over p and u plus a string that, in every row here, equals
            // the name of the method the lambda calls; keep the two in step when adding a button.
            // Whatever Apply returns goes straight to Say.
            if (Button("Health upgrade", Kind.Normal, half)) Say(Apply((p, u) => u.PlayerUpgradeHealth(p, _level), "PlayerUpgradeHealth"));
            if (Button("Stamina", Kind.Normal, half)) Say(Apply((p, u) => u.PlayerUpgradeStamina(p, _level), "PlayerUpgradeStamina"));
            if (Button("Throw strength", Kind.Normal, half)) Say(Apply((p, u) => u.PlayerUpgradeThrow(p, _level), "PlayerUpgradeThrow"));
            GUILayout.FlexibleSpace();
            GUILayout.EndHorizontal();
            GUILayout.BeginHorizontal();
            if (Button("Speed", Kind.Normal, half)) Say(Apply((p, u) => u.PlayerUpgradeSpeed(p, _level), "PlayerUpgradeSpeed"));
            if (Button("Items carried", Kind.Normal, half)) Say(Apply((p, u) => u.PlayerUpgradeExtraItem(p, _level), "PlayerUpgradeExtraItem"));
            if (Button("Longer torch beam", Kind.Normal, half)) Say(Apply((p, u) => u.PlayerUpgradeLaserAimLength(p, _level), "PlayerUpgradeLaserAimLength"));
            GUILayout.FlexibleSpace();
            GUILayout.EndHorizontal();
            GUILayout.BeginHorizontal();
            // Both lantern-related buttons read the same Oth field with the same Cfg.CsOverload,
            // and neither uses the level set above.
            if (Button("Others into the lantern", Kind.Normal, half)) Say(Apply((p, u) => u.LightPlayerUpgradeRemoval(p, Extras.Texts("Oth", Cfg.CsOverload)), "LightPlayerUpgradeRemoval"));
            if (Button("Reset roombas hit", Kind.Normal, half)) Say(Apply((p, u) => u.LightPlayerUpgradeRemovalCount(p, Extras.Texts("Oth", Cfg.CsOverload)), "LightPlayerUpgradeRemovalCount"));
            if (Button("Poison resistance", Kind.Normal, half)) Say(Apply((p, u) => u.PlayerUpgradeRevivePoison(p, _level), "PlayerUpgradeRevivePoison"));
            GUILayout.FlexibleSpace();
            GUILayout.EndHorizontal();
            GUILayout.BeginHorizontal();
            // The two medical-kit rows share the Med field but pass different config values,
            // CsMeds and CsMedsUsed.
            if (Button("Medical kits back", Kind.Normal, half)) Say(Apply((p, u) => u.PlayerUpgradeMediAfterLevel(p, Extras.Texts("Med", Cfg.CsMeds)), "PlayerUpgradeMediAfterLevel"));
            if (Button("Medical kits used", Kind.Normal, half)) Say(Apply((p, u) => u.PlayerUpgradeMediReset(p, Extras.Texts("Med", Cfg.CsMedsUsed)), "PlayerUpgradeMediReset"));
            // AllUpgradesReset is the only call in this card that takes the player alone, with no
            // level and no extra field.
            if (Button("All goodies", Kind.Normal, half)) Say(Apply((p, u) => u.AllUpgradesReset(p), "AllUpgradesReset"));
            GUILayout.FlexibleSpace();
            GUILayout.EndHorizontal();
            GUILayout.BeginHorizontal();
            if (Button("Heartbeat", Kind.Normal, half)) Say(Apply((p, u) => u.PlayerHealthAdd(p, Extras.Texts("Hea", Cfg.CsHearts), Cfg.CsHealth), "PlayerHealthAdd"));
            if (Button("Heartbeat reset", Kind.Normal, half)) Say(Apply((p, u) => u.PlayerHealthReset(p, Extras.Texts("Hea", Cfg.CsHearts), Cfg.CsHealth), "PlayerHealthReset"));
            if (Button("Grab distance", Kind.Normal, half)) Say(Apply((p, u) => u.GrabStrengthUpgradeRange(p, _level), "GrabStrengthUpgradeRange"));
            GUILayout.FlexibleSpace();
            GUILayout.EndHorizontal();
        });

        // The card is drawn only while at least one ban exists, so an empty ban list shows no
        // heading at all.
        if (Moderation.Bans.Count > 0)
            Card("Banned players (" + Moderation.Bans.Count + ")", delegate
            {
                foreach (var b in Moderation.Bans)
                {
                    GUILayout.BeginHorizontal();
                    // The name, shortened id and reason are joined into one label with three
                    // spaces between each.
                    GUILayout.Label(b.Name + "   " + ShortId(b.SteamId) + "   " + b.Reason, _lbl);
                    GUILayout.FlexibleSpace();
                    if (Button("Unban", Kind.Warn, GUILayout.Width(88f)))
                        Say(Moderation.Unban(b.SteamId) ? b.Name + " is unbanned" : "Failed");
                    GUILayout.EndHorizontal();
                }
            });
    }

    // HostMenu.Settings.cs: the old body of DrawMe.
        private void DrawMe()
        {
            // With no local avatar the voice card is skipped and Body size is drawn instead.
            PlayerAvatar me = Game.Me();
            // The left delegate draws either the Voice privacy card or the Body size card, never
            // both; the right one always draws Dark world and Spam hearing.
            Cols(
                delegate ()
                {
                    // While a search filter matches one of the voice-privacy rows and the local
                    // avatar exists, only the Voice privacy card is drawn in this column. The
                    // return below skips Body size.
                    if ((IsFiltered("Hide cheaters") || IsFiltered("Hide your voice") || IsFiltered("Hear others only")) && me != null)
                    {
                        // A missing config entry counts as switched off.
                        bool hideCheaters = Rules.HideCheaters != null && Rules.HideCheaters.Value;
                        bool hideMine = Rules.HideMyVoice != null && Rules.HideMyVoice.Value;
                        bool otherOnly = Rules.HearOtherPlayersOnly != null && Rules.HearOtherPlayersOnly.Value;
                        // Looked up only while Hide cheaters is on. Otherwise the label below is
                        // not drawn and the default is never read.
                        HitSeeds seeds = hideCheaters ? MyTeam.HitCheater(me) : default(HitSeeds);
                        // The three labels tested by IsFiltered above are the labels of the three
                        // switches in this card. A switch renamed without its test would no longer
                        // bring this card up.
                        Card(
                            "Voice privacy",
                            delegate ()
                            {
                                bool h;
                                // hideCheaters was read before this switch is drawn, so switching
                                // it shows or hides the rows below only from a later draw onward.
                                Sw(Rules.HideCheaters, "Hide cheaters", "Cheaters' voice muted for you");
                                if (hideCheaters)
                                {
                                    // A missing stealth entry draws as unticked and is never
                                    // written.
                                    h = GUILayout.Toggle(Rules.HideCheaterStealth != null && Rules.HideCheaterStealth.Value, " + muted for them too, silent", GUILayout.Width(280f));
                                    // The config is written only when the entry exists and the
                                    // toggle actually changed.
                                    if (Rules.HideCheaterStealth != null && h != Rules.HideCheaterStealth.Value) { Rules.HideCheaterStealth.Value = h; }
                                    // seeds was taken from MyTeam.HitCheater(me) before the card
                                    // was drawn, so its speed, flight and strength values are
                                    // those of that moment.
                                    GUILayout.Label("Cheaters: " + MyTeam.CheaterCount() + " - yours right now: " + seeds.speed + " speed / " + seeds.flight + " flight / " + seeds.strength + " strength", _lbl);

                                    // This row holds the label, the scroll box and the right-hand
                                    // column of view and All / None controls; it closes only after
                                    // that column ends.
                                    GUILayout.BeginHorizontal();
                                    GUILayout.Label(Lang.T("Cheats to count"), _lbl, GUILayout.Width(230f));
                                    BoxW(290f, 222f);
                                    // The view flag is read once here and used for the whole list,
                                    // so a change made by the toggle further down shows on a later
                                    // draw.
                                    bool showMissing = ShowM();
                                    int left = 0;
                                    // Indexes run from 0 to CheatFlags.Count − 1, and the same
                                    // index gives the label, the key and the counted state of one
                                    // cheat.
                                    for (int c = 0; c < CheatFlags.Count; c++)
                                    {
                                        // In the default view only counted cheats are listed, and
                                        // unticking one removes its key from the mask text.
                                        bool countIt = !showMissing && CheatFlags.Counted(c);
                                        if (!showMissing && !countIt)
                                        {
                                            continue; // the default view: only the cheats that count
                                        }
                                        // Example in the default view: cheat c is counted, so
                                        // countIt is true and the toggle shows ticked. Unticking
                                        // it makes countChanged false, and ToggleTo is then called
                                        // with c's key and false.
                                        bool countChanged = GUILayout.Toggle(countIt, CheatFlags.Label(c), _hint, GUILayout.Width(270f));
                                        if (!showMissing && countChanged != countIt)
                                        {
                                            // ToggleTo returns the whole new mask text, which
                                            // replaces the config value in one write.
                                            Plugin.CheatMaskText.Value = BaseCheatMask.ToggleTo(Plugin.CheatMaskText.Value, CheatFlags.Key(c), countChanged);
                                        }
                                        if (showMissing && !countIt)
                                        {
                                            left++;
                                            GUILayout.Label(CheatFlags.Label(c), _small, GUILayout.Width(270f));
                                        }
                                    }
                                    if (showMissing && left == 0)
                                    {
                                        GUILayout.Label("Every known cheat is on the list.", _small, GUILayout.Width(270f));
                                    }
                                    // Every path through this block reaches this EndScrollView,
                                    // which pairs with BoxW above. An early exit in between would
                                    // unbalance the layout.
                                    GUILayout.EndScrollView();
                                    bool o;
                                    // This column is closed by EndVertical after the None chip,
                                    // and the outer row closes right after that.
                                    GUILayout.BeginVertical(GUILayout.Width(108f));
                                    GUILayout.Label(showMissing ? "What is missing:" : "List only:", _small, GUILayout.Width(104f));
                                    o = GUILayout.Toggle(showMissing, (showMissing ? "shown" : "show"), _hint, GUILayout.Width(104f));
                                    if (o != showMissing)
                                    {
                                        // Only the view flag changes here; the mask is left as it
                                        // is.
                                        _missingCheaters = o;
                                    }
                                    GUILayout.Space(4f);
                                    if (Chip("All", false, GUILayout.Width(104f)))
                                    {
                                        // Both buttons replace the whole mask text, sized to the
                                        // current number of known cheats.
                                        Plugin.CheatMaskText.Value = BaseCheatMask.Generate(CheatFlags.Count, false).ToString();
                                    }
                                    if (Chip("None", false, GUILayout.Width(104f)))
                                    {
                                        Plugin.CheatMaskText.Value = BaseCheatMask.Generate(CheatFlags.Count, true).ToString();
                                    }
                                    GUILayout.EndVertical();
                                    GUILayout.EndHorizontal();
                                    Hint("Click a cheat to add or remove it from the list. Your own cheats are never muted and count on you. 2 = speed jump, 4 = speed, 8 = strength, 16 = launch, 32 = bubble, 64 = hover: " + MyTeam.CheaterSourcesText());
                                }
                                // Drawn whether or not Hide cheaters is on; it sits below the
                                // cheater rows when they show.
                                Sw(Rules.HideMyVoice, "Hide your voice", "You cannot be heard (game's local Mute, synced everywhere)");
                                Hint(
                                    "Changes on their side. Your own cheats: meter, always-voice, cheat effect, forked mod UI.");
                                Sw(Rules.HearOtherPlayersOnly, "Hear others only", "Your own loudspeaker silenced, you can always listen");
                                // otherOnly, like hideCheaters, was read before its switch is
                                // drawn, so a change shows on a later draw.
                                if (otherOnly)
                                {
                                    // Only the first matching case shows a hint, so the order
                                    // matters. me cannot be null here because the outer test
                                    // required it, and Megaphone.isTalking is read only after
                                    // Megaphone has been checked against null.
                                    if (!me.isLocal) { Hint("You live out there."); }
                                    else if (!MyTeam.HasPhones) { Hint("No loudspeaker? (no PlayerVoiceChat): nothing to do."); }
                                    else if (MyTeam.MegaphoneMuted == MegaphoneTruth.VMute) { Hint("The megaphone's MUTE switch is ON on your avatar now, which mutes all voice playback - it is owned by Enhanced Monsters and comes back after each respawn."); }
                                    else if (MyTeam.Megaphone == null) { Hint("The megaphone script is not attached yet (usually right after joining; Spam hearing sharing a team is not a speaker). Not voice activity: the slider only reveals who would talk over you."); }
                                    else { Hint(MyTeam.Megaphone.isTalking ? "On. Nobody hears your mic now (they read your voice from your body)." : "Standing by - nobody hears your mic now (they read your voice from your body)."); }
                                }
                            });
                        // This returns from the left column's delegate only; the right column and
                        // VoiceSuppressCard are still drawn.
                        return;
                    }

                    // Reached when no voice-privacy label is filtered, or when there is no local
                    // avatar.
                    Card(
                        Lang.T("Body size"),
                        delegate ()
                        {
                            // A slider from 0.6 to 2 shown with two decimals; per the hint below,
                            // 1 is the normal size.
                            SlideCfg(Cfg.MyScale, "Body size (x)", 0.6f, 2f, "0.00");
                            // The hint shows the current value of Cfg.ScaleKey, so it follows a
                            // rebound key.
                            Hint("1.0x is normal. Below 1 is smaller, above 1 bigger (the same as " + Cfg.ScaleKey.Value + "). Every player in the lobby sees it.");
                        });
                }
            ,
                delegate ()
                {
                    Card(
                        "Dark world",
                        delegate ()
                        {
                            Lang.T("Enhanced Monsters' Dark World is only switched on when the mod is running.");
                            Sw(Plugin.DarkWorld, "Dark world", "Its own card shows when it is: in Mod options or on the Body tab.");
                            SlideCfg(Cfg.DarkLightRange, "Light radius", 1f, 3f, "0.00");
                        });
                    // SpamRadiusCard is passed as the card's body rather than called here.
                    Card(Lang.T("Spam hearing"), SpamRadiusCard);
                }
            );
            // Drawn after Cols returns, below both columns, and not affected by the return in the
            // left column.
            VoiceSuppressCard();
        }
}
}
