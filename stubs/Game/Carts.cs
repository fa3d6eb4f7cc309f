// Stand-in for the game's own classes (Assembly-CSharp): carts, grab objects, grabbers, tumble bodies, hurt colliders and map icons used by carrying and the carts. Plain: fields and methods under the names LobbyWarden uses; a method does the plain thing its name says.
using System.Collections.Generic;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;

public partial class PhysGrabCart : MonoBehaviour
{
    public enum State { Idle, Dragged, Handled }
    public bool isSmallCart;
    public int haulCurrent;
    public PhysicsMaterial physMaterialSlippery, physMaterialNormal;
    public Transform inCart;
    public ValueScreen valueScreen;
    internal State currentState;
    internal List<PhysGrabObject> itemsInCart = new List<PhysGrabObject>();
    internal List<Collider> capsuleColliders = new List<Collider>();
}

public partial class PhysGrabObject
{
    public PhotonView photonView;
    public Vector3 midPointOffset;
    public float massOriginal;
    internal float frozenTimer, overrideKinematicTimer, timerAlterDeactivate, overrideZeroGravityTimer, overrideMassTimer;
    internal bool isActive = true;
    public void OverrideZeroGravity(float time) { overrideZeroGravityTimer = time; if (rb != null) rb.useGravity = false; }
    public void OverrideMass(float value, float time) { overrideMassTimer = time; if (rb != null) rb.mass = value; }
    void FixedUpdate()
    {
        float dt = Time.fixedDeltaTime;
        if (overrideZeroGravityTimer > 0f && (overrideZeroGravityTimer -= dt) <= 0f && rb != null) rb.useGravity = true;
        if (overrideMassTimer > 0f && (overrideMassTimer -= dt) <= 0f && rb != null && massOriginal > 0f) rb.mass = massOriginal;
    }
}

public partial class PhysGrabObjectImpactDetector
{
    public float impactDisabledTimer;
    public void ImpactDisable(float time) { impactDisabledTimer = time; }
    /// <summary>
    /// The `effects` argument is ignored here, and the object is destroyed locally at once. The
    /// game plays break effects when `effects` is true.
    /// </summary>
    public void DestroyObject(bool effects = true) { Destroy(gameObject); }
}

public partial class PhysGrabber
{
    public static PhysGrabber instance;
    void Start() { if (isLocal) instance = this; }
    public PhysGrabObject grabbedPhysGrabObject, currentlyLookingAtPhysGrabObject;
    public void ReleaseObject() { ReleaseObject(-1, 0f); }
    public void ReleaseObject(int photonViewID, float disableTimer)
    {
        if (grabbedPhysGrabObject != null && grabbedPhysGrabObject.playerGrabbing != null) grabbedPhysGrabObject.playerGrabbing.Remove(this);
        grabbed = false; grabbedPhysGrabObject = null;
    }
}

public partial class PlayerAvatar
{
    public Camera localCamera;
    internal Rigidbody rb;
    internal bool isTumbling => tumble != null && tumble.isTumbling;
}

public partial class PlayerTumble
{
    public Collider[] colliders = new Collider[0];
    public float hurtColliderPauseTimer, overrideDisableLookAtCamera, customGravityDisableTimer, overrideEnemyHurtTimer, overrideDisableTumbleMoveSoundTimer;
    public void DisableCustomGravity(float time) { customGravityDisableTimer = time; }
    public void OverrideEnemyHurt(float time) { overrideEnemyHurtTimer = time; }
    public void OverrideDisableTumbleMoveSound(float time) { overrideDisableTumbleMoveSoundTimer = time; }
}

public partial class HurtCollider
{
    internal bool deathPit;
    internal Collider Collider;
}

public partial class NetworkManager
{
    public void OnPlayerLeftRoom(Player otherPlayer) { }
}

public partial class ItemEquippable
{
    public PlayerAvatar GetOwnerPlayerAvatar()
    {
        PhotonView v = ownerPlayerId > 0 ? PhotonView.Find(ownerPlayerId) : null;
        return v == null ? null : v.GetComponent<PlayerAvatar>();
    }
}

public partial class RoomVolumeCheck
{
    /// <summary>
    /// Empty in this stub, so inTruck and inExtractionPoint never change. The game's version checks
    /// which room volumes the object stands in and sets those flags.
    /// </summary>
    public void CheckSet() { }
}

public partial class MapCustomEntity : MonoBehaviour { public Transform Parent; }

public partial class MapCustom : MonoBehaviour
{
    public bool autoAdd = true;
    internal MapCustomEntity mapCustomEntity;
}
