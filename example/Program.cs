// The host's part: loads the plugin as BepInEx does, builds the game's scene and plays its loop,
// with typed commands in place of keys.
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Threading;
using BatterySquat;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;

/// <summary>
/// Builds what the plugin sees: a local player whose avatar owns the grabber and controller, and
/// one item GameObject that carries the PhysGrabObject, the ItemBattery and the PhotonView.
/// </summary>
public sealed class Game
{
    /// <summary>
    /// This is the view id that events use to name the battery, and the tests send and expect this
    /// number.
    /// </summary>
    public const int ItemViewID = 1001;

    public readonly BatterySquatPlugin Plugin;
    public readonly PlayerController Player;
    public readonly ItemBattery Battery;
    private readonly PhysGrabber grabber;
    private readonly PhysGrabObject item;

    public Game()
    {
        Plugin = new GameObject("BepInEx_Manager").AddComponent<BatterySquatPlugin>();

        GameObject player = new GameObject("Player");
        PlayerAvatar avatar = player.AddComponent<PlayerAvatar>();
        avatar.isLocal = true;
        avatar.physGrabber = grabber = player.AddComponent<PhysGrabber>();
        Player = player.AddComponent<PlayerController>();
        Player.playerAvatarScript = avatar;
        // Both values start at 100, so a squat that costs 10 leaves 90, which is the figure the
        // tests check.
        Player.EnergyStart = Player.EnergyCurrent = 100f;

        GameObject itemObject = new GameObject("Item Battery");
        item = itemObject.AddComponent<PhysGrabObject>();
        Battery = itemObject.AddComponent<ItemBattery>();
        // With six bars, one bar is 100/6, about 16.7 percent of batteryLife.
        Battery.batteryBars = 6;
        itemObject.AddComponent<PhotonView>().ViewID = ItemViewID;
    }

    // As PUN does, the events that arrived are handed on before the frame's updates.
    public void Frame(float time)
    {
        // The caller supplies the time, so tests can jump to any second, while the example passes
        // the real clock.
        Time.unscaledTime = time;
        PhotonNetwork.NetworkingClient.Service();
        PlayerLoop.RunFrame();
    }

    // Applies one command; false means quit.
    public bool Command(string line)
    {
        // The input is trimmed so stray spaces still match, and unknown text prints the help and
        // returns true.
        switch (line.Trim())
        {
            case "crouch": Player.Crouching = true; break;
            case "stand": Player.Crouching = false; break;
            case "grab": grabber.grabbedPhysGrabObject = item; break;
            case "drop": grabber.grabbedPhysGrabObject = null; break;
            case "status": Console.WriteLine($"stamina {Player.EnergyCurrent:0.#}/{Player.EnergyStart:0.#}, battery {Battery.batteryLife:0.0}%"); break;
            case "quit": return false;
            default: Console.WriteLine("commands: crouch, stand, grab, drop, status, quit"); break;
        }
        return true;
    }

    public void Quit()
    {
        Application.Quit();
    }
}

internal static class Program
{
    private const int DefaultPort = 5055;

    private static void Main(string[] args)
    {
        // With no argument, no connection is made.
        string mode = args.Length > 0 ? args[0] : "";
        Game game = new Game();
        if (mode == "host")
        {
            // The host opens its own room and joins it first, so it becomes actor 1, the master
            // client; Port is read back because port 0 lets the system choose.
            RoomServer server = new RoomServer(args.Length > 1 ? int.Parse(args[1]) : DefaultPort);
            PhotonNetwork.NetworkingClient.Connect("localhost", server.Port);
        }
        else if (mode == "join")
        {
            // This branch expects host:port, and an argument without a colon leaves address[1]
            // missing and throws.
            string[] address = (args.Length > 1 ? args[1] : "localhost:" + DefaultPort).Split(':');
            PhotonNetwork.NetworkingClient.Connect(address[0], int.Parse(address[1]));
        }

        BlockingCollection<string> lines = new BlockingCollection<string>();
        // Console reads block, so they run on a background thread that does not keep the process
        // alive; end of input queues quit so the loop still ends.
        new Thread(() =>
        {
            string line;
            while ((line = Console.ReadLine()) != null) lines.Add(line);
            lines.Add("quit");
        }) { IsBackground = true }.Start();

        // 50 frames a second in real time, one command a frame.
        Stopwatch clock = Stopwatch.StartNew();
        // Frame n is due at n × 20 ms, so at 55 ms into frame 3 the sleep is 60 − 55 = 5 ms, and a
        // late frame sleeps 0.
        for (long frame = 1; ; frame++)
        {
            game.Frame((float)clock.Elapsed.TotalSeconds);
            string command;
            if (lines.TryTake(out command) && !game.Command(command)) break;
            Thread.Sleep((int)Math.Max(0, frame * 20 - clock.ElapsedMilliseconds));
        }
        game.Quit();
    }
}
