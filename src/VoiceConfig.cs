using BepInEx.Configuration;
using UnityEngine;

namespace ProximityVoice
{
    /// <summary>
    /// Static holder for the audio constants and the BepInEx config entries; the entries stay null
    /// until Init runs, so read none of them before it.
    /// </summary>
    public static class VoiceConfig
    {
        // ---- Audio ----
        public const int SampleRate = 48000;      // Opus fullband — crisp voice, not walkie-talkie
        public const int Channels = 1;            // Mono
        public const int FrameMs = 20;            // 20 ms frames
        /// <summary>
        /// 48000 / 1000 = 48 samples per ms, times 20 ms = 960 samples per mono frame; encoder and
        /// decoder both rely on this exact size.
        /// </summary>
        public const int FrameSamples = (SampleRate / 1000) * FrameMs; // 960 samples
        public const int Bitrate = 24000;         // 24 kbps — clear voice

        // Mic level slider range and step.
        public const float MicGainScale = 10f;
        /// <summary>
        /// The MicLevel clamp range; a migrated value is always forced into 0.1..3.
        /// </summary>
        public const float MicGainMin = 0.1f;
        public const float MicGainMax = 3f;
        public const float MicGainStep = 0.05f;

        // Noise gate is a 0-40 "gained dB" scale; as dBFS it is value - NoiseGateMax (0 → -40,
        // 15 → -25, 40 → 0). Lower it to let quiet voices through; 0-2 ≈ no gate.
        public const float NoiseGateMin = 0f;
        /// <summary>
        /// NoiseGateDbfs subtracts this, so the 0..40 slider maps onto the -40..0 dBFS range of
        /// MeterFloorDb.
        /// </summary>
        public const float NoiseGateMax = 40f;
        public const float NoiseGateStep = 1f;

        // Scale of the live mic meter/threshold, in dBFS.
        public const float MeterFloorDb = -40f;

        // ---- Config entries ----
        /// <summary>How the mic transmits — see MicMode. Changing it is this machine only; it never reaches
        /// the server.</summary>
        public static ConfigEntry<MicMode> Mode;
        /// <summary>Push-to-talk only: keep transmitting this many seconds after releasing the key, so the
        /// end of your sentence isn't cut off by capture latency.</summary>
        public static ConfigEntry<float> PttReleaseTail;
        public static ConfigEntry<KeyCode> PushToTalkKey;
        public static ConfigEntry<float> FullVolumeRange;
        public static ConfigEntry<float> HearingRange;
        public static ConfigEntry<float> Volume;
        /// <summary>MicLevel: output multiplier applied to the captured mic feed before noise gating and
        /// encoding. 1.0 = unchanged; raise it if people can barely hear you. An old MicGain value is
        /// migrated by dividing it by MicGainScale.</summary>
        public static ConfigEntry<float> MicGain;
        public static ConfigEntry<string> MicDevice;
        /// <summary>Noise gate threshold — per-machine, stored in the cfg, adjusted with the slider in
        /// the game's Settings → Voice page. 0-40 "gained dB" scale: 0-2 = essentially no gate,
        /// 40 = only a sound at full volume passes. As dBFS it is value - NoiseGateMax
        /// (15 → -25dB, 40 → 0dB, 0 → -40dB).</summary>
        public static ConfigEntry<float> NoiseGate;

        // ---- HUD: mic level indicator ----
        public static ConfigEntry<float> HudX;        // px margin from the left screen edge
        public static ConfigEntry<float> HudOffsetY;  // pixels up from the vertical screen centre (+ = up) of the mic indicator
        public static ConfigEntry<float> HudScale;    // size multiplier
        /// <summary>Show the old screen-space mic bar. Off by default now that a speech icon above the head
        /// covers "am I talking".</summary>
        public static ConfigEntry<bool> ScreenIndicator;

        // ---- Speaking icon above the head ----
        /// <summary>Show a speech icon floating over a player's head while they're talking — visible to
        /// EVERYONE in range (a talk indicator, not a meter; the bar above is the meter).</summary>
        public static ConfigEntry<bool> HeadIcon;
        public static ConfigEntry<float> HeadIconHeight; // metres above the player's head
        public static ConfigEntry<float> HeadIconScale;

        /// <summary>Loopback test: also play your OWN voice back through the speakers/headphones, so you
        /// can judge the captured audio quality solo. The sound goes through the full Opus pipeline.
        /// Warning: use headphones, or it feedback-loops.</summary>
        public static ConfigEntry<bool> SelfTest;

        /// <summary>Noise gate threshold in dBFS, derived from the 0-40 NoiseGate value.</summary>
        public static float NoiseGateDbfs => NoiseGate.Value - NoiseGateMax;

        /// <summary>
        /// Bind order matters: each obsolete key is bound first so its stored value can be read,
        /// then removed.
        /// </summary>
        public static void Init(ConfigFile cfg)
        {
            // push-to-talk default is KeyCode.U — change the value with BepInEx F1, not in code.
            Mode = cfg.Bind("General", "MicMode", MicMode.PushToTalk,
                "Toggle = press the talk key to turn the mic on/off. PushToTalk = hold the talk key to talk.");
            PttReleaseTail = cfg.Bind("General", "PushToTalkReleaseTail", 0.5f,
                "Push-to-talk only: keep transmitting this many seconds after releasing the key, so the end of your sentence isn't cut off by capture latency.");
            PushToTalkKey = cfg.Bind("General", "PushToTalkKey", KeyCode.U,
                "Talk key (used by both modes). Mouse buttons work too: Mouse3/Mouse4 are the side buttons, Mouse2 = middle. Any Unity KeyCode is accepted.");
            // Leftover cfg entries from earlier builds are removed so new users get a clean file.
            foreach (string stale in new[] { "CalibrateKey", "MicGainKey", "RebindKey" })
                cfg.Remove(cfg.Bind("General", stale, KeyCode.None, "(obsolete, removed automatically)").Definition);
            FullVolumeRange = cfg.Bind("General", "FullVolumeRange", 20f,
                "Distance (metres) within which a speaker is heard at full volume, with no falloff. Beyond this, volume fades linearly to silence at HearingRange.");
            HearingRange = cfg.Bind("General", "HearingRange", 80f,
                "Max distance (metres) at which other players can hear you. Voice plays at full volume within FullVolumeRange, then fades linearly to silence at this distance. Used for server-side culling too.");
            Volume = cfg.Bind("Audio", "Volume", 1.0f, "Playback volume multiplier for incoming voices.");
            // The -1 default marks "not present": only a positive stored value means an old config
            // really set MicGain.
            var oldMicGain = cfg.Bind("Audio", "MicGain", -1f,
                "(obsolete, replaced by MicLevel — removed automatically)");
            MicGain = cfg.Bind("Audio", "MicLevel", 1f,
                "How loud your OWN microphone is sent to others. 1 = normal for a typical mic; raise it if people can barely hear you, lower it if you sound distorted. Adjust live in Settings -> Voice.");
            if (oldMicGain.Value > 0f)
            {
                // Old config that tuned MicGain directly: carry it over under the new name.
                MicGain.Value = Mathf.Clamp(oldMicGain.Value / MicGainScale, MicGainMin, MicGainMax);
                Plugin.Log.LogInfo($"Migrated MicGain {oldMicGain.Value:0.00} to MicLevel {MicGain.Value:0.00}.");
            }
            // Remove only drops the definition in memory; the Save right after writes the file so
            // the old key is gone next session.
            cfg.Remove(oldMicGain.Definition); // write the cfg NOW so an old MicGain can't be re-imported next session
            cfg.Save();
            MicDevice = cfg.Bind("Audio", "MicDevice", "", "Microphone device name. Leave empty to use the system default.");
            // Noise gate (slider 0-40 "gained dB"; as dBFS it is value - NoiseGateMax).
            var oldGate = cfg.Bind("Audio", "NoiseGateDb", 1f,
                "(obsolete, replaced by NoiseGate — removed automatically)");
            NoiseGate = cfg.Bind("Audio", "NoiseGate", 15f,
                "Noise gate: how loud you must be for your voice to be sent, on a 0-40 scale where 0 is silence and 30 is the loudest your mic can capture. Higher = you must speak louder; 0 lets the quietest sounds through (40 = only a sound at full volume passes). Set it visually in Settings -> Voice. Note MicLevel is applied before the gate, so raising it also opens the gate more easily.");
            // The default of 1 is never <= 0, so a missing key skips migration; a stored 0 dBFS
            // does migrate, to 40.
            if (oldGate.Value <= 0f)
            {
                // Old configs stored NoiseGateDb in dBFS (-40..0); shift it onto the new 0-40 scale.
                NoiseGate.Value = Mathf.Clamp(oldGate.Value + NoiseGateMax, NoiseGateMin, NoiseGateMax);
                Plugin.Log.LogInfo($"Migrated NoiseGateDb {oldGate.Value:0.0} to NoiseGate {NoiseGate.Value:0}.");
            }
            // This removal is written by BepInEx's own later saves; no explicit Save call follows
            // it here.
            cfg.Remove(oldGate.Definition);

            HudX = cfg.Bind("HUD", "MicIndicatorMarginX", 24f, "Distance in pixels from the left screen edge to the mic level indicator.");
            HudOffsetY = cfg.Bind("HUD", "MicIndicatorOffsetY", 0f, "Vertical offset in pixels of the mic level indicator from the screen centre (positive = up, negative = down).");
            HudScale = cfg.Bind("HUD", "MicIndicatorScale", 2f, "Size multiplier for the mic level indicator.");
            ScreenIndicator = cfg.Bind("HUD", "ScreenIndicator", false, "Show the old mic indicator at the left screen edge, visible only to you. Off by default now that a speech icon appears over your character's head.");
            HeadIcon = cfg.Bind("HUD", "HeadIcon", true, "Show a speech icon floating over the head of anyone who is talking — yourself included — so everyone nearby can see who is speaking.");
            HeadIconHeight = cfg.Bind("HUD", "HeadIconHeight", 0.5f, "Height in metres of the speech icon above the player's head.");
            HeadIconScale = cfg.Bind("HUD", "HeadIconScale", 1f, "Size multiplier for the speech icon over a player's head.");
            SelfTest = cfg.Bind("Debug", "SelfTest", false,
                "Loopback test: also play your OWN voice back locally (through the full Opus pipeline) so you can judge audio quality solo. Leave OFF for normal play.");
        }
    }
}
