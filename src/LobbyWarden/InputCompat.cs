/*
 * GetKeyDown and GetKey both go through Check, which asks UnityEngine.Input until its first
 * InvalidOperationException and from then on goes straight to NewInputCheck. NewInputCheck looks
 * up the Input System types once and caches them in static fields. It maps the KeyCode name to the
 * Input System key name, then reads the matching key control by reflection. Every failure path
 * returns false, so callers only see an unpressed key.
 */
using System;
using System.Reflection;
using UnityEngine;

namespace LobbyWarden
{
    // Reads keys in a way that works whether the game is on the legacy Input Manager or on the new Input
    // System (the New Input System build disables UnityEngine.Input outright - Input.GetKeyDown then throws
    // InvalidOperationException every frame). Tries legacy input first; if it is disabled, permanently switches
    // to the new Input System (Keyboard.current[Key.X]), resolved by reflection so the mod needs no references
    // to the Input System package.
    internal static class InputCompat
    {
        /// <summary>
        /// Set once and never cleared, so legacy Input is not called again after its first failure.
        /// </summary>
        private static bool _legacyBroken;

        /// <summary>
        /// Set before the type lookup, so the lookup runs only once even when it fails; later calls
        /// then stop at the null check on the cached properties.
        /// </summary>
        private static bool _newInitTried;
        private static bool _newErrorLogged;
        private static PropertyInfo _keyboardCurrent;
        private static PropertyInfo _keyboardIndexer;
        private static Type _keyEnum;

        public static bool GetKeyDown(KeyCode key) { return Check(key, held: false); }

        public static bool GetKey(KeyCode key) { return Check(key, held: true); }

        private static bool Check(KeyCode key, bool held)
        {
            if (!_legacyBroken)
            {
                try
                {
                    return held ? Input.GetKey(key) : Input.GetKeyDown(key);
                }
                catch (InvalidOperationException ex)
                {
                    // Falls through to the new Input System in this same call, so the frame that
                    // hits the failure still gets an answer.
                    _legacyBroken = true;
                    Plugin.Log.LogWarning("[LobbyWarden] Legacy Input is disabled (" + ex.Message + "). Switching to the new Input System.");
                }
            }
            return NewInputCheck(key, held);
        }

        private static bool NewInputCheck(KeyCode key, bool held)
        {
            try
            {
                if (!_newInitTried)
                {
                    _newInitTried = true;
                    var keyboardType = Type.GetType("UnityEngine.InputSystem.Keyboard, Unity.InputSystem");
                    _keyEnum = Type.GetType("UnityEngine.InputSystem.Key, Unity.InputSystem");
                    if (keyboardType == null || _keyEnum == null)
                    {
                        Plugin.Log.LogError("[LobbyWarden] New Input System not found - key presses cannot be detected.");
                        return false;
                    }
                    _keyboardCurrent = keyboardType.GetProperty("current", BindingFlags.Public | BindingFlags.Static);
                    // Item is the C# indexer, found by its Key-typed parameter.
                    _keyboardIndexer = keyboardType.GetProperty("Item", new[] { _keyEnum });
                }
                if (_keyboardCurrent == null || _keyboardIndexer == null) return false;
                var keyboard = _keyboardCurrent.GetValue(null, null);
                if (keyboard == null) return false;
                string name;
                // Only the four cases below have different names; Alpha3 becomes Digit3 and
                // Keypad7 becomes Numpad7 by cutting the five- or six-letter prefix, and any other
                // key is tried under its own name.
                switch (key)
                {
                    case KeyCode.Return: name = "Enter"; break;
                    case KeyCode.LeftControl: name = "LeftCtrl"; break;
                    case KeyCode.RightControl: name = "RightCtrl"; break;
                    case KeyCode.KeypadEnter: name = "NumpadEnter"; break;
                    default:
                        if (key.ToString().StartsWith("Alpha")) name = "Digit" + key.ToString().Substring(5);
                        else if (key.ToString().StartsWith("Keypad")) name = "Numpad" + key.ToString().Substring(6);
                        else name = key.ToString();
                        break;
                }
                // Enum.Parse would throw for a name the Key enum lacks, so such keys report false
                // here instead of reaching the catch block.
                if (!Enum.IsDefined(_keyEnum, name)) return false;
                var keyControl = _keyboardIndexer.GetValue(keyboard, new object[] { Enum.Parse(_keyEnum, name) });
                if (keyControl == null) return false;
                // held reads whether the key is down now; otherwise only the frame in which the
                // press started counts.
                var prop = keyControl.GetType().GetProperty(held ? "isPressed" : "wasPressedThisFrame");
                return prop != null && (bool)prop.GetValue(keyControl, null);
            }
            catch (Exception ex)
            {
                // Only the first exception is logged, because this runs every frame and would
                // otherwise flood the log.
                if (!_newErrorLogged)
                {
                    _newErrorLogged = true;
                    Plugin.Log.LogError("[LobbyWarden] New Input System check failed: " + ex.Message);
                }
                return false;
            }
        }
    }
}
