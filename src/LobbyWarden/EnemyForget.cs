using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine;

namespace LobbyWarden
{
    // "Enemies ignore": a monster forgets an ignored player it has already noted. Every player a
    // monster script holds in a field (target, last seen, who touched it ...) or in a list of
    // players is dropped when he is ignored. Host side, run by PlayerPowers.IgnoreTick and by two
    // patches for the monsters whose memory lives elsewhere.
    internal static class EnemyForget
    {
        // Per script type: its fields holding one player, and its fields holding a list of them.
        private static readonly Dictionary<Type, FieldInfo[]> _one = new Dictionary<Type, FieldInfo[]>();
        private static readonly Dictionary<Type, FieldInfo[]> _many = new Dictionary<Type, FieldInfo[]>();
        private static readonly HashSet<string> _said = new HashSet<string>();
        private static MonoBehaviour[] _loose = new MonoBehaviour[0];
        private static float _looseAt = -9f;

        // Scripts that only move, animate, sound or keep the monster's books: nothing in them
        // thinks about a player, so the 'Enemies ignore' guard leaves them out.
        internal static bool IsPlumbing(string typeName)
        {
            if (string.IsNullOrEmpty(typeName)) return false;
            foreach (string end in new[] { "Anim", "Animation", "Animator", "Visual", "Visuals", "Sound", "Sounds", "Audio", "Particles", "Effect", "Effects", "Light", "Debug", "Material" })
                if (typeName.EndsWith(end, StringComparison.Ordinal)) return true;
            switch (typeName)
            {
                case "EnemyRigidbody": case "EnemyNavMeshAgent": case "EnemyHealth": case "EnemySetup": case "EnemyContent":
                case "EnemyStateSpawn": case "EnemyStateDespawn": case "EnemyStateStunned": case "EnemyGrounded": case "EnemyJump":
                case "EnemyOnScreen":
                    return true;
            }
            return false;
        }

        // Every script of one monster forgets the ignored players. The generic brain (Enemy) keeps
        // its target: PlayerPowers.IgnoreTick reads it next and ends that chase properly.
        internal static void Forget(EnemyParent parent)
        {
            if (parent == null || !PlayerPowers.AnyIgnored()) return;
            foreach (MonoBehaviour m in parent.GetComponentsInChildren<MonoBehaviour>(true))
                if (m != null && !(m is Enemy) && m.GetType().Name.StartsWith("Enemy", StringComparison.Ordinal)) ForgetIn(m, parent.name);
        }

        // The monster scripts outside any monster (the director, thrown or left-behind parts):
        // looked up every 2 s, made to forget on each call.
        internal static void FollowUps()
        {
            if (!PlayerPowers.AnyIgnored()) return;
            if (Time.unscaledTime - _looseAt > 2f)
            {
                _looseAt = Time.unscaledTime;
                _loose = UnityEngine.Object.FindObjectsOfType<MonoBehaviour>().Where(m => m != null
                    && m.GetType().Name.StartsWith("Enemy", StringComparison.Ordinal) && !IsPlumbing(m.GetType().Name)
                    && m.GetComponentInParent<EnemyParent>() == null).ToArray();
            }
            foreach (MonoBehaviour m in _loose) if (m != null) ForgetIn(m, m.name);
        }

        // The Birthday Boy is not angered by a popped balloon whose nearest player is ignored: the
        // balloon is taken off his list before he checks it.
        internal static void BirthdayPopped(EnemyBirthdayBoy boy)
        {
            try
            {
                if (boy == null || !PlayerPowers.AnyIgnored()) return;
                IDictionary balloons = Game.Get<IDictionary>(boy, "balloons", null);
                if (balloons == null || balloons.Count == 0) return;
                var drop = new List<object>();
                foreach (DictionaryEntry kv in balloons)
                {
                    GameObject go = kv.Value as GameObject;
                    BirthdayBoyBalloon b = go != null ? go.GetComponent<BirthdayBoyBalloon>() : null;
                    if (b == null || !Game.Get<bool>(b, "popped")) continue;
                    PlayerAvatar near = Game.Players().Where(p => !p.isDisabled)
                        .OrderBy(p => (p.transform.position - go.transform.position).sqrMagnitude).FirstOrDefault();
                    if (near != null && PlayerPowers.Ignored(near)) drop.Add(kv.Key);
                }
                foreach (object k in drop) balloons.Remove(k);
                if (drop.Count > 0) Plugin.Log.LogInfo("[ENEMY] Birthday Boy: " + drop.Count + " balloon(s) popped by an ignored player forgotten");
            }
            catch { }
        }

        // The Bomb thrower's head forgets an ignored player before it looks for one.
        internal static void BombHead(EnemyBombThrowerHead head)
        {
            if (head != null && PlayerPowers.AnyIgnored()) ForgetIn(head, "Bomb thrower head");
        }

        private static void ForgetIn(MonoBehaviour m, string who)
        {
            try
            {
                Type t = m.GetType();
                if (!_one.TryGetValue(t, out FieldInfo[] one))
                {
                    FieldInfo[] all = t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                    _one[t] = one = all.Where(f => f.FieldType == typeof(PlayerAvatar)).ToArray();
                    _many[t] = all.Where(f => typeof(IList<PlayerAvatar>).IsAssignableFrom(f.FieldType)).ToArray();
                }
                foreach (FieldInfo f in one)
                {
                    PlayerAvatar p = f.GetValue(m) as PlayerAvatar;
                    if (p != null && PlayerPowers.Ignored(p)) { f.SetValue(m, null); Said(who, t.Name + "." + f.Name); }
                }
                foreach (FieldInfo f in _many[t])
                {
                    var list = f.GetValue(m) as IList<PlayerAvatar>;
                    // the game's own list of players is never touched, only a monster's copy
                    if (list == null || list.IsReadOnly || (GameDirector.instance != null && ReferenceEquals(list, GameDirector.instance.PlayerList))) continue;
                    for (int i = list.Count - 1; i >= 0; i--)
                        if (list[i] != null && PlayerPowers.Ignored(list[i])) { list.RemoveAt(i); Said(who, t.Name + "." + f.Name); }
                }
            }
            catch { }
        }

        // Each monster's field is logged the first time it forgets somebody.
        private static void Said(string who, string what)
        {
            if (_said.Count < 200 && _said.Add(what)) Plugin.Log.LogInfo("[ENEMY] " + who + " forgot an ignored player (" + what + ")");
        }
    }
}
