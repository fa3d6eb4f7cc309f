// Stand-in for the game's own classes (Assembly-CSharp): items, grabbable objects and valuables. Plain: fields and methods under the names LobbyWarden uses; a method does the plain thing its name says.
using System.Collections;
using System.Collections.Generic;
using Photon.Pun;
using UnityEngine;

public partial class PrefabRef { public GameObject Prefab; }

public partial class Item : ScriptableObject
{
    public SemiFunc.itemType itemType;
    public SemiFunc.itemVolume itemVolume;
    public PrefabRef prefab = new PrefabRef();
}

public partial class ItemAttributes
{
    public Item item;
    internal SemiFunc.itemType itemType;
    internal string itemName = "";
    public string instanceName = "";
    internal int value;
    [PunRPC] void GetValueRPC(int _value) { value = _value; }
}

public partial class ItemEquippable : MonoBehaviour
{
    public enum ItemState { Idle, Equipping, Equipped, Unequipping }
    public bool isEquipped;
    internal ItemState currentState;
    internal int inventorySpotIndex = -1, ownerPlayerId = -1;
    public bool IsEquipped() { return isEquipped; }
    [PunRPC] void RPC_UpdateItemState(int state, int spot, int ownerId)
    { currentState = (ItemState)state; inventorySpotIndex = spot; ownerPlayerId = ownerId; isEquipped = currentState == ItemState.Equipped; }
}

public partial class ItemBattery : MonoBehaviour
{
    public PhotonView photonView;
    public float batteryLife = 100f;
    internal int batteryBars = 6;
    internal bool batteryActive;
    /// <summary>
    /// Empty in this stub, so battery life never drains and the bars never refresh. The game's
    /// battery updates them each frame.
    /// </summary>
    void Update() { }
    [PunRPC] void BatteryToggleRPC(bool toggle) { batteryActive = toggle; }
    [PunRPC] void BatteryFullPercentChangeRPC(int batteryLifeInt, bool charge, float life, bool effect) { batteryLife = life; }
}

public partial class ItemGun : MonoBehaviour
{
    public float batteryDrain; public bool batteryDrainFullBar; public int batteryDrainFullBars;
    internal HurtCollider hurtCollider;
    public int shots;
    [PunRPC] void ShootRPC() { shots++; }
    /// <summary>
    /// Empty here. In the game, this draws the shot's bullet trail and hit effect.
    /// </summary>
    [PunRPC] void ShootBulletRPC(Vector3 _endPosition, bool _hit) { }
}

public partial class ItemGrenade : MonoBehaviour
{
    internal bool isActive;
    void TickStart() { isActive = true; }
    [PunRPC] void TickEndRPC() { isActive = false; }
}

public partial class ItemReviveItem : MonoBehaviour
{
    internal PhotonView photonView;
    internal bool hasTarget;
    internal PlayerAvatar playerTarget;
    void Update() { }
    void FixedUpdate() { }
    [PunRPC] public void UpdatePlayerTargetRPC(int _photonViewID)
    {
        PhotonView v = _photonViewID < 0 ? null : PhotonView.Find(_photonViewID);
        playerTarget = v == null ? null : v.GetComponent<PlayerAvatar>();
        hasTarget = playerTarget != null;
    }
}

public partial class ItemUpgrade : MonoBehaviour
{
    internal ItemAttributes itemAttributes;
    public int used;
    public void PlayerUpgrade() { used++; }
}

public partial class ItemOrb : MonoBehaviour { internal bool itemActive; internal List<PhysGrabObject> objectAffected = new List<PhysGrabObject>(); }
public partial class ItemOrbIndestructible : MonoBehaviour { internal ItemOrb itemOrb; }
public partial class ItemDrone : MonoBehaviour { internal bool itemActivated, magnetActive; internal PhysGrabObject magnetTargetPhysGrabObject; }
public partial class ItemDroneIndestructible : MonoBehaviour { internal ItemDrone itemDrone; }

public partial class ItemVehicle : MonoBehaviour
{
    public PlayerAvatar driver;
    public int maxItems = 8;
    public float maxValue = 50000f, maxSpeed = 6f;
    public static ItemVehicle GetVehicleForPlayer(PlayerAvatar _player)
    {
        if (_player == null) return null;
        foreach (ItemVehicle v in FindObjectsByType<ItemVehicle>(FindObjectsSortMode.None)) if (v.driver == _player) return v;
        return null;
    }
}

public partial class ItemManager : MonoBehaviour
{
    public static ItemManager instance;
    public List<ItemVolume> itemVolumes = new List<ItemVolume>();
    internal List<ItemAttributes> spawnedItems = new List<ItemAttributes>();
    public List<Item> purchasedItems = new List<Item>();
    void Awake() { instance = this; }
    public void GetPurchasedItems()
    {
        purchasedItems.Clear();
        StatsManager sm = StatsManager.instance;
        if (sm == null) return;
        foreach (var kv in sm.itemsPurchased)
            if (sm.itemDictionary.TryGetValue(kv.Key, out Item it)) for (int i = 0; i < kv.Value; i++) purchasedItems.Add(it);
    }
}

public partial class ChargingStation : MonoBehaviour
{
    public float chargeFloat;
    public List<ItemBattery> itemsCharging = new List<ItemBattery>();
    void Update() { ChargeAreaCheck(); }
    /// <summary>
    /// Empty, so itemsCharging stays as it was set and nothing charges. The game's station finds
    /// the batteries in its area and fills them.
    /// </summary>
    void ChargeAreaCheck() { }
}

public partial class PhysGrabObject : MonoBehaviour
{
    public Rigidbody rb;
    public PhysGrabObjectImpactDetector impactDetector;
    public bool grabbed, grabbedLocal, dead, heavyBreakImpulse;
    public List<PhysGrabber> playerGrabbing = new List<PhysGrabber>();
    public Vector3 centerPoint;
    internal RoomVolumeCheck roomVolumeCheck;
    public float indestructibleTimer;
    public int deathPitEffects;
    public void Teleport(Vector3 _position, Quaternion _rotation)
    {
        transform.position = _position; transform.rotation = _rotation;
        if (rb != null) { rb.position = _position; rb.rotation = _rotation; }
    }
    public void OverrideIndestructible(float time) { indestructibleTimer = time; }
    public void DeathPitEffectCreate() { deathPitEffects++; }
    public void DestroyPhysGrabObject() { dead = true; Destroy(gameObject); }
    [PunRPC] void DestroyPhysGrabObjectRPC() { DestroyPhysGrabObject(); }
}

public partial class StaticGrabObject : MonoBehaviour
{
    public List<PhysGrabber> playerGrabbing = new List<PhysGrabber>();
    void Update() { }
    public void DestroyPhysGrabObject() { Destroy(gameObject); }
}

public partial class PhysGrabObjectImpactDetector : MonoBehaviour
{
    public bool destroyDisable, particleDisable, inCart;
    internal float indestructibleSpawnTimer;
    internal bool isIndestructible, isHinge, isBrokenHinge;
    /// <summary>
    /// Empty here, so collisions never damage or break anything. The game's impact detector
    /// measures impacts at this point.
    /// </summary>
    void OnCollisionStay(Collision collision) { }
}

public partial class PhysGrabHinge : MonoBehaviour
{
    internal PhysGrabObject physGrabObject;
    internal PhysGrabObjectImpactDetector impactDetector;
    internal bool dead, broken;
    void WallTagSet() { gameObject.tag = "Untagged"; }
    [PunRPC] void HingeBreakRPC(PhotonMessageInfo _info) { broken = true; }
    public void DestroyHinge() { DestroyHingeRPC(); }
    [PunRPC] void DestroyHingeRPC() { dead = true; Destroy(gameObject); }
}

public partial class PhysGrabber : MonoBehaviour
{
    public PlayerAvatar playerAvatar;
    public bool isLocal, grabbed, physGrabBeamActive;
    public float grabRange = 4f, overCharge;
    public Transform physGrabPoint;
    internal PhysGrabBeam physGrabBeamScript;
    IEnumerator LateStart() { yield return null; }
    void PhysGrabBeamDeactivate() { PhysGrabBeamDeactivateRPC(); }
    [PunRPC] void PhysGrabBeamDeactivateRPC() { physGrabBeamActive = false; grabbed = false; }
}

public partial class PhysGrabBeam : MonoBehaviour
{
    public bool mirrorClient;
    public LineRenderer lineRenderer, lineRendererOverCharge;
    public PlayerAvatar playerAvatar;
    public Transform PhysGrabPoint, PhysGrabPointOrigin, PhysGrabPointPuller;
    /// <summary>
    /// Empty, so the beam's line renderers are never drawn or moved. The game updates the beam line
    /// each frame.
    /// </summary>
    void LateUpdate() { }
}

public partial class PhysGrabCart { public float massOverride; void CartMassOverride(float mass) { massOverride = mass; } }
public partial class ValueScreen : MonoBehaviour { public int value; public void UpdateValue(int _value) { value = _value; } }

public partial class RoomVolumeCheck : MonoBehaviour { public bool inExtractionPoint, inTruck; }

public partial class ValuableVolume : MonoBehaviour { public enum Type { Tiny, Small, Medium, Big, Wide, Tall, VeryTall } }

public partial class ValuableObject : MonoBehaviour
{
    public enum DiscoverState { Default, Reminder, Added }
    public ValuableVolume.Type volumeType;
    internal bool discovered, discoveredReminder, dollarValueSet;
    internal float dollarValueOriginal = 100f, dollarValueCurrent = 100f;
    /// <summary>
    /// Empty, so the dollar values keep their defaults of 100. The game's valuable sets its dollar
    /// value when it starts.
    /// </summary>
    void Start() { }
    void Discover(DiscoverState _state) { discovered = true; }
    [PunRPC] void DiscoverRPC() { discovered = true; }
    [PunRPC] void AddToDollarHaulListRPC()
    { RoundDirector rd = RoundDirector.instance; if (rd != null && !rd.dollarHaulList.Contains(gameObject)) rd.dollarHaulList.Add(gameObject); }
    [PunRPC] void DollarValueSetRPC(float value) { dollarValueCurrent = value; dollarValueSet = true; }
    [PunRPC] void ImpactEffectRPC(Vector3 _position) { }
}

public partial class CosmeticWorldObject : MonoBehaviour { internal float health = 100f; [PunRPC] void HealthUpdateRPC(float _health) { health = _health; } }
public partial class MoneyValuable : MonoBehaviour { }
public partial class SurplusValuable : MonoBehaviour { }

public partial class Map : MonoBehaviour
{
    public static Map Instance;
    public List<MapValuable> valuables = new List<MapValuable>();
    void Awake() { Instance = this; }
    public void AddValuable(ValuableObject _valuable)
    {
        // Adds a bare object carrying MapValuable. The game instantiates a map marker prefab
        // instead.
        var go = new GameObject("Map Valuable"); go.transform.SetParent(transform);
        var m = go.AddComponent<MapValuable>(); m.target = _valuable; valuables.Add(m);
    }
}
public partial class MapValuable : MonoBehaviour { public ValuableObject target; }

public partial class CosmeticShopMachine : MonoBehaviour
{
    public enum State { Idle, TokenMoveDropped, TokenMoveUp, TokenDropIdle, TokenTipping }
    public State stateCurrent;
    public PlayerAvatar interactingPlayer;
    internal float stateTimer;
    void Update() { if (stateTimer > 0f) stateTimer -= Time.deltaTime; }
}

public partial class CosmeticShopMachineAnimator : MonoBehaviour { public CosmeticShopMachine controller; void TokenLogic() { } }

public partial class AssetManager : MonoBehaviour
{
    public static AssetManager instance;
    public List<Vector3> impacts = new List<Vector3>();
    void Awake() { instance = this; }
    public void PhysImpactEffect(Vector3 _position) { impacts.Add(_position); }
}
