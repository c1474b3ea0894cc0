using System.Collections.Generic;
using BepInEx;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;
using UnityEngine.Rendering;

namespace ProximityVoice
{
    [BepInPlugin(PluginGUID, PluginName, PluginVersion)]
    public class Plugin : BaseUnityPlugin
    {
        public const string PluginGUID = "Belmenex.proximityvoice";
        public const string PluginName = "ProximityVoice";
        public const string PluginVersion = "0.3.6";

        public static ManualLogSource Log;
        private Harmony _harmony;

        private IMicCapture _mic;
        private VoiceEncoder _encoder;
        private readonly List<short[]> _frameBuf = new List<short[]>();
        private bool _wasCapturing;
        private bool _micOn;
        private float _micLevel;                          // smoothed 0..1 mic level, feeds the HUD meter
        private float _curDb;                             // mic level in dBFS
        private bool _gateOpen;
        private float _gateOpenUntil;
        private float _pttHeldUntil;
        public static float MicDb { get; private set; } = -80f; // live mic level in dBFS (for the settings tab)
        private const float GateHold = 0.25f;            // seconds the gate stays open after the signal drops
        public static bool GateOpen { get; private set; } // true while the noise gate is open

        // True when the game runs as a headless dedicated server (no GPU). There is no mic, audio
        // output or HUD there - the server only relays voice between clients.
        public static bool Headless { get; private set; }

        private void Awake()
        {
            Log = Logger;
            // Either a null graphics device or batch mode counts as headless.
            Headless = SystemInfo.graphicsDeviceType == GraphicsDeviceType.Null || Application.isBatchMode;
            VoiceConfig.Init(Config);

            // A headless server keeps config but creates no mic, encoder, HUD or patches, so
            // Update must not touch them there.
            if (Headless)
            {
                Log.LogInfo(PluginName + " " + PluginVersion + " loaded on a dedicated server: relay only.");
                return;
            }

            _mic = MicCapture.Create();
            _encoder = new VoiceEncoder();

            var hudObj = new GameObject("ProximityVoice_Hud");
            UnityEngine.Object.DontDestroyOnLoad(hudObj);
            hudObj.AddComponent<VoiceHud>();

            // Floating head icons above players currently talking.
            hudObj.AddComponent<SpeakingIcons>();

            _harmony = new Harmony(PluginGUID);
            _harmony.PatchAll(typeof(SettingsTabInjector));
            Log.LogInfo(PluginName + " loaded.");
        }

        private void Update()
        {
            // Called every frame so registration happens as soon as the network layer exists.
            VoiceRouter.EnsureRegistered();

            // Headless server: nothing to capture or play - just relay, and
            // periodically drop speakers whose audio stopped.
            if (Headless)
            {
                VoiceRouter.PruneIdle(2f);
                return;
            }

            // Capture only once our net peer is registered (or while the settings tab is open).
            if (!VoiceRouter.Ready && !VoiceSettingsTab.IsOpen) return;

            var local = Player.m_localPlayer;

            // Toggle / push-to-talk.
            KeyCode key = VoiceConfig.PushToTalkKey.Value;
            if (VoiceConfig.Mode.Value == MicMode.PushToTalk)
            {
                // Each held frame pushes the deadline forward; after release the mic stays on for
                // PttReleaseTail seconds so the last syllable is sent.
                if (ZInput.GetKey(key)) _pttHeldUntil = Time.unscaledTime + VoiceConfig.PttReleaseTail.Value;
                _micOn = Time.unscaledTime <= _pttHeldUntil;
            }
            else
            {
                // Toggle mode flips only on the key-down edge, so holding the key does not flicker
                // the state.
                if (ZInput.GetKeyDown(key))
                {
                    _micOn = !_micOn;
                    if (MessageHud.instance != null)
                        MessageHud.instance.ShowMessage(MessageHud.MessageType.Center,
                            _micOn ? "VOIP Ligado" : "VOIP Desligado");
                }
            }

            // Keep the mic open while the settings-tab level meter is shown, even with voice off, so the
            // user can see their mic activity clear the noise gate before turning voice on.
            bool capturing = VoiceSettingsTab.IsOpen || (_micOn && local != null);

            // Stays 0 when not capturing, which drives the meter toward silence.
            float maxAmp = 0f;
            if (capturing)
            {
                // Start is idempotent; the backend returns early when already running.
                if (!_mic.Running) _mic.Start();
                _frameBuf.Clear();
                _mic.PollFrames(_frameBuf);
                // Client-side mic gain: scale before both the level meter and the encoder, so the gate,
                // the settings bar and the transmitted voice all see the same (possibly boosted) signal.
                ApplyMicGain(_frameBuf, VoiceConfig.MicGain.Value * VoiceConfig.MicGainScale);
                foreach (var frame in _frameBuf)
                    foreach (var s in frame)
                    {
                        // Dividing by 32768 maps the int16 range to 0..1; -32768 gives exactly 1.
                        float a = Mathf.Abs(s) / 32768f;
                        if (a > maxAmp) maxAmp = a;
                    }

                // Noise gate with hold: any frame above threshold opens the gate for GateHold seconds so the
                // tail of words is not clipped. Below threshold we send nothing (near-silence is not encoded).
                if (Dbfs(maxAmp) >= VoiceConfig.NoiseGateDbfs)
                    _gateOpenUntil = Time.unscaledTime + GateHold;
                // Re-evaluated every frame, so the gate closes GateHold seconds after the last
                // loud frame.
                _gateOpen = Time.unscaledTime <= _gateOpenUntil;

                // With only the settings tab open, frames are measured for the meter but never
                // sent.
                if (_micOn && _gateOpen && local != null)
                {
                    Vector3 pos = local.transform.position;
                    foreach (var frame in _frameBuf)
                    {
                        byte[] packet = _encoder.Encode(frame);
                        // A null packet from the encoder is skipped without sending.
                        if (packet != null) VoiceRouter.SendFrame(packet, pos);
                    }

                    // Light my own head icon as well.
                    SpeakingIcons.Ping(ZDOMan.GetSessionID(), maxAmp);
                }
            }
            else if (_wasCapturing)
            {
                _mic.Stop();
                _gateOpen = false;
            }

            // Level meter: always reflects live mic amplitude when we captured, 0 otherwise. Fast attack /
            // slower decay so the bar is readable.
            float target = capturing ? maxAmp : 0f;
            // Rises instantly to any higher peak, then falls at 1.5 units per second, so a
            // full-scale bar empties in about 0.67 s.
            if (target > _micLevel) _micLevel = target;
            else _micLevel = Mathf.MoveTowards(_micLevel, target, Time.unscaledDeltaTime * 1.5f);

            _curDb = Dbfs(_micLevel);
            MicDb = _curDb;
            GateOpen = _gateOpen;

            _wasCapturing = capturing;

            // Also runs on clients so speakers who went quiet are dropped.
            VoiceRouter.PruneIdle(2f);
        }

        // Scales captured samples by a linear gain, clamping to int16 range. Applied before both the local
        // level meter and the encoder so the gate / settings bar / transmitted voice all see the boosted
        // signal. gain == 1f is a cheap early-out.
        private static void ApplyMicGain(List<short[]> frames, float gain)
        {
            if (gain == 1f) return;
            foreach (var frame in frames)
            {
                for (int i = 0; i < frame.Length; i++)
                {
                    // Products are clamped to int16 before the cast, so loud boosted samples clip
                    // rather than wrap around.
                    int v = (int)(frame[i] * gain);
                    if (v > 32767) v = 32767;
                    else if (v < -32768) v = -32768;
                    frame[i] = (short)v;
                }
            }
        }

        /// <summary>
        /// Floors at -80 dBFS: amplitude 0.5 gives about -6 dB, 0.01 gives -40 dB, and anything at
        /// or below 0.0001 maps to -80.
        /// </summary>
        private static float Dbfs(float amp)
        {
            if (amp <= 0.0001f) return -80f;
            return Mathf.Max(-80f, 20f * Mathf.Log10(amp));
        }

        // Mirrors the mic state onto the HUD indicator.
        private void LateUpdate()
        {
            var hud = VoiceHud.Instance;
            if (hud == null) return;
            hud.SetMicVisible(_micOn);
            hud.SetMicLevel(_micLevel, _gateOpen);
        }

        private void OnDestroy()
        {
            // Null-conditional because on a headless server these were never created.
            _mic?.Stop();
            _encoder?.Dispose();
            VoiceRouter.Reset();
            _harmony?.UnpatchSelf();
        }
    }
}
