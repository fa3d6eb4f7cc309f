// Shared by the tests: each test starts on empty stand-ins with no Harmony patch left over, and
// gets a temp folder as the BepInEx root.
using System;
using System.IO;
using HarmonyLib;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

public abstract class Fresh : IDisposable
{
    protected readonly string Root = Directory.CreateTempSubdirectory("mods-").FullName;

    protected Fresh() { Reset(); }

    // Unity, Photon and BepInEx back to nothing, every patch undone.
    protected static void Reset()
    {
        UnityEngine.StandIn.Reset();
        Photon.Pun.StandIn.Reset();
        BepInEx.StandIn.Reset();
        new Harmony("x").UnpatchAll();
    }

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

    protected static bool Logged(string part) => BepInEx.StandIn.Log.Exists(l => l.Contains(part));

    public void Dispose()
    {
        Reset();
        Directory.Delete(Root, true);
    }
}
