using System.Collections.Generic;
using UnityEngine;

namespace ProximityVoice
{
    // Networking for voice chat.
    //
    // SECURITY MODEL. The server relay handler (OnUpstream) takes the sender
    // peer from the RPC's own routing metadata (`sender`), not from bytes the
    // client supplies. Everything the client supplies - the position and the
    // Opus frame - is treated as untrusted DATA:
    //   * each sender is rate-limited before its frame is parsed;
    //   * the Opus frame is size-bounded;
    //   * the position must be finite and is only used for the distance filter.
    // Speech is sent *upstream* (sender -> server). The server re-broadcasts the
    // frame down to every other peer within hearing range and also plays it back
    // for itself when the hosting player is nearby (its own seat has no
    // outbound path).
    public static class VoiceRouter
    {
        private const string RpcUp = "PV_Up";
        private const string RpcDown = "PV_Down";

        // Largest legal Opus packet size.
        private const int MaxOpusPayloadBytes = 1275;

        private static readonly Dictionary<long, SpeakerVoice> Speakers = new Dictionary<long, SpeakerVoice>();
        private static readonly RateLimiter Limiter = new RateLimiter();

        // Sentinel id used to layer a self-test loopback copy of the local
        // mic into Speakers without colliding with any real peer id.
        private const long LoopbackId = long.MinValue;
        private static ZRoutedRpc _registeredOn;

        // True once RPCs are registered on the *current* ZRoutedRpc instance.
        public static bool Ready =>
            _registeredOn != null && ZRoutedRpc.instance == _registeredOn;

        public static void EnsureRegistered()
        {
            ZRoutedRpc instance = ZRoutedRpc.instance;
            // A different instance means a new connection. Handlers are registered once per
            // instance, and speakers keyed by the previous session's peer ids are dropped.
            if (instance != _registeredOn)
            {
                if (instance == null)
                {
                    // Not connected. Also drop any speakers left over from a
                    // previous session, so stale voices never leak into the
                    // next session.
                    Reset();
                    return;
                }
                instance.Register(RpcUp, new System.Action<long, ZPackage>(OnUpstream));
                instance.Register(RpcDown, new System.Action<long, ZPackage>(OnDownstream));
                _registeredOn = instance;
                ClearSpeakers();
                Plugin.Log.LogInfo("VoiceRouter registered RPCs.");
            }
        }

        // Forgets the registration and destroys all speakers.
        public static void Reset()
        {
            _registeredOn = null;
            ClearSpeakers();
        }

        private static void ClearSpeakers()
        {
            foreach (SpeakerVoice speaker in Speakers.Values)
            {
                speaker.Destroy();
            }
            Speakers.Clear();
            // Headless builds have no speaking icons to clear.
            if (!Plugin.Headless)
            {
                SpeakingIcons.Clear();
            }
        }

        // ---------------------------------------------------------------
        // Sender
        // ---------------------------------------------------------------

        public static void SendFrame(byte[] opus, Vector3 pos)
        {
            // Nothing is sent or played until registration on the current instance has happened.
            if (!Ready || opus == null)
            {
                return;
            }

            if (VoiceConfig.SelfTest.Value)
            {
                // Loopback plays before any network send, so it still works when there is no
                // server peer.
                PlayLocal(LoopbackId, pos, opus);
            }

            // Speaker position + Opus frame.
            ZPackage pkg = new ZPackage();
            pkg.Write(pos.x);
            pkg.Write(pos.y);
            pkg.Write(pos.z);
            pkg.Write(opus);

            if (ZNet.instance != null && ZNet.instance.IsServer())
            {
                // Server host: drive the relay handler directly to re-broadcast
                // to the clients.
                pkg.SetPos(0);
                // The package was rewound above because the writes left its read position at the
                // end. The host's own session id is passed as sender, so the local-playback branch
                // below skips the host's own voice.
                OnUpstream(ZDOMan.GetSessionID(), pkg);
            }
            else
            {
                ZNetPeer server = ZNet.instance == null ? null : ZNet.instance.GetServerPeer();
                if (server != null)
                {
                    ZRoutedRpc.instance.InvokeRoutedRPC(server.m_uid, RpcUp, pkg);
                }
            }
        }

        // ---------------------------------------------------------------
        // Relays
        // ---------------------------------------------------------------

        // Runs on the server: fan the frame out to every player in hearing range.
        private static void OnUpstream(long sender, ZPackage pkg)
        {
            if (ZNet.instance == null || !ZNet.instance.IsServer())
            {
                return;
            }

            // SECURITY: `sender` is the peer id from the routing metadata, not
            // from client bytes. The rate limit is applied before parsing and
            // before fanning out, so a peer can't drown the server in
            // oversized/garbage frames.
            if (!Limiter.Allow(sender))
            {
                return;
            }

            if (!TryReadFrame(pkg, out Vector3 pos, out byte[] opus))
            {
                return;
            }

            float range = VoiceConfig.HearingRange.Value;
            float rangeSq = range * range;

            // Re-broadcast to every OTHER client within hearing range of the
            // speaker. The position is only used for the distance filter and
            // never to resolve the speaker.
            foreach (ZNetPeer peer in ZNet.instance.GetPeers())
            {
                // The speaker never gets their own frame echoed back.
                if (peer == null || peer.m_uid == sender)
                {
                    continue;
                }
                // Squared distances avoid a square root per peer. For example, a hearing range of
                // 20 gives a limit of 400.
                if ((peer.m_refPos - pos).sqrMagnitude > rangeSq)
                {
                    continue;
                }

                // The downstream package is only built for peers that passed both filters.
                ZPackage outbound = BuildDown(sender, pos, opus);
                ZRoutedRpc.instance.InvokeRoutedRPC(peer.m_uid, RpcDown, outbound);
            }

            // The hosting player's own seat is not among the peers above, so
            // play the speaker back locally when they're in hearing range.
            Player localPlayer = Player.m_localPlayer;
            // Excludes the hosting player's own voice. Hearing yourself only happens through the
            // self-test loopback in SendFrame.
            if (localPlayer != null && ZDOMan.GetSessionID() != sender)
            {
                if ((localPlayer.transform.position - pos).sqrMagnitude <= rangeSq)
                {
                    PlayLocal(sender, pos, opus);
                }
            }
        }

        // Runs on clients: play the frame on the local speaker object.
        private static void OnDownstream(long sender, ZPackage pkg)
        {
            // SECURITY: strict read; malformed/hostile payloads are ignored.
            // The embedded speakerId is DATA - it only selects the speaker
            // object and is never used to bypass filtering. Only the server
            // relays voice down, so a frame routed from any other peer is dropped.
            ZNetPeer server = ZNet.instance == null ? null : ZNet.instance.GetServerPeer();
            if (server == null || sender != server.m_uid)
            {
                return;
            }

            long speakerId;
            Vector3 pos;
            byte[] opus;
            try
            {
                // Read order must match BuildDown exactly: id, x, y, z, then the frame. Any
                // mismatch, or a truncated package, throws and the frame is dropped.
                speakerId = pkg.ReadLong();
                pos = new Vector3(pkg.ReadSingle(), pkg.ReadSingle(), pkg.ReadSingle());
                opus = pkg.ReadByteArray();
            }
            catch
            {
                return;
            }

            if (IsValidFrame(pos, opus))
            {
                PlayLocal(speakerId, pos, opus);
            }
        }

        // SECURITY: strict, defensive parsing of a client-supplied frame. Every
        // field is attacker-controlled, so length is bounded and positions must
        // be finite. Returns false on any anomaly.
        private static bool TryReadFrame(ZPackage pkg, out Vector3 pos, out byte[] opus)
        {
            pos = default(Vector3);
            opus = null;
            try
            {
                // Read order must match the writes in SendFrame: x, y, z, then the frame.
                pos = new Vector3(pkg.ReadSingle(), pkg.ReadSingle(), pkg.ReadSingle());
                opus = pkg.ReadByteArray();
            }
            catch
            {
                // Malformed / truncated package.
                return false;
            }
            return IsValidFrame(pos, opus);
        }

        private static bool IsValidFrame(Vector3 pos, byte[] opus)
        {
            // Empty frames are rejected as well as oversized ones, so PushPacket never receives
            // zero bytes.
            if (opus == null || opus.Length == 0 || opus.Length > MaxOpusPayloadBytes)
            {
                return false;
            }

            // Positions must be finite.
            if (!IsFinite(pos.x) || !IsFinite(pos.y) || !IsFinite(pos.z))
            {
                return false;
            }

            return true;
        }

        private static bool IsFinite(float f)
        {
            return !float.IsNaN(f) && !float.IsInfinity(f);
        }

        // ---------------------------------------------------------------
        // Playback
        // ---------------------------------------------------------------

        private static void PlayLocal(long speakerId, Vector3 pos, byte[] opus)
        {
            SpeakerVoice speaker;
            // The first frame from an unknown id creates its speaker. Removal happens only through
            // PruneIdle or a clear.
            if (!Speakers.TryGetValue(speakerId, out speaker))
            {
                speaker = new SpeakerVoice(speakerId);
                Speakers[speakerId] = speaker;
            }

            speaker.SetPosition(pos);
            speaker.PushPacket(opus);

            // Speaking icon above the speaker's character. The self-test
            // loopback copy (LoopbackId) is excluded.
            if (speakerId != LoopbackId)
            {
                SpeakingIcons.Ping(speakerId, speaker.Level);
            }
        }

        private static ZPackage BuildDown(long speakerId, Vector3 pos, byte[] opus)
        {
            ZPackage pkg = new ZPackage();
            pkg.Write(speakerId);
            pkg.Write(pos.x);
            pkg.Write(pos.y);
            pkg.Write(pos.z);
            pkg.Write(opus);
            return pkg;
        }

        // Destroy speakers silent longer than idleSeconds so dead GameObjects
        // and AudioSources get released. Collect first; never mutate while
        // iterating values.
        public static void PruneIdle(float idleSeconds)
        {
            if (Speakers.Count == 0)
            {
                return;
            }
            float now = Time.realtimeSinceStartup;
            List<long> stale = null;
            foreach (KeyValuePair<long, SpeakerVoice> pair in Speakers)
            {
                // LastActiveTime is compared against realtimeSinceStartup, so both must come from
                // the same clock.
                if (now - pair.Value.LastActiveTime > idleSeconds)
                {
                    if (stale == null)
                    {
                        stale = new List<long>();
                    }
                    stale.Add(pair.Key);
                }
            }
            if (stale == null)
            {
                return;
            }
            // Removal happens after enumeration because modifying Speakers while iterating it
            // would throw.
            for (int i = 0; i < stale.Count; i++)
            {
                SpeakerVoice speaker;
                // Re-checked before each removal. The entry is destroyed before it is removed, so
                // its objects are released first.
                if (Speakers.TryGetValue(stale[i], out speaker))
                {
                    speaker.Destroy();
                    Speakers.Remove(stale[i]);
                }
            }
        }

        // SECURITY: per-sender upstream token bucket (~50 fps nominal). Fan-out is
        // the server's expensive path, so a misbehaving/garbage-spamming client
        // must not be able to saturate it. Each frame consumes a token.
        private sealed class RateLimiter
        {
            private sealed class Bucket
            {
                public float Tokens;
                public float LastSeen;
            }

            private readonly Dictionary<long, Bucket> _buckets = new Dictionary<long, Bucket>();

            // True if this sender's frame is within the rate budget.
            public bool Allow(long senderPeerId)
            {
                float now = Time.realtimeSinceStartup;
                float minInterval = VoiceConfig.FrameMs / 1000f;
                float fillRate = 1f / minInterval;
                // With minInterval 0.02 s, fillRate is 50 tokens per second and capacity is max(3,
                // 50 * 1.5) = 75. A sender can burst 75 frames and then holds steady at 50 per
                // second.
                float capacity = Mathf.Max(3f, fillRate * BurstSeconds);

                Bucket bucket;
                if (!_buckets.TryGetValue(senderPeerId, out bucket))
                {
                    // A sender seen for the first time starts with a full bucket, so the first
                    // burst of speech is never dropped.
                    bucket = new Bucket { Tokens = capacity, LastSeen = now };
                    _buckets[senderPeerId] = bucket;
                }

                // After more than 10 s of silence the bucket is set straight to full instead of
                // computing a refill.
                if (now - bucket.LastSeen > ResetAfterSilence)
                {
                    bucket.Tokens = capacity;
                }
                else
                {
                    // Refill is proportional to elapsed time and capped at capacity. For example,
                    // 0.1 s since the last frame adds 5 tokens.
                    bucket.Tokens = Mathf.Min(capacity, bucket.Tokens + (now - bucket.LastSeen) * fillRate);
                }
                // Updated even when the frame is about to be rejected. The elapsed time has
                // already been turned into tokens, so it must not be counted again.
                bucket.LastSeen = now;

                // A rejected frame consumes nothing, so a flooding sender gets through at about
                // fillRate instead of being locked out entirely.
                if (bucket.Tokens < 1f)
                {
                    return false;
                }
                bucket.Tokens -= 1f;
                return true;
            }

            private const float BurstSeconds = 1.5f;     // burst headroom vs. real frame rate
            private const float ResetAfterSilence = 10f; // refill after a long pause
        }
    }
}
