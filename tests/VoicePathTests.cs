/*
 * Exercises the voice path end to end in a simulated session. The tests cover capture under
 * push-to-talk and toggle keys, the noise gate, server relay with its range and rate limits,
 * positional playback, loopback to a WAV file, relay-only dedicated servers, session changes and
 * the engine microphone's ring buffer. Tests feed tones into Engine.MicInput, press keys through
 * ZInput and advance frames. They then inspect the packets Session recorded, decoding them with
 * Read and comparing their audio with the input through Likeness.
 */
using System;
using System.IO;
using System.Linq;
using HarmonyLib;
using StandIn;
using UnityEngine;
using Xunit;

namespace ProximityVoice.Tests;

public class VoicePathTests : HostTest
{
    private static readonly Vector3 Origin = Vector3.zero;

    [Fact]
    public void PushToTalk_SendsEachFrameToTheServer_KeepsTheTail_ThenClosesTheMic()
    {
        StartSession(pos: new Vector3(1f, 2f, 3f));
        float[] input = Tone(0.02f, 3f);
        Engine.MicInput = input;

        ZInput.Press(KeyCode.U);
        Frames(50);

        var up = Sent("PV_Up");
        Assert.Equal(49, up.Count); // the mic opens in the first frame and records from the next
        Assert.All(up, p => Assert.Equal(1L, p.Target));
        Assert.Equal(new Vector3(1f, 2f, 3f), Read(up[0]).pos);
        // The frames sent, taken together, must still resemble the input tone after going through
        // Opus.
        Assert.True(Likeness(up.Select(p => Read(p).opus), input) > 0.9f);

        ZInput.Release(KeyCode.U);
        // Releasing the key keeps sending for a 24-frame tail, then allows at most one more frame
        // before the clip is released.
        Frames(24);
        Assert.Equal(49 + 24, Sent("PV_Up").Count);
        Frames(10);
        Assert.InRange(Sent("PV_Up").Count, 49 + 24, 49 + 25);
        Assert.Null(Microphone.s_Clip);
    }

    [Fact]
    public void ToggleMode_FlipsOnEachPress_NotWhileHeld()
    {
        StartSession();
        VoiceConfig.Mode.Value = MicMode.Toggle;
        Engine.MicInput = Tone(0.02f, 3f);

        ZInput.Press(KeyCode.U);
        Frames(20);
        // The first press switches the mic on and shows a message; holding the key afterwards does
        // not switch it again.
        Assert.Equal("VOIP Ligado", MessageHud.instance.LastMessage);
        Assert.Equal(19, Sent("PV_Up").Count);

        ZInput.Release(KeyCode.U);
        // A fresh press switches the mic off, so the count stays at 19 and a different message
        // appears.
        ZInput.Press(KeyCode.U);
        Frames(10);
        Assert.Equal("VOIP Desligado", MessageHud.instance.LastMessage);
        Assert.Equal(19, Sent("PV_Up").Count);
    }

    [Fact]
    public void NoiseGate_SendsOnlyLoudFrames_AndHoldsOpenAQuarterSecond()
    {
        StartSession();
        // Scaled by MicLevel x 10: the quiet part peaks at -28 dBFS, under the -25 dBFS gate; the loud at -14.
        Engine.MicInput = Tone(0.004f, 0.4f).Concat(Tone(0.02f, 0.2f)).ToArray();
        ZInput.Press(KeyCode.U);

        // During the quiet part nothing passes the gate, and the measured level stays below the
        // threshold.
        Frames(21);
        Assert.Empty(Sent("PV_Up"));
        Assert.True(Plugin.MicDb < -25f && !Plugin.GateOpen);

        Frames(10);
        // Ten 20 ms frames are sent once the loud part starts.
        Assert.Equal(10, Sent("PV_Up").Count);
        Assert.InRange(Plugin.MicDb, -14.5f, -13.5f);
        Assert.True(Plugin.GateOpen);

        Frames(30);
        // The 0.2 s loud part gives 10 frames, then the gate holds open for a quarter second (12
        // more frames) before closing.
        Assert.Equal(10 + 12, Sent("PV_Up").Count);
        Assert.False(Plugin.GateOpen);
    }

    [Fact]
    public void Relay_SendsToOtherPeersInRange_AndTheHostHears()
    {
        StartSession(server: true, id: 1);
        Session.AddPeer(2, Origin);
        // The sender reports position (5, 0, 0): peer 3 is 25 m away and receives the frame, peer
        // 4 is 195 m away and does not, and the sender gets nothing back.
        Session.AddPeer(3, new Vector3(30f, 0f, 0f));
        Session.AddPeer(4, new Vector3(200f, 0f, 0f));
        Frames(1);
        byte[] opus = EncodeTone(0.2f);

        Session.Deliver(2, "PV_Up", Up(new Vector3(5f, 0f, 0f), opus));

        var down = Assert.Single(Sent("PV_Down"));
        Assert.Equal(3L, down.Target);
        Assert.Equal((2L, new Vector3(5f, 0f, 0f)), (Read(down).id, Read(down).pos));
        Assert.Equal(opus, Read(down).opus);
        // The host also plays the frame itself, so a speaker for peer 2 exists.
        Assert.NotNull(Speaker(2));
    }

    [Fact]
    public void Relay_DropsMalformedFrames_AndCutsAFloodingSender()
    {
        StartSession(server: true, id: 1);
        Session.AddPeer(3, Origin);
        Frames(1);
        byte[] opus = EncodeTone(0.2f);
        // Two floats are too few to make a position.
        var truncated = new ZPackage();
        truncated.Write(1f);
        truncated.Write(2f);

        Session.Deliver(21, "PV_Up", new ZPackage(truncated.GetArray()));
        // An empty payload, an oversized payload and a NaN position are each dropped without a
        // relay.
        Session.Deliver(21, "PV_Up", Up(Origin, Array.Empty<byte>()));
        Session.Deliver(21, "PV_Up", Up(Origin, new byte[1276]));
        Session.Deliver(21, "PV_Up", Up(new Vector3(float.NaN, 0f, 0f), opus));
        Assert.Empty(Session.Sent);

        // A burst of 80 frames from one sender: only the first 75 are relayed.
        for (int i = 0; i < 80; i++) Session.Deliver(22, "PV_Up", Up(Origin, opus));
        Assert.Equal(75, Session.Sent.Count);
        // A little over one second refills 50 tokens, clear of the float clock's rounding.
        Engine.Frame(1.01f);
        for (int i = 0; i < 80; i++) Session.Deliver(22, "PV_Up", Up(Origin, opus));
        // After the refill only 50 more frames get through.
        Assert.Equal(75 + 50, Session.Sent.Count);
    }

    [Fact]
    public void Hearing_PlaysTheDecodedVoiceFromTheServerScaledByVolume_ThenDropsASilentSpeaker()
    {
        StartSession();
        VoiceConfig.Volume.Value = 0.5f;
        Frames(1);
        // Routed straight from another client, not relayed by the server.
        Session.Deliver(3, "PV_Down", Down(9, Origin, EncodeTone(0.2f)));
        // A frame from a sender other than the server creates no speaker.
        Assert.Null(Speaker(9));
        float[] voice = Tone(0.2f, 0.4f);
        foreach (byte[] frame in Encode(voice)) Session.Deliver(1, "PV_Down", Down(5, new Vector3(3f, 0f, 4f), frame));

        Frames(25);
        AudioSource source = Speaker(5);
        Assert.Equal(new Vector3(3f, 0f, 4f), source.transform.position);
        // Playback is fully 3D with a linear rolloff between 20 m and 80 m.
        Assert.Equal((1f, AudioRolloffMode.Linear, 20f, 80f), (source.spatialBlend, source.rolloffMode, source.minDistance, source.maxDistance));
        // Amplitude 0.2 scaled by volume 0.5 peaks near 0.1.
        Assert.InRange(source.Played.Max(Math.Abs), 0.08f, 0.12f);
        Assert.True(Likeness(source.Played, voice) > 0.9f);

        // A speaker that stops receiving frames is destroyed within the next 80 frames.
        Frames(70);
        Assert.True(source != null);
        Frames(10);
        Assert.True(source == null);
    }

    [Fact]
    public void Loopback_PlaysYourOwnVoiceThroughOpus_IntoAWav()
    {
        Engine.AudioOut = Path.Combine(Dir, "heard");
        StartSession();
        VoiceConfig.SelfTest.Value = true;
        float[] input = Tone(0.02f, 1f);
        Engine.MicInput = input;
        ZInput.Press(KeyCode.U);
        Frames(60);

        // The session is reset before the WAV is read; the loopback speaker is named with
        // long.MinValue as its id.
        Engine.Reset();

        float[] heard = Engine.ReadWav(Path.Combine(Dir, "heard", "PV_Speaker_" + long.MinValue + ".wav"));
        Assert.True(Likeness(heard, input) > 0.9f);
    }

    [Fact]
    public void DedicatedServer_OnlyRelays()
    {
        // Batch mode is what makes the plugin load as a dedicated server.
        Application.isBatchMode = true;
        Session.Start(true, 1);
        Session.AddPeer(2, Origin);
        Session.AddPeer(3, new Vector3(10f, 0f, 0f));
        Engine.MicInput = Tone(0.02f, 1f);
        Load();
        ZInput.Press(KeyCode.U);
        Frames(5);

        Assert.Contains("[Info   :ProximityVoice] ProximityVoice 0.3.6 loaded on a dedicated server: relay only.", Log);
        Assert.Null(Microphone.s_Clip);
        Assert.Null(VoiceHud.Instance);
        Assert.Empty(Resources.FindObjectsOfTypeAll<SpeakingIcons>());
        // No HUD, icons, capture or Harmony patches exist on a dedicated server, yet relaying
        // still works.
        Assert.False(Harmony.HasAnyPatches(Plugin.PluginGUID));

        Session.Deliver(2, "PV_Up", Up(Origin, EncodeTone(0.2f)));
        Assert.Equal(3L, Assert.Single(Sent("PV_Down")).Target);
    }

    [Fact]
    public void Sessions_RegisterOnEachNewSession_AndDropTheOldSpeakers()
    {
        StartSession();
        Frames(1);
        Session.Deliver(1, "PV_Down", Down(5, Origin, EncodeTone(0.2f)));
        AudioSource first = Speaker(5);
        Assert.True(first != null);

        // Starting a new session destroys the previous session's speakers and registers the
        // handlers again.
        Session.Start(false, 2);
        Frames(1);
        Assert.True(first == null);
        Session.Deliver(1, "PV_Down", Down(6, Origin, EncodeTone(0.2f)));
        AudioSource second = Speaker(6);
        Assert.True(second != null);

        // Leaving the session destroys the speakers as well.
        Session.Leave();
        Frames(1);
        Assert.True(second == null);
    }

    [Fact]
    public void NoMicrophone_CaptureStaysOff_AndIsRetriedNextFrame()
    {
        StartSession();
        ZInput.Press(KeyCode.U);
        Frames(2);

        Assert.Contains("[Warning:ProximityVoice] NAudio reports no capture devices; using Unity Microphone.", Log);
        // The warning appears twice over two frames, so a missing device is retried on every
        // frame.
        Assert.Equal(2, Log.Split("No microphone devices found; capture disabled.").Length - 1);
        Assert.Null(Microphone.s_Clip);

        Engine.MicInput = Tone(0.02f, 1f);
        // Once input exists the mic opens on the next frame and records from the frame after,
        // giving 2 packets in 3 frames.
        Frames(3);
        Assert.Equal(2, Sent("PV_Up").Count);
    }

    [Fact]
    public void EngineMicrophone_ReadsItsRingAcrossTheWrap_WithoutLoss()
    {
        Load();
        var random = new System.Random(1);
        float[] input = Enumerable.Range(0, 120000).Select(_ => (float)random.NextDouble() - 0.5f).ToArray();
        Engine.MicInput = input;
        IMicCapture mic = MicCapture.Create();
        Assert.IsType<UnityMicCapture>(mic);
        mic.Start();

        var frames = new System.Collections.Generic.List<short[]>();
        for (int i = 0; i < 120; i++)
        {
            Engine.Frame(0.027f); // 1296 samples: reads straddle the 1 s ring's end
            mic.PollFrames(frames);
        }

        short[] got = frames.SelectMany(f => f).ToArray();
        // 120 reads of 1296 samples give 155520 samples, which makes 162 frames of 960.
        Assert.Equal(162 * 960, got.Length);
        // The 120000 input samples are followed by 35520 zeros of silence; each sample becomes
        // round(f x 32767) as a short.
        Assert.Equal(input.Concat(new float[35520]).Select(f => (short)Math.Round(f * 32767f)), got);
    }
}
