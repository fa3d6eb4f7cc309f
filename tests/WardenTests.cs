/*
 * Starts LobbyWarden through Warden(), runs 300 frames, then checks the written lobbywarden.cfg
 * for each part's section, the log for patch and sound results, Harmony for patches under both
 * owner ids, and the LobbyWarden object for each runner component.
 */
using System.IO;
using System.Linq;
using HarmonyLib;
using LobbyWarden;
using Xunit;

// The start binds every part's settings, applies every patch and adds every runner.
public class WardenTests : Fresh
{
    [Fact]
    public void StartBindsPatchesAndRuns()
    {
        Warden();
        UnityEngine.StandIn.Frame(300);
        string cfg = File.ReadAllText(Path.Combine(BepInEx.Paths.ConfigPath, "lobbywarden.cfg"));
        foreach (var section in new[] { "[Menu]", "[Rules]", "[Camera]", "[LateJoin]", "[LobbyGuard]", "[Wings]", "[Slots]", "[ExtractionCommander]", "[Saves]" })
            Assert.Contains(section, cfg);
        // The counts are exact, so adding or losing a rule patch changes this string.
        Assert.True(Logged("Rule patches: ok=25 failed=0"));
        Assert.True(Logged("[JOINSOUND] join sound loaded"));
        // Any line starting "[Error" or mentioning "not found" fails the test, whichever part
        // wrote it.
        Assert.DoesNotContain(BepInEx.StandIn.Log, l => l.StartsWith("[Error") || l.Contains("not found"));
        // Harmony owner ids: one patch set is registered as "lobbywarden" and another as
        // "lobbywarden.keepinventory", and each must own at least one patched method.
        Assert.Contains(Harmony.GetAllPatchedMethods(), m => Harmony.GetPatchInfo(m).Owners.Contains("lobbywarden"));
        Assert.Contains(Harmony.GetAllPatchedMethods(), m => Harmony.GetPatchInfo(m).Owners.Contains("lobbywarden.keepinventory"));
        var go = UnityEngine.GameObject.Find("LobbyWarden");
        Assert.NotNull(go.GetComponent<HostMenu>());
        Assert.NotNull(go.GetComponent<FeatureRunner>());
        Assert.NotNull(go.GetComponent<RuleRunner>());
        Assert.NotNull(go.GetComponent<CarryRunner>());
        Assert.NotNull(go.GetComponent<VoiceRunner>());
        Assert.NotNull(go.GetComponent<VoiceModRunner>());
    }
}
