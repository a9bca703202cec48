/*
 * Carries opaque byte arrays between clients and the server over two routed RPCs. A sender wraps
 * the bytes in a ZPackage; the receiving handler checks the sender, reads the array through
 * TryRead and only enqueues it, so no message is handled inside the RPC callback. Drain later
 * dequeues from each queue and hands server-bound data to ServerState.Server.Handle and
 * client-bound data to Session.OnServerMessage. Register has to run on each new network instance,
 * since it also resets both sides and empties the queues.
 */
using System;
using System.Collections.Generic;
using PeldeBex.Core;

namespace PeldeBex.TeamStash
{
    // The messaging layer: the two RPCs, the bounds every message is checked against when it
    // arrives, and the drain that hands queued messages to the server and the session.
    internal static class Net
    {
        // The most messages held in each queue; anything beyond is dropped.
        private const int MaxQueued = 256;

        // Resets both sides and registers the RPCs on the current network instance.
        public static void Register()
        {
            // The resets come before registration, so no state or queued message left from earlier
            // reaches the handlers on the new instance.
            ServerState.Reset();
            Session.Reset();
            ServerQueue.Clear();
            ClientQueue.Clear();

            ZRoutedRpc rpc = ZRoutedRpc.instance;
            // With no routed RPC instance nothing is registered, yet the resets above have already
            // happened.
            if (rpc == null) return;
            ModInfo mod = Plugin.Mod;
            rpc.Register<ZPackage>(mod.RpcName(Names.ToServerRpc), RPC_ToServer);
            rpc.Register<ZPackage>(mod.RpcName(Names.ToClientRpc), RPC_ToClient);
        }

        /// <summary>
        /// Returns whether the message was handed to the routed RPC: false with no network, no
        /// server connection, or when the call threw.
        /// </summary>
        public static bool SendToServer(byte[] data)
        {
            try
            {
                ZRoutedRpc rpc = ZRoutedRpc.instance;
                ZNet net = ZNet.instance;
                if (rpc == null || net == null) return false;
                // A host counts as connected through IsServer; a plain client needs a server peer.
                bool connected = net.IsServer() || net.GetServerPeer() != null;
                if (!connected) return false;
                ZPackage pkg = new ZPackage();
                pkg.Write(data);
                rpc.InvokeRoutedRPC(Plugin.Mod.RpcName(Names.ToServerRpc), new object[] { pkg });
                return true;
            }
            catch (Exception e)
            {
                Log.Debug("Could not send to the server: " + e.Message);
                return false;
            }
        }

        /// <summary>
        /// Unlike SendToServer there is no connection check or exception handling here, so a
        /// failure in the routed call reaches the caller.
        /// </summary>
        public static void SendToClient(long target, byte[] data)
        {
            if (ZRoutedRpc.instance == null) return;
            ZPackage pkg = new ZPackage();
            pkg.Write(data);
            ZRoutedRpc.instance.InvokeRoutedRPC(target, Plugin.Mod.RpcName(Names.ToClientRpc),
                                                new object[] { pkg });
        }

        // Reads the one byte array a message carries, refusing any size outside the bounds.
        private static bool TryRead(ZPackage pkg, out byte[] data)
        {
            data = null;
            if (pkg == null) return false;
            int size = pkg.Size();
            // The package must hold the four-byte length read next plus at most 65536 bytes of
            // payload.
            if (size < 4 || size > 65536 + 4) return false;
            int length = pkg.ReadInt();
            if (length < 2 || length > 65536) return false;
            // The declared length is checked against the bytes left, so a short package is refused
            // before the read; if reading began at the start, a 10-byte payload gives size 14,
            // position 4 after ReadInt and 10 bytes left, which passes.
            if (length > pkg.Size() - pkg.GetPos()) return false;
            data = pkg.ReadByteArray(length);
            // Anything but an array of exactly the declared length counts as unreadable.
            return data != null && data.Length == length;
        }

        private struct Incoming
        {
            /// <summary>
            /// The routed sender id; the server side passes it to Handle, while the client drain
            /// does not use it.
            /// </summary>
            public long Sender;
            public byte[] Data;
        }

        // Incoming messages wait here until the drain below plays them out.
        private static readonly Queue<Incoming> ServerQueue = new Queue<Incoming>();
        private static readonly Queue<Incoming> ClientQueue = new Queue<Incoming>();

        private static void RPC_ToServer(long sender, ZPackage pkg)
        {
            try
            {
                ZNet net = ZNet.instance;
                // Only a server with the mod fully started queues messages here; on a client this
                // handler does nothing.
                if (!Plugin.Active || net == null || !net.IsServer()) return;

                // Unknown senders are dropped before their package is read at all.
                if (!ServerState.KnownSender(sender)) return;

                byte[] data;
                if (!TryRead(pkg, out data))
                {
                    Log.Debug("Dropped a malformed message from " + sender + ".");
                    return;
                }
                // When the queue is full the new message is dropped and those already queued are
                // kept.
                if (ServerQueue.Count >= MaxQueued)
                {
                    Log.Debug("Dropped a message from " + sender + ": the queue is full.");
                    return;
                }
                ServerQueue.Enqueue(new Incoming { Sender = sender, Data = data });
            }
            catch (Exception e)
            {
                Log.Debug("Dropped a message from " + sender + ": " + e.Message);
            }
        }

        // Only the peer the game names as the server is obeyed.
        private static bool FromServer(long sender)
        {
            ZNet net = ZNet.instance;
            if (net == null) return false;
            // On the host, messages it routes to itself arrive with its own session id as sender,
            // so that id stands for the server.
            if (net.IsServer()) return sender == ZDOMan.GetSessionID(); // our own routed echo
            ZNetPeer server = net.GetServerPeer();
            return server != null && server.m_uid == sender;
        }

        private static void RPC_ToClient(long sender, ZPackage pkg)
        {
            try
            {
                // A headless process never sets ClientEnabled, so it ignores every message meant
                // for clients.
                if (!Plugin.Active || !Session.ClientEnabled || !FromServer(sender)) return;
                byte[] data;
                if (!TryRead(pkg, out data))
                {
                    Log.Debug("Dropped a malformed message from the server.");
                    return;
                }
                if (ClientQueue.Count >= MaxQueued)
                {
                    Log.Debug("Dropped a message from the server: the queue is full.");
                    return;
                }
                ClientQueue.Enqueue(new Incoming { Sender = sender, Data = data });
            }
            catch (Exception e)
            {
                Log.Debug("Dropped a message from the server: " + e.Message);
            }
        }

        // Server messages first, then the session's, each with a budget per call.
        public static void Drain(float now)
        {
            // The budget of 512 is above MaxQueued, so every message already queued when Drain
            // starts is handled in that same call.
            int budget = 512;
            while (budget-- > 0 && ServerQueue.Count > 0)
            {
                Incoming m = ServerQueue.Dequeue();
                // A message taken while the server state cannot load is dropped, not put back.
                if (!ServerState.EnsureLoaded() || ServerState.Server == null) continue;
                ServerState.Server.Handle(m.Sender, m.Data, now);
            }

            budget = 512;
            while (budget-- > 0 && ClientQueue.Count > 0)
            {
                Incoming m = ClientQueue.Dequeue();
                // Client messages are handled only after the server loop, in the same call.
                Session.OnServerMessage(m.Data, now);
            }
        }
    }
}
