// Stand-in for the game's own classes (Assembly-CSharp): the players (avatar, health, tumble, death head, controller, inventory). Plain: fields and methods under the names LobbyWarden uses; a method does the plain thing its name says.
using System.Collections;
using System.Collections.Generic;
using Photon.Pun;
using TMPro;
using UnityEngine;

public partial class PlayerAvatar : MonoBehaviour
{
    public static PlayerAvatar instance;
    public PhotonView photonView;
    public PlayerHealth playerHealth;
    public PlayerTumble tumble;
    public PlayerDeathHead playerDeathHead;
    public PlayerAvatarVisuals playerAvatarVisuals;
    public PhysGrabber physGrabber;
    public PlayerVoiceChat voiceChat;
    public PlayerVisionTarget PlayerVisionTarget;
    public RoomVolumeCheck RoomVolumeCheck;
    public bool isDisabled, isLocal, voiceChatFetched;
    public string steamID = "", playerName = "";
    internal bool deadSet, levelAnimationCompleted, outroDone;
    internal Vector3 rbVelocityRaw;
    internal float overridePupilNetworkTime;
    void Awake() { var gd = GameDirector.instance; if (gd != null && !gd.PlayerList.Contains(this)) gd.PlayerList.Add(this); }
    void Start() { if (isLocal) instance = this; }
    void OnDestroy() { if (GameDirector.instance != null) GameDirector.instance.PlayerList.Remove(this); if (instance == this) instance = null; }
    void Update() { }
    public void OverridePupilSizeActivate(float _size, float _time) { overridePupilNetworkTime = _time; }
    public void Spawn(Vector3 position, Quaternion rotation, bool _localSpawn) { if (Net) photonView.RPC("SpawnRPC", RpcTarget.All, position, rotation, _localSpawn); else SpawnRPC(position, rotation, _localSpawn, default); }
    [PunRPC] public void SpawnRPC(Vector3 position, Quaternion rotation, bool _localSpawn, PhotonMessageInfo _info)
    { transform.position = position; transform.rotation = rotation; isDisabled = false; deadSet = false; }
    [PunRPC] public void LoadingLevelAnimationCompletedRPC(PhotonMessageInfo _info) { levelAnimationCompleted = true; }
    [PunRPC] public void UpdateMyPlayerVoiceChat(int photonViewID) { var v = PhotonView.Find(photonViewID); if (v != null) voiceChat = v.GetComponent<PlayerVoiceChat>(); }
    bool Net => SemiFunc.IsMultiplayer() && photonView != null;
    public void PlayerDeath(int enemyIndex) { if (Net) photonView.RPC("PlayerDeathRPC", RpcTarget.All, enemyIndex); else PlayerDeathRPC(enemyIndex, default); }
    [PunRPC] public void PlayerDeathRPC(int enemyIndex, PhotonMessageInfo _info) { deadSet = true; PlayerDeathDone(); }
    public void PlayerDeathDone()
    {
        isDisabled = true;
        Inventory inv = Inventory.instance;
        if (inv != null && isLocal) inv.ForceUnequip();
    }
    public void Revive(bool _revivedByTruck) { if (Net) photonView.RPC("ReviveRPC", RpcTarget.All, _revivedByTruck); else ReviveRPC(_revivedByTruck, default); }
    [PunRPC] public void ReviveRPC(bool _revivedByTruck, PhotonMessageInfo _info)
    { deadSet = false; isDisabled = false; if (playerHealth != null) playerHealth.health = Mathf.Max(playerHealth.health, 1); }
    [PunRPC] public void FinalHealRPC(PhotonMessageInfo _info) { if (playerHealth != null) playerHealth.health = playerHealth.maxHealth; }
}

public partial class PlayerAvatarVisuals : MonoBehaviour { public bool isDisabled; }
public partial class PlayerVisionTarget : MonoBehaviour { public Transform VisionTransform; }

public partial class PlayerHealth : MonoBehaviour
{
    public PlayerAvatar playerAvatar;
    internal int health = 100, maxHealth = 100;
    internal bool godMode;
    public enum EyeOverrideState { Red, Green, Love, CeilingEye, Inverted, Energy }
    public EyeOverrideState eyeOverrideState; public float eyeOverrideTimer;
    public void Hurt(int damage, bool savingGrace, int enemyIndex = -1)
    {
        if (godMode || damage <= 0) return;
        health = Mathf.Max(0, health - damage);
        if (health == 0 && playerAvatar != null) playerAvatar.PlayerDeath(enemyIndex);
    }
    public void HurtOther(int damage, Vector3 hurtPosition, bool savingGrace, int enemyIndex = -1) { Hurt(damage, savingGrace, enemyIndex); }
    public void HealOther(int healAmount, bool effect) { if (healAmount > 0) health = Mathf.Min(maxHealth, health + healAmount); }
    public void EyeMaterialOverride(EyeOverrideState _state, float _time, int _prio) { eyeOverrideState = _state; eyeOverrideTimer = _time; }
    [PunRPC] public void UpdateHealthRPC(int healthNew, int healthMax, bool effect, bool isRevive) { health = healthNew; maxHealth = healthMax; }
}

public partial class PlayerTumble : MonoBehaviour
{
    public PlayerAvatar playerAvatar;
    public PhysGrabObject physGrabObject;
    public Rigidbody rb;
    public bool isTumbling;
    internal bool isPlayerInputTriggered;
    public bool tumbleOverride;
    internal float tumbleStunTimer;
    public float tumbleOverrideTimer;
    public void TumbleSet(bool _isTumbling, bool _playerInput, bool _force = false) { TumbleSetRPC(_isTumbling, _playerInput, default); }
    [PunRPC] public void TumbleSetRPC(bool _isTumbling, bool _playerInput, PhotonMessageInfo _info) { isTumbling = _isTumbling; isPlayerInputTriggered = _playerInput; }
    public void TumbleRequest(bool _isTumbling, bool _playerInput)
    {
        PlayerController pc = PlayerController.instance;
        if (_isTumbling && pc != null && pc.DebugNoTumble) return;
        TumbleSet(_isTumbling, _playerInput);
    }
}

public partial class PlayerDeathHead : MonoBehaviour
{
    public PlayerAvatar playerAvatar;
    public PhysGrabObject physGrabObject;
    public RoomVolumeCheck roomVolumeCheck;
    public bool inExtractionPoint;
    [PunRPC] public void SetupRPC(int _playerAvatarViewID)
    { PhotonView v = PhotonView.Find(_playerAvatarViewID); if (v != null) playerAvatar = v.GetComponent<PlayerAvatar>(); }
}

public partial class PlayerTrigger : MonoBehaviour { public PlayerAvatar PlayerAvatar; }

public partial class PlayerCollisionController : MonoBehaviour
{
    public float fallDistance;
    public void ResetFalling() { fallDistance = 0f; }
}

public partial class PlayerController : MonoBehaviour
{
    public static PlayerController instance;
    public Rigidbody rb;
    public Collider col;
    public PlayerAvatar playerAvatarScript;
    public PlayerCollisionController CollisionController;
    public bool DebugEnergy;
    internal bool DebugNoTumble;
    internal float InputDisableTimer, tumbleInputDisableTimer;
    void Awake() { instance = this; }
    void FixedUpdate()
    {
        if (InputDisableTimer > 0f) InputDisableTimer -= Time.fixedDeltaTime;
        if (tumbleInputDisableTimer > 0f) tumbleInputDisableTimer -= Time.fixedDeltaTime;
    }
}

public partial class InputManager : MonoBehaviour
{
    public static InputManager instance;
    public float disableAimingTimer;
    public void DisableAiming(float _time) { disableAimingTimer = Mathf.Max(disableAimingTimer, _time); }
}

public enum InputKey { Jump, Tumble }

public partial class Inventory : MonoBehaviour
{
    public static Inventory instance;
    void Awake() { instance = this; }
    List<InventorySpot> inventorySpots = new List<InventorySpot>();
    public int unequipCount;
    public List<InventorySpot> GetAllSpots() { return inventorySpots; }
    public void InventorySpotAddAtIndex(InventorySpot spot, int index)
    {
        while (inventorySpots.Count <= index) inventorySpots.Add(null);
        inventorySpots[index] = spot;
    }
    public void ForceUnequip() { unequipCount++; }
}

public partial class InventorySpot : MonoBehaviour
{
    public int inventorySpotIndex;
    public TMP_Text noItem;
    public int inputCount;
    void Update() { }
    void HandleInput() { inputCount++; }
}

public partial class InventoryUI : MonoBehaviour
{
    public static InventoryUI instance;
    float slotCenterX, itemWidth;
    void Awake() { instance = this; }
    void LayoutSetup() { int n = GetComponentsInChildren<InventorySpot>(true).Length; itemWidth = 40f; slotCenterX = n * itemWidth / 2f; }
}

public partial class InputGlyphText : MonoBehaviour { public string template; public TMP_Text label; }

public partial class TTSVoice : MonoBehaviour { public PlayerAvatar playerAvatar; }

public partial class PlayerVoiceChat : MonoBehaviour
{
    public static PlayerVoiceChat instance;
    internal PlayerAvatar playerAvatar;
    internal Photon.Voice.Unity.Recorder recorder;
    internal PhotonView photonView;
    internal bool TTSinstantiated;
    internal TTSVoice ttsVoice;
    public bool toggleMute, isTalking, mixerMuted;
    void Awake() { photonView = GetComponent<PhotonView>(); recorder = GetComponent<Photon.Voice.Unity.Recorder>(); }
    void Start() { if (photonView != null && photonView.IsMine) instance = this; if (RunManager.instance != null) RunManager.instance.voiceChats.Add(this); }
    void Update() { }
    public void ToggleMixer(bool _lobby, bool _mute) { mixerMuted = _mute; }
}
