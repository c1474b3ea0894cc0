using System;
using Concentus;
using Concentus.Enums;

namespace ProximityVoice
{
    /// <summary>Opus encoder wrapper (per local microphone). 48 kHz mono, 20 ms frames, 24 kbps, VoIP mode.</summary>
    public sealed class VoiceEncoder : IDisposable
    {
        private readonly IOpusEncoder _enc;
        /// <summary>
        /// Scratch output buffer reused on every call, so Encode is not reentrant. 4000 bytes is
        /// far above one 20 ms packet at 24 kbps, which is about 60 bytes.
        /// </summary>
        private readonly byte[] _out = new byte[4000];

        public VoiceEncoder()
        {
            _enc = OpusCodecFactory.CreateEncoder(VoiceConfig.SampleRate, VoiceConfig.Channels, OpusApplication.OPUS_APPLICATION_VOIP);
            _enc.Bitrate = VoiceConfig.Bitrate;
        }

        // Returns the opus packet, or null on failure. pcmFrame must be exactly VoiceConfig.FrameSamples long.
        public byte[] Encode(short[] pcmFrame)
        {
            try
            {
                // Any failure, whether an exception or a non-positive length, becomes null, so
                // callers must drop that frame.
                int bytes = _enc.Encode(pcmFrame, VoiceConfig.FrameSamples, _out, _out.Length);
                if (bytes <= 0) return null;
                // The packet is copied out because _out is overwritten by the next Encode.
                var result = new byte[bytes];
                Buffer.BlockCopy(_out, 0, result, 0, bytes);
                return result;
            }
            catch { return null; }
        }

        public void Dispose()
        {
            _enc?.Dispose();
        }
    }

    /// <summary>Opus decoder wrapper (per remote player). Returns decoded PCM frame.</summary>
    public sealed class VoiceDecoder : IDisposable
    {
        private readonly IOpusDecoder _dec;
        /// <summary>
        /// A single shared buffer: every Decode hands back this same array, so its contents change
        /// on the next call.
        /// </summary>
        private readonly short[] _pcm = new short[VoiceConfig.FrameSamples];

        public VoiceDecoder()
        {
            _dec = OpusCodecFactory.CreateDecoder(VoiceConfig.SampleRate, VoiceConfig.Channels);
        }

        /// <summary>
        /// Returns the number of samples per channel decoded, or 0 on failure; pcmOut is always
        /// set, even on failure, but only the first returned-count samples are valid.
        /// </summary>
        public int Decode(byte[] packet, out short[] pcmOut)
        {
            pcmOut = _pcm;
            try
            {
                // The false argument turns off forward error correction; the decode is capped at
                // one 960-sample frame.
                return _dec.Decode(packet, _pcm, VoiceConfig.FrameSamples, false);
            }
            catch { return 0; }
        }

        public void Dispose()
        {
            _dec?.Dispose();
        }
    }
}
