using UnityEngine;

namespace LobbyWarden
{
    // The painted copy of the wings on a player's back (Wings.EnsureWings): it flaps the two wing
    // parts itself, since the copy keeps only the rendering parts of the game's model.
    internal class WingFlap : MonoBehaviour
    {
        internal string Who;
        internal Transform Left, Right;
        // the colour name last painted: "Pink" or "Original"
        internal string Applied;
        private Quaternion _l0, _r0;

        void Start()
        {
            if (Left != null) _l0 = Left.localRotation;
            if (Right != null) _r0 = Right.localRotation;
        }

        void Update()
        {
            float a = Mathf.Sin(Time.time * 12f) * 25f;
            if (Left != null) Left.localRotation = _l0 * Quaternion.Euler(0f, a, 0f);
            if (Right != null) Right.localRotation = _r0 * Quaternion.Euler(0f, -a, 0f);
        }
    }
}
