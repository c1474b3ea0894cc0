// Host controls of the stand-in (not part of any real program): StandIn.Engine plays the engine's loop and
// devices, StandIn.Loader does what the mod loader does at start, StandIn.Session plays the game's session.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx;
using UnityEngine;
using Object = UnityEngine.Object;

[assembly: System.Runtime.CompilerServices.InternalsVisibleTo("ProximityVoice.Tests")]

namespace StandIn
{
    public static class Engine
    {
        internal static readonly List<Object> Live = new();

        /// <summary>What the microphone hears, 48 kHz mono; null: there is no microphone.</summary>
        public static float[] MicInput { get; set; }

        /// <summary>A folder where each speaker's played audio is written as a WAV, or null.</summary>
        public static string AudioOut { get; set; }

        // Time moves on, the microphone records, every Update, every LateUpdate, audio is pulled.
        public static void Frame(float seconds = 0.02f)
        {
            Time.frameCount++;
            Time.unscaledDeltaTime = seconds;
            Time.unscaledTime += seconds;
            Time.realtimeSinceStartup += seconds;
            Microphone.Record(seconds);
            var behaviours = Live.OfType<MonoBehaviour>().ToArray();
            foreach (var b in behaviours) if (b.m_Enabled) b.Send("Update");
            foreach (var b in behaviours) if (b.m_Enabled) b.Send("LateUpdate");
            foreach (var s in Live.OfType<AudioSource>().ToArray()) if (!s.m_Destroyed) s.Pull(seconds);
            Live.RemoveAll(o => o.m_Destroyed);
        }

        // Destroys every object (writing pending audio; the game's instances and players clear themselves in
        // OnDestroy) and clears the stand-in's other statics; time goes on.
        public static void Reset()
        {
            foreach (var go in Live.OfType<GameObject>().Where(g => g.transform.m_Parent == null).ToArray()) Object.Destroy(go);
            foreach (var o in Live) o.m_Destroyed = true;
            Live.Clear();
            ZInput.s_held.Clear();
            ZRoutedRpc.instance = null;
            Hud.UserHidden = false;
            Utils.s_mainCamera = null;
            Session.Id = 0;
            Session.Sent.Clear();
            Microphone.s_Clip = null;
            Microphone.s_Input = 0;
            MicInput = null;
            Application.isBatchMode = false;
            SystemInfo.graphicsDeviceType = UnityEngine.Rendering.GraphicsDeviceType.Vulkan;
        }

        /// <summary>Reads a 16-bit PCM WAV of any rate and channel count as 48 kHz mono.</summary>
        public static float[] ReadWav(string path)
        {
            using var r = new BinaryReader(File.OpenRead(path));
            r.ReadBytes(12);
            int channels = 1, rate = 48000;
            while (true)
            {
                string id = new string(r.ReadChars(4));
                int size = r.ReadInt32();
                if (id == "fmt ")
                {
                    byte[] fmt = r.ReadBytes(size);
                    channels = BitConverter.ToInt16(fmt, 2);
                    rate = BitConverter.ToInt32(fmt, 4);
                }
                else if (id == "data")
                {
                    int frames = size / 2 / channels;
                    var mono = new float[frames];
                    for (int i = 0; i < frames; i++)
                    {
                        float sum = 0f;
                        for (int c = 0; c < channels; c++) sum += r.ReadInt16() / 32768f;
                        mono[i] = sum / channels;
                    }
                    var output = new float[(int)((long)frames * 48000 / rate)];
                    for (int i = 0; i < output.Length; i++)
                    {
                        double at = (double)i * rate / 48000;
                        int j = (int)at;
                        float next = j + 1 < frames ? mono[j + 1] : mono[j];
                        output[i] = (float)(mono[j] + (next - mono[j]) * (at - j));
                    }
                    return output;
                }
                else r.ReadBytes(size + (size & 1));
            }
        }

        internal static void WriteWav(string path, IList<float> samples, int rate)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path)));
            using var w = new BinaryWriter(File.Create(path));
            w.Write("RIFF".ToCharArray()); w.Write(36 + samples.Count * 2); w.Write("WAVEfmt ".ToCharArray());
            w.Write(16); w.Write((short)1); w.Write((short)1); w.Write(rate); w.Write(rate * 2); w.Write((short)2); w.Write((short)16);
            w.Write("data".ToCharArray()); w.Write(samples.Count * 2);
            foreach (float s in samples) w.Write((short)Math.Clamp(Math.Round(s * 32767f), -32768, 32767));
        }
    }

    public static class Loader
    {
        // For each BaseUnityPlugin type marked [BepInPlugin], add it to the loader's manager object.
        public static List<BaseUnityPlugin> LoadPlugins(Assembly assembly)
        {
            var manager = new GameObject("BepInEx_Manager");
            return assembly.GetTypes()
                .Where(t => typeof(BaseUnityPlugin).IsAssignableFrom(t) && !t.IsAbstract && t.GetCustomAttribute<BepInPlugin>() != null)
                .Select(t => (BaseUnityPlugin)manager.AddComponent(t)).ToList();
        }
    }

    public static class Session
    {
        public sealed record Packet(long Target, string Name, byte[] Data);

        internal static long Id;

        /// <summary>What went on the wire.</summary>
        public static List<Packet> Sent { get; } = new();

        // A client's server peer is uid 1.
        public static void Start(bool server, long sessionId)
        {
            Id = sessionId;
            var net = new GameObject("ZNet").AddComponent<ZNet>();
            net.m_server = server;
            if (!server) net.m_peers.Add(new ZNetPeer { m_uid = 1 });
            ZRoutedRpc.instance = new ZRoutedRpc();
            new GameObject("MessageHud").AddComponent<MessageHud>();
            var canvas = new GameObject("HudCanvas", typeof(RectTransform), typeof(Canvas));
            var hud = new GameObject("Hud", typeof(RectTransform));
            hud.transform.SetParent(canvas.transform, false);
            hud.AddComponent<Hud>();
            Utils.s_mainCamera = new GameObject("Main Camera").AddComponent<Camera>();
            Utils.s_mainCamera.transform.position = new Vector3(0f, 2f, -10f);
        }

        public static Player SpawnPlayer(long owner, Vector3 position, bool local)
        {
            var go = new GameObject("Player_" + owner);
            go.transform.position = position;
            go.AddComponent<ZNetView>().m_zdo = new ZDO { m_owner = owner };
            var player = go.AddComponent<Player>();
            if (local) Player.m_localPlayer = player;
            return player;
        }

        public static ZNetPeer AddPeer(long uid, Vector3 refPos)
        {
            var peer = new ZNetPeer { m_uid = uid, m_refPos = refPos };
            ZNet.instance.m_peers.Add(peer);
            return peer;
        }

        // What arrives from sender, run through the registered handler.
        public static void Deliver(long sender, string name, ZPackage package)
        {
            if (ZRoutedRpc.instance != null && ZRoutedRpc.instance.m_handlers.TryGetValue(name, out var handler)) handler(sender, package);
        }

        // This instance leaves the session.
        public static void Leave()
        {
            ZRoutedRpc.instance = null;
            if (ZNet.instance != null) Object.Destroy(ZNet.instance.gameObject);
        }
    }
}
