/*
 * Boots the example host in a fresh temporary folder and drives it from tests through text
 * commands, frame steps and direct RPC delivery. The constructor writes the defaults plus the
 * test's config text before Boot, and routes Console output into a buffer that Run and Output read
 * back. Static helpers read ZDO records and inject peers and menu requests through the engine's
 * shared singletons, and the assembly turns off parallel tests. Dispose shuts the host down,
 * restores the console and removes the folder.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using ArenaCombat.Core;
using ArenaCombat.Example;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ArenaCombat.Tests;

// A booted example host in a temporary folder; config overrides are written before Boot.
internal sealed class TestWorld : IDisposable
{
    /// <summary>
    /// No countdown and a very large token refill let summons start at once; a test's own config
    /// text is written after these lines.
    /// </summary>
    private const string Defaults = "[Encounter]\nCountdownSeconds = 0\n[Reserve]\nTokensPerMinute = 100000\n";
    private readonly string folder = Path.Combine(Path.GetTempPath(), "arena-tests", Guid.NewGuid().ToString("N"));
    private readonly StringWriter output = new();
    private readonly TextWriter console = Console.Out;
    /// <summary>
    /// The strength in tenths that the menu is taken to show; Summon starts from 10 and keeps the
    /// value it clicked to for the next call on this world.
    /// </summary>
    private int strength = 10;

    internal TestWorld(string config = "")
    {
        Host = new ArenaHost(folder, output);
        Directory.CreateDirectory(Path.GetDirectoryName(Host.ConfigFile));
        File.WriteAllText(Host.ConfigFile, Defaults + config);
        Console.SetOut(output);
        // If Boot fails, Dispose still restores the console and deletes the folder before the
        // error propagates.
        try { Boot(); }
        catch { Dispose(); throw; }
    }

    // A first frame longer than the server's 0.2 s request throttle, so the first menu request is not dropped.
    private void Boot()
    {
        Host.Boot();
        EngineHost.Step(0.25f);
    }

    internal ArenaHost Host { get; private set; }
    internal string Output => output.ToString();
    internal string Screen => Host.Screen();
    internal string Menu => Screen.Split("Input blocked:")[0];
    internal List<Character> Arena => Character.s_characters.Where(c => c && !c.IsDead() && Data.IsArenaCreature(c)).ToList();

    // Runs the lines and returns what they printed.
    internal string Run(params string[] lines)
    {
        // Only the text printed after this point is returned.
        int from = output.GetStringBuilder().Length;
        foreach (string line in lines) Host.Run(line);
        return output.ToString()[from..];
    }

    // Runs frames until done() holds; returns the seconds it took.
    internal float Until(Func<bool> done, float seconds)
    {
        // The limit is wall-clock time, with each pass running one 0.05 s wait; the final assert
        // fails the test if done() never held.
        var clock = Stopwatch.StartNew();
        while (!done() && clock.Elapsed.TotalSeconds < seconds) Host.Run("wait 0.05");
        Assert.True(done(), $"not reached within {seconds} s");
        return (float)clock.Elapsed.TotalSeconds;
    }

    internal void Restart(int downMilliseconds = 0)
    {
        Host.Shutdown();
        System.Threading.Thread.Sleep(downMilliseconds);
        // The new host uses the same folder, so it boots from whatever the old one left there.
        Host = new ArenaHost(folder, output);
        Boot();
    }

    internal static GameObject Prefab(string name) => ZNetScene.instance.GetPrefab(name);

    internal static List<ZDO> Records(string prefab) =>
        ZDOMan.instance.m_objectsByID.Values.Where(z => z.IsValid() && z.GetPrefab() == prefab.GetStableHashCode()).ToList();

    internal ZDO Controller() => Records(Plugin.ControllerPrefab)
        .OrderBy(z => Vector3.Distance(z.GetPosition(), Host.Player.transform.position)).First();

    internal static EncounterState State(ZDO controller) => Data.Read(controller);

    internal static int Coins() => Records("Coins").Sum(z => z.GetInt(ZDOVars.s_stack));

    // Opens the nearest Coordinator's menu and summons as a player would.
    internal void Summon(string prefab, string mode = "Practice", int stars = 0, int tenths = 10)
    {
        string name = Prefab(prefab).GetComponent<Character>().m_name;
        // The label is singular for exactly one star; each + or - click is counted as one tenth of
        // strength.
        Run("use", "type " + prefab, "click " + name, "click " + mode, "click " + stars + (stars == 1 ? " star" : " stars"));
        for (; strength < tenths; strength++) Run("click +");
        for (; strength > tenths; strength--) Run("click -");
        // Waits until the menu shows the Summon button before clicking it.
        Until(() => Menu.Contains("[Summon enemy"), 2.5f);
        Assert.Contains("Message: Summon reserved. Prepare for battle!", Run("click Summon"));
    }

    internal Character Spawned(string prefab)
    {
        // Unity names instances after their prefab followed by a bracket, so the prefix picks out
        // this enemy's clones.
        Until(() => Arena.Any(c => c.name.StartsWith(prefab + "(")), 3f);
        return Arena.First(c => c.name.StartsWith(prefab + "("));
    }

    // Another connected player with a character record at the position.
    internal static ZDO Peer(long uid, Vector3 at, bool ready = true)
    {
        var character = ZDOMan.instance.CreateNewZDO(at, "RemotePlayer".GetStableHashCode());
        // The peer's player ID equals its session ID and points at the new character record;
        // passing ready false makes an unready peer.
        ZNet.instance.m_peers.Add(new ZNetPeer(uid, "host" + uid) { m_characterID = character.m_uid, m_playerID = uid, m_ready = ready });
        return character;
    }

    // A menu request (v2 layout) from another peer, answered with the snapshot sent back to it.
    internal static MenuSnapshot Ask(long sender, ZDOID piece, MenuAction action, string enemy = "", int stars = 0, bool loot = false, int tenths = 10)
    {
        // This step is longer than the 0.2 s request throttle, so the request is not dropped.
        EngineHost.Step(0.21f);
        var p = new ZPackage();
        // Fields in order: layout 2, the piece, a fixed 1, action, enemy, stars, loot flag and
        // strength in tenths.
        p.Write(2); p.Write(piece); p.Write(1); p.Write((int)action); p.Write(enemy); p.Write(stars); p.Write(loot); p.Write(tenths);
        var sent = ZRoutedRpc.instance.m_sentToPeers;
        int before = sent.Count;
        ZRoutedRpc.instance.DeliverFrom(sender, ArenaServer.RequestRpc, p);
        // The answer is the last reply sent to this sender after the delivery.
        var reply = sent.Skip(before).Last(m => m.target == sender && m.method == ArenaServer.ReplyRpc);
        return MenuSnapshot.Unpack(new ZPackage(reply.package.GetArray()));
    }

    public void Dispose()
    {
        try { Host.Shutdown(); }
        finally
        {
            Console.SetOut(console);
            // Setting ARENA_TEST_LOG appends each world's output to that file.
            if (Environment.GetEnvironmentVariable("ARENA_TEST_LOG") is { Length: > 0 } log) File.AppendAllText(log, Output + "\n=====\n");
            // A folder that cannot be deleted is left behind instead of failing the test.
            try { Directory.Delete(folder, true); } catch (IOException) { }
        }
    }
}
