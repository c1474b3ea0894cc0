using System;
using System.Collections.Generic;
using NAudio.Wave;

namespace ProximityVoice
{
    // Selects the capture backend. NAudio/WASAPI is preferred: capture stays open while the game runs,
    // so it keeps delivering frames even when the window loses focus (Alt+Tab). Unity's Microphone API
    // starts/stops capture with the game - some drivers won't restart it properly after focus loss, which
    // is what we want to avoid.
    public static class MicCapture
    {
        /// <summary>
        /// Never returns null: any failure or empty device list on the NAudio side falls through to
        /// the Unity backend.
        /// </summary>
        public static IMicCapture Create()
        {
            // DeviceCount can throw when the native audio layer is missing, so the probe itself is
            // guarded.
            try
            {
                if (NAudioMicCapture.IsAvailable())
                {
                    Plugin.Log.LogInfo("Mic capture backend: NAudio (WaveIn).");
                    return new NAudioMicCapture();
                }
                Plugin.Log.LogWarning("NAudio reports no capture devices; using Unity Microphone.");
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("NAudio capture unavailable (" + e.GetType().Name + "); using Unity Microphone.");
            }
            return new UnityMicCapture();
        }
    }

    // Captures the microphone via NAudio.WaveInEvent on a native thread, delivering 20 ms pcm16 mono 48 kHz
    // frames - the same format the Opus encoder expects - independent of Unity's app-pause behavior.
    public sealed class NAudioMicCapture : IMicCapture
    {
        private const int BytesPerSample = 2;
        /// <summary>
        /// One frame's byte count: FrameSamples mono samples at two bytes each.
        /// </summary>
        private static readonly int BytesPerFrame = VoiceConfig.FrameSamples * BytesPerSample;
        /// <summary>
        /// When full, the oldest frame is dropped so the queue holds the most recent audio.
        /// </summary>
        private const int MaxQueuedFrames = 50; // bounds catch-up bursts even if PollFrames stalls (e.g. main-thread stutter)

        private readonly object _lock = new object();
        private readonly Queue<short[]> _frames = new Queue<short[]>();

        private WaveInEvent _wave;
        /// <summary>
        /// Starts at four frames and grows by doubling if a callback delivers more than fits.
        /// </summary>
        private byte[] _accum = new byte[BytesPerFrame * 4];
        private int _accumLen = 0;

        public bool Running { get; private set; }

        public static bool IsAvailable()
        {
            try { return WaveInEvent.DeviceCount > 0; } catch { return false; }
        }

        public void Start()
        {
            if (Running) return;
            _wave = new WaveInEvent
            {
                DeviceNumber = ResolveDevice(VoiceConfig.MicDevice.Value),
                WaveFormat = new WaveFormat(VoiceConfig.SampleRate, 16, VoiceConfig.Channels),
                BufferMilliseconds = 40
            };
            _wave.DataAvailable += OnData;
            // Leftover partial-frame bytes from an earlier session are discarded so they are never
            // glued onto new audio.
            _accumLen = 0;
            lock (_lock) { _frames.Clear(); }
            // Recording starts only after the handler is attached and the buffers are reset, so no
            // early callback sees stale state.
            _wave.StartRecording();
            Running = true;
        }

        public void Stop()
        {
            if (!Running) return;
            // Cleared first so a repeated Stop, or an exception below, cannot run the teardown
            // twice.
            Running = false;
            try { _wave.StopRecording(); } catch { }
            if (_wave != null) { _wave.DataAvailable -= OnData; _wave.Dispose(); _wave = null; }
            lock (_lock) { _frames.Clear(); }
        }

        /// <summary>
        /// Drains every queued frame in capture order; adds nothing when none are ready.
        /// </summary>
        public void PollFrames(List<short[]> frames)
        {
            lock (_lock)
            {
                while (_frames.Count > 0) frames.Add(_frames.Dequeue());
            }
        }

        /// <summary>
        /// Runs on the NAudio capture thread; _accum and _accumLen are touched only here and in
        /// Start, so only the frame queue needs the lock.
        /// </summary>
        private void OnData(object sender, WaveInEventArgs e)
        {
            EnsureCapacity(_accumLen + e.BytesRecorded);
            Buffer.BlockCopy(e.Buffer, 0, _accum, _accumLen, e.BytesRecorded);
            _accumLen += e.BytesRecorded;

            int consumed = 0;
            while (_accumLen - consumed >= BytesPerFrame)
            {
                short[] frame = new short[VoiceConfig.FrameSamples];
                for (int i = 0; i < VoiceConfig.FrameSamples; i++)
                {
                    int bp = consumed + i * BytesPerSample;
                    // Little-endian pcm16: low byte first, then the high byte shifted up and
                    // sign-extended by the short cast.
                    frame[i] = (short)(_accum[bp] | (_accum[bp + 1] << 8));
                }
                consumed += BytesPerFrame;
                lock (_lock)
                {
                    if (_frames.Count >= MaxQueuedFrames) _frames.Dequeue();
                    _frames.Enqueue(frame);
                }
            }

            // A partial frame stays at the front of _accum for the next callback, so no samples
            // are lost between buffers.
            int remaining = _accumLen - consumed;
            if (remaining > 0 && consumed > 0)
                Buffer.BlockCopy(_accum, consumed, _accum, 0, remaining);
            _accumLen = remaining;
        }

        private void EnsureCapacity(int needed)
        {
            if (_accum.Length < needed)
            {
                // Growth at least doubles, so repeated small overshoots do not reallocate on every
                // callback.
                var larger = new byte[Math.Max(needed, _accum.Length * 2)];
                Buffer.BlockCopy(_accum, 0, larger, 0, _accumLen);
                _accum = larger;
            }
        }

        /// <summary>
        /// Matches on exact ProductName; -1 selects the system default device.
        /// </summary>
        private static int ResolveDevice(string name)
        {
            if (string.IsNullOrEmpty(name)) return -1; // system default (NAudio picks the default capture endpoint)
            int count = WaveInEvent.DeviceCount;
            for (int i = 0; i < count; i++)
            {
                if (WaveInEvent.GetCapabilities(i).ProductName == name) return i;
            }
            Plugin.Log.LogWarning("Mic device \"" + name + "\" not found; using system default.");
            return -1;
        }
    }
}
