using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using BatterySquat;
using ExitGames.Client.Photon;
using Photon.Pun;
using Photon.Realtime;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

// Loads the plugin and its scene as the example does. The plugin keeps state in statics, so each
// test resets it and the tests run one at a time.
public abstract class PluginTest : IDisposable
{
    private static readonly string ConfigPath = Path.Combine(Directory.GetCurrentDirectory(), "BepInEx", "config", BatterySquatPlugin.Guid + ".cfg");
    protected readonly StringWriter Log = new StringWriter();
    protected Game Game;
    private readonly TextWriter console = Console.Out;
    private readonly List<LoadBalancingClient> peers = new List<LoadBalancingClient>();
    private RoomServer server;

    protected PluginTest()
    {
        Console.SetOut(Log);
        const BindingFlags statics = BindingFlags.NonPublic | BindingFlags.Static;
        Type plugin = typeof(BatterySquatPlugin);
        plugin.GetField("effectiveCode", statics).SetValue(null, (byte)0);
        ((IDictionary)plugin.GetField("lastChargeTime", statics).GetValue(null)).Clear();
        ((IDictionary)plugin.Assembly.GetType("BatterySquat.PendingCharge").GetField("entries", statics).GetValue(null)).Clear();
    }

    // Writes the config file, loads the plugin with its scene and runs a frame outside a room.
    protected void Load(string config = "")
    {
        Directory.CreateDirectory(Path.GetDirectoryName(ConfigPath));
        File.WriteAllText(ConfigPath, config);
        Game = new Game();
        Game.Frame(0f);
    }

    // Opens a room that the plugin joins as its host or, after the test's peer, as a client.
    protected List<EventData> Room(bool pluginIsHost, string config = "")
    {
        Load(config);
        server = new RoomServer(0);
        if (pluginIsHost) JoinPlugin();
        List<EventData> received = JoinPeer();
        if (!pluginIsHost) JoinPlugin();
        return received;
    }

    protected void JoinPlugin()
    {
        PhotonNetwork.NetworkingClient.Connect("localhost", server.Port);
    }

    protected List<EventData> JoinPeer()
    {
        List<EventData> received = new List<EventData>();
        LoadBalancingClient peer = new LoadBalancingClient();
        peer.EventReceived += received.Add;
        peer.Connect("localhost", server.Port);
        peers.Add(peer);
        return received;
    }

    // Raises an event from the first peer.
    protected void Send(byte code, ReceiverGroup receivers, params object[] data)
    {
        peers[0].OpRaiseEvent(code, data, new RaiseEventOptions { Receivers = receivers }, SendOptions.SendReliable);
    }

    // Each command is followed by a frame.
    protected void Play(float time, params string[] commands)
    {
        foreach (string command in commands)
        {
            Game.Command(command);
            Game.Frame(time);
        }
    }

    // Runs frames at this time until the condition holds, or for 150 ms without one.
    protected void Pump(float time, Func<bool> until = null)
    {
        Stopwatch clock = Stopwatch.StartNew();
        while (clock.ElapsedMilliseconds < (until == null ? 150 : 3000))
        {
            foreach (LoadBalancingClient peer in peers) peer.Service();
            Game.Frame(time);
            if (until != null && until()) return;
            Thread.Sleep(2);
        }
        Assert.True(until == null, "timed out");
    }

    protected static int Count(List<EventData> received, int code)
    {
        return received.Count(e => e.Code == code);
    }

    protected int Warnings()
    {
        return Log.ToString().Split("[Warning:").Length - 1;
    }

    public void Dispose()
    {
        Game?.Quit();
        PhotonNetwork.NetworkingClient.Disconnect();
        foreach (LoadBalancingClient peer in peers) peer.Disconnect();
        server?.Dispose();
        Console.SetOut(console);
    }
}
