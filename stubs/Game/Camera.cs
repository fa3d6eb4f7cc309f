// Stand-in for the game's own classes (Assembly-CSharp): the camera rig, the avatar's looks and the tumble wings upgrade, used by third person and wings. Plain: fields and methods under the names LobbyWarden uses; a method does the plain thing its name says.
using Photon.Pun;
using UnityEngine;

public partial class CameraPosition : MonoBehaviour
{
    internal bool overridePositionActive;
    internal float overridePositionTimer;
    /// <summary>
    /// Only the override timer runs down here. The game's CameraPosition also moves the camera
    /// toward its target each frame, which this stub never does.
    /// </summary>
    void Update() { if (overridePositionTimer > 0f) overridePositionTimer -= Time.deltaTime; else overridePositionActive = false; }
}

public partial class CameraBob : MonoBehaviour
{
    internal Vector3 positionResult;
    internal Quaternion rotationResult = Quaternion.identity;
    void Update() { transform.localPosition = positionResult; transform.localRotation = rotationResult; }
}

public partial class PlayerAvatarVisuals
{
    public PlayerAvatarRightArm playerAvatarRightArm;
    public Transform bodyTopUpTransform;
    public float showSelfTimer;
    public void ShowSelfOverride(float _time) { showSelfTimer = _time; }
}

public partial class PlayerAvatarRightArm : MonoBehaviour { public Transform grabberOrb; }

public partial class PhysGrabber { public bool thirdPerson; public void SetThirdPerson(bool _active) { thirdPerson = _active; } }

public partial class FlashlightController : MonoBehaviour { public bool thirdPerson; public void SetThirdPerson(bool _active) { thirdPerson = _active; } }

public partial class Sound { public bool playing; public void Play() { playing = true; } public void Stop() { playing = false; } }

public partial class ItemUpgradePlayerTumbleWingsLogic : MonoBehaviour
{
    public PlayerAvatar playerAvatar;
    public AudioSource localAudioSource;
    public Sound soundWingsLoop = new Sound();
    public Transform transformWings, transformWingLeft, transformWingRight;
    public Color originalWingBaseColor = Color.white, originalWingFresnelColor = Color.white;
    void LoopSound() { soundWingsLoop.Play(); if (localAudioSource != null && !localAudioSource.isPlaying) localAudioSource.Play(); }
    void Update()
    {
        bool on = playerAvatar != null && playerAvatar.upgradeTumbleWingsVisualsActive;
        if (transformWings != null && transformWings.gameObject.activeSelf != on) transformWings.gameObject.SetActive(on);
    }
    void FixedUpdate() { }
}

public partial class PlayerAvatar
{
    public FlashlightController flashlightController;
    public ItemUpgradePlayerTumbleWingsLogic upgradeTumbleWingsLogic;
    internal bool upgradeTumbleWingsVisualsActive;
    internal float upgradeTumbleWingsVisualsTimer, upgradeTumbleWingsPinkTimer;
    public void OverrideTumbleWings(bool _pink, float _time)
    { upgradeTumbleWingsVisualsActive = true; upgradeTumbleWingsVisualsTimer = _time; upgradeTumbleWingsPinkTimer = _pink ? _time : 0f; }
    [PunRPC] public void UpgradeTumbleWingsVisualsActiveRPC(bool _active, bool _pink)
    { upgradeTumbleWingsVisualsActive = _active; upgradeTumbleWingsPinkTimer = _active && _pink ? 1f : 0f; }
}
