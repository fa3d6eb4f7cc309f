// Stand-in for the game's own classes (Assembly-CSharp): monsters (director, parent, brain, health, sight and the single monsters' scripts). Plain: fields and methods under the names LobbyWarden uses; a method does the plain thing its name says.
using System.Collections;
using System.Collections.Generic;
using Photon.Pun;
using UnityEngine;

public enum EnemyState { Roaming, Chase, ChaseBegin, ChaseSlow, ChaseEnd, Investigate, Sneak, Stunned, Despawn, Unspawn }

public partial class EnemyDirector : MonoBehaviour
{
    public static EnemyDirector instance;
    public List<EnemyParent> enemiesSpawned = new List<EnemyParent>();
    internal List<string> debugNoVision = new List<string>();
    public Vector3 investigatePosition; public float investigateRadius;
    void Awake() { instance = this; }
    /// <summary>
    /// Only stores the point and radius here and ignores pathfindOnly. The game's director sends
    /// the monsters near the point to investigate it.
    /// </summary>
    public void SetInvestigate(Vector3 position, float radius, bool pathfindOnly = false) { investigatePosition = position; investigateRadius = radius; }
}

public partial class EnemyParent : MonoBehaviour
{
    internal Enemy Enemy;
    internal bool Spawned = true, SetupDone = true;
    internal string enemyName = "";
    public void Despawn() { Spawned = false; gameObject.SetActive(false); }
    [PunRPC] void SpawnRPC() { Spawned = true; gameObject.SetActive(true); }
    [PunRPC] void DespawnRPC() { Despawn(); }
}

public partial class EnemyStateStunned : MonoBehaviour { public float stunTimer; public void Set(float time) { stunTimer = time; } }

public partial class EnemyRigidbody : MonoBehaviour
{
    internal PlayerAvatar onTouchPlayerAvatar, onTouchPlayerGrabbedObjectAvatar, onGrabbedPlayerAvatar;
    public bool grabbed; public float grabReleaseTimer;
    public void GrabRelease(bool _effects, float _time) { grabbed = false; grabReleaseTimer = _time; }
}

public partial class Enemy : MonoBehaviour
{
    public EnemyParent EnemyParent;
    public Transform CenterTransform;
    public EnemyState CurrentState;
    public PlayerAvatar TargetPlayerAvatar;
    public float ChaseTimer, DisableChaseTimer;
    public bool HasStateStunned;
    public EnemyStateStunned StateStunned;
    public EnemyRigidbody Rigidbody;
    internal EnemyHealth Health;
    internal PhotonView PhotonView;
    void Update() { if (DisableChaseTimer > 0f) DisableChaseTimer -= Time.deltaTime; }
    public void EnemyTeleported(Vector3 _teleportPosition) { transform.position = _teleportPosition; }
    public void SetChaseTarget(PlayerAvatar playerAvatar) { TargetPlayerAvatar = playerAvatar; }
    public void DisableChase(float time) { DisableChaseTimer = time; TargetPlayerAvatar = null; }
}

public partial class EnemyHealth : MonoBehaviour
{
    internal Enemy enemy;
    public int health = 100;
    internal int healthCurrent = 100;
    internal float damageResistance;
    internal bool dead, deadImpulse;
    internal PlayerAvatar onObjectHurtPlayer;
    public int spawnValuableMax = 3;
    void Awake() { healthCurrent = health; if (enemy == null) enemy = GetComponentInParent<Enemy>(); }
    public void Hurt(int _damage, Vector3 _hurtDirection)
    {
        if (dead) return;
        healthCurrent -= Mathf.RoundToInt(_damage * (1f - damageResistance));
        if (healthCurrent <= 0) { healthCurrent = 0; dead = true; deadImpulse = true; }
    }
}

public partial class EnemyVision : MonoBehaviour
{
    public List<int> players = new List<int>();
    void Awake() { }
    public void PlayerAdded(int photonID) { if (!players.Contains(photonID)) players.Add(photonID); }
    /// <summary>
    /// Empty here, so a monster never reacts to seeing a player. In the game, this is where a
    /// sighted player is registered with the monster.
    /// </summary>
    public void VisionTrigger(int playerID, PlayerAvatar player, bool culled, bool playerNear) { }
}

public partial class EnemyOnScreen : MonoBehaviour
{
    public List<int> players = new List<int>();
    void Awake() { }
    public void PlayerAdded(int photonID) { if (!players.Contains(photonID)) players.Add(photonID); }
    public bool GetOnScreen(PlayerAvatar _playerAvatar) { return _playerAvatar != null && _playerAvatar.photonView != null && players.Contains(_playerAvatar.photonView.ViewID); }
}

public partial class EnemyPlayerDistance : MonoBehaviour
{
    /// <summary>
    /// Loops without measuring anything. The game's coroutine updates the distances from the
    /// monster to the players on each pass.
    /// </summary>
    IEnumerator Logic() { while (true) yield return new WaitForSeconds(0.1f); }
}

public partial class EnemyTriggerAttack : MonoBehaviour { public bool attacked; void OnTriggerStay(Collider other) { attacked = other != null; } }

public partial class EnemyTumbler : MonoBehaviour
{
    public enum State { Idle, PlayerNear, PlayerClose, PlayerGrab, PlayerHitHurt, PlayerEscape }
    public State currentState;
    public PlayerAvatar targetPlayer;
    /// <summary>
    /// Empty here, so the tumbler's state never changes by itself. In the game, Update runs its
    /// state machine.
    /// </summary>
    void Update() { }
    void UpdateState(State _state) { currentState = _state; }
}

public partial class EnemyValuableThrower : MonoBehaviour
{
    public enum State { Idle, GetValuable, PlayerLookAt }
    public State currentState;
    internal PlayerAvatar playerTarget;
    void StateGetValuable() { }
    void PlayerLookAt() { }
    void UpdateState(State _state) { currentState = _state; }
}

public partial class EnemyThinMan : MonoBehaviour { public PlayerAvatar playerTarget; public void SetTarget(PlayerAvatar _player) { playerTarget = _player; } }

public partial class EnemyDuck : MonoBehaviour { internal PlayerAvatar playerTarget; public int hurtCount; public void OnHurt() { hurtCount++; } public void OnGrabbed() { } }

public partial class EnemyElsa : MonoBehaviour
{
    public enum State { Spawn, Idle }
    internal State currentState;
    internal PlayerAvatar playerTarget;
    internal float angryTimer;
    /// <summary>
    /// Empty here, unlike the game, where Update drives this monster's states. In this stub,
    /// currentState changes only through UpdateState.
    /// </summary>
    void Update() { }
    void UpdateState(State _state) { currentState = _state; }
    public void OnGrabbed() { }
}

public partial class EnemyShadow : MonoBehaviour
{
    public enum State { Spawn, Idle }
    internal State currentState;
    internal PlayerAvatar playerTarget, actualPlayerTarget;
    internal bool annoyed;
    void Update() { }
    void UpdateState(State _state) { currentState = _state; }
    public void GetAnnoyed(PlayerAvatar _player) { annoyed = true; actualPlayerTarget = _player; }
}

public partial class EnemyHunter : MonoBehaviour
{
    internal Transform investigatePointTransform;
    internal bool investigatePointHasTransform;
    void InvestigateTransformGet() { }
}

public partial class EnemyTricycle : MonoBehaviour
{
    internal bool isBlockedByPlayer;
    internal PlayerAvatar isBlockedByPlayerAvatar;
    bool IsPlayerBlockingNavmeshPath() { return isBlockedByPlayer; }
}

public partial class EnemySnatcher : MonoBehaviour
{
    public void BackKickHitApply(PlayerAvatar _player) { }
    public void FrontPunchHitApply(PlayerAvatar _player) { }
    public void DeathZapPlayerApply(PlayerAvatar _player) { }
}

public partial class EnemyHeartHugger : MonoBehaviour { public void PlayerInGas(PlayerAvatar _player) { } }

public partial class EnemyBirthdayBoy : MonoBehaviour
{
    internal Dictionary<Vector3, GameObject> balloons = new Dictionary<Vector3, GameObject>();
    void CheckForPoppedBalloons() { }
    [PunRPC] void SpawnBalloonRPC(Vector3 _position, Vector3 _scale, Vector3 _target, float _speed)
    { if (!balloons.ContainsKey(_position)) balloons[_position] = new GameObject("Balloon"); }
}

public partial class BirthdayBoyBalloon : MonoBehaviour { internal bool popped; internal Transform moveTransform; internal float randomSpeed; }

public partial class EnemyBombThrowerHead : MonoBehaviour { void Update() { } }

public partial class EnemyFloater : MonoBehaviour
{
    public enum State { Spawn, Idle, Attack }
    public Enemy enemy;
    public State currentState;
}

public partial class FloaterAttackLogic : MonoBehaviour
{
    public enum FloaterAttackState { inactive, start, levitate, stop, smash, end }
    public FloaterAttackState state;
    public EnemyFloater controller;
    internal List<PlayerAvatar> capturedPlayerAvatars = new List<PlayerAvatar>();
    public void StateSet(FloaterAttackState _state) { state = _state; }
}

public partial class HurtCollider : MonoBehaviour
{
    public enum BreakImpact { None, Light, Medium, Heavy }
    public Enemy enemyHost;
    public int enemyDamage;
    public BreakImpact physImpact;
    public int playerDamage = 10;
    public void PlayerHurt(PlayerAvatar _player)
    { if (_player != null && _player.playerHealth != null) _player.playerHealth.Hurt(playerDamage, true); }
}

public partial class EnemyValuable : MonoBehaviour
{
    public bool hasExplosion = true;
    public MeshRenderer outerMeshRenderer;
    public float fresnelPowerIndestructible = 1f;
    public Color fresnelColorIndestructible = Color.white;
    internal float indestructibleTimer, indestructibleLerp;
    internal Material outerMaterial;
    void Start() { if (SemiFunc.MoonLevel() < 4) hasExplosion = false; }
}
