using System.Linq;
using ExitGames.Client.Photon;
using HarmonyLib;
using LobbyWarden;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;
using Xunit;
using U = UnityEngine.StandIn;
using P = Photon.Pun.StandIn;

// The lobby (size, lock, join any time, status box, invite, join sound), late joiners,
// the room cache and public saves, extra inventory slots.
public class LobbyTests : Fresh
{
    // The host's first second in the room: the roster is taken before anybody joins.
    Plugin Hosting() { var p = Warden(); U.Seconds(1.1f); return p; }

    [Fact]
    public void LobbyLocksSizesInvitesAndShowsJoins()
    {
        var lob = StandIn.SteamLobby();
        Warden();
        var room = PhotonNetwork.CurrentRoom;
        room.SetCustomProperties(new Hashtable { { "server_name", "Friday" } });
        U.Press(KeyCode.F1); U.Frame(2);
        // Each click of the lock row is checked after 1.2 s. The first click closes and hides the
        // Photon room and locks the Steam lobby, and the second click undoes all three.
        U.Click("Lock lobby for players to join"); U.Seconds(1.2f);
        Assert.False(room.IsOpen); Assert.False(room.IsVisible); Assert.True(lob.Locked);
        U.Click("Lock lobby for players to join"); U.Seconds(1.2f);
        Assert.True(room.IsOpen); Assert.True(room.IsVisible); Assert.False(lob.Locked);
        U.Click("+"); U.Frame(2);
        // One "+" leaves the size at 7 in all three places: the Photon room, the Steam lobby and
        // GameManager. The status box then shows "2/7", the host plus Bob out of 7.
        Assert.Equal(7, room.MaxPlayers); Assert.Equal(7, lob.MaxMembers); Assert.Equal(7, GameManager.instance.maxPlayers);
        U.Click("Invite"); U.Frame();
        Assert.Equal(1, SteamLobbyManager.instance.invites);
        P.AddPlayer("Bob"); U.Seconds(3.5f);
        // Within 3.5 s of Bob joining, the plain name set above comes back with the "[LOBBY
        // WARDEN] " tag in front. The status box lists the name, the PUBLIC and OPEN state, the
        // count and the join and loading lines, and the join sound is logged at its 0.80 volume.
        Assert.Equal("[LOBBY WARDEN] Friday", room.CustomProperties["server_name"]);
        foreach (string s in new[] { "Friday", "PUBLIC", "OPEN", "2/7", "Player joined: ", "Bob", "Loading in: " })
            Assert.Contains(s, U.Drawn);
        Assert.True(Logged("[JOINSOUND] played at volume 0.80"));
    }

    [Fact]
    public void LateJoinerIsPlacedVouchedAndCaughtUp()
    {
        Hosting();
        var host = PlayerAvatar.instance;
        var open = StandIn.Extraction("Extraction A", goal: 2000);
        var done = StandIn.Extraction("Extraction B", goal: 0);
        // Extraction A is started with a goal of 2000 and B is already Completed, so the catch-up
        // has both an active and a finished point to send to Bob.
        open.OnClick(); done.StateSet(ExtractionPoint.State.Completed);
        StandIn.RoomModule("Module Hall");
        var bob = P.AddPlayer("Bob"); var a = StandIn.Avatar(bob);
        // Both voice objects get a PhotonView, because UpdateMyPlayerVoiceChat is expected both to
        // Bob and, for Bob's voice, to the host.
        foreach (var av in new[] { host, a }) av.voiceChat.gameObject.AddComponent<PhotonView>();
        a.Spawn(new Vector3(3, 0, 0), Quaternion.identity, false);
        host.transform.position = new Vector3(20, 0, 20);
        host.Spawn(Vector3.zero, Quaternion.identity, false);
        // The host's own Spawn to the origin is expected to leave him at (20,0,20). The test with
        // the late-join switches off expects the spawn point to be taken instead.
        Assert.Equal(new Vector3(20, 0, 20), host.transform.position);
        a.transform.position = new Vector3(40, 0, 0);
        U.Seconds(1.1f);
        P.Rpc(a.photonView, "LoadingLevelAnimationCompletedRPC", bob);
        P.Rpc(RoundDirector.instance.GetComponent<PhotonView>(), "RequestExtractionPointActivationRPC", bob, done.GetComponent<PhotonView>().ViewID);
        // Bob's request to start the finished point B is refused, and B stays Completed.
        Assert.Equal(ExtractionPoint.State.Completed, Game.StateOfExtraction(done));
        U.Seconds(25);
        var toBob = P.Rpcs.Where(r => r.To == bob).Select(r => r.Method).ToList();
        foreach (string m in new[] { "LoadingLevelAnimationCompletedRPC", "UpdateMyPlayerVoiceChat", "ModuleConnectionSetRPC",
            "HaulGoalSetRPC", "ExtractionPointActivateRPC", "StateSetRPC", "NavMeshSetupRPC", "SyncHaul" })
            Assert.Contains(m, toBob);
        Assert.Contains(P.Rpcs, r => r.Method == "UpdateMyPlayerVoiceChat" && r.View == a.photonView && r.To == PhotonNetwork.LocalPlayer);
        // Bob was spawned at (3,0,0) and then moved to (40,0,0). After the catch-up he is back on
        // his spawn point.
        Assert.Equal(new Vector3(3, 0, 0), a.transform.position);
        Assert.True(PhotonNetwork.LocalPlayer.CustomProperties.ContainsKey("lw.map"));
        Assert.True(Logged("[CATCHUP] Bob is up to date"));
        Assert.True(Logged("[JOIN] ignored a request to start extraction point 'Extraction B'"));
    }

    [Fact]
    public void RoomCacheIsCleanedAndPublicLobbiesAreSaved()
    {
        Warden();
        var pun = StandIn.RunPun();
        pun.photonView.RPC("UpdateLevelRPC", RpcTarget.AllBuffered, "Level - Manor", 1, false);
        pun.photonView.RPC("JoinSteamLobbyRPC", RpcTarget.AllBuffered, "4242");
        var cart = PhotonNetwork.InstantiateRoomObject("Cart", Vector3.zero, Quaternion.identity).GetComponent<PhotonView>();
        var bag = PhotonNetwork.InstantiateRoomObject("Bag", Vector3.zero, Quaternion.identity).GetComponent<PhotonView>();
        PhotonNetwork.Destroy(bag.gameObject); U.Frame();
        RunManager.instance.ChangeLevel(true, false);
        // Code 202 is PUN's instantiation event. Key 7 of its content holds the view ID, so this
        // collects the IDs of the instantiations that were removed from the room cache.
        var removed = P.Events.Where(e => e.Code == 202 && e.Options.CachingOption == EventCaching.RemoveFromRoomCache)
            .Select(e => ((Hashtable)e.Content)[(byte)7]).ToList();
        // The bag is removed when it is destroyed and the cart at the level change, so the IDs
        // arrive in that order.
        Assert.Equal(new object[] { bag.ViewID, cart.ViewID }, removed);
        // The level change also drops the buffered UpdateLevelRPC, and only the Steam lobby RPC
        // stays buffered.
        Assert.Equal(new[] { "JoinSteamLobbyRPC" }, P.Buffered.Select(b => b.Method));

        U.Press(KeyCode.F1); U.Frame(2); U.Click("RULES"); U.Frame(2);
        // The RULES row adds Public to the game's saved lobby types within 1 s.
        U.Click("Save runs in public lobbies"); U.Seconds(1);
        Assert.Contains(GameManager.LobbyTypes.Public, StatsManager.instance.savedLobbyTypes);
        var list = new GameObject("Server List").AddComponent<MenuPageServerList>();
        list.ButtonCreateNew();
        var saves = (MenuPageSaves)MenuManager.instance.currentPage;
        Traverse.Create(saves).Field("currentSaveFileName").SetValue("save1");
        saves.OnLoadGame();
        // Confirming the server name "Friday" for save1 is expected to log the public save and
        // send the run to the lobby menu level.
        MenuManager.instance.popUpConfirm("Friday");
        Assert.True(Logged("[SAVES] public server 'Friday' on save 'save1'"));
        Assert.Equal(RunManager.instance.levelLobbyMenu, RunManager.instance.levelCurrent);
        foreach (var a in GameDirector.instance.PlayerList) a.isDisabled = true;
        DataDirector.instance.SaveDeleteCheck();
        // With every player disabled, the delete check is expected to keep the save of this public
        // run.
        Assert.False(DataDirector.instance.saveDeleted);
        list.ButtonCreateNew(); saves.OnNewGame();
        Assert.Equal("Friday", MenuManager.instance.popUpText);
        // The new-game path asks for the name again ("Friday") and does not create the server
        // itself, so created stays 0. When the feature is off, the count is 1.
        Assert.Equal(0, list.created);
    }

    [Fact]
    public void ExtraSlotsAreAddedWithTheirKeys()
    {
        Warden();
        U.Press(KeyCode.F1); U.Frame(2); U.Click("ME"); U.Frame(2);
        U.Click("More inventory slots"); U.Seconds(0.2f); U.Press(KeyCode.F1); U.Frame(2);
        var spots = StandIn.InventoryBar().GetComponentsInChildren<InventorySpot>(true);
        // Seven spots labelled 1 to 7 are the game's three plus the four extra ones the log
        // reports.
        Assert.Equal(new[] { "1", "2", "3", "4", "5", "6", "7" }, spots.Select(s => s.GetComponentInChildren<InputGlyphText>().label.text));
        U.Press(KeyCode.Alpha5); U.Frame();
        // Key 5 reaches only the fifth spot, so the added spots are bound to their own number
        // keys.
        Assert.Equal(new[] { 0, 0, 0, 0, 1, 0, 0 }, spots.Select(s => s.inputCount));
        Assert.True(Logged("[SLOTS] 4 extra slot(s) added"));
    }

    [Fact]
    public void JoinAnyTimeVetoesTheGamesLockReopensAfterStartAndResendsTheSteamLobby()
    {
        var lob = StandIn.SteamLobby();
        Hosting();
        StandIn.RunPun();
        var room = PhotonNetwork.CurrentRoom;
        SteamLobbyManager.instance.LockLobby();
        // With join any time left on, the game's own LockLobby does not lock the Steam lobby.
        Assert.False(lob.Locked);
        room.IsOpen = false;
        new GameObject("Lobby Page").AddComponent<MenuPageLobby>().ButtonStart();
        // A room that was closed by the game is opened again when the run starts.
        Assert.True(room.IsOpen);
        var bob = P.AddPlayer("Bob"); StandIn.Avatar(bob);
        U.Seconds(27);
        // Within 27 s, Bob receives the Steam lobby RPC with the lobby id "4242".
        Assert.Contains(P.Rpcs, r => r.Method == "JoinSteamLobbyRPC" && r.To == bob && (string)r.Args[0] == "4242");
        // Once LobbyKeepOpen is off, the game's lock goes through to the Steam lobby.
        Cfg.LobbyKeepOpen.Value = false;
        SteamLobbyManager.instance.LockLobby();
        Assert.True(lob.Locked);
    }

    [Fact]
    public void NewRoomIsTaggedOnceAndUnlocked()
    {
        Warden();
        Cfg.LobbyLock.Value = true;
        P.Leave();
        PhotonNetwork.CreateRoom("r2", new RoomOptions { CustomRoomProperties = new Hashtable { { "server_name", "<color=red>[LOBBY WARDEN] Friday</color>" } } });
        // Colour tags and the existing tag are stripped, so the name carries exactly one tag, and
        // the lock setting starts off in the new room.
        Assert.Equal("[LOBBY WARDEN] Friday", PhotonNetwork.CurrentRoom.CustomProperties["server_name"]);
        Assert.False(Cfg.LobbyLock.Value);
    }

    [Fact]
    public void StatusBoxShowsKicksBansAndLeaves()
    {
        Warden();
        var bob = StandIn.Avatar(P.AddPlayer("Bob"));
        var carl = StandIn.Avatar(P.AddPlayer("Carl"));
        U.Seconds(0.5f);
        Moderation.Kick(bob); Moderation.BanPlayer(carl); U.Seconds(0.5f);
        foreach (string s in new[] { "Player got KICKED!", "PLAYER BANNED - FOREVER", "Player left: ", "Bob", "Carl" })
            Assert.Contains(s, U.Drawn);
        // Switching the status box off removes it by the next frame, including its "SERVER: "
        // line.
        Cfg.LobbyStatusOn.Value = false; U.Frame();
        Assert.DoesNotContain("SERVER: ", U.Drawn);
    }

    [Fact]
    public void InviteButtonJoinsThePauseMenuOnlyWithALobby()
    {
        // A lobby id of 0 counts as having no lobby, so the pause menu gets no invite button.
        var lob = StandIn.SteamLobby(0);
        Warden();
        var none = StandIn.PauseMenu(); U.Frame(2);
        Assert.Null(none.transform.Find("LW_InviteButton"));
        lob.Id = new SteamLobbyManager.SteamId { Value = 4242 };
        var esc = StandIn.PauseMenu(); U.Frame(2);
        var invite = esc.transform.Find("LW_InviteButton");
        Assert.Equal("INVITE", invite.GetComponent<MenuButton>().buttonTextString);
        // With a lobby, the invite button takes y 20 and Quit game moves down to -20.
        Assert.Equal(new[] { 20f, -20f }, new[] { invite.localPosition.y, esc.transform.Find("Quit game").localPosition.y });
        invite.GetComponent<UnityEngine.UI.Button>().onClick.Invoke();
        Assert.Equal(1, SteamLobbyManager.instance.invites);
        // The lobby ends and comes back: the button goes and returns, and Quit game with it.
        lob.Id = default; esc.gameObject.AddComponent<MenuPageEsc>(); U.Frame(2);
        // A rebuilt pause page without a lobby puts Quit game back at 20, and with the lobby again
        // it returns to -20.
        Assert.Equal(20f, esc.transform.Find("Quit game").localPosition.y);
        lob.Id = new SteamLobbyManager.SteamId { Value = 4242 }; esc.gameObject.AddComponent<MenuPageEsc>(); U.Frame(2);
        Assert.Equal(-20f, esc.transform.Find("Quit game").localPosition.y);
    }

    [Fact]
    public void JoinSoundFollowsItsSwitchAndVolume()
    {
        Warden();
        Cfg.JoinSoundOn.Value = false;
        P.AddPlayer("Bob"); U.Seconds(0.5f);
        // With the switch off, a join plays nothing.
        Assert.Empty(U.Played);
        U.Press(KeyCode.F1); U.Frame(2); U.Click("LATE JOIN"); U.Frame(2);
        U.Click("Test join sound"); U.Frame();
        // The test row plays even while the switch is off, at the default volume of 0.8.
        Assert.Equal(0.8f, U.Played.Single().Volume, 3);
        Cfg.JoinSoundVolume.Value = 0; U.Click("Test join sound"); U.Frame();
        // At volume 0 the test plays nothing new, so exactly one sound stays recorded.
        Assert.Single(U.Played);
    }

    [Fact]
    public void LateJoinSwitchesStopWhatTheyName()
    {
        Hosting();
        var done = StandIn.Extraction("Extraction B", goal: 0);
        done.StateSet(ExtractionPoint.State.Completed);
        // These switches turn off the extraction and path catch-up, the extraction guard, the
        // vouching, the safe spawn and the automatic map.
        foreach (var e in new[] { JoinSync.SendExtraction, JoinSync.SendPaths, JoinSync.GuardExtraction, JoinSync.VouchNew, JoinSync.SafeSpawn, LateSync.AutoMap })
            e.Value = false;
        var bob = P.AddPlayer("Bob"); var a = StandIn.Avatar(bob);
        PlayerAvatar.instance.Spawn(new Vector3(9, 0, 0), Quaternion.identity, false);
        Assert.Equal(new Vector3(9, 0, 0), PlayerAvatar.instance.transform.position);
        U.Seconds(1.1f);
        P.Rpc(a.photonView, "LoadingLevelAnimationCompletedRPC", bob);
        P.Rpc(RoundDirector.instance.GetComponent<PhotonView>(), "RequestExtractionPointActivationRPC", bob, done.GetComponent<PhotonView>().ViewID);
        // Without GuardExtraction, Bob's request to start the finished point B is carried out and
        // B becomes Active.
        Assert.Equal(ExtractionPoint.State.Active, Game.StateOfExtraction(done));
        U.Seconds(5);
        var toBob = P.Rpcs.Where(r => r.To == bob).Select(r => r.Method).ToList();
        // The level switch setup is still sent, while the RPCs of the switches that were turned
        // off are not.
        Assert.Contains("VolumesAndSwitchSetupRPC", toBob);
        foreach (string m in new[] { "ExtractionPointActivateRPC", "NavMeshSetupRPC", "LoadingLevelAnimationCompletedRPC" })
            Assert.DoesNotContain(m, toBob);
        Assert.False(PhotonNetwork.LocalPlayer.CustomProperties.ContainsKey("lw.map"));
    }

    [Fact]
    public void JoinerAppearsNextToTheHostAndGetsWhatOthersCarry()
    {
        Hosting();
        var drone = new GameObject("Drone").AddComponent<PhotonView>();
        drone.gameObject.AddComponent<ItemEquippable>();
        P.Rpc(drone, "RPC_UpdateItemState", PhotonNetwork.LocalPlayer, 2, 1, 1);
        LateSync.AutoItems.Value = true;
        U.Press(KeyCode.F1); U.Frame(2); U.Click("LATE JOIN"); U.Frame(2); U.Click("Next to me"); U.Frame();
        var bob = P.AddPlayer("Bob"); var a = StandIn.Avatar(bob);
        a.Spawn(new Vector3(30, 0, 30), Quaternion.identity, false);
        // "Next to me" ignores Bob's spawn at (30,0,30) and places him at (1.4,0.15,0), beside the
        // host.
        Assert.Equal(new Vector3(1.4f, 0.15f, 0), a.transform.position);
        U.Seconds(5.5f);
        // The drone's item state, sent with (2,1,1), is replayed to Bob with the same second
        // argument within 5.5 s.
        Assert.Contains(P.Rpcs, r => r.Method == "RPC_UpdateItemState" && r.View == drone && r.To == bob && (int)r.Args[1] == 1);
    }

    [Fact]
    public void LevelEndDoesNotWaitForALoadingJoiner()
    {
        Warden();
        var bob = StandIn.Avatar(P.AddPlayer("Bob"));
        var carl = StandIn.Avatar(P.AddPlayer("Carl"));
        // Only the host and Carl report that loading finished, so Bob is still loading.
        foreach (var a in new[] { PlayerAvatar.instance, carl }) P.Rpc(a.photonView, "LoadingLevelAnimationCompletedRPC", a.photonView.Owner);
        bool Outro(PlayerAvatar a) => Traverse.Create(a).Field<bool>("outroDone").Value;
        RunManager.instance.RestartScene(); RunManager.instance.RestartScene();
        // After two level ends, Bob alone is marked outro-done, so the level end does not wait on
        // him while the others finish normally.
        Assert.Equal(new[] { false, true, false }, new[] { PlayerAvatar.instance, bob, carl }.Select(Outro));
        // After 61 s, a further level end marks all three as done.
        U.Seconds(61); RunManager.instance.RestartScene();
        Assert.Equal(new[] { true, true, true }, new[] { PlayerAvatar.instance, bob, carl }.Select(Outro));
    }

    [Fact]
    public void RoomCacheClearsLateDestroysAndStaysOffWithoutJoinAnyTime()
    {
        Warden();
        bool Removed(PhotonView v) => P.Events.Any(e => e.Code == 202 && e.Content is Hashtable h && v.ViewID.Equals(h[(byte)7]));
        var cart = PhotonNetwork.InstantiateRoomObject("Cart", Vector3.zero, Quaternion.identity).GetComponent<PhotonView>();
        PhotonNetwork.IsMessageQueueRunning = false;
        // While the message queue is paused, the cache removal is held back, and it is not sent
        // within 1.1 s.
        PhotonNetwork.Destroy(cart.gameObject); U.Seconds(1.1f);
        Assert.False(Removed(cart));
        // Once the queue runs again, the removal goes out within 3.2 s.
        PhotonNetwork.IsMessageQueueRunning = true; U.Seconds(3.2f);
        Assert.True(Removed(cart));
        Cfg.LobbyKeepOpen.Value = false;
        var bag = PhotonNetwork.InstantiateRoomObject("Bag", Vector3.zero, Quaternion.identity).GetComponent<PhotonView>();
        var box = PhotonNetwork.InstantiateRoomObject("Box", Vector3.zero, Quaternion.identity).GetComponent<PhotonView>();
        PhotonNetwork.Destroy(bag.gameObject); U.Frame();
        RunManager.instance.ChangeLevel(true, false);
        // With LobbyKeepOpen off, neither the destroyed bag nor the live box is removed from the
        // cache.
        Assert.False(Removed(bag) || Removed(box));
    }

    [Fact]
    public void SavesAreLeftToTheGameWhenSwitchedOff()
    {
        Warden();
        var list = new GameObject("Server List").AddComponent<MenuPageServerList>();
        list.ButtonCreateNew();
        // With the save feature off, the game's own create path runs once.
        Assert.Equal(1, list.created);
        GameManager.instance.SetLobbyType(GameManager.LobbyTypes.Matchmaking);
        foreach (var a in GameDirector.instance.PlayerList) a.isDisabled = true;
        DataDirector.instance.SaveDeleteCheck();
        // Here the game deletes the matchmaking save when every player is disabled.
        Assert.True(DataDirector.instance.saveDeleted);
        PublicSave.Matchmaking.Value = true; U.Seconds(1);
        // Turning on the Matchmaking switch makes Matchmaking the only saved lobby type within 1
        // s.
        Assert.Equal(new[] { GameManager.LobbyTypes.Matchmaking }, StatsManager.instance.savedLobbyTypes);
    }

    [Fact]
    public void HostGrantsJoinersSlotsAndTheGuestAddsThemLive()
    {
        Hosting();
        LateSync.AutoSlots.Value = true; Slots.Extra.Value = 2;
        var bob = StandIn.Avatar(P.AddPlayer("Bob")); U.Seconds(1.1f);
        // The host publishes "count|steamID" for the joiner in its own player properties, here
        // "2|" followed by Bob's id.
        Assert.Equal("2|" + bob.steamID, PhotonNetwork.LocalPlayer.CustomProperties["lw.slots"]);
        Reset();
        var ui = StandIn.InventoryBar();
        // The second half runs as a guest in a new session, with an inventory bar already shown.
        Warden(host: false);
        PhotonNetwork.MasterClient.SetCustomProperties(new Hashtable { { "lw.slots", "2|" + PlayerAvatar.instance.steamID } });
        U.Seconds(1.1f);
        // The host's grant that names this guest's id raises the bar to 5 spots, the game's 3 plus
        // 2, without a reload.
        Assert.Equal(5, ui.GetComponentsInChildren<InventorySpot>(true).Length);
        Assert.True(Logged("[SLOTS] 2 extra slot(s) added (live)"));
    }
}
