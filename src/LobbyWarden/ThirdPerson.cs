/*
 * Gives the local player a third-person view by patching CameraPosition.Update with a prefix and a
 * postfix, and CameraBob.Update with a postfix. On each frame that Eligible allows, the postfix
 * does the following: it saves the camera's local pose, hides the own body and grabber orb,
 * switches the grab beam and flashlight to third-person mode through reflected methods, and then
 * moves the camera back, up and sideways, with a sphere cast stopping it at geometry. The next
 * prefix writes the saved local pose back before the game's own update runs, so offsets do not
 * pile up. The shared _prev flag gates the prefix, the bob cancel and a one-time restore when
 * eligibility ends. Bind should run before the hooks fire, because the postfix reads the distance
 * settings.
 */
using System;
using System.Reflection;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace LobbyWarden
{
    /// <summary>
    /// Third-person camera. Moves the game's main camera behind and above the
    /// local player and hides the own body through the game's ShowSelfOverride.
    /// Mode-agnostic by design: enjoy it in every lobby.
    /// </summary>
    internal static class ThirdPerson
    {
        /// <summary>
        /// Toggled by Keys; Active is also true while Forced is set, whatever this holds.
        /// </summary>
        internal static ConfigEntry<bool> On;
        internal static ConfigEntry<KeyCode> Key;
        /// <summary>
        /// BepInEx keeps these within the AcceptableValueRange given in Bind, for example Distance
        /// between 1 and 8 metres.
        /// </summary>
        internal static ConfigEntry<float> Distance, Height, Side;

        /// <summary>
        /// True from the first frame the postfix moved the camera until the off-branch restores it.
        /// </summary>
        private static bool _prev;
        /// <summary>
        /// Camera local position as the game's update left it, captured before the offset is
        /// applied; the prefix and the off-branch write it back.
        /// </summary>
        private static Vector3 _localPos;
        /// <summary>
        /// Only colliders on these layers stop the sphere cast, so objects on other layers can end
        /// up between the camera and the player.
        /// </summary>
        private static int _mask;
        /// <summary>
        /// Resolved once in Apply and may stay null; each call site checks for null before
        /// invoking.
        /// </summary>
        private static MethodInfo _showSelf, _grabTP, _lightTP;
        /// <summary>
        /// These keep the warning and the "on" message to one log line each.
        /// </summary>
        private static bool _warned, _logged;

        internal static void Bind(ConfigFile c)
        {
            On = c.Bind("Camera", "ThirdPerson", false,
                "See yourself from behind. Only on your own PC, in every lobby.");
            Key = c.Bind("Camera", "ThirdPersonKey", KeyCode.None,
                "Quick key: third person on / off.");
            Distance = c.Bind("Camera", "ThirdPersonDistance", 3.2f,
                new ConfigDescription("How far behind you the camera sits (metres).",
                    new AcceptableValueRange<float>(1f, 8f)));
            Height = c.Bind("Camera", "ThirdPersonHeight", 0.6f,
                new ConfigDescription("How far above your eyes the camera sits (metres).",
                    new AcceptableValueRange<float>(-1f, 3f)));
            Side = c.Bind("Camera", "ThirdPersonSide", 0f,
                new ConfigDescription("Sideways shift of the camera (metres, + = right).",
                    new AcceptableValueRange<float>(-2f, 2f)));
        }

        /// <summary>
        /// An exception while resolving or patching is logged as a warning, and the camera may then
        /// be unpatched or only partly patched.
        /// </summary>
        internal static void Apply(Harmony h)
        {
            try
            {
                _mask = LayerMask.GetMask("Default", "World", "Terrain");
                // PlayerAvatarVisuals.ShowSelfOverride(float) is the game's own knob for
                // hiding the local body.
                _showSelf = AccessTools.Method(typeof(PlayerAvatarVisuals), "ShowSelfOverride");
                _grabTP = AccessTools.Method(typeof(PhysGrabber), "SetThirdPerson");
                _lightTP = AccessTools.Method(typeof(FlashlightController), "SetThirdPerson");
                var m = AccessTools.Method(typeof(CameraPosition), "Update");
                // Without CameraPosition.Update nothing is patched, the bob hook included, so the
                // feature stays off.
                if (m == null)
                {
                    Plugin.Log.LogWarning("[CAM] CameraPosition.Update not found: no third person");
                    return;
                }
                // The prefix restores last frame's pose before the game's update, and the postfix
                // applies the offset again after it.
                h.Patch(m,
                    prefix: new HarmonyMethod(typeof(ThirdPerson), nameof(UpdatePre)),
                    postfix: new HarmonyMethod(typeof(ThirdPerson), nameof(UpdatePost)));
                // CameraBob adds sway to the camera's local transform in Update;
                // reset it while third person is on.
                var b = AccessTools.Method(typeof(CameraBob), "Update");
                // The bob hook is optional; without it third person still works, only with the
                // game's sway left on the camera.
                if (b != null)
                {
                    h.Patch(b,
                        postfix: new HarmonyMethod(typeof(ThirdPerson), nameof(BobPost)));
                }
                Plugin.Log.LogInfo("[CAM] third person ready (camera "
                    + (m != null ? "ok" : "-") + ", own body "
                    + (_showSelf != null ? "ok" : "MISSING")
                    + ", grab beam " + (_grabTP != null ? "ok" : "MISSING")
                    + ", flashlight " + (_lightTP != null ? "ok" : "MISSING") + ")");
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("[CAM] could not hook the camera: " + e.Message);
            }
        }

        internal static void Keys()
        {
            // KeyCode.None disables the hotkey. Because the config entry itself is flipped, Active
            // follows on the next camera update, and the off-branch there does the restoring.
            if (Key != null && Key.Value != KeyCode.None && InputCompat.GetKeyDown(Key.Value))
            {
                On.Value = !On.Value;
            }
        }

        /// <summary>True while the mod owns the camera position.</summary>
        internal static bool Active { get { return Forced || On != null && On.Value; } }

        /// <summary>Forces third person regardless of the setting.</summary>
        internal static bool Forced;

        /// <summary>While the game overrides the camera position, its camera code wins
        /// and the viewpoint stays at the head.</summary>
        private static bool GameOwnsCamera(CameraPosition cp)
        {
            // Either the override flag or a timer still above zero hands the camera back to the
            // game; the fields are read by name through Game.Get.
            return Game.Get<bool>(cp, "overridePositionActive")
                || Game.Get<float>(cp, "overridePositionTimer") > 0f;
        }

        /// <summary>
        /// The game's main camera. `Camera.main` can resolve null here, so fall back
        /// to a name scan. Null in the main menu — the callers' own guards catch that.
        /// </summary>
        private static Camera MainCam()
        {
            Camera c = Camera.main;
            if (c != null) return c;
            foreach (Camera k in Camera.allCameras)
            {
                if (k != null && k.name == "Camera Main") return k;
            }
            return null;
        }

        /// <summary>
        /// The camera moves only for its owner, alive, while the game does not
        /// override the camera itself.
        /// </summary>
        private static bool Eligible(CameraPosition cp, out PlayerAvatar me)
        {
            me = Game.Me();
            // A dead, remote or missing player, or a missing CameraPosition, all fail here, which
            // sends the postfix into its restore branch once.
            if (!Active || me == null || !Game.IsLocal(me) || Game.IsDead(me) || cp == null) return false;
            return !GameOwnsCamera(cp);
        }

        internal static void UpdatePre(CameraPosition __instance)
        {
            try
            {
                // There is nothing to undo until the postfix has moved the camera at least once.
                if (!_prev) return;
                PlayerAvatar me;
                if (!Eligible(__instance, out me)) return;
                Camera cam = MainCam();
                // Putting the camera back at its saved local pose lets the game's update start
                // from the head position instead of last frame's shifted one, so the offset is not
                // added twice.
                if (cam != null) cam.transform.localPosition = _localPos;
            }
            catch { }
        }

        internal static void UpdatePost(CameraPosition __instance)
        {
            try
            {
                PlayerAvatar me;
                bool want = Eligible(__instance, out me);
                Camera cam = MainCam();
                if (want && cam != null)
                {
                    Transform ct = cam.transform;
                    // On the first eligible frame _prev turns on, and the "on" message is logged
                    // only the first time.
                    if (!_prev)
                    {
                        _prev = true;
                        _localPos = ct.localPosition;
                        if (!_logged)
                        {
                            _logged = true;
                            Plugin.Log.LogInfo("[CAM] third person on");
                        }
                    }
                    // Own body only, every frame.
                    Component viz = Game.Get<Component>(me, "playerAvatarVisuals");
                    // Called on every eligible frame with 0.5 and once with 0 in the off-branch;
                    // skipped when the visuals component or the method is missing.
                    if (viz != null && _showSelf != null) _showSelf.Invoke(viz, new object[] { 0.5f });
                    // Grab beam + flashlight in third-person mode
                    // (reverted in the off-branch below).
                    Invoke(_grabTP, Game.Get<Component>(me, "physGrabber"), true);
                    Invoke(_lightTP, Game.Get<Component>(me, "flashlightController"), true);
                    HideGrabberOrb(viz);
                    // This pose is recorded after the game's update and before the shift, and it
                    // is the one the next prefix restores.
                    _localPos = ct.localPosition;
                    Vector3 anchor = ct.position;
                    Quaternion rot = ct.rotation;
                    // Back and side follow the camera's rotation, while height uses world up.
                    // Looking level along +Z with the defaults 3.2, 0.6 and 0, d is (0, 0.6, -3.2)
                    // and len is about 3.26 m.
                    Vector3 d = -(rot * Vector3.forward) * Distance.Value
                        + Vector3.up * Height.Value
                        + rot * Vector3.right * Side.Value;
                    float len = d.magnitude;
                    Vector3 dir = d.normalized;
                    Vector3 target = anchor + d;
                    RaycastHit hit;
                    // Sphere, not ray: never shove the camera into a wall.
                    if (len > 0.01f && Physics.SphereCast(anchor, 0.2f, dir, out hit, len, _mask,
                        QueryTriggerInteraction.Ignore))
                    {
                        // The len guard keeps a zero offset from casting with a zero direction. On
                        // a hit the camera stops 5 cm short of the contact but never closer than
                        // 0.1 m to the anchor, so a hit at 1.0 m puts it at 0.95 m. Only position
                        // changes, so the view keeps the eye's rotation.
                        target = anchor + dir * Mathf.Max(0.1f, hit.distance - 0.05f);
                    }
                    ct.position = target;
                }
                else if (_prev)
                {
                    // Runs once after eligibility ends, whether through the toggle, death, a game
                    // camera override or the player going away.
                    _prev = false;
                    if (cam != null) cam.transform.localPosition = _localPos;
                    PlayerAvatar me2 = Game.Me();
                    Component viz = me2 == null ? null : Game.Get<Component>(me2, "playerAvatarVisuals");
                    if (viz != null && _showSelf != null) _showSelf.Invoke(viz, new object[] { 0f });
                    if (me2 != null)
                    {
                        Invoke(_grabTP, Game.Get<Component>(me2, "physGrabber"), false);
                        Invoke(_lightTP, Game.Get<Component>(me2, "flashlightController"), false);
                        ShowGrabberOrb(viz);
                    }
                    Plugin.Log.LogInfo("[CAM] third person off");
                }
            }
            catch (Exception e)
            {
                // Only the first failure is logged; later ones are swallowed so that a failing
                // field does not flood the log every frame.
                if (!_warned)
                {
                    _warned = true;
                    Plugin.Log.LogWarning("[CAM] " + e.Message);
                }
            }
        }

        /// <summary>
        /// Skips a null method or target and swallows any exception from the reflected call.
        /// </summary>
        private static void Invoke(MethodInfo m, object target, bool arg)
        {
            try
            {
                if (m != null && target != null) m.Invoke(target, new object[] { arg });
            }
            catch { }
        }

        private static void HideGrabberOrb(Component visuals) { SetOrb(visuals, false); }
        private static void ShowGrabberOrb(Component visuals) { SetOrb(visuals, true); }

        /// <summary>
        /// Walks from visuals to playerAvatarRightArm to grabberOrb by field name and toggles the
        /// orb's GameObject; a gap anywhere in the chain does nothing.
        /// </summary>
        private static void SetOrb(Component visuals, bool show)
        {
            try
            {
                Component arm = Game.Get<Component>(visuals, "playerAvatarRightArm");
                Component orb = arm == null ? null : Game.Get<Component>(arm, "grabberOrb");
                if (orb != null) orb.gameObject.SetActive(show);
            }
            catch { }
        }

        /// <summary>
        /// Cancels the game's camera bob while third person is on.
        /// </summary>
        internal static void BobPost(CameraBob __instance)
        {
            try
            {
                // Acts only while the camera is moved. Zeroing the bob's computed offsets and its
                // transform's local pose removes the sway from the shifted camera.
                if (!_prev || __instance == null) return;
                Game.Set(__instance, "positionResult", Vector3.zero);
                Game.Set(__instance, "rotationResult", Quaternion.identity);
                __instance.transform.localPosition = Vector3.zero;
                __instance.transform.localRotation = Quaternion.identity;
            }
            catch { }
        }
    }
}
