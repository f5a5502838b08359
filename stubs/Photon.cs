// Stand-in for Photon (PUN and Realtime): in place of Photon's cloud, a room server on a TCP port of
// this machine that relays events between the peers that join it.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using ExitGames.Client.Photon;
using Photon.Realtime;
using UnityEngine;

namespace ExitGames.Client.Photon
{
    public class EventData
    {
        public byte Code { get; set; }
        public int Sender { get; set; }
        public object CustomData { get; set; }
    }

    // Every event travels over TCP, so every send is reliable.
    public struct SendOptions
    {
        public static readonly SendOptions SendReliable = new SendOptions();
    }
}

namespace Photon.Realtime
{
    /// <summary>
    /// This enum lacks All and numbers its members differently from Photon's, where MasterClient is
    /// 2.
    /// </summary>
    public enum ReceiverGroup
    {
        Others,
        MasterClient
    }

    public class RaiseEventOptions
    {
        public ReceiverGroup Receivers;
        public int[] TargetActors;
    }

    public class LoadBalancingClient
    {
        private readonly ConcurrentQueue<EventData> arrived = new ConcurrentQueue<EventData>();
        private TcpClient connection;
        private BinaryWriter writer;
        private int actorNumber;
        private int masterActor;

        public event Action<EventData> EventReceived;

        public bool InRoom { get; private set; }
        /// <summary>
        /// The master is fixed at join time here, so it never changes when that actor leaves,
        /// unlike Photon, which hands the master role to another player.
        /// </summary>
        public bool IsMasterClient => InRoom && actorNumber == masterActor;

        // Joins the room of the RoomServer at host:port.
        public void Connect(string host, int port)
        {
            TcpClient tcp = new TcpClient(host, port) { NoDelay = true };
            BinaryReader reader = new BinaryReader(tcp.GetStream());
            writer = new BinaryWriter(tcp.GetStream());
            actorNumber = reader.ReadInt32();
            masterActor = reader.ReadInt32();
            arrived.Clear();
            connection = tcp;
            InRoom = true;
            new Thread(() => Receive(tcp, reader)) { IsBackground = true }.Start();
        }

        public void Disconnect()
        {
            InRoom = false;
            connection?.Close();
        }

        private void Receive(TcpClient tcp, BinaryReader reader)
        {
            try
            {
                while (true) arrived.Enqueue(new EventData { Code = reader.ReadByte(), Sender = reader.ReadInt32(), CustomData = Wire.Read(reader) });
            }
            catch (Exception e) when (e is IOException || e is ObjectDisposedException) { }
            if (connection == tcp) InRoom = false;
        }

        // Hands the events that arrived to EventReceived, on the caller's thread.
        public void Service()
        {
            EventData photonEvent;
            while (arrived.TryDequeue(out photonEvent)) EventReceived?.Invoke(photonEvent);
        }

        public bool OpRaiseEvent(byte eventCode, object customEventContent, RaiseEventOptions raiseEventOptions, SendOptions sendOptions)
        {
            if (!InRoom) return false;
            int[] targets = raiseEventOptions.TargetActors ?? new int[0];
            try
            {
                writer.Write((byte)raiseEventOptions.Receivers);
                writer.Write(targets.Length);
                foreach (int target in targets) writer.Write(target);
                writer.Write(eventCode);
                Wire.Write(writer, customEventContent);
                writer.Flush();
                return true;
            }
            catch (Exception e) when (e is IOException || e is ObjectDisposedException)
            {
                return false;
            }
        }
    }

    // The room: actors are numbered from 1 as they join, and the lowest in the room is its master client.
    public sealed class RoomServer : IDisposable
    {
        private readonly TcpListener listener;
        private readonly SortedDictionary<int, BinaryWriter> peers = new SortedDictionary<int, BinaryWriter>();
        private int lastActor;

        public RoomServer(int port)
        {
            listener = new TcpListener(IPAddress.Loopback, port);
            listener.Start();
            Port = ((IPEndPoint)listener.LocalEndpoint).Port;
            new Thread(Accept) { IsBackground = true }.Start();
        }

        public int Port { get; }

        public void Dispose()
        {
            listener.Stop();
        }

        private void Accept()
        {
            try
            {
                while (true)
                {
                    TcpClient tcp = listener.AcceptTcpClient();
                    new Thread(() => Serve(tcp)) { IsBackground = true }.Start();
                }
            }
            catch (Exception e) when (e is SocketException || e is ObjectDisposedException) { }
        }

        private void Serve(TcpClient tcp)
        {
            tcp.NoDelay = true;
            BinaryReader reader = new BinaryReader(tcp.GetStream());
            BinaryWriter writer = new BinaryWriter(tcp.GetStream());
            int actor;
            lock (peers)
            {
                actor = ++lastActor;
                peers[actor] = writer;
                writer.Write(actor);
                writer.Write(peers.Keys.First());
                writer.Flush();
            }
            try
            {
                while (true)
                {
                    ReceiverGroup group = (ReceiverGroup)reader.ReadByte();
                    int[] targets = new int[reader.ReadInt32()];
                    for (int i = 0; i < targets.Length; i++) targets[i] = reader.ReadInt32();
                    byte code = reader.ReadByte();
                    object content = Wire.Read(reader);
                    lock (peers)
                    {
                        int master = peers.Keys.First();
                        foreach (KeyValuePair<int, BinaryWriter> peer in peers)
                        {
                            bool reached = targets.Length > 0 ? targets.Contains(peer.Key)
                                : group == ReceiverGroup.MasterClient ? peer.Key == master : peer.Key != actor;
                            if (reached) Relay(peer.Value, code, actor, content);
                        }
                    }
                }
            }
            catch (Exception e) when (e is IOException || e is ObjectDisposedException) { }
            lock (peers) peers.Remove(actor);
            tcp.Close();
        }

        private static void Relay(BinaryWriter peer, byte code, int sender, object content)
        {
            try
            {
                peer.Write(code);
                peer.Write(sender);
                Wire.Write(peer, content);
                peer.Flush();
            }
            catch (IOException) { }
        }
    }

    // Event content on the wire: an object[] whose items are ints or floats, each keeping its type.
    internal static class Wire
    {
        internal static void Write(BinaryWriter writer, object content)
        {
            object[] items = (object[])content;
            writer.Write(items.Length);
            foreach (object item in items)
            {
                writer.Write(item is int);
                if (item is int number) writer.Write(number);
                else writer.Write(Convert.ToSingle(item));
            }
        }

        internal static object Read(BinaryReader reader)
        {
            object[] items = new object[reader.ReadInt32()];
            for (int i = 0; i < items.Length; i++) items[i] = reader.ReadBoolean() ? (object)reader.ReadInt32() : reader.ReadSingle();
            return items;
        }
    }
}

namespace Photon.Pun
{
    public static class PhotonNetwork
    {
        public static LoadBalancingClient NetworkingClient { get; } = new LoadBalancingClient();
        public static bool InRoom => NetworkingClient.InRoom;
        public static bool IsMasterClient => NetworkingClient.IsMasterClient;

        public static bool RaiseEvent(byte eventCode, object eventContent, RaiseEventOptions raiseEventOptions, SendOptions sendOptions)
        {
            return NetworkingClient.OpRaiseEvent(eventCode, eventContent, raiseEventOptions, sendOptions);
        }
    }

    public class PhotonView : MonoBehaviour
    {
        public int ViewID { get; set; }

        // The live view with this id, or null.
        public static PhotonView Find(int viewID)
        {
            return MonoBehaviour.live.OfType<PhotonView>().FirstOrDefault(view => view.ViewID == viewID);
        }
    }
}
