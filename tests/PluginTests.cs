/*
 * Checks the plugin's start and stop through the loader. On load it must write every config
 * default, log that it loaded, create the HUD and exactly one SpeakingIcons, and own the prefix on
 * Settings.SetAvailableTabs. An old config file must be migrated, and destroying the plugin must
 * remove the prefix.
 */
using System.IO;
using System.Linq;
using HarmonyLib;
using StandIn;
using Xunit;

namespace ProximityVoice.Tests;

public class PluginTests : HostTest
{
    [Fact]
    public void Loads_WritesConfigDefaults_CreatesHud_AndPatchesSettings()
    {
        Load();

        string cfg = File.ReadAllText(CfgPath);
        // The "\n" after each line makes the match exact, so "Volume = 1" cannot match "Volume =
        // 10" and "MicDevice = " must have an empty value.
        foreach (string line in new[] { "MicMode = PushToTalk", "PushToTalkReleaseTail = 0.5", "PushToTalkKey = U", "FullVolumeRange = 20",
            "HearingRange = 80", "Volume = 1", "MicLevel = 1", "MicDevice = ", "NoiseGate = 15", "MicIndicatorMarginX = 24",
            "MicIndicatorOffsetY = 0", "MicIndicatorScale = 2", "ScreenIndicator = false", "HeadIcon = true", "HeadIconHeight = 0.5",
            "HeadIconScale = 1", "SelfTest = false" })
            Assert.Contains(line + "\n", cfg);
        Assert.Contains("[Info   :ProximityVoice] ProximityVoice loaded.", Log);
        Assert.NotNull(VoiceHud.Instance);
        Assert.Single(UnityEngine.Resources.FindObjectsOfTypeAll<SpeakingIcons>());
        var patches = Harmony.GetPatchInfo(typeof(Settings).GetMethod(nameof(Settings.SetAvailableTabs)));
        Assert.Equal(Plugin.PluginGUID, patches.Prefixes.Single().owner);
    }

    [Fact]
    public void OldConfig_IsMigrated_AndObsoleteKeysLeaveTheFile()
    {
        // The file is written before Load, so the plugin reads the old keys at start.
        File.WriteAllText(CfgPath, "[General]\nCalibrateKey = F8\n\n[Audio]\nMicGain = 20\nNoiseGateDb = -10\n");

        Load();

        // MicGain is checked here and against the MicLevel line below.
        Assert.Equal(2f, VoiceConfig.MicGain.Value);
        Assert.Equal(30f, VoiceConfig.NoiseGate.Value);
        string cfg = File.ReadAllText(CfgPath);
        Assert.Contains("MicLevel = 2\n", cfg);
        Assert.Contains("NoiseGate = 30\n", cfg);
        foreach (string old in new[] { "CalibrateKey", "MicGain =", "NoiseGateDb" }) Assert.DoesNotContain(old, cfg);
    }

    [Fact]
    public void Unloading_RemovesThePatch()
    {
        var plugin = Load();

        UnityEngine.Object.Destroy(plugin);

        Assert.Empty(Harmony.GetPatchInfo(typeof(Settings).GetMethod(nameof(Settings.SetAvailableTabs))).Prefixes);
    }
}
