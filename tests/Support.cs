// Shared by the tests: each test starts on empty stand-ins with no Harmony patch left over, and
// gets a temp folder as the BepInEx root.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

public abstract class Fresh : IDisposable
{
    protected readonly string Root = Directory.CreateTempSubdirectory("mods-").FullName;

    protected Fresh() { Reset(); }

    // Unity, Photon and BepInEx back to nothing, every patch undone, and the plug-ins' static
    // state as a new process has it.
    protected static void Reset()
    {
        UnityEngine.StandIn.Reset();
        Photon.Pun.StandIn.Reset();
        BepInEx.StandIn.Reset();
        new Harmony("x").UnpatchAll();
        foreach (var asm in new[] { typeof(LobbyWarden.Plugin).Assembly, typeof(ExtraShelves.ShelvesPlugin).Assembly })
            foreach (var t in asm.GetTypes()) ResetStatics(t);
    }

    // A plug-in loads once in a game and here once a test: its static fields are cleared and its
    // static initialiser is run again (a copy of it, since the runtime runs the real one once).
    // Code compiled earlier keeps the objects of readonly fields, so those objects stay and take
    // the fresh contents.
    static readonly Dictionary<Type, MethodInfo> Initialisers = new Dictionary<Type, MethodInfo>();
    static void ResetStatics(Type t)
    {
        if (t.ContainsGenericParameters) return;
        var kept = new Dictionary<FieldInfo, object>();
        foreach (var f in t.GetFields(BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
            if (f.IsLiteral) continue;
            else if (!f.IsInitOnly) f.SetValue(null, f.FieldType.IsValueType ? Activator.CreateInstance(f.FieldType) : null);
            else if (!f.FieldType.IsValueType && f.GetValue(null) is object o) kept[f] = o;
        if (t.TypeInitializer == null) return;
        if (!Initialisers.TryGetValue(t, out var init))
            Initialisers[t] = init = Harmony.ReversePatch(t.TypeInitializer, typeof(Fresh).GetMethod(nameof(Initialiser), BindingFlags.Static | BindingFlags.NonPublic));
        init.Invoke(null, null);
        foreach (var (f, old) in kept)
        {
            object now = f.GetValue(null);
            if (ReferenceEquals(now, old)) continue;
            if (old is Array a) { if (now is Array b && a.Length == b.Length) Array.Copy(b, a, a.Length); }
            else if (old is System.Collections.IDictionary d) { d.Clear(); foreach (System.Collections.DictionaryEntry e in (System.Collections.IDictionary)now) d[e.Key] = e.Value; }
            else if (old.GetType().GetMethod("Clear", Type.EmptyTypes) is MethodInfo clear && now is System.Collections.IEnumerable items)
            {
                clear.Invoke(old, null);
                var add = old.GetType().GetMethods().FirstOrDefault(m => (m.Name == "Add" || m.Name == "Enqueue") && m.GetParameters().Length == 1);
                foreach (var x in items) add?.Invoke(old, new[] { x });
            }
            var set = new System.Reflection.Emit.DynamicMethod("set", null, new[] { typeof(object) }, typeof(Fresh).Module, true);
            var il = set.GetILGenerator();
            il.Emit(System.Reflection.Emit.OpCodes.Ldarg_0);
            il.Emit(System.Reflection.Emit.OpCodes.Castclass, f.FieldType);
            il.Emit(System.Reflection.Emit.OpCodes.Stsfld, f);
            il.Emit(System.Reflection.Emit.OpCodes.Ret);
            set.Invoke(null, new[] { old });
        }
    }
    static void Initialiser() { }

    // LobbyWarden started as BepInEx would, in a room (as its host or a guest) on a running level
    // with the local player's avatar.
    protected LobbyWarden.Plugin Warden(bool host = true)
    {
        Photon.Pun.StandIn.Join("room", host, host ? "Host" : "Guest");
        StandIn.Level();
        StandIn.Avatar();
        var p = (LobbyWarden.Plugin)BepInEx.StandIn.Load(typeof(LobbyWarden.Plugin), Root);
        UnityEngine.StandIn.Frame(5);
        return p;
    }

    // The menu opened with its key, then each text clicked in turn.
    protected static void Menu(params string[] clicks)
    {
        UnityEngine.StandIn.Press(UnityEngine.KeyCode.F1); UnityEngine.StandIn.Frame(2);
        foreach (var c in clicks) Click(c);
    }

    protected static void Click(string text, int index = 0) { UnityEngine.StandIn.Click(text, index); UnityEngine.StandIn.Frame(2); }

    protected static bool Logged(string part) => BepInEx.StandIn.Log.Exists(l => l.Contains(part));

    public void Dispose()
    {
        Reset();
        Directory.Delete(Root, true);
    }
}
