// Stand-in for the game engine's audio (Unity): clips, sources and the microphone. No sound device:
// StandIn.Engine.Frame records StandIn.Engine.MicInput into the microphone's clip and pulls each playing
// streaming source, keeping what it played (and writing it as a WAV when StandIn.Engine.AudioOut is set).
using System;
using System.Collections.Generic;
using System.IO;

namespace UnityEngine
{
    public enum AudioRolloffMode { Logarithmic, Linear, Custom }

    public sealed class AudioClip : Object
    {
        public delegate void PCMReaderCallback(float[] data);

        internal float[] m_Data;
        internal PCMReaderCallback m_Reader;

        public int samples { get; private set; }
        public int frequency { get; private set; }

        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream,
            PCMReaderCallback pcmreadercallback) =>
            new() { name = name, samples = lengthSamples, frequency = frequency, m_Data = new float[lengthSamples], m_Reader = pcmreadercallback };

        // Reads data.Length samples from offsetSamples on, wrapping around the clip's end.
        public bool GetData(float[] data, int offsetSamples)
        {
            for (int i = 0; i < data.Length; i++) data[i] = m_Data[(offsetSamples + i) % samples];
            return true;
        }
    }

    public sealed class AudioSource : Component
    {
        private bool _written;

        public float spatialBlend { get; set; }
        public AudioRolloffMode rolloffMode { get; set; }
        public float minDistance { get; set; } = 1f;
        public float maxDistance { get; set; } = 500f;
        public bool bypassReverbZones { get; set; }
        public bool bypassListenerEffects { get; set; }
        public float dopplerLevel { get; set; } = 1f;
        public bool loop { get; set; }
        public AudioClip clip { get; set; }
        public bool isPlaying { get; private set; }

        /// <summary>Host control: every sample this source has played.</summary>
        public List<float> Played { get; } = new();

        public void Play() => isPlaying = true;

        internal void Pull(float seconds)
        {
            if (!isPlaying || clip == null || clip.m_Reader == null) return;
            var data = new float[(int)Math.Round(seconds * clip.frequency)];
            clip.m_Reader(data);
            Played.AddRange(data);
        }

        internal override void Kill()
        {
            if (!m_Destroyed && !_written && StandIn.Engine.AudioOut != null && Played.Count > 0)
            {
                _written = true;
                StandIn.Engine.WriteWav(Path.Combine(StandIn.Engine.AudioOut, name + ".wav"), Played, clip.frequency);
            }
            base.Kill();
        }
    }

    public static class Microphone
    {
        internal static AudioClip s_Clip;
        internal static int s_Position, s_Input;

        public static string[] devices => StandIn.Engine.MicInput != null ? new[] { "Stand-in microphone" } : Array.Empty<string>();

        public static AudioClip Start(string deviceName, bool loop, int lengthSec, int frequency)
        {
            s_Clip = AudioClip.Create("Microphone", lengthSec * frequency, 1, frequency, false, null);
            s_Position = 0;
            return s_Clip;
        }

        public static void End(string deviceName) => s_Clip = null;

        public static int GetPosition(string deviceName) => s_Clip == null ? 0 : s_Position;

        // Writes the next stretch of input at the write head, silence once the input is used up.
        internal static void Record(float seconds)
        {
            if (s_Clip == null) return;
            float[] input = StandIn.Engine.MicInput ?? Array.Empty<float>();
            int n = (int)Math.Round(seconds * s_Clip.frequency);
            for (int i = 0; i < n; i++)
            {
                s_Clip.m_Data[s_Position] = s_Input < input.Length ? input[s_Input++] : 0f;
                s_Position = (s_Position + 1) % s_Clip.samples;
            }
        }
    }
}
