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

    public void Dispose()
    {
        Reset();
        Directory.Delete(Root, true);
    }
}
