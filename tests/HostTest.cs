using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx;
using Concentus;
using ProximityVoice;
using StandIn;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ProximityVoice.Tests;

// Each test starts the plugin as the mod loader does, on a fresh stand-in engine and its own config folder.
public abstract class HostTest : IDisposable
{
    /// <summary>
    /// xUnit creates a new instance for each test, so each test gets its own folder.
    /// </summary>
    protected readonly string Dir = Directory.CreateTempSubdirectory("pv").FullName;
    private readonly StringWriter _log = new();
    private readonly TextWriter _console = Console.Out;

    protected HostTest()
    {
        // Reset comes first, so the config path and audio output set next are not cleared by it.
        Engine.Reset();
        Paths.ConfigPath = Dir;
        Engine.AudioOut = null;
        // Log reads back everything written to Console from here on, including the plugin's logger
        // lines.
        Console.SetOut(_log);
    }

    protected string Log => _log.ToString();
    protected string CfgPath => Path.Combine(Dir, Plugin.PluginGUID + ".cfg");

    /// <summary>
    /// Single throws unless the loader finds exactly one plugin in the assembly.
    /// </summary>
    protected static Plugin Load() => (Plugin)Loader.LoadPlugins(typeof(Plugin).Assembly).Single();

    // A client (session 2, server peer 1) or listen server (session 1) with its local player, plugin loaded.
    protected static Player StartSession(bool server = false, long id = 2, Vector3 pos = default)
    {
        // The session and the local player exist before Load, so the plugin finds them when it
        // starts.
        Session.Start(server, id);
        Player local = Session.SpawnPlayer(id, pos, true);
        Load();
        return local;
    }

    protected static void Frames(int count, float seconds = 0.02f)
    {
        // Each frame advances the engine by seconds; Frames(50) with the default is one second.
        for (int i = 0; i < count; i++) Engine.Frame(seconds);
    }

    /// <summary>
    /// Gives seconds * 48000 samples, so 0.02 s gives 960 samples, exactly one Opus frame.
    /// </summary>
    protected static float[] Tone(float amplitude, float seconds, float hz = 440f) =>
        Enumerable.Range(0, (int)(seconds * 48000)).Select(i => amplitude * MathF.Sin(2f * MathF.PI * hz * i / 48000f)).ToArray();

    protected static List<Session.Packet> Sent(string name) => Session.Sent.Where(p => p.Name == name).ToList();

    // Encodes 20 ms frames of pcm with one encoder, as a speaker's client does.
    protected static List<byte[]> Encode(float[] pcm)
    {
        // A single encoder carries its state from frame to frame, as on a live client.
        var enc = OpusCodecFactory.CreateEncoder(48000, 1, Concentus.Enums.OpusApplication.OPUS_APPLICATION_VOIP);
        // 1275 bytes is the largest packet Opus produces for one frame.
        var buf = new byte[1275];
        // Whole 960-sample frames only: 2400 samples give 2 frames and the last 480 are dropped.
        return Enumerable.Range(0, pcm.Length / 960).Select(f =>
        {
            short[] frame = pcm.Skip(f * 960).Take(960).Select(x => (short)(x * 32767)).ToArray();
            return buf.Take(enc.Encode(frame, 960, buf, buf.Length)).ToArray();
        }).ToList();
    }

    protected static byte[] EncodeTone(float amplitude) => Encode(Tone(amplitude, 0.02f))[0];

    // A PV_Up or PV_Down as it went on the wire: the speaker id (PV_Down only), the position, the frame.
    protected static (long id, Vector3 pos, byte[] opus) Read(Session.Packet packet)
    {
        var pkg = new ZPackage(packet.Data);
        // C# evaluates the arguments left to right, so the reads follow the write order: id
        // (PV_Down only), then x, y and z, then the frame.
        long id = packet.Name == "PV_Down" ? pkg.ReadLong() : 0;
        return (id, new Vector3(pkg.ReadSingle(), pkg.ReadSingle(), pkg.ReadSingle()), pkg.ReadByteArray());
    }

    protected static AudioSource Speaker(long id) =>
        Resources.FindObjectsOfTypeAll<AudioSource>().SingleOrDefault(s => s.name == "PV_Speaker_" + id);

    protected static ZPackage Up(Vector3 pos, byte[] opus)
    {
        var pkg = new ZPackage();
        pkg.Write(pos.x); pkg.Write(pos.y); pkg.Write(pos.z); pkg.Write(opus);
        // Returns a new package made from the written bytes, as a receiver would get them.
        return new ZPackage(pkg.GetArray());
    }

    protected static ZPackage Down(long speaker, Vector3 pos, byte[] opus)
    {
        var pkg = new ZPackage();
        pkg.Write(speaker); pkg.Write(pos.x); pkg.Write(pos.y); pkg.Write(pos.z); pkg.Write(opus);
        return new ZPackage(pkg.GetArray());
    }

    // Decodes frames in order and gives the best normalized correlation with the reference at any delay.
    protected static float Likeness(IEnumerable<byte[]> frames, float[] reference)
    {
        var dec = OpusCodecFactory.CreateDecoder(48000, 1);
        var pcm = new List<float>();
        var buf = new short[960];
        foreach (var f in frames) pcm.AddRange(buf.Take(dec.Decode(f, buf, 960, false)).Select(s => s / 32768f));
        return Likeness(pcm, reference);
    }

    protected static float Likeness(IList<float> heard, float[] reference)
    {
        float best = 0f;
        // Leaves 1200 samples of room for the largest lag, so with fewer than 1201 heard samples
        // the inner loop never runs and the result is 0.
        int n = Math.Min(heard.Count - 1200, reference.Length);
        // Lags run from 0 to 1199 samples, which is up to 25 ms of delay at 48 kHz.
        for (int lag = 0; lag < 1200; lag++)
        {
            double xy = 0, xx = 0, yy = 0;
            for (int i = 0; i < n; i++)
            {
                xy += heard[i + lag] * reference[i]; xx += heard[i + lag] * heard[i + lag]; yy += reference[i] * reference[i];
            }
            // The 1e-12 keeps silence from dividing by zero, and starting best at 0 means a
            // negative correlation scores 0. A copy delayed by 300 samples scores close to 1 at
            // lag 300.
            best = Math.Max(best, (float)(xy / Math.Sqrt(xx * yy + 1e-12)));
        }
        return best;
    }

    public void Dispose()
    {
        // Resets the engine so that no objects or patches carry over into the next test.
        Engine.Reset();
        Console.SetOut(_console);
        Directory.Delete(Dir, true);
    }
}
