using UnityEngine;

namespace ProximityVoice
{
    // Per-speaker audio path: GameObject with spatialized AudioSource + a 2-second PCM ring buffer.
    // The AudioSource pulls samples through a streaming clip's PCM reader callback: when the buffer
    // underruns we output silence and never block the audio thread.
    public sealed class SpeakerVoice
    {
        private const int RingSeconds = 2;

        private readonly GameObject _go;
        private readonly AudioSource _source;
        private readonly AudioClip _clip;
        private readonly VoiceDecoder _decoder = new VoiceDecoder();

        private readonly float[] _ring;
        /// <summary>
        /// At 48 kHz this is 96000 samples, which is also the streaming clip length.
        /// </summary>
        private readonly int _ringSize = VoiceConfig.SampleRate * RingSeconds;
        private readonly object _lock = new object();
        private int _writeIdx;
        private int _readIdx;
        private int _count;

        public float LastActiveTime;

        public SpeakerVoice(long speakerId)
        {
            _ring = new float[_ringSize];

            _go = new GameObject("PV_Speaker_" + speakerId);
            Object.DontDestroyOnLoad(_go);

            _source = _go.AddComponent<AudioSource>();
            _source.spatialBlend = 1f;
            _source.rolloffMode = AudioRolloffMode.Linear;
            _source.minDistance = VoiceConfig.FullVolumeRange.Value;
            _source.maxDistance = VoiceConfig.HearingRange.Value;
            _source.bypassReverbZones = true;
            _source.bypassListenerEffects = true;
            _source.dopplerLevel = 0f;
            _source.loop = true;
            // A looping streaming clip keeps pulling data through OnPcmRead indefinitely, so the
            // source never stops on its own.
            _source.clip = _clip = AudioClip.Create("PV_Stream_" + speakerId, _ringSize, 1, VoiceConfig.SampleRate,
                true, OnPcmRead);
            _source.Play();
        }

        public void SetPosition(Vector3 pos)
        {
            _go.transform.position = pos;
        }

        public void PushPacket(byte[] packet)
        {
            short[] decoded;
            int n = _decoder.Decode(packet, out decoded);
            // Nothing is written on a failed decode; the reader pads the gap with silence.
            if (n <= 0) return; // lost packet -> buffer underrun handles concealment

            float vol = VoiceConfig.Volume.Value;
            int peak = 0;   // 0..32768, peak magnitude of this packet
            lock (_lock)
            {
                for (int i = 0; i < n; i++)
                {
                    int mag = decoded[i];
                    if (mag < 0) mag = -mag;
                    if (mag > peak) peak = mag;

                    // The peak is taken only up to the point the buffer fills, so Level can
                    // under-read on overflow.
                    if (_count >= _ringSize) break; // overflow: drop newest
                    // Volume is applied at write time, so a volume change affects only audio
                    // decoded afterwards.
                    _ring[_writeIdx] = (decoded[i] / 32767f) * vol;
                    _writeIdx = (_writeIdx + 1) % _ringSize;
                    _count++;
                }
            }
            Level = peak / 32768f;
            LastActiveTime = Time.realtimeSinceStartup;
        }

        /// <summary>
        /// Called on the audio thread; the lock pairs with PushPacket on the main thread.
        /// </summary>
        private void OnPcmRead(float[] data)
        {
            lock (_lock)
            {
                for (int i = 0; i < data.Length; i++)
                {
                    if (_count > 0)
                    {
                        data[i] = _ring[_readIdx];
                        _readIdx = (_readIdx + 1) % _ringSize;
                        _count--;
                    }
                    else
                    {
                        data[i] = 0f;
                    }
                }
            }
        }

        public float Level { get; private set; }   // 0..1, peak of the last decoded packet

        public void Destroy()
        {
            _decoder.Dispose();
            // Guarded because the GameObject may already be gone after a scene or shutdown
            // teardown.
            if (_go != null) Object.Destroy(_go);
            // The streaming clip is an asset of its own and does not go with the GameObject.
            Object.Destroy(_clip);
        }
    }
}
