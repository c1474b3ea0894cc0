// The start: does the host's part (the engine, the mod loader and the game's session, all stand-ins from
// stubs/) and no more. See README.md for the options.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using StandIn;
using UnityEngine;

bool headless = false, server = false;
Vector3 pos = Vector3.zero;
var peers = new List<(long uid, Vector3 pos)>();
var hold = new List<KeyCode>();
float seconds = 5f;
for (int i = 0; i < args.Length; i++)
{
    switch (args[i])
    {
        case "--headless": headless = true; break;
        case "--server": server = true; break;
        case "--peer":
            string[] peer = args[++i].Split('@');
            peers.Add((long.Parse(peer[0]), ParseVector(peer[1])));
            break;
        case "--pos": pos = ParseVector(args[++i]); break;
        case "--mic": Engine.MicInput = Engine.ReadWav(args[++i]); break;
        case "--hold": hold.Add(Enum.Parse<KeyCode>(args[++i], true)); break;
        case "--seconds": seconds = float.Parse(args[++i], CultureInfo.InvariantCulture); break;
        case "--out": Engine.AudioOut = Path.GetFullPath(args[++i]); break;
        default:
            Console.Error.WriteLine("unknown option " + args[i]);
            return 2;
    }
}

// A dedicated server runs in batch mode with no player; a listen server (session 1) and a client
// (session 2, whose server is peer 1) each have a local player.
if (headless) Application.isBatchMode = true;
Session.Start(headless || server, headless || server ? 1 : 2);
if (!headless) Session.SpawnPlayer(ZDOMan.GetSessionID(), pos, true);
foreach (var (uid, at) in peers)
{
    if (headless || server) Session.AddPeer(uid, at);
    Session.SpawnPlayer(uid, at, false);
}

var plugins = Loader.LoadPlugins(typeof(ProximityVoice.Plugin).Assembly);
foreach (var key in hold) ZInput.Press(key);
for (int frame = 0; frame < Mathf.RoundToInt(seconds * 50f); frame++) Engine.Frame(0.02f);

var sent = Session.Sent.ToList();
foreach (var plugin in plugins) UnityEngine.Object.Destroy(plugin);
Engine.Reset();
Console.WriteLine("On the wire:" + (sent.Count == 0 ? " nothing" : ""));
foreach (var g in sent.GroupBy(p => (p.Name, p.Target)).OrderBy(g => g.Key))
    Console.WriteLine($"  {g.Key.Name} -> {g.Key.Target}: {g.Count()} packages");
return 0;

static Vector3 ParseVector(string text)
{
    float[] v = text.Split(',').Select(s => float.Parse(s, CultureInfo.InvariantCulture)).ToArray();
    return new Vector3(v[0], v[1], v[2]);
}
