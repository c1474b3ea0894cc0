/*
 * Reads a looping Unity microphone clip by polling its write position, copies the samples written
 * since the last read into a float accumulator, and slices whole frames converted to 16-bit PCM.
 * Start must run before PollFrames yields anything, and Running is true only while a clip exists,
 * so Start with no devices leaves capture off. Stop ends the device and discards any partial
 * frame.
 */
using System.Collections.Generic;
using UnityEngine;

namespace ProximityVoice
{
    // Captures the microphone via UnityEngine.Microphone (a circular clip at 48 kHz, the fallback when
    // the NAudio backend is unavailable).
    public sealed class UnityMicCapture : IMicCapture
    {
        private const int ClipSeconds = 1;

        private AudioClip _clip;
        private string _device;
        /// <summary>
        /// Clip sample index up to which data has already been copied; it trails
        /// Microphone.GetPosition.
        /// </summary>
        private int _readPos;
        private readonly float[] _scratch = new float[VoiceConfig.FrameSamples];
        private readonly List<float> _accum = new List<float>(VoiceConfig.FrameSamples * 2);

        public bool Running => _clip != null;

        public void Start()
        {
            if (Running) return;
            // An empty setting becomes null, which Microphone treats as the default device.
            _device = string.IsNullOrEmpty(VoiceConfig.MicDevice.Value) ? null : VoiceConfig.MicDevice.Value;
            if (Microphone.devices == null || Microphone.devices.Length == 0)
            {
                Plugin.Log.LogWarning("No microphone devices found; capture disabled.");
                return;
            }
            _clip = Microphone.Start(_device, loop: true, lengthSec: ClipSeconds, frequency: VoiceConfig.SampleRate);
            _readPos = 0;
            _accum.Clear();
        }

        public void Stop()
        {
            if (!Running) return;
            Microphone.End(_device);
            _clip = null;
            _accum.Clear();
        }

        public void PollFrames(List<short[]> frames)
        {
            if (!Running) return;
            int pos = Microphone.GetPosition(_device);
            if (pos < 0) return;

            // The clip is the ring, so its length is the ring size for wraparound.
            int ringSize = _clip.samples;
            int avail = pos - _readPos;
            // A negative difference means the write head wrapped: with ringSize 48000, _readPos
            // 47000 and pos 1000, avail is 2000.
            if (avail < 0) avail += ringSize;
            if (avail <= 0) return;

            // Read the contiguous segment(s) into the accumulator.
            int first = Mathf.Min(avail, ringSize - _readPos);
            AppendFromClip(_readPos, first);
            // Continuing that example, 1000 samples come from the tail and 1000 from the start of
            // the clip.
            if (avail > first) AppendFromClip(0, avail - first);
            _readPos = pos;

            // Slice full frames; keep the remainder for the next call (no sample loss across polls).
            while (_accum.Count >= VoiceConfig.FrameSamples)
            {
                short[] frame = new short[VoiceConfig.FrameSamples];
                for (int i = 0; i < VoiceConfig.FrameSamples; i++) frame[i] = FloatToPcm(_accum[i]);
                _accum.RemoveRange(0, VoiceConfig.FrameSamples);
                frames.Add(frame);
            }
        }

        private void AppendFromClip(int offset, int count)
        {
            int remaining = count, at = offset;
            while (remaining > 0)
            {
                // GetData fills all of _scratch, but only chunk samples of it are kept.
                int chunk = Mathf.Min(remaining, _scratch.Length);
                _clip.GetData(_scratch, at);
                for (int i = 0; i < chunk; i++) _accum.Add(_scratch[i]);
                at += chunk;
                // Keeps the read offset inside the clip for the next chunk.
                if (at >= _clip.samples) at -= _clip.samples;
                remaining -= chunk;
            }
        }

        private static short FloatToPcm(float f)
        {
            // Clamping keeps f * 32767 within short range before the cast.
            f = Mathf.Clamp(f, -1f, 1f);
            return (short)Mathf.RoundToInt(f * 32767f);
        }
    }
}
