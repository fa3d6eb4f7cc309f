// The loader's part and no more: the BepInEx folders under the working directory, each plug-in
// on a GameObject (listed in Chainloader.PluginInfos), a local Photon room as the host, frames,
// then the log. The plug-ins' own lines reach the console as they are logged.
using System;
using System.IO;
using System.Linq;
using BepInEx;
using BepInEx.Bootstrap;

var root = Directory.GetCurrentDirectory();
var plugins = new[]
{
    typeof(ExtraShelves.ShelvesPlugin),
    typeof(LobbyWarden.Plugin),
};
foreach (var plugin in plugins) BepInEx.StandIn.Load(plugin, root);
Photon.Pun.StandIn.Join("room", true, "Host");
UnityEngine.StandIn.Frame(300);
foreach (var info in Chainloader.PluginInfos.Values)
    Console.WriteLine("[Info   :   BepInEx] Loaded [" + info + "], settings in " + Path.Combine(Paths.ConfigPath, info.Metadata.GUID + ".cfg"));
Console.WriteLine(BepInEx.StandIn.Log.Count + " log lines, " + BepInEx.StandIn.Log.Count(l => l.StartsWith("[Error")) + " errors");
