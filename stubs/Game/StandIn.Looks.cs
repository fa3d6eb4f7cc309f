// Stand-in driver for the game (Assembly-CSharp): looks builders for the tests - the camera rig, an
// avatar's visuals (grabber orb, flashlight) and the game's own wings model. Nothing in src/ calls it.
using UnityEngine;

public static partial class StandIn
{
    // The main camera under its position and bob parts, at that place, looking along +z.
    public static Camera Rig(Vector3 at)
    {
        var pos = new GameObject("Camera Position");
        pos.transform.position = at;
        pos.AddComponent<CameraPosition>();
        var cam = Part<Camera>(Part<CameraBob>(pos, "Camera Bob").gameObject, "Camera Main");
        cam.tag = "MainCamera";
        return cam;
    }

    // The avatar's looks: visuals with the upper body and the right arm's grabber orb, the
    // flashlight, and the game's wings logic with its hidden model of two wing parts.
    public static PlayerAvatar Looks(PlayerAvatar a)
    {
        var v = a.playerAvatarVisuals = Part<PlayerAvatarVisuals>(a.gameObject, "Visuals");
        v.bodyTopUpTransform = Part<MeshRenderer>(v.gameObject, "Body Top").transform;
        v.playerAvatarRightArm = Part<PlayerAvatarRightArm>(v.gameObject, "Right Arm");
        v.playerAvatarRightArm.grabberOrb = Part<MeshRenderer>(v.playerAvatarRightArm.gameObject, "Grabber Orb").transform;
        a.flashlightController = Part<FlashlightController>(a.gameObject, "Flashlight");
        var w = a.upgradeTumbleWingsLogic = Part<ItemUpgradePlayerTumbleWingsLogic>(a.gameObject, "Wings Logic");
        w.playerAvatar = a;
        w.localAudioSource = w.gameObject.AddComponent<AudioSource>();
        w.transformWings = Part<Transform>(w.gameObject, "Wings");
        w.transformWingLeft = Wing(w.transformWings, "Wing L");
        w.transformWingRight = Wing(w.transformWings, "Wing R");
        w.transformWings.gameObject.SetActive(false);
        return a;
    }

    static Transform Wing(Transform model, string name)
    {
        var r = Part<MeshRenderer>(model.gameObject, name);
        r.sharedMaterial = new Material(Shader.Find("Standard"));
        r.sharedMaterial.SetColor("_BaseColor", new Color(0.1f, 0.3f, 1f, 1f));
        return r.transform;
    }
}
