using System;
using System.Linq;
using System.Reflection;
using ExitGames.Client.Photon;
using LobbyWarden;
using UnityEngine;
using Xunit;
using Net = Photon.Pun.StandIn;
using U = UnityEngine.StandIn;

// Mod lists, anticheat and lobby guard, voice monitor, per-player voice, own microphone.
public class VoiceTests : Fresh
{
    static bool Shown(string part) => U.Drawn.Any(d => d.Contains(part));

    // A remote player with an avatar; with a mod, a Lobby Warden user who shares that one mod.
    static PlayerAvatar Guest(string nick, string mod, float x)
    {
        var p = Net.AddPlayer(nick, mod == null ? null : new Hashtable { { "lw.v", "2.2.0" }, { "lw.n", 1 }, { "lw.m.0", mod } });
        return StandIn.Avatar(p, new Vector3(x, 0, 0));
    }

    [Fact]
    public void ModListsSharedReadAndShownPerPlayer()
    {
        Warden();
        Guest("Bob", "SkyMap|1.4", 2);
        var carl = Net.AddPlayer("Carl", new Hashtable { { "morefun.hat", 3 } });
        StandIn.Avatar(carl, new Vector3(4, 0, 0));
        Menu("RULES", "Share my mod list");
        U.Seconds(5.1f);
        Net.Event(carl, 150, "hello");
        U.Seconds(1.6f);
        Assert.Contains("Lobby Warden|", (string)Photon.Pun.PhotonNetwork.LocalPlayer.CustomProperties["lw.m.0"]);
        Assert.Equal("2.2.0", Photon.Pun.PhotonNetwork.LocalPlayer.CustomProperties["lw.v"]);
        U.Click("PLAYERS"); U.Frame(4); U.Click("Cheating/voice moderation"); U.Frame(4);
        Assert.True(Shown("Lobby Warden 2.2.0  -  1 mods") && Shown("SkyMap 1.4"));
        Assert.True(Shown("Extra data published by their mods: morefun.hat"));
        Assert.True(Shown("Seen on the network: unknown mod (network message #150)"));
        Assert.True(Logged("[MODS] network: Carl sent a message with code 150"));
    }

    [Fact] // the list a guest sends the host names his mods only while he shares them
    public void GuestTellsHostHisModsOnlyWhenShared()
    {
        Warden(host: false);
        U.Seconds(5.1f);
        Assert.Equal("LWMODS#2.2.0#", Net.Events.Last(e => e.Code == 176).Content);
        Assert.Equal(new[] { 1 }, Net.Events.Last(e => e.Code == 176).Options.TargetActors);
        Rules.ShareModList.Value = true;
        U.Seconds(5f);
        Assert.Contains("Lobby Warden|", (string)Net.Events.Last(e => e.Code == 176).Content);
    }

    [Fact] // the host reads a list sent to him alone, for as long as he is in that room
    public void HostReadsListsSentToHim()
    {
        Warden();
        var bob = Guest("Bob", null, 2).photonView.Owner;
        U.Seconds(5.1f);
        Net.Event(bob, 176, "LWMODS#2.1.0#Rope|2;Lamp|1");
        Menu("PLAYERS", "Cheating/voice moderation");
        Assert.True(Shown("Lobby Warden 2.1.0  -  2 mods") && Shown("Rope 2    Lamp 1"));
        Net.Leave(); U.Seconds(5f);
        Net.Join(); Net.AddPlayer("Bob"); U.Seconds(1.6f);
        Assert.True(Shown("Bob") && Shown("no mod list shared"));
    }

    [Fact]
    public void FlagWordRaisesFlag()
    {
        Warden();
        Guest("Bob", "CheatMenu|1.0", 2);
        Menu("PLAYERS", "Cheating/voice moderation", "Anti-cheat");
        U.Seconds(1.1f);
        Assert.True(Logged("[ANTICHEAT] Bob: running 'CheatMenu'"));
        Assert.True(Shown("Bob   running 'CheatMenu'") && Shown("[!] CheatMenu 1.0"));
    }

    [Fact] // a guest's control mod may not kill, revive or heal others unless the host allows it
    public void ModGateBlocksControlModsUnlessAllowed()
    {
        Warden();
        var bob = Guest("Bob", "GameTools|3", 2);
        var carl = Guest("Carl", null, 4);
        Net.Rpc(carl.photonView, "PlayerDeathRPC", bob.photonView.Owner, -1);
        Assert.False(carl.isDisabled);
        Assert.True(Logged("[MODGATE] blocked Bob (GameTools) on Carl"));
        Menu("PLAYERS");
        Assert.Contains("CHEAT", U.Drawn);
        U.Click("Allow their mods"); U.Frame(2);
        Net.Rpc(carl.photonView, "PlayerDeathRPC", bob.photonView.Owner, -1);
        Assert.True(carl.isDisabled);
    }

    [Fact] // ModGate lets through a call on one's own avatar and one from a clean player; a revive is gated too
    public void ModGateLetsOwnAndCleanCallsThrough()
    {
        Warden();
        var bob = Guest("Bob", "Host Menu Plus|1", 2);
        var carl = Guest("Carl", null, 4);
        Net.Rpc(bob.photonView, "PlayerDeathRPC", bob.photonView.Owner, -1);
        Assert.True(bob.isDisabled);
        Net.Rpc(carl.photonView, "PlayerDeathRPC", carl.photonView.Owner, -1);
        Net.Rpc(carl.photonView, "ReviveRPC", bob.photonView.Owner, false);
        Assert.True(carl.isDisabled);
        Assert.True(Logged("[GUARD] Bob (" + bob.steamID + "): mod action blocked (Revive on Carl)"));
        Net.Rpc(bob.photonView, "ReviveRPC", carl.photonView.Owner, false);
        Assert.False(bob.isDisabled);
    }

    [Fact] // a fake kick and a host steal are stopped and their senders banned
    public void LobbyGuardStopsFakeKickAndHostSteal()
    {
        Warden();
        var bob = Guest("Bob", null, 2);
        var carl = Guest("Carl", null, 4);
        bob.steamID = "76561199000000001"; carl.steamID = "76561199000000002";   // bans that follow no later test's players
        U.Seconds(0.3f);   // the guard has seen who hosts
        Net.Event(bob.photonView.Owner, 199, null);
        Assert.DoesNotContain((byte)199, UnityEngine.Object.FindObjectOfType<NetworkManager>().eventsReceived);
        Assert.True(Logged("[GUARD] Bob (" + bob.steamID + "): fake kick ignored") && Logged("[MOD] banned Bob"));
        Assert.Null(Photon.Pun.PhotonNetwork.CurrentRoom.GetPlayer(bob.photonView.OwnerActorNr));
        Net.SwitchMaster(carl.photonView.Owner);
        Assert.True(Photon.Pun.PhotonNetwork.IsMasterClient);
        Assert.True(Logged("[GUARD] host role taken by Carl from me - asked it back: request sent") && Logged("[MOD] banned Carl"));
        Assert.Contains(Net.Events, e => e.Code == 199 && e.Options.TargetActors[0] == carl.photonView.OwnerActorNr);
    }

    [Fact]
    public void VoiceMonitorShowsLoudnessAndPeaks()
    {
        Warden();
        var bob = Guest("Bob", null, 2);
        Menu("PLAYERS", "Cheating/voice moderation", "Measure voice loudness");
        StandIn.Talk(bob, 0.3f);
        U.Seconds(1f);
        Assert.True(Shown("peak 0.30   LOUD NOW"));
        StandIn.Talk(bob, 0f);
        U.Seconds(2f);
        Assert.True(Shown("peak 0.20   was too loud"));
        U.Click("Reset peaks"); U.Frame(2);
        Assert.True(Shown("peak 0.00") && !Shown("was too loud"));
    }

    static string Vm => (string)Photon.Pun.PhotonNetwork.CurrentRoom.CustomProperties["lw_vm"];

    [Fact] // the host's choice, published for the room
    public void HostSetsVolumeAndMutePerPlayer()
    {
        Warden();
        var vera = Guest("Vera", null, 2);
        Menu("PLAYERS", "Cheating/voice moderation", "-  MODS PER PLAYER"); U.Frame(2);   // a card title takes a press and a release
        U.Slide("Vera", 0.25f); U.Frame(3);
        Assert.Equal(0.25f, vera.voiceChat.voiceGain, 3);
        Assert.Equal(vera.steamID + ",50,0,0", Vm);
        U.Slide("50 %", 0.5f); U.Frame(3);   // the mute icon, right of the volume
        Assert.Equal(0f, vera.voiceChat.voiceGain);
        Assert.Equal(vera.steamID + ",50,1,0", Vm);
        U.Click("Reset"); U.Frame(3);
        Assert.Equal(0.5f, vera.voiceChat.voiceGain);
        Assert.Equal("", Vm);
    }

    static float[] Noise(int n, float amp, int seed)
    {
        var r = new System.Random(seed);
        return Enumerable.Range(0, n).Select(_ => (float)(r.NextDouble() * 2 - 1) * amp).ToArray();
    }

    static float Rms(float[] a) => Mathf.Sqrt(a.Sum(x => x * x) / a.Length);

    static void Room(string vm) => Photon.Pun.PhotonNetwork.CurrentRoom.SetCustomProperties(new Hashtable { { "lw_vm", vm } });

    [Fact] // a guest plays a mate as the host set him for the room, again after rejoining
    public void GuestAppliesHostListAlsoAfterRejoining()
    {
        Warden(host: false);
        var bob = Guest("Bob", null, 2);
        Room(bob.steamID + ",150,0,1");
        U.Seconds(0.6f);
        Assert.Equal(0.75f, bob.voiceChat.voiceGain);
        float[] heard = null;
        for (int i = 0; i < 50; i++) UnityEngine.StandIn.FilterAudio(bob.voiceChat.gameObject, heard = Noise(960, 0.05f, i), 1);
        Assert.True(Rms(heard) < Rms(Noise(960, 0.05f, 49)) / 3);
        Net.Leave(); U.Frame();
        Assert.Equal(0.5f, bob.voiceChat.voiceGain);
        Net.Join("room", false, "Guest"); Room(bob.steamID + ",150,0,1");
        U.Seconds(0.6f);
        Assert.Equal(0.75f, bob.voiceChat.voiceGain);
    }

    [Fact] // a guest's own volume wins, the host's mute stays on top of it
    public void GuestOwnVolumeUnderHostMute()
    {
        Warden(host: false);
        var wes = Guest("Wes", null, 2);
        Room(wes.steamID + ",150,1,0");
        Menu("EVERY SERVER");
        U.Slide("Wes", 0.25f); U.Seconds(0.6f);
        Assert.Equal(0f, wes.voiceChat.voiceGain);
        Assert.True(Shown("muted by the host") && Shown("50 %"));
        Room(wes.steamID + ",150,0,0");
        U.Seconds(0.6f);
        Assert.Equal(0.25f, wes.voiceChat.voiceGain);
        Assert.Equal(wes.steamID + ",150,0,0", Vm);   // his own choice stays on his PC
    }

    static Photon.Voice.LocalVoice Mic(bool floats = true) => StandIn.Mic(PlayerAvatar.instance, floats);

    static float[] Send(Photon.Voice.LocalVoice v, int frames)
    {
        float[] sent = null;
        for (int i = 0; i < frames; i++) sent = Net.PushFrames(v, Noise(960, 0.05f, i));
        return sent;
    }

    [Fact]
    public void OwnMicNoiseIsFilteredOnItsWayOut()
    {
        Warden();
        var voice = Mic();
        Assert.True(Logged("[VOICE] filter on your microphone (48000 Hz, 1 channel(s))"));
        Assert.True(Rms(Send(voice, 50)) < Rms(Noise(960, 0.05f, 49)) / 3);
        Assert.False(PlayerAvatar.instance.voiceChat.GetComponent<Photon.Voice.Unity.WebRtcAudioDsp>().NoiseSuppression);
        Menu("ME");
        Assert.True(Shown("Filtering your microphone now.") && Shown("In") && Shown("Out") && Shown("Speech"));
    }

    [BepInEx.BepInPlugin("someauthor.repo.noisesuppression", "Other noise filter", "1.0")]
    public class OtherFilter : BepInEx.BaseUnityPlugin { }

    [Fact] // switched off, or with another noise filter loaded, the voice goes out as it is
    public void OwnMicUnfilteredWhenOffOrAnotherFilterLoaded()
    {
        Warden();
        var voice = Mic();
        Menu("ME", "Voice suppression");
        var frame = Noise(960, 0.05f, 7);
        Assert.Equal(frame, Net.PushFrames(voice, frame));
        Assert.True(PlayerAvatar.instance.voiceChat.GetComponent<Photon.Voice.Unity.WebRtcAudioDsp>().NoiseSuppression);
        Assert.True(Shown("Off: your voice goes out as it is."));
        U.Click("Voice suppression"); U.Frame(4);
        BepInEx.StandIn.Load(typeof(OtherFilter), Root);
        PlayerAvatar.instance.voiceChat.GetComponent<Photon.Voice.Unity.Recorder>().RestartRecording();
        Assert.Equal(frame, Net.PushFrames(PlayerAvatar.instance.voiceChat.GetComponent<Photon.Voice.Unity.Recorder>(), frame));
        U.Frame(2);
        Assert.True(Shown("Another noise suppression mod is loaded too"));
    }

    [Fact] // the level meter in the game's microphone settings shows the filtered level
    public void MicSettingsMeterShowsFilteredLevel()
    {
        Warden();
        var heard = Noise(48000, 0.05f, 1);
        var slider = StandIn.MicSlider(heard);
        U.Seconds(1f);
        float level = LobbyWarden.Game.Get<float>(slider, "micLevel", -1f);
        Assert.InRange(level, 0.001f, Rms(heard) * 10f / 3);   // unfiltered: its RMS times the slider's gain
        Menu("ME");
        Assert.True(Shown("Filtering the microphone test in the game's settings."));
    }

    [Fact] // the mic test plays back what goes out, and is off again at every start
    public void MicTestPlaysOwnFilteredVoiceBack()
    {
        System.IO.Directory.CreateDirectory(System.IO.Path.Combine(Root, "BepInEx", "config"));
        System.IO.File.WriteAllText(System.IO.Path.Combine(Root, "BepInEx", "config", "lobbywarden.cfg"), "[VoiceSuppression]\nMicTest = true\n");
        Warden();
        var voice = Mic(floats: false);
        Assert.DoesNotContain(U.Played, p => p.Clip.name == "LobbyWarden_MicTest");
        Menu("ME", "Microphone test (hear yourself)");
        var first = Net.PushFrames(voice, Noise(960, 0.05f, 0));
        U.Frame();
        var test = U.Played.Last(p => p.Clip.name == "LobbyWarden_MicTest");
        var back = new float[960];
        test.Clip.GetData(back, 0);
        Assert.Equal(first, back, (a, b) => Mathf.Abs(a - b) < 1e-4f);
        U.Click("Microphone test (hear yourself)"); U.Frame(4);
        Assert.False(test.Source.isPlaying);
    }

    [Fact] // only what the game never sends is put down to a mod
    public void NetworkTrafficNamesOnlyWhatIsNotTheGames()
    {
        Warden();
        var carl = Guest("Carl", null, 4);
        U.Seconds(5.1f);
        var from = carl.photonView.Owner;
        Net.Event(from, 200, new Hashtable { { (byte)0, carl.photonView.ViewID }, { (byte)3, "SpawnRPC" } });
        Net.Event(from, 200, new Hashtable { { (byte)0, carl.photonView.ViewID }, { (byte)3, "ZapRPC" } });
        Net.Event(from, 123, null);
        Net.Event(from, 201, null);
        Assert.Equal(new[] { "unknown mod (network call 'ZapRPC')" }, NetSeen.Names(from.ActorNumber));
    }
}
