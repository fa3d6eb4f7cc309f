using System.Collections;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using HarmonyLib;
using LobbyWarden;
using Photon.Pun;
using UnityEngine;
using Xunit;
using Hashtable = ExitGames.Client.Photon.Hashtable;
using P = Photon.Pun.StandIn;
using U = UnityEngine.StandIn;

// Third-person camera, wings, own tools, game fixes, enemies ignore and hearts.
public class LooksTests : Fresh
{
    // The key chosen on the Me tab (choosing it does not press it) puts the camera behind and
    // above me with the grabber and flashlight in third person and the orb hidden; pressed again,
    // all comes back, the orb too.
    [Fact]
    public void ThirdPersonKeyMovesCameraAndBack()
    {
        Warden();
        var me = StandIn.Looks(PlayerAvatar.instance);
        var cam = StandIn.Rig(new Vector3(0, 1.5f, 0));
        var orb = me.playerAvatarVisuals.playerAvatarRightArm.grabberOrb.gameObject;
        Menu("ME", "None");   // the Third person key row
        U.Press(KeyCode.F9); U.Frame(2);
        Assert.Equal(KeyCode.F9, ThirdPerson.Key.Value);
        Assert.False(ThirdPerson.On.Value);
        U.Press(KeyCode.F9); U.Frame(2);
        Assert.Equal(new Vector3(0, 2.1f, -3.2f), cam.transform.position);
        Assert.True(me.physGrabber.thirdPerson && me.flashlightController.thirdPerson);
        Assert.Equal(0.5f, me.playerAvatarVisuals.showSelfTimer);
        Assert.False(orb.activeSelf);
        U.Press(KeyCode.F9); U.Frame(2);
        Assert.Equal(new Vector3(0, 1.5f, 0), cam.transform.position);
        Assert.False(me.physGrabber.thirdPerson || me.flashlightController.thirdPerson);
        Assert.True(orb.activeSelf);
        Assert.True(Logged("[CAM] third person off"));
    }

    static PlayerAvatar Bob(bool mod = true, string nick = "Bob")
    {
        var h = new Hashtable();
        if (mod) h["lw.v"] = "1";
        return StandIn.Looks(StandIn.Avatar(P.AddPlayer(nick, h)));
    }

    static GameObject Painted(PlayerAvatar a) => a.playerAvatarVisuals.bodyTopUpTransform.Find("LW Wings")?.gameObject;

    // The host ticks "Wings pink" on Bob's card: list and place go to the room, the game's
    // wings are switched on and sent pink, Bob gets the painted copy and the game's upgrade, and the
    // player without the mod gets the upgrade's sound switched off for him.
    [Fact]
    public void HostGivesWings()
    {
        Warden();
        StandIn.Looks(PlayerAvatar.instance);
        var bob = Bob();
        var carl = Bob(false, "Carl");
        Wings.RealForAll.Value = true;
        Menu("PLAYERS");
        U.Click("Wings pink", 1); U.Seconds(1f);
        var room = PhotonNetwork.CurrentRoom.CustomProperties;
        Assert.Equal(bob.steamID + ":p", room["lw_wing"]);
        Assert.Equal("0.25|-0.20|1.00", room["lw_wingpos"]);
        Assert.Contains(P.Rpcs, r => r.View == bob.photonView && r.Method == "UpgradeTumbleWingsVisualsActiveRPC" && (bool)r.Args[1]);
        Assert.Equal(1, Extras.UpgradeLevel(bob, "TumbleWings"));
        Assert.Contains(P.Rpcs, r => r.Method == "TesterUpgradeCommandRPC" && r.To == carl.photonView.Owner && (string)r.Args[0] == bob.steamID);
        Assert.Equal("Pink", Painted(bob).GetComponent<WingFlap>().Applied);
        Assert.Null(Painted(carl));
    }

    // On a guest with the mod: the host's list in the room puts flapping painted wings on Bob
    // and mutes his wing sound; my own wish from the Looks tab goes out in my player properties
    // and, as I have the game's wings, in the game's message to everybody.
    [Fact]
    public void GuestPaintsWingsAndSendsOwnWish()
    {
        Warden(host: false);
        var me = StandIn.Looks(PlayerAvatar.instance);
        var bob = Bob();
        PhotonNetwork.CurrentRoom.SetCustomProperties(new Hashtable { ["lw_wing"] = bob.steamID + ":p" });
        U.Frame(2);
        var flap = Painted(bob).GetComponent<WingFlap>();
        var was = flap.Left.localRotation;
        U.Frame(3);
        Assert.NotEqual(was, flap.Left.localRotation);
        Traverse.Create(bob.upgradeTumbleWingsLogic).Method("LoopSound").GetValue();
        Assert.False(bob.upgradeTumbleWingsLogic.soundWingsLoop.playing);
        me.OverrideTumbleWings(false, 1f);
        Menu("LOOKS");
        U.Click("Wings blue"); U.Seconds(1f);
        Assert.Equal("b", PhotonNetwork.LocalPlayer.CustomProperties["lw.wing"]);
        Assert.Contains(P.Rpcs, r => r.View == me.photonView && r.Method == "UpgradeTumbleWingsVisualsActiveRPC" && r.Target == RpcTarget.All && !(bool)r.Args[1]);
    }

    // Rules: the host carries out a guest's own wish (blue, the painted copy hidden while the
    // game's wings are up) and the wings he gave Carl; the host's colour wins over a wish; ticked
    // off and the wish withdrawn, the list is emptied and the copy taken off.
    [Fact]
    public void HostTakesGuestWishAndOwnListWins()
    {
        Warden();
        var bob = Bob();
        var carl = Bob(nick: "Carl");
        bob.photonView.Owner.SetCustomProperties(new Hashtable { ["lw.wing"] = "b", ["lw.wingfor"] = carl.steamID + ":p" });
        U.Seconds(1f);
        Assert.Equal("Pink", Painted(carl).GetComponent<WingFlap>().Applied);
        Assert.Contains(P.Rpcs, r => r.View == bob.photonView && r.Method == "UpgradeTumbleWingsVisualsActiveRPC" && !(bool)r.Args[1]);
        Assert.Equal("Original", Painted(bob).GetComponent<WingFlap>().Applied);
        Assert.False(Painted(bob).activeSelf);
        Menu("PLAYERS");
        U.Click("Wings pink", 1); U.Seconds(1f);
        Assert.Equal("Pink", Painted(bob).GetComponent<WingFlap>().Applied);
        U.Click("Wings pink", 1);
        bob.photonView.Owner.SetCustomProperties(new Hashtable { ["lw.wing"] = null });
        U.Seconds(1f);
        Assert.Equal("", PhotonNetwork.CurrentRoom.CustomProperties["lw_wing"]);
        Assert.Null(Painted(bob));
    }

    // In single player (no room): my own pick on the Me tab paints my wings and keeps
    // their sound off, as outside a room the host's list still runs.
    [Fact]
    public void OfflineHostPaintsOwnWings()
    {
        StandIn.Level();
        var me = StandIn.Looks(StandIn.Avatar());
        BepInEx.StandIn.Load(typeof(Plugin), Root);
        U.Frame(5);
        Menu("ME");
        U.Click("Wings pink"); U.Seconds(1f);
        Assert.Equal("Pink", Painted(me).GetComponent<WingFlap>().Applied);
        Traverse.Create(me.upgradeTumbleWingsLogic).Method("LoopSound").GetValue();
        Assert.False(me.upgradeTumbleWingsLogic.soundWingsLoop.playing);
    }

    // On the Me tab Never tire, One shot and the grabber without overcharge do what they
    // say; the fly key chosen under Settings (choosing it does not press it), with the menu closed,
    // lifts me off with noclip (no gravity, my colliders off, W flies along the camera at the fly
    // speed), and pressed again puts me back.
    [Fact]
    public void OwnToolsTireOneShotOverchargeFly()
    {
        Warden();
        var me = PlayerAvatar.instance;
        var pc = PlayerController.instance;
        Menu("ME");
        U.Click("Never tire"); U.Frame(2);
        U.Click("One shot kills monsters"); U.Frame(2);
        U.Click("Grabber doesn't overcharge on enemies"); U.Frame(2);
        Assert.True(pc.DebugEnergy);
        var monster = StandIn.Enemy("Enemy - Duck").GetComponentInChildren<EnemyHealth>();
        monster.Hurt(1, Vector3.zero);
        Assert.True(Game.Get<bool>(monster, "dead"));
        SemiFunc.EnemyOvercharge(me.physGrabber, 5f);
        Assert.Equal(0f, me.physGrabber.overCharge);
        Click("SETTINGS"); Click("None");   // the Fly key row
        U.Press(KeyCode.V); U.Frame(2);
        Assert.Equal(KeyCode.V, Rules.FlyKey.Value);
        Assert.False(Powers.Fly || Powers.Noclip);
        U.Press(KeyCode.F1); U.Frame();
        StandIn.Rig(new Vector3(0, 1.5f, 0));
        U.Press(KeyCode.V); U.Frame();
        U.Hold(KeyCode.W, true); U.Frame(2); U.Hold(KeyCode.W, false);
        Assert.False(pc.rb.useGravity || pc.col.enabled);
        Assert.Equal(Vector3.forward * Cfg.FlightSpeed.Value, pc.rb.linearVelocity);
        U.Press(KeyCode.V); U.Frame();
        Assert.True(pc.rb.useGravity && pc.col.enabled);
    }

    // A late joiner is added to the monster sights that exist; when he leaves, a Tumbler
    // holding him escapes, a Valuable Thrower goes idle and a revive item lets go of him.
    [Fact]
    public void FixesSeeLateJoinersAndLetGoOfLeavers()
    {
        Warden();
        var eye = new GameObject("Enemy - Duck").AddComponent<EnemyVision>();
        var screen = eye.gameObject.AddComponent<EnemyOnScreen>();
        var bob = StandIn.Avatar(P.AddPlayer("Bob"));
        Assert.Contains(bob.photonView.ViewID, eye.players);
        Assert.Contains(bob.photonView.ViewID, screen.players);
        var tumbler = new GameObject("Tumbler").AddComponent<EnemyTumbler>();
        tumbler.currentState = EnemyTumbler.State.PlayerGrab; tumbler.targetPlayer = bob;
        var thrower = tumbler.gameObject.AddComponent<EnemyValuableThrower>();
        Game.Set(thrower, "playerTarget", bob); thrower.currentState = EnemyValuableThrower.State.GetValuable;
        var revive = tumbler.gameObject.AddComponent<ItemReviveItem>();
        Game.Set(revive, "photonView", tumbler.gameObject.AddComponent<PhotonView>());
        Game.Set(revive, "playerTarget", bob); Game.Set(revive, "hasTarget", true);
        P.RemovePlayer(bob.photonView.Owner); Object.Destroy(bob.gameObject);
        U.Frame(2);
        Traverse.Create(thrower).Method("StateGetValuable").GetValue();
        Assert.Equal(EnemyTumbler.State.PlayerEscape, tumbler.currentState);
        Assert.Equal(EnemyValuableThrower.State.Idle, thrower.currentState);
        Assert.Contains(P.Rpcs, r => r.Method == "UpdatePlayerTargetRPC" && (int)r.Args[0] == -1);
        Assert.True(Logged("a new player was registered with 2 monster sight(s)"));
    }

    // At most about ten pupil messages a second; the mic gain row's hover keeps the slider's
    // pointer hidden; a grabber waits for its player's Steam id before it reads its identity.
    [Fact]
    public void FixesPupilSliderAndGrabIdentity()
    {
        Warden();
        var me = PlayerAvatar.instance;
        me.OverridePupilSizeActivate(2f, 1f);
        me.OverridePupilSizeActivate(2f, 1f);
        Assert.True(float.IsNaN(Game.Get<float>(me, "overridePupilNetworkTime")));
        var slider = new GameObject("Mic Gain").AddComponent<MenuSlider>();
        slider.gameObject.AddComponent<MenuSliderPlayerMicGain>();
        var row = new GameObject("Gain Row"); row.transform.SetParent(slider.transform);
        row.AddComponent<MenuElementSliderPlayerMicGainSteam>(); row.AddComponent<MenuElementHover>().isHovering = true;
        slider.barPointer = new GameObject("Pointer").transform;
        Traverse.Create(slider).Method("PointerLogic").GetValue();
        Assert.False(slider.barPointer.gameObject.activeSelf);
        var bob = StandIn.Avatar(P.AddPlayer("Bob"));
        bob.steamID = "";
        var late = Traverse.Create(bob.physGrabber).Method("LateStart").GetValue<IEnumerator>();
        Assert.True(late.MoveNext());
        Assert.IsType<WaitForSeconds>(late.Current);
        bob.steamID = "76561";
        Assert.True(late.MoveNext());
        Assert.Null(late.Current);
    }

    // A stale grab beam is cut and a grabber who left taken off a grab box (BeamGuard); a
    // Mentalist attack with its Mentalist gone is ended (MentalistGuard).
    [Fact]
    public void BeamGuardAndMentalistGuard()
    {
        Warden();
        var me = PlayerAvatar.instance;
        var beam = new GameObject("Beam").AddComponent<PhysGrabBeam>();
        beam.playerAvatar = me; beam.lineRenderer = beam.gameObject.AddComponent<LineRenderer>();
        beam.PhysGrabPoint = beam.PhysGrabPointOrigin = beam.PhysGrabPointPuller = beam.transform;
        var box = StandIn.Extraction("Extraction").GetComponentInChildren<StaticGrabObject>();
        box.playerGrabbing.Add(StandIn.Avatar(P.AddPlayer("Bob")).physGrabber);
        Object.Destroy(box.playerGrabbing[0].gameObject);
        var mentalist = StandIn.Enemy("Enemy - Floater");
        var attack = new GameObject("Attack").AddComponent<FloaterAttackLogic>();
        attack.controller = mentalist.gameObject.AddComponent<EnemyFloater>();
        attack.controller.enemy = mentalist.GetComponentInChildren<Enemy>();
        attack.state = FloaterAttackLogic.FloaterAttackState.levitate;
        mentalist.Despawn();
        U.Seconds(1.1f);
        Assert.False(beam.lineRenderer.enabled);
        Assert.Empty(box.playerGrabbing);
        Assert.Equal(FloaterAttackLogic.FloaterAttackState.end, attack.state);
    }

    // Bob ticked "Enemies ignore" on his card: a monster that holds him forgets him
    // (EnemyForget), and a duck he grabs lets go and shows hearts on my screen.
    [Fact]
    public void EnemiesForgetBobAndDuckShowsHearts()
    {
        Warden();
        var bob = StandIn.Avatar(P.AddPlayer("Bob"));
        StandIn.Rig(new Vector3(0, 1f, -5f));
        var thin = StandIn.Enemy("Enemy - Thin Man").gameObject.AddComponent<EnemyThinMan>();
        thin.playerTarget = bob;
        var duck = StandIn.Enemy("Enemy - Duck").GetComponentInChildren<Enemy>();
        duck.Rigidbody = duck.gameObject.AddComponent<EnemyRigidbody>();
        Menu("PLAYERS");
        U.Click("Enemies ignore"); U.Seconds(0.5f);
        Assert.Null(thin.playerTarget);
        duck.Rigidbody.grabbed = true; Game.Set(duck.Rigidbody, "onGrabbedPlayerAvatar", bob);
        duck.gameObject.AddComponent<EnemyDuck>().OnGrabbed();
        U.Frame();
        Assert.False(duck.Rigidbody.grabbed);
        Assert.Contains("\u2665", U.Drawn);
    }

    // Voice: Bob talks and his voice arrives but does not play: after 4 s his playback is
    // restarted; a second stream of his replaces the old one; his character, whose voice object
    // was replaced, is linked to the new one; after a voice drop my microphone is restarted.
    [Fact]
    public void FixesRepairVoice()
    {
        Warden();
        StandIn.Mic(PlayerAvatar.instance);
        var bobP = P.AddPlayer("Bob");
        var bob = StandIn.Avatar(bobP);
        var chat = bob.voiceChat;
        chat.gameObject.AddComponent<PhotonView>().OwnerActorNr = bobP.ActorNumber;
        var sp = chat.gameObject.AddComponent<Photon.Voice.Unity.Speaker>();
        var link = P.AddRemoteVoice(sp, bobP);
        Traverse.Create(sp).Method("StopPlayback").GetValue();
        chat.isTalking = true;
        for (int i = 0; i < 210; i++) { P.PushFrames(link, new[] { 0.1f }); U.Frame(); }
        Assert.Equal(1, sp.Restarts);
        P.AddRemoteVoice(sp, bobP);
        Assert.True(Logged("Bob restarted their voice before the old one ended"));
        bob.voiceChatFetched = true;
        Object.Destroy(chat.gameObject);
        var fresh = new GameObject("Voice").AddComponent<PhotonView>();
        fresh.OwnerActorNr = bobP.ActorNumber;
        var chat2 = fresh.gameObject.AddComponent<PlayerVoiceChat>();
        U.Frame(2);
        Assert.Same(chat2, bob.voiceChat);
        var client = Photon.Voice.PUN.PunVoiceClient.Instance.Client;
        client.DisconnectedCause = Photon.Realtime.DisconnectCause.ClientTimeout;
        client.State = Photon.Realtime.ClientState.Disconnected;
        client.State = Photon.Realtime.ClientState.Joined;
        U.Seconds(1.1f);
        Assert.Equal(1, PlayerVoiceChat.instance.GetComponent<Photon.Voice.Unity.Recorder>().Restarts);
    }

    // Stale voice objects: after a rejoin my voice object made for the old connection is
    // thrown away when the next level's network manager starts.
    [Fact]
    public void FixesDropStaleVoiceAfterRejoin()
    {
        Warden();
        StandIn.Mic(PlayerAvatar.instance);
        var old = PlayerVoiceChat.instance;
        P.Leave(); P.Join("room", false);
        GameManager.instance.gameMode = 1;
        new GameObject("Network Manager").AddComponent<NetworkManager>();
        U.Frame();
        Assert.Null(PlayerVoiceChat.instance);
        Assert.DoesNotContain(old, RunManager.instance.voiceChats);
        Assert.True(old == null);
    }

    // Log hygiene: a voice message is written once through Unity's log with its time, mode,
    // level and line; the kinematic-velocity warning is dropped, other warnings kept; Log and
    // Warning lines carry no stack trace.
    [Fact]
    public void FixesKeepTheLogClean()
    {
        Warden();
        Photon.Voice.Unity.UnityLogger.Log(LogType.Warning, null, "VoiceClient", "42", "speaker {0} lost", new object[] { 3 });
        Debug.LogWarning("Setting linear velocity of a kinematic body is not supported.");
        Debug.LogWarning("a plain warning");
        var voice = Assert.Single(BepInEx.StandIn.Log, l => l.Contains("speaker 3 lost"));
        Assert.Matches(@"^\[Warning:Unity Log\] \[20\d\d-\d\d-\d\dT[\d:]{8}\] \[Warning\] \[VoiceClient\] \[42\] speaker 3 lost$", voice);
        Assert.False(Logged("kinematic body"));
        Assert.True(Logged("a plain warning"));
        Assert.Equal(StackTraceLogType.None, Application.GetStackTraceLogType(LogType.Log));
        Assert.Equal(StackTraceLogType.None, Application.GetStackTraceLogType(LogType.Warning));
    }

    // With NoItemSpawnLimit loaded: bought items the truck has no spot for are stacked on the
    // truck's spot of their size instead of being left outside.
    [Fact]
    public void FixesStackBoughtItemsInTheTruck()
    {
        BepInEx.Bootstrap.Chainloader.PluginInfos["HeroHanex.NoItemSpawnLimit"] = new BepInEx.PluginInfo();
        Warden();
        var spot = new GameObject("Item Manager").AddComponent<ItemVolume>();
        spot.itemVolume = SemiFunc.itemVolume.small; spot.transform.position = new Vector3(1, 0, 2);
        spot.gameObject.AddComponent<ItemManager>().itemVolumes.Add(spot);
        var item = ScriptableObject.CreateInstance<Item>(); item.itemVolume = SemiFunc.itemVolume.small;
        var outside = new Vector3(0, 0, -30);
        NoItemSpawnLimit.Patches.PunManagerPatch.Placed.Clear();
        new Harmony("x").Patch(typeof(PunManager).GetMethod("TruckPopulateItemVolumes"),
            new HarmonyMethod(typeof(NoItemSpawnLimit.Patches.PunManagerPatch), "Populate"));
        PunManager.instance.TruckPopulateItemVolumes(new List<PunManager.ItemSpawn>
            { new PunManager.ItemSpawn { item = item, position = outside }, new PunManager.ItemSpawn { item = item, position = outside } });
        Assert.Equal(new[] { new Vector3(1, 0.6f, 2), new Vector3(1, 1.2f, 2) }, NoItemSpawnLimit.Patches.PunManagerPatch.Placed);
        Assert.True(Logged("[FIX] 2 bought item(s) did not fit the truck's spots"));
    }

    // Rules: a monster script outside any monster forgets an ignored player too
    // (EnemyForget.FollowUps); the Birthday Boy forgets a balloon popped next to him, not one
    // popped next to me.
    [Fact]
    public void IgnoredPlayerForgottenOutsideMonstersAndByBirthdayBoy()
    {
        Warden();
        var bob = StandIn.Avatar(P.AddPlayer("Bob"), new Vector3(10, 0, 0));
        Actions.Toggle(PlayerPowers.EnemiesIgnore, bob);
        var loose = new GameObject("Thrown part").AddComponent<EnemyThinMan>();
        loose.playerTarget = bob;
        var boy = new GameObject("Birthday Boy").AddComponent<EnemyBirthdayBoy>();
        var balloons = Game.Get<Dictionary<Vector3, GameObject>>(boy, "balloons");
        foreach (var at in new[] { new Vector3(9, 0, 0), new Vector3(1, 0, 0) })
        {
            balloons[at] = new GameObject("Balloon");
            balloons[at].transform.position = at;
            Game.Set(balloons[at].AddComponent<BirthdayBoyBalloon>(), "popped", true);
        }
        U.Seconds(0.5f);
        Traverse.Create(boy).Method("CheckForPoppedBalloons").GetValue();
        Assert.Null(loose.playerTarget);
        Assert.Equal(new[] { new Vector3(1, 0, 0) }, balloons.Keys);
    }

    // Rules: while the game overrides the camera it gets its camera back at the head, and
    // after, a wall behind me holds the camera in front of it.
    [Fact]
    public void ThirdPersonYieldsToTheGameAndWalls()
    {
        Warden();
        StandIn.Looks(PlayerAvatar.instance);
        var cam = StandIn.Rig(new Vector3(0, 1.5f, 0));
        ThirdPerson.On.Value = true;
        U.Frame();
        Game.Set(Object.FindObjectOfType<CameraPosition>(), "overridePositionTimer", 0.1f);
        U.Frame();
        Assert.Equal(new Vector3(0, 1.5f, 0), cam.transform.position);
        Assert.False(PlayerAvatar.instance.physGrabber.thirdPerson);
        var wall = new GameObject("Wall").AddComponent<BoxCollider>();
        wall.transform.position = new Vector3(0, 2, -2); wall.size = new Vector3(4, 4, 0.2f);
        U.Seconds(0.2f);
        Assert.InRange(cam.transform.position.z, -1.9f, -1f);
        Assert.True(PlayerAvatar.instance.physGrabber.thirdPerson);
    }
}

namespace NoItemSpawnLimit.Patches
{
    // Stand-in for the NoItemSpawnLimit mod as LobbyWarden finds it by name: its prefix on the
    // truck's delivery spawns every bought item at the position handed to it.
    public static class PunManagerPatch
    {
        public static readonly List<Vector3> Placed = new List<Vector3>();

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void SpawnItemAtPosition(Item item, ref Vector3 position) { Placed.Add(position); }

        public static void Populate(List<PunManager.ItemSpawn> _items)
        {
            foreach (var s in _items) { var at = s.position; SpawnItemAtPosition(s.item, ref at); }
        }
    }
}
