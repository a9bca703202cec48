using System;
using System.Collections.Generic;
using HarmonyLib;

namespace PeldeBex.Core
{
    // Lets a client in only when it runs this mod at the server's version, and brings the server's
    // synced settings to it.
    //
    // On every new connection both sides register the mod's RPCs on the connection and send the
    // mod's id and version. The server validates a client whose version matches and answers with
    // its acceptance, which carries the synced settings. A client with another version, or with
    // none by the time its peer info arrives, is refused with the game's own version error, which
    // even a client without the mod understands.
    public static class VersionHandshake
    {
        // Both ways: the mod's id and version.
        private const string VersionRpc = "Version";

        // Server to client: the acceptance, with every synced value.
        private const string AcceptedRpc = "Accepted";

        private sealed class PeerState
        {
            // Counts connections since Init, so a peer can be named before it has introduced
            // itself.
            public int Number;

            // On a client: the server sent the same version.
            public bool VersionMatched;

            public bool Validated;
            public bool Refused;
        }

        private static ModInfo _mod;
        private static SyncedConfig _synced;
        private static readonly Dictionary<ZRpc, PeerState> Peers = new Dictionary<ZRpc, PeerState>();
        private static int _connections;

        // On a client: the server's connection once the server has validated this client.
        private static ZRpc _serverRpc;

        private static float _nextPoll;

        public static Type[] PatchClasses
        {
            get { return new[] { typeof(SendVersion), typeof(CheckPeerInfo), typeof(ForgetPeer), typeof(LeaveWorld) }; }
        }

        // Forgets everything from an earlier load, so the plug-in can be loaded again in the same
        // process.
        public static void Init(ModInfo mod, SyncedConfig synced)
        {
            _mod = mod;
            _synced = synced;
            Peers.Clear();
            _connections = 0;
            _serverRpc = null;
            _nextPoll = 0;
        }

        // True on a server or listen host while a world runs, and on a client once its server has
        // validated it.
        public static bool SessionActive
        {
            get
            {
                ZNet net = ZNet.instance;
                if (net == null) return false;
                if (net.IsServer()) return true;
                return _serverRpc != null && net.GetPeer(_serverRpc) != null;
            }
        }

        public static bool IsValidated(ZRpc rpc)
        {
            PeerState state;
            return rpc != null && Peers.TryGetValue(rpc, out state) && state.Validated;
        }

        // The connections the server has validated and that are still there.
        internal static List<ZRpc> ValidatedPeers()
        {
            List<ZRpc> result = new List<ZRpc>();
            ZNet net = ZNet.instance;
            if (net == null) return result;
            foreach (KeyValuePair<ZRpc, PeerState> pair in Peers)
            {
                if (pair.Value.Validated && net.GetPeer(pair.Key) != null) result.Add(pair.Key);
            }
            return result;
        }

        // Once a second: forgets connections that are gone, and on a client that lost its server,
        // puts the local settings back in force.
        internal static void Poll(float now)
        {
            if (now < _nextPoll) return;
            _nextPoll = now + 1f;
            ZNet net = ZNet.instance;
            if (_serverRpc != null && (net == null || net.GetPeer(_serverRpc) == null))
            {
                LeaveServer("the connection to the server is gone");
            }
            if (Peers.Count == 0) return;
            List<ZRpc> gone = new List<ZRpc>();
            foreach (ZRpc rpc in Peers.Keys)
            {
                if (net == null || net.GetPeer(rpc) == null) gone.Add(rpc);
            }
            foreach (ZRpc rpc in gone)
            {
                Log.Debug("Forgot " + Describe(rpc) + ": it is gone.");
                Peers.Remove(rpc);
            }
        }

        private static PeerState StateOf(ZRpc rpc)
        {
            PeerState state;
            if (!Peers.TryGetValue(rpc, out state))
            {
                state = new PeerState { Number = ++_connections };
                Peers[rpc] = state;
            }
            return state;
        }

        // The peer's player name once known, and always its connection number.
        private static string Describe(ZRpc rpc)
        {
            PeerState state;
            string text = Peers.TryGetValue(rpc, out state) ? "connection #" + state.Number : "a connection";
            ZNet net = ZNet.instance;
            ZNetPeer peer = net == null ? null : net.GetPeer(rpc);
            if (peer != null && !string.IsNullOrEmpty(peer.m_playerName)) text = peer.m_playerName + " (" + text + ")";
            return text;
        }

        private static string VersionText(string id, string version)
        {
            if (version == null) return "an unreadable version";
            if (id != _mod.Id) return id + " " + version;
            return "version " + version;
        }

        private static void OnNewConnection(ZNet net, ZNetPeer peer)
        {
            ZRpc rpc = peer.m_rpc;
            if (rpc == null) return;
            bool server = net.IsServer();
            PeerState state = StateOf(rpc);
            rpc.Register<ZPackage>(_mod.RpcName(VersionRpc), RPC_Version);
            if (!server)
            {
                rpc.Register<ZPackage>(_mod.RpcName(AcceptedRpc), RPC_Accepted);
                rpc.Register<ZPackage>(_mod.RpcName(SyncedConfig.ConfigRpc), RPC_Config);
            }
            ZPackage pkg = new ZPackage();
            pkg.Write(_mod.Id);
            pkg.Write(_mod.Version);
            rpc.Invoke(_mod.RpcName(VersionRpc), pkg);
            Log.Debug("Sent " + _mod.Name + " " + _mod.Version + " on connection #" + state.Number +
                      (server ? " (to a client)." : " (to the server)."));
        }

        private static void RPC_Version(ZRpc rpc, ZPackage pkg)
        {
            try
            {
                ZNet net = ZNet.instance;
                if (net == null) return;
                string id = null;
                string version = null;
                try
                {
                    id = pkg.ReadString();
                    version = pkg.ReadString();
                }
                catch (Exception e)
                {
                    Log.Debug("Could not read a version message: " + e.Message);
                    version = null;
                }
                bool same = version != null && id == _mod.Id && version == _mod.Version;
                PeerState state = StateOf(rpc);

                if (net.IsServer())
                {
                    if (state.Validated || state.Refused)
                    {
                        Log.Debug("Ignored another version message from " + Describe(rpc) + ".");
                        return;
                    }
                    if (!same)
                    {
                        Refuse(rpc, "it has " + _mod.Name + " " + VersionText(id, version) +
                                    ", this server has " + _mod.Version);
                        return;
                    }
                    state.Validated = true;
                    Log.Info("Validated " + Describe(rpc) + ": " + _mod.Name + " " + version + ".");
                    ZPackage reply = new ZPackage();
                    if (_synced != null) _synced.Write(reply);
                    else reply.Write(0);
                    rpc.Invoke(_mod.RpcName(AcceptedRpc), reply);
                    return;
                }

                if (!same)
                {
                    state.Refused = true;
                    string text = "The server has " + _mod.Name + " " + VersionText(id, version) + ", this game has " +
                                  _mod.Version + ". Disconnecting.";
                    Log.Warning(text);
                    Player local = Player.m_localPlayer;
                    if (local != null) local.Message(MessageHud.MessageType.Center, text, 0, null);
                    ZNetPeer peer = net.GetPeer(rpc);
                    if (peer != null) net.Disconnect(peer);
                    return;
                }
                state.VersionMatched = true;
                Log.Debug("The server has the same " + _mod.Name + " version, " + version + ".");
            }
            catch (Exception e)
            {
                Log.Error("The version handshake failed on a version message: " + e);
            }
        }

        // On a client: the server validated it and sent its synced settings.
        private static void RPC_Accepted(ZRpc rpc, ZPackage pkg)
        {
            try
            {
                ZNet net = ZNet.instance;
                if (net == null || net.IsServer()) return;
                PeerState state;
                if (!Peers.TryGetValue(rpc, out state) || !state.VersionMatched)
                {
                    Log.Warning("Ignored an acceptance from a server whose version was not checked.");
                    return;
                }
                state.Validated = true;
                _serverRpc = rpc;
                Log.Info("The server accepted this client (" + _mod.Name + " " + _mod.Version +
                         "). The server's synced settings are in force.");
                if (_synced != null) _synced.ApplyServerValues(pkg);
            }
            catch (Exception e)
            {
                Log.Error("The version handshake failed on the server's acceptance: " + e);
            }
        }

        // On a client: the server's synced settings after a change there.
        private static void RPC_Config(ZRpc rpc, ZPackage pkg)
        {
            try
            {
                if (rpc != _serverRpc || _serverRpc == null)
                {
                    Log.Debug("Ignored synced settings from a server that has not validated this client.");
                    return;
                }
                Log.Debug("The server's synced settings changed.");
                if (_synced != null) _synced.ApplyServerValues(pkg);
            }
            catch (Exception e)
            {
                Log.Error("Could not apply the server's synced settings: " + e);
            }
        }

        // Logs why, tells the client with the game's own version error, and disconnects it.
        private static void Refuse(ZRpc rpc, string why)
        {
            PeerState state = StateOf(rpc);
            state.Refused = true;
            state.Validated = false;
            Log.Warning("Refused " + Describe(rpc) + ": " + why + ".");
            ZNet net = ZNet.instance;
            try
            {
                rpc.Invoke("Error", (int)ZNet.ConnectionStatus.ErrorVersion);
            }
            catch (Exception e)
            {
                Log.Debug("Could not tell " + Describe(rpc) + " why: " + e.Message);
            }
            ZNetPeer peer = net == null ? null : net.GetPeer(rpc);
            if (peer != null) net.Disconnect(peer);
        }

        // On a client: the server is gone, so its values are dropped and the local ones are back.
        private static void LeaveServer(string why)
        {
            if (_serverRpc != null)
            {
                _serverRpc = null;
                Log.Info("Left the server (" + why + "). This machine's own settings are in force again.");
            }
            if (_synced != null) _synced.ClearServerValues();
        }

        // Both sides send their version as soon as the connection is up. On a client this arrives
        // before the game's peer info.
        [HarmonyPatch(typeof(ZNet), "OnNewConnection")]
        private static class SendVersion
        {
            private static void Postfix(ZNet __instance, ZNetPeer peer)
            {
                try
                {
                    if (_mod == null || peer == null) return;
                    OnNewConnection(__instance, peer);
                }
                catch (Exception e)
                {
                    Log.Error("The version handshake could not start on a new connection: " + e);
                }
            }
        }

        // On the server, a peer's info is let through only once the peer has been validated.
        [HarmonyPatch(typeof(ZNet), "RPC_PeerInfo")]
        private static class CheckPeerInfo
        {
            private static bool Prefix(ZNet __instance, ZRpc rpc)
            {
                if (_mod == null || rpc == null) return true;
                if (!__instance.IsServer())
                {
                    if (rpc != _serverRpc)
                    {
                        Log.Info("The server did not validate this client's " + _mod.Name +
                                 " version. The mod stays off on this server.");
                    }
                    return true;
                }
                if (IsValidated(rpc)) return true;
                PeerState state;
                // Already refused, or already gone: the game's handler is skipped without a word.
                if (Peers.TryGetValue(rpc, out state) && state.Refused) return false;
                if (__instance.GetPeer(rpc) == null) return false;
                try
                {
                    Refuse(rpc, "it sent no " + _mod.Name + " version (the mod is missing or switched off)");
                }
                catch (Exception e)
                {
                    Log.Error("Could not refuse " + Describe(rpc) + ": " + e);
                }
                return false;
            }
        }

        // A server forgets a peer that disconnects; a client that disconnects from its server has
        // its own settings back.
        [HarmonyPatch(typeof(ZNet), nameof(ZNet.Disconnect))]
        private static class ForgetPeer
        {
            private static void Prefix(ZNet __instance, ZNetPeer peer)
            {
                try
                {
                    if (peer == null || peer.m_rpc == null) return;
                    ZRpc rpc = peer.m_rpc;
                    if (Peers.ContainsKey(rpc))
                    {
                        Log.Debug("Forgot " + Describe(rpc) + ": disconnected.");
                        Peers.Remove(rpc);
                    }
                    if (!__instance.IsServer() && rpc == _serverRpc) LeaveServer("disconnected");
                }
                catch (Exception e)
                {
                    Log.Error("The version handshake could not forget a disconnected peer: " + e);
                }
            }
        }

        // Leaving the world forgets every connection and drops the server's values.
        [HarmonyPatch(typeof(ZNet), nameof(ZNet.Shutdown))]
        private static class LeaveWorld
        {
            private static void Postfix()
            {
                try
                {
                    Peers.Clear();
                    LeaveServer("left the world");
                    Log.Debug("The version handshake forgot every connection.");
                }
                catch (Exception e)
                {
                    Log.Error("The version handshake could not wind down: " + e);
                }
            }
        }
    }
}
