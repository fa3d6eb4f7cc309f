using System;
using System.IO;
using System.Linq;
using LobbyWarden;
using UnityEngine;
using Xunit;
using Hashtable = ExitGames.Client.Photon.Hashtable;
using SI = UnityEngine.StandIn;
using PI = Photon.Pun.StandIn;

// Players and moderation, from the host's menu (F1) and the guests' requests.
public class PlayersTests : Fresh
{
    static PlayerAvatar Guest(string nick, Vector3 at = default, Hashtable props = null) => StandIn.Avatar(PI.AddPlayer(nick, props), at);
    // The properties of a guest running Lobby Warden 2.2.0 and these mods.
    static Hashtable Mods(string list) => new Hashtable { ["lw.v"] = "2.2.0", ["lw.n"] = 1, ["lw.m.0"] = list };
    static int Health(PlayerAvatar p) => Game.Get<int>(p.playerHealth, "health", -1);

    // Kill, Revive, Heal and Crown on Bob's card (after the Actions card's buttons and my
    // card's); the crown goes back to Bob when the game moves it.
    [Fact]
    public void KillReviveHealAndCrownOnAPlayerCard()
    {
        Warden();
        var bob = Guest("Bob");
        Menu("PLAYERS");
        Click("Kill", 2);
        Assert.True(Game.IsDead(bob));
        Click("Revive", 2);
        Assert.False(Game.IsDead(bob));
        Game.Set(bob.playerHealth, "health", 30);
        Click("Heal", 2);
        Assert.Equal(100, Health(bob));
        Click("Crown", 1);
        Assert.Equal(bob.steamID, SessionManager.instance.crownedPlayerSteamID);
        PunManager.instance.CrownPlayerSync(PlayerAvatar.instance.steamID);
        SI.Seconds(1.2f);
        Assert.Equal(bob.steamID, SessionManager.instance.crownedPlayerSteamID);
        Assert.True(Logged("[CROWN] the game had taken the crown away"));
    }

    // Ticked and team: the panel's "Tick all" ticks the others only (never me), so its Kill
    // spares me; Home's "Revive the whole team" brings everybody back.
    [Fact]
    public void PanelTickAllKillsTheOthersAndTheTeamIsRevived()
    {
        Warden();
        var bob = Guest("Bob"); var ann = Guest("Ann");
        Menu("PLAYERS");
        Click("Open standalone Players panel");
        SI.Seconds(1); SI.Press(KeyCode.F1); SI.Frame(2);
        Click("Tick all"); Click("Kill");
        Assert.True(Game.IsDead(bob) && Game.IsDead(ann));
        Assert.False(Game.IsDead(PlayerAvatar.instance));
        SI.Seconds(0.2f); SI.Press(KeyCode.F1); SI.Frame(2);
        Click("HOME"); Click("Revive the whole team");
        Assert.False(Game.IsDead(bob) || Game.IsDead(ann));
    }

    // The whole team to the truck and to the extraction point by the game's spawn RPC
    // (checked on arrival), then brought to me. A teleported player is not flagged for 5 s.
    [Fact]
    public void TeamToTheTruckTheExtractionAndToMe()
    {
        Warden();
        var bob = Guest("Bob", new Vector3(30, 0, 30), Mods("WallCheat|1.0"));
        var ep = StandIn.Extraction("Extraction Point", new Vector3(-40, 0, 0));
        Menu("PLAYERS");
        Click("Send to truck"); SI.Seconds(1);
        Assert.Contains(PI.Rpcs, r => r.Method == "SpawnRPC" && r.View == bob.photonView);
        Assert.True(Vector3.Distance(bob.transform.position, TruckSafetySpawnPoint.instance.transform.position) < 2);
        Assert.True(Logged("[TP] arrived: Bob"));
        Rules.Anticheat.Value = true; SI.Seconds(2);
        Assert.False(Logged("[ANTICHEAT] Bob"));
        SI.Seconds(3);
        Assert.True(Logged("[ANTICHEAT] Bob: running 'WallCheat'"));
        Click("Send to extraction"); SI.Seconds(1);
        Assert.True(Vector3.Distance(bob.transform.position, ep.transform.position) < 6);
        PlayerAvatar.instance.transform.position = new Vector3(10, 0, -10);
        Click("Bring to me"); SI.Frame(2);
        Assert.True(Vector3.Distance(bob.transform.position, PlayerAvatar.instance.transform.position) < 2);
    }

    // Guest: he moves only himself, and only once he allows it.
    [Fact]
    public void AGuestMovesHimselfToTheTruckOnceHeAllowsIt()
    {
        Warden(host: false);
        var me = PlayerController.instance.transform;
        me.position = new Vector3(30, 0, 30);
        Menu("TELEPORT");
        Click("Me to the truck");
        Assert.Equal(new Vector3(30, 0, 30), me.position);
        Click("Allow me to teleport myself"); Click("Me to the truck");
        Assert.True(Vector3.Distance(me.position, TruckSafetySpawnPoint.instance.transform.position) < 1);
        Assert.True(Logged("[TP] guest (self only) to truck"));
    }

    // God keeps Bob's health full, No tumbling and Cart can't hit stop knock-overs (his own
    // tumble key still works), enemies lose sight of him, Repeat kill kills him.
    [Fact]
    public void PowersOnAPlayerCard()
    {
        Warden();
        var bob = Guest("Bob");
        Menu("PLAYERS");
        Click("God", 1); Click("No tumbling", 1); Click("Enemies ignore");
        bob.playerHealth.Hurt(60, false); SI.Seconds(0.3f);
        Assert.Equal(100, Health(bob));
        bob.tumble.TumbleSet(true, false);
        Assert.False(bob.tumble.isTumbling);
        SI.Seconds(1.1f);
        Assert.Contains(bob.steamID, Game.Get<System.Collections.Generic.List<string>>(EnemyDirector.instance, "debugNoVision", null));
        Click("No tumbling", 1); Click("Cart can't hit", 1);
        bob.tumble.TumbleSet(true, false);
        Assert.False(bob.tumble.isTumbling);
        bob.tumble.TumbleSet(true, true);
        Assert.True(bob.tumble.isTumbling);
        Click("God", 1); Click("Repeat kill (Punish)", 1); SI.Seconds(3);
        Assert.True(Game.IsDead(bob));
    }

    // Kick tells Bob (event 199) and closes his connection; Ann is banned for good, kicked
    // again when she comes back, then unbanned; bans and history are on disk.
    [Fact]
    public void KickBanRekickAndUnban()
    {
        Warden();
        var bob = Guest("Bob"); var ann = Guest("Ann");
        int bobNr = bob.photonView.Owner.ActorNumber;
        Menu("PLAYERS");
        Click("Kick"); SI.Seconds(0.3f); Click("Yes");
        Assert.Contains(PI.Events, e => e.Code == 199 && e.Options.TargetActors.Contains(bobNr));
        Assert.Null(Photon.Pun.PhotonNetwork.CurrentRoom.GetPlayer(bobNr));
        UnityEngine.Object.DestroyImmediate(bob.gameObject); SI.Seconds(0.6f);
        Click("Ban"); Click("Forever");
        string dir = Path.Combine(BepInEx.Paths.ConfigPath, "LobbyWarden"), bans = Path.Combine(dir, "bans.txt");
        Assert.Contains(ann.steamID + "|Ann|0", File.ReadAllText(bans));
        UnityEngine.Object.DestroyImmediate(ann.gameObject);
        Guest("Ann").steamID = ann.steamID; SI.Seconds(1.1f);
        Assert.True(Logged("[MOD] banned player Ann is back - kicked again"));
        Click("Unban");
        Assert.Equal("", File.ReadAllText(bans));
        string history = File.ReadAllText(Path.Combine(dir, "history.txt"));
        foreach (var line in new[] { "|Kicked|Bob|", "|Banned|Ann|", "|Unbanned|Ann|" }) Assert.Contains(line, history);
    }

    // The rights I tick on Bob's card are published in my player properties; his request
    // (his "lw.q" property) is refused before and carried out after.
    [Fact]
    public void RightsArePublishedAndARequestIsCarriedOutOnceAllowed()
    {
        Warden();
        var bob = Guest("Bob", new Vector3(30, 0, 30), Mods("Tool|1"));
        var me = Photon.Pun.PhotonNetwork.LocalPlayer.CustomProperties;
        Menu("PLAYERS"); SI.Seconds(1.6f);
        bob.photonView.Owner.SetCustomProperties(new Hashtable { ["lw.q"] = "s1|0||-1" }); SI.Seconds(0.3f);
        Assert.True(Logged("[PERM] Bob asked for something that was not possible"));
        foreach (var t in new[] { "Allow Lobby Warden", "Allow Cart runner", "Allow carry players", "Allow give wings", "Allow item teleport", "FULL Lobby Warden access" }) Click(t);
        foreach (var k in new[] { "lw.allow", "lw.allowC", "lw.allowK", "lw.allowG", "lw.allowV", "lw.allowF" }) Assert.Equal(bob.steamID, me[k]);
        bob.photonView.Owner.SetCustomProperties(new Hashtable { ["lw.q"] = "s2|0||-1" }); SI.Seconds(0.3f);
        Assert.True(Logged("[PERM] Bob (allowed) went to the truck"));
        Assert.True(Vector3.Distance(bob.transform.position, TruckSafetySpawnPoint.instance.transform.position) < 2);
    }

    // Guest: once the host's properties list him, his Teleport tab asks the host through his
    // own request property.
    [Fact]
    public void AnAllowedGuestSendsHisRequest()
    {
        Warden(host: false);
        var mine = Photon.Pun.PhotonNetwork.LocalPlayer.CustomProperties;
        Menu("TELEPORT");
        Assert.DoesNotContain("Truck", SI.Drawn);
        Photon.Pun.PhotonNetwork.MasterClient.SetCustomProperties(new Hashtable { ["lw.allow"] = PlayerAvatar.instance.steamID });
        SI.Seconds(1.1f); Click("Truck");
        Assert.EndsWith("|0||-1", (string)mine["lw.q"]);
    }

    // Only ticked: nobody moves until somebody is ticked; then the ticked go and I stay.
    [Fact]
    public void OnlyTheTickedAreSent()
    {
        Warden();
        var bob = Guest("Bob", new Vector3(30, 0, 30));
        PlayerAvatar.instance.transform.position = new Vector3(-30, 0, 0);
        Menu("PLAYERS");
        Click("Only ticked"); Click("Send to truck");
        Assert.Equal("Tick at least one player first.", Teleporter.Instance.Status);
        Click("Tick all"); Click("Send to truck");
        Assert.True(Vector3.Distance(bob.transform.position, TruckSafetySpawnPoint.instance.transform.position) < 2);
        Assert.Equal(new Vector3(-30, 0, 0), PlayerAvatar.instance.transform.position);
    }

    // A guest's own switches (cart can't hit me, enemies ignore me) need no right from the host;
    // the host publishes who has them.
    [Fact]
    public void OwnSwitchesNeedNoRight()
    {
        Warden();
        var me = Photon.Pun.PhotonNetwork.LocalPlayer.CustomProperties;
        var bob = Guest("Bob"); SI.Seconds(0.3f);
        bob.photonView.Owner.SetCustomProperties(new Hashtable { ["lw.q"] = "s1|15||1" }); SI.Seconds(0.5f);
        bob.photonView.Owner.SetCustomProperties(new Hashtable { ["lw.q"] = "s2|23||1" }); SI.Seconds(1.5f);
        Assert.Equal(bob.steamID, me["lw.cs"]);
        Assert.Equal(bob.steamID, me["lw.ig"]);
    }

    // The panel's ban list: a short id is refused, a Steam id is banned for good, a 7-day ban
    // ends in 7 days, and "Unban everyone" empties the file.
    [Fact]
    public void PanelBansBySteamIdAndForDays()
    {
        Warden();
        Guest("Bob");
        string bans = Path.Combine(BepInEx.Paths.ConfigPath, "LobbyWarden", "bans.txt");
        Menu("PLAYERS");
        Click("Ban"); Click("7 days");
        Assert.InRange(new DateTime(long.Parse(File.ReadAllText(bans).Split('|')[2])) - DateTime.UtcNow, TimeSpan.FromDays(6.9), TimeSpan.FromDays(7));
        Click("Open standalone Players panel"); Click("Banned players");
        SI.Type("", "12345"); Click("Ban this Steam ID");
        Assert.Contains("Type a Steam ID (17 digits)", SI.Drawn);
        SI.Type("", "76561198000000001"); Click("Ban this Steam ID");
        Assert.Contains("76561198000000001|76561198000000001|0", File.ReadAllText(bans));
        Click("Unban everyone");
        Assert.Equal("", File.ReadAllText(bans));
    }
}
