// Stand-in for the game's own classes (Assembly-CSharp): SemiFunc and the directors and managers (game, run, stats, network, data, lobby). Plain: fields and methods under the names LobbyWarden uses; a method does the plain thing its name says.
using System.Collections.Generic;
using ExitGames.Client.Photon;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;

public static partial class SemiFunc
{
    public enum itemType { item_else, melee, gun, grenade, mine, staff, drone, orb, cart, pocket_cart, item_upgrade, player_upgrade, healthPack, power_crystal, hauler,
        item_melee, item_gun, item_grenade, item_mine, item_health, item_drone, item_orb, item_crystal, item_tracker, item_cart_small, item_cart_medium, item_valuable_staff, item_cheese_hauler }
    public enum Rarity { Common, Uncommon, Rare, UltraRare }
    static RunManager Run => RunManager.instance;
    static bool Cur(System.Func<RunManager, List<Level>> f) => Run != null && Run.levelCurrent != null && f(Run) != null && f(Run).Contains(Run.levelCurrent);
    public static bool IsMultiplayer() => PhotonNetwork.InRoom && !PhotonNetwork.OfflineMode;
    public static bool IsMasterClient() => IsMultiplayer() && PhotonNetwork.IsMasterClient;
    public static bool IsMasterClientOrSingleplayer() => !IsMultiplayer() || PhotonNetwork.IsMasterClient;
    public static bool MasterOnlyRPC(PhotonMessageInfo _info) => !IsMultiplayer() || (_info.Sender != null && _info.Sender.IsMasterClient);
    public static bool RunIsLevel() => Cur(r => r.levels);
    public static bool RunIsArena() => Cur(r => r.levelArena);
    public static bool RunIsShop() => Cur(r => r.levelShop);
    public static bool RunIsLobby() => Run != null && Run.levelCurrent != null && Run.levelCurrent == Run.levelLobby;
    public static bool MenuLevel() => Run != null && Run.levelCurrent != null && (Run.levelCurrent == Run.levelMainMenu || Run.levelCurrent == Run.levelLobbyMenu);
    public static int MoonLevel() => Run == null ? 0 : Run.moonLevel;
    public static PlayerAvatar PlayerAvatarLocal() => PlayerAvatar.instance;
    public static string PlayerGetName(PlayerAvatar _player) => _player == null ? null : _player.playerName;
    public static string PlayerGetSteamID(PlayerAvatar _player) => _player == null ? null : _player.steamID;
    public static void MainMenuSetMultiplayer() { if (GameManager.instance != null) GameManager.instance.gameMode = 1; }
    public static void SaveFileLoad(string _saveFileName, List<string> _backups) { if (StatsManager.instance != null) StatsManager.instance.saveFileCurrent = _saveFileName; }
    public static void SaveFileCreate() { if (StatsManager.instance != null) StatsManager.instance.saveFileCurrent = "new save"; }
    public static void StatSetRunCurrency(int _value) { StatsManager.instance.RunStat("currency", _value); }
    public static void StatSetRunLevel(int _value) { if (StatsManager.instance != null) StatsManager.instance.RunStat("level", _value); }
    public static int LayerMaskGetPhysGrabObject() => LayerMask.GetMask("PhysGrabObject");
    public static bool InputDown(InputKey _key) => Input.GetKeyDown(_key == InputKey.Jump ? KeyCode.Space : KeyCode.Q);
    public static void EnemyOvercharge(PhysGrabber _grabber, float _amount) { if (_grabber != null) _grabber.overCharge += _amount; }
    public static bool GetRoomVolumeAtPosition(Vector3 _position, out RoomVolume _roomVolume, out Vector3 _bounds)
    {
        foreach (RoomVolume rv in Object.FindObjectsByType<RoomVolume>(FindObjectsSortMode.None))
            foreach (Collider c in rv.GetComponentsInChildren<Collider>(true))
                if (c.bounds.Contains(_position)) { _roomVolume = rv; _bounds = c.bounds.size; return true; }
        _roomVolume = null; _bounds = Vector3.zero; return false;
    }
    static List<PlayerAvatar> Near(float range, Vector3 position)
    {
        var res = new List<PlayerAvatar>();
        if (GameDirector.instance != null)
            foreach (PlayerAvatar p in GameDirector.instance.PlayerList)
                if (p != null && !p.isDisabled && Vector3.Distance(p.transform.position, position) <= range) res.Add(p);
        return res;
    }
    public static List<PlayerAvatar> PlayerGetAllPlayerAvatarWithinRange(float range, Vector3 position, bool doRaycastCheck = false) => Near(range, position);
    public static List<PlayerAvatar> PlayerGetAllPlayerAvatarWithinRangeAndVision(float range, Vector3 position, PhysGrabObject _physGrabObject = null) => Near(range, position);
    public static PlayerAvatar PlayerGetNearestPlayerAvatarWithinRange(float range, Vector3 position, bool doRaycastCheck = false)
    {
        PlayerAvatar best = null; float bd = float.MaxValue;
        foreach (PlayerAvatar p in Near(range, position)) { float d = Vector3.Distance(p.transform.position, position); if (d < bd) { bd = d; best = p; } }
        return best;
    }
    static float PlayerDistance(Vector3 at)
    {
        float d = float.MaxValue;
        if (GameDirector.instance != null) foreach (PlayerAvatar p in GameDirector.instance.PlayerList) if (p != null && !p.isDisabled) d = Mathf.Min(d, Vector3.Distance(p.transform.position, at));
        return d;
    }
    public static LevelPoint LevelPointGetFurthestFromPlayer(Vector3 _position, float _minDistance)
    {
        LevelPoint best = null; float bd = -1f;
        if (LevelGenerator.Instance != null)
            foreach (LevelPoint lp in LevelGenerator.Instance.LevelPathPoints)
            {
                if (lp == null || Vector3.Distance(lp.transform.position, _position) < _minDistance) continue;
                float d = PlayerDistance(lp.transform.position);
                if (d > bd) { bd = d; best = lp; }
            }
        return best;
    }
    public static LevelPoint LevelPointGetPlayerDistance(Vector3 _position, float _minDistance, float _maxDistance, bool _startRoomOnly = false)
    {
        if (LevelGenerator.Instance != null)
            foreach (LevelPoint lp in LevelGenerator.Instance.LevelPathPoints)
            {
                if (lp == null) continue;
                float d = Vector3.Distance(lp.transform.position, _position);
                if (d >= _minDistance && d <= _maxDistance) return lp;
            }
        return null;
    }
}

public partial class GameDirector : MonoBehaviour
{
    public enum gameState { Load, Start, Main, Outro, EndWait, Menu }
    public static GameDirector instance;
    public List<PlayerAvatar> PlayerList = new List<PlayerAvatar>();
    public gameState currentState;
    void Awake() { instance = this; }
}

public partial class RunManager : MonoBehaviour
{
    public enum ChangeLevelType { Normal, RunLevel, LobbyMenu, MainMenu, Shop }
    public static RunManager instance;
    public Level levelCurrent, levelLobby, levelLobbyMenu, levelMainMenu;
    public List<Level> levels = new List<Level>(), levelShop = new List<Level>(), levelArena = new List<Level>();
    public int levelsCompleted, moonLevel;
    public bool allPlayersDeadCheckDisabled;
    public List<PlayerVoiceChat> voiceChats = new List<PlayerVoiceChat>();
    Level debugLevel;
    public bool restarting;
    internal bool restartingDone, lobbyJoin;
    internal RunManagerPUN runManagerPUN;
    void Awake() { instance = this; }
    public void ResetProgress() { levelsCompleted = 0; }
    public void SetRunLevel() { if (levels.Count > 0) levelCurrent = levels[levelsCompleted % levels.Count]; }
    public void ChangeLevel(bool _completedLevel, bool _levelFailed, ChangeLevelType _changeLevelType = ChangeLevelType.Normal)
    {
        if (_completedLevel && _changeLevelType == ChangeLevelType.Normal) levelsCompleted++;
        if (debugLevel != null) levelCurrent = debugLevel;
        else if (_changeLevelType == ChangeLevelType.Shop) levelCurrent = levelShop.Count > 0 ? levelShop[0] : levelCurrent;
        else if (_changeLevelType == ChangeLevelType.LobbyMenu) levelCurrent = levelLobbyMenu;
        else if (_changeLevelType == ChangeLevelType.MainMenu) levelCurrent = levelMainMenu;
        else if (_completedLevel || _levelFailed) SetRunLevel();
    }
    public void RestartScene() { restarting = true; restartingDone = false; }
}

public partial class RunManagerPUN : MonoBehaviour
{
    public PhotonView photonView;
    public string joinedSteamLobby;
    [PunRPC] void UpdateLevelRPC(string _levelName, int _levelsCompleted, bool _gameOver) { if (RunManager.instance != null) RunManager.instance.levelsCompleted = _levelsCompleted; }
    [PunRPC] void AllPlayersDeadRPC() { }
    [PunRPC] void JoinSteamLobbyRPC(string _lobbyID) { joinedSteamLobby = _lobbyID; }
}

public partial class GameManager : MonoBehaviour
{
    public enum LobbyTypes { Private, Public, Matchmaking, Friends }
    public static GameManager instance;
    public int gameMode, maxPlayers = 6;
    public bool localTest, connectRandom;
    LobbyTypes lobbyType;
    void Awake() { instance = this; }
    public void SetConnectRandom(bool _connectRandom) { connectRandom = _connectRandom; }
    public void SetLobbyType(LobbyTypes _lobbyType) { lobbyType = _lobbyType; }
    public void SetMaxPlayers(int _maxPlayers) { maxPlayers = _maxPlayers; }
}

public partial class DataDirector : MonoBehaviour
{
    public static DataDirector instance;
    string networkServerName = "", networkJoinServerName = "";
    public bool saveDeleted;
    void Awake() { instance = this; }
    public void SaveDeleteCheck() { if (GameDirector.instance != null && GameDirector.instance.PlayerList.TrueForAll(p => p == null || p.isDisabled)) saveDeleted = true; }
}

public partial class StatsManager : MonoBehaviour
{
    public static StatsManager instance;
    public Dictionary<string, int> playerHasCrown = new Dictionary<string, int>();
    public List<GameManager.LobbyTypes> savedLobbyTypes = new List<GameManager.LobbyTypes>();
    public Dictionary<string, int> itemsPurchased = new Dictionary<string, int>();
    public Dictionary<string, Item> itemDictionary = new Dictionary<string, Item>();
    internal Dictionary<string, Dictionary<string, int>> dictionaryOfDictionaries = new Dictionary<string, Dictionary<string, int>>();
    public Dictionary<string, Dictionary<int, string>> playerInventory = new Dictionary<string, Dictionary<int, string>>();
    public string saveFileCurrent;
    public int saves;
    void Awake() { instance = this; }
    public Dictionary<string, int> Dict(string name)
    {
        if (!dictionaryOfDictionaries.TryGetValue(name, out var d)) dictionaryOfDictionaries[name] = d = new Dictionary<string, int>();
        return d;
    }
    internal void RunStat(string key, int value) { Dict("runStats")[key] = value; }
    public void UpdateCrown(string _steamID) { playerHasCrown.Clear(); if (!string.IsNullOrEmpty(_steamID)) playerHasCrown[_steamID] = 1; }
    public void SaveFileSave() { saves++; }
    public void PlayerInventoryUpdate(string _steamID, string itemName, int spot)
    {
        if (!playerInventory.TryGetValue(_steamID, out var d)) playerInventory[_steamID] = d = new Dictionary<int, string>();
        d[spot] = itemName;
    }
    public void ItemPurchase(string itemName) { itemsPurchased.TryGetValue(itemName, out int n); itemsPurchased[itemName] = n + 1; }
    public void SetItemPurchase(Item _item, int value) { itemsPurchased[_item.name] = value; }
    public void ItemRemove(string instanceName)
    {
        this.item.Remove(instanceName);
        int i = instanceName.IndexOf('/'); string item = i < 0 ? instanceName : instanceName.Substring(0, i);
        if (itemsPurchased.TryGetValue(item, out int n)) itemsPurchased[item] = Mathf.Max(0, n - 1);
    }
    public void ResetAllStats() { itemsPurchased.Clear(); dictionaryOfDictionaries.Clear(); playerHasCrown.Clear(); }
}

public partial class SessionManager : MonoBehaviour { public static SessionManager instance; public string crownedPlayerSteamID = ""; void Awake() { instance = this; } }

public partial class MetaManager : MonoBehaviour
{
    public static MetaManager instance;
    List<int> cosmeticTokens = new List<int>();
    public int saves;
    void Awake() { instance = this; }
    public void Save() { saves++; }
}

public partial class CosmeticTokenUI : MonoBehaviour { public static CosmeticTokenUI instance; public int setups; void Awake() { instance = this; } public void Setup() { setups++; } }
public partial class CurrencyUI : MonoBehaviour { public static CurrencyUI instance; public int fetches; void Awake() { instance = this; } public void FetchCurrency() { fetches++; } }
public partial class ChatManager : MonoBehaviour { public static ChatManager instance; internal bool chatActive; void Awake() { instance = this; } }

public partial class PunManager : MonoBehaviour
{
    public class ItemSpawn { public Item item; public Vector3 position; }
    public static PunManager instance;
    PhotonView photonView;
    public List<ItemSpawn> truckItems = new List<ItemSpawn>();
    public string noAggroSteamID; public bool noAggro;
    void Awake() { instance = this; photonView = GetComponent<PhotonView>(); }
    public void CrownPlayerSync(string _steamID)
    {
        if (SessionManager.instance != null) SessionManager.instance.crownedPlayerSteamID = _steamID;
        if (StatsManager.instance != null) StatsManager.instance.UpdateCrown(_steamID);
    }
    int Up(string key, string _steamID, int value)
    {
        var d = StatsManager.instance.Dict("playerUpgrade" + key);
        d.TryGetValue(_steamID, out int n); d[_steamID] = n + value; return n + value;
    }
    public int UpgradePlayerHealth(string _steamID, int value) => Up("Health", _steamID, value);
    public int UpgradePlayerEnergy(string _steamID, int value) => Up("Stamina", _steamID, value);
    public int UpgradePlayerExtraJump(string _steamID, int value) => Up("ExtraJump", _steamID, value);
    public int UpgradePlayerTumbleLaunch(string _steamID, int value) => Up("Launch", _steamID, value);
    public int UpgradePlayerTumbleClimb(string _steamID, int value) => Up("TumbleClimb", _steamID, value);
    public int UpgradePlayerTumbleWings(string _steamID, int value) => Up("TumbleWings", _steamID, value);
    public int UpgradePlayerSprintSpeed(string _steamID, int value) => Up("Speed", _steamID, value);
    public int UpgradePlayerCrouchRest(string _steamID, int value) => Up("CrouchRest", _steamID, value);
    public int UpgradePlayerGrabStrength(string _steamID, int value) => Up("Strength", _steamID, value);
    public int UpgradePlayerThrowStrength(string _steamID, int value) => Up("Throw", _steamID, value);
    public int UpgradePlayerGrabRange(string _steamID, int value) => Up("Range", _steamID, value);
    public int UpgradeMapPlayerCount(string _steamID, int value) => Up("MapPlayerCount", _steamID, value);
    public int UpgradeDeathHeadBattery(string _steamID, int value) => Up("DeathHeadBattery", _steamID, value);
    [PunRPC] public void TesterUpgradeCommandRPC(string _steamID, string _upgradeName, int _upgradeNum, PhotonMessageInfo _info)
    {
        var m = typeof(PunManager).GetMethods();
        foreach (var mi in m)
            if (mi.ReturnType == typeof(int) && mi.GetParameters().Length == 2 && mi.Name.StartsWith("Upgrade") && Key(mi.Name) == _upgradeName)
            { mi.Invoke(this, new object[] { _steamID, _upgradeNum }); return; }
    }
    static string Key(string method)
    {
        string k = method.Replace("UpgradePlayer", "").Replace("Upgrade", "");
        switch (k) { case "Energy": return "Stamina"; case "TumbleLaunch": return "Launch"; case "SprintSpeed": return "Speed"; case "GrabStrength": return "Strength"; case "ThrowStrength": return "Throw"; case "GrabRange": return "Range"; default: return k; }
    }
    [PunRPC] public void TesterNoAggroCommandRPC(string _steamID, bool _noAggro, PhotonMessageInfo _info) { noAggroSteamID = _steamID; noAggro = _noAggro; }
    public void TruckPopulateItemVolumes(List<ItemSpawn> _items) { truckItems.AddRange(_items); }
    [PunRPC] void ReceiveSyncData(Hashtable _data, bool _finalChunk)
    {
        if (StatsManager.instance == null) return;
        foreach (var kv in _data)
            if (kv.Value is Hashtable inner) { var d = StatsManager.instance.Dict((string)kv.Key); foreach (var e in inner) if (e.Value is int v) d[(string)e.Key] = v; }
    }
    [PunRPC] void SyncHaul(int _value) { if (RoundDirector.instance != null) RoundDirector.instance.totalHaul = _value; }
    [PunRPC] void UpdateShoppingCostRPC(int _value) { if (ShopManager.instance != null) ShopManager.instance.totalCost = _value; }
    [PunRPC] void SetItemNameRPC(string _name, int _photonViewID)
    {
        PhotonView v = PhotonView.Find(_photonViewID); ItemAttributes a = v == null ? null : v.GetComponent<ItemAttributes>();
        if (a != null) a.instanceName = _name;
    }
}

public partial class ShopManager { internal int totalCost; }

// Lists the callback interface again so that its methods here (also OnPlayerLeftRoom, declared elsewhere) receive the room callbacks.
public partial class NetworkManager : MonoBehaviourPunCallbacks, IInRoomCallbacks
{
    public List<byte> eventsReceived = new List<byte>();
    public Player lastMasterClient;
    void Start() { PhotonNetwork.NetworkingClient.EventReceived += OnEventReceivedCustom; }
    void OnDestroy() { PhotonNetwork.NetworkingClient.EventReceived -= OnEventReceivedCustom; }
    public void OnEventReceivedCustom(EventData photonEvent) { eventsReceived.Add(photonEvent.Code); }
    public void OnMasterClientSwitched(Player newMasterClient) { lastMasterClient = newMasterClient; }
}

public partial class SteamLobbyManager : MonoBehaviour
{
    public struct SteamId { public ulong Value; }
    public class Friend { public SteamId Id; }
    public class Lobby
    {
        public SteamId Id { get; set; }
        public int MaxMembers { get; set; } = 6;
        public List<Friend> Members { get; } = new List<Friend>();
        public bool Locked;
    }
    public static SteamLobbyManager instance;
    bool privateLobby;
    Lobby currentLobby = new Lobby();
    public int invites;
    void Awake() { instance = this; }
    public void LockLobby() { currentLobby.Locked = true; }
    public void UnlockLobby(bool _open) { currentLobby.Locked = false; privateLobby = !_open; }
    public void OpenSteamOverlayToInvite() { invites++; }
}

public partial class MainMenuOpen : MonoBehaviour { public bool started; void Start() { started = true; } }

public static partial class ModdedCheck
{
    public class ModInfo { public string modName, modVersion, modGuid; }
    public static List<ModInfo> loadedMods = new List<ModInfo>();
    public static List<ModInfo> GetLoadedMods() { return loadedMods; }
}
