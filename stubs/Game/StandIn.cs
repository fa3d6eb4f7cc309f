// Stand-in driver for the game (Assembly-CSharp): builds the plain scene a running level has, so the
// examples and the tests need not. Nothing in src/ calls it.
using Photon.Pun;
using UnityEngine;

public static partial class StandIn
{
    // The managers of a running level: the run (this level current, a shop level beside it), the
    // generator done with its baked NavMesh surface, round, enemy, stats, session, meta and network
    // managers, and the truck at the origin.
    public static Level Level(string name = "Level - Manor")
    {
        var g = new GameObject("Game Managers");
        g.AddComponent<PhotonView>();
        g.AddComponent<GameDirector>(); g.AddComponent<GameManager>(); g.AddComponent<StatsManager>(); g.AddComponent<PunManager>();
        g.AddComponent<SessionManager>(); g.AddComponent<MetaManager>(); g.AddComponent<DataDirector>(); g.AddComponent<NetworkManager>();
        g.AddComponent<RoundDirector>(); g.AddComponent<EnemyDirector>(); g.AddComponent<ValuableDirector>(); g.AddComponent<MenuManager>();
        var run = g.AddComponent<RunManager>();
        Level level = Make(name), shop = Make("Level - Shop");
        run.levels.Add(level); run.levelShop.Add(shop);
        run.levelLobby = Make("Level - Lobby"); run.levelMainMenu = Make("Level - Main Menu"); run.levelLobbyMenu = Make("Level - Lobby Menu");
        run.levelCurrent = level;
        g.AddComponent<LevelGenerator>().Generated = true;
        g.AddComponent<Unity.AI.Navigation.NavMeshSurface>().navMeshData = new UnityEngine.AI.NavMeshData(0);
        GameDirector.instance.currentState = GameDirector.gameState.Main;
        new GameObject("Truck Safety Spawn Point").AddComponent<TruckSafetySpawnPoint>();
        return level;
    }

    static Level Make(string name) { var l = ScriptableObject.CreateInstance<Level>(); l.name = name; return l; }

    // A player's avatar, owned by that Photon player (the local one when owner is null): health,
    // tumble body, death head, grabber (on the avatar, sharing its network view) and voice chat;
    // the local one also gets the controller.
    public static PlayerAvatar Avatar(Photon.Realtime.Player owner = null, Vector3 at = default)
    {
        owner = owner ?? PhotonNetwork.LocalPlayer;
        bool local = owner == null || owner.IsLocal;
        var go = new GameObject("Player " + owner?.NickName);
        go.SetActive(false);
        go.transform.position = at;
        var view = go.AddComponent<PhotonView>();
        view.OwnerActorNr = owner?.ActorNumber ?? 0;
        var a = go.AddComponent<PlayerAvatar>();
        a.isLocal = local;
        a.playerName = owner?.NickName ?? "Host";
        a.steamID = "7656" + (owner?.ActorNumber ?? 1).ToString("D13");
        a.photonView = view;
        a.playerHealth = go.AddComponent<PlayerHealth>(); a.playerHealth.playerAvatar = a;
        a.tumble = Part<PlayerTumble>(go, "Tumble"); a.tumble.playerAvatar = a;
        a.tumble.rb = a.tumble.gameObject.AddComponent<Rigidbody>();
        a.playerDeathHead = Part<PlayerDeathHead>(go, "Death Head"); a.playerDeathHead.playerAvatar = a;
        a.physGrabber = go.AddComponent<PhysGrabber>(); a.physGrabber.playerAvatar = a; a.physGrabber.isLocal = local;
        a.voiceChat = Part<PlayerVoiceChat>(go, "Voice"); a.voiceChat.playerAvatar = a;
        if (local)
        {
            var c = go.AddComponent<PlayerController>();
            c.rb = go.AddComponent<Rigidbody>(); c.rb.isKinematic = true; c.playerAvatarScript = a;
            c.col = go.AddComponent<CapsuleCollider>();
        }
        go.SetActive(true);
        return a;
    }

    static T Part<T>(GameObject owner, string name) where T : Component
    {
        var p = new GameObject(name);
        p.transform.SetParent(owner.transform, false);
        return p.AddComponent<T>();
    }
}
