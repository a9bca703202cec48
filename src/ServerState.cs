/*
 * Holds the host's single team stash server for the current world, built the first time
 * EnsureLoaded finds a world. EnsureLoaded reads that world's stash file, decides whether saving
 * is allowed, and builds a StashServer. The server gets config-backed option delegates plus the
 * Persist, Net.SendToClient and PlayerName callbacks. Persist writes to the path chosen at load,
 * so a null path refuses every save. Tick runs a presence check at most once per second,
 * disconnects departed senders and the departed holder, then ticks the server. Reset clears all of
 * this so the next EnsureLoaded starts over.
 */
using System;
using PeldeBex.Core;

namespace PeldeBex.TeamStash
{
    internal static class ServerState
    {
        /// <summary>
        /// Null until EnsureLoaded succeeds; Tick does nothing while it is null.
        /// </summary>
        private static StashServer _server;
        /// <summary>
        /// File the stash is loaded from and saved to. It is null before loading, or when a damaged
        /// file could not be moved aside, and then Persist refuses all saves.
        /// </summary>
        private static string _path;
        private static bool _loaded;
        /// <summary>
        /// False only when a damaged file stayed in place; options.Writable reads it on every call.
        /// </summary>
        private static bool _writable;
        /// <summary>
        /// Earliest time value at which Tick runs its next presence check; 0 lets the first call
        /// through.
        /// </summary>
        private static float _nextWatch;

        public static StashServer Server { get { return _server; } }

        public static string Directory
        {
            // One folder under the BepInEx config path; StashFileStorage.PathFor picks the file
            // for each world inside it.
            get { return System.IO.Path.Combine(BepInEx.Paths.ConfigPath, "PeldeBex.TeamStash"); }
        }

        /// <summary>
        /// Drops the server and all load state so the next EnsureLoaded reads the file again from
        /// scratch.
        /// </summary>
        public static void Reset()
        {
            _server = null;
            _path = null;
            _loaded = false;
            _writable = false;
            _nextWatch = 0;
        }

        /// <summary>
        /// Returns false while no world is known; _loaded stays false, so a later call retries.
        /// </summary>
        public static bool EnsureLoaded()
        {
            if (_loaded) return true;
            string world = ZNet.World == null ? null : ZNet.World.m_name;
            if (world == null) return false;   // not a world yet
            _path = StashFileStorage.PathFor(Directory, world);
            StashData data;
            // The current UTC time, as a sortable yyyyMMddHHmmss string, is passed to Load along
            // with the path.
            LoadResult stored = StashFileStorage.Load(_path, DateTime.UtcNow.ToString("yyyyMMddHHmmss"));
            switch (stored.Status)
            {
                case LoadStatus.Ok:
                    data = stored.Data;
                    _writable = true;
                    Log.Info("Loaded the team stash for world '" + world + "': " + data.Model.KindCount + " kinds of item, "
                        + data.Model.TotalItems + " items, " + data.Mail.Count
                        + " unconfirmed withdrawal(s) waiting for players to reconnect.");
                    break;

                case LoadStatus.Corrupt:
                    data = new StashData();
                    Log.Error("The stash file for world '" + world + "' is damaged (" + stored.Error + ")."
                        + (stored.MovedTo == null
                            ? " It could not be moved, so the stash stays shut until it is fixed."
                            : " It was moved to " + stored.MovedTo + " and the world starts with an empty stash."
                              + " Nothing was overwritten."));
                    // A damaged file that was moved aside frees the path for a fresh empty stash.
                    // If it stayed in place, clearing _path stops Persist from overwriting it.
                    _writable = stored.MovedTo != null;
                    if (!_writable) _path = null;
                    break;

                // Any other status counts as no file yet: the world starts empty and saving is
                // allowed.
                default:
                    data = new StashData();
                    _writable = true;
                    Log.Debug("No stash file yet for world '" + world + "'.");
                    break;
            }
            // The options are delegates, so config edits and later changes to _writable or _path
            // take effect without rebuilding the server.
            var options = new ServerOptions();
            options.Enabled = delegate { return Plugin.Cfg.StashEnabled.Value; };
            options.Writable = delegate { return _writable && _path != null; };
            options.Width = delegate { return Plugin.Cfg.Width.Value; };
            options.Height = delegate { return Plugin.Cfg.Height.Value; };
            options.UnclaimedReturnMinutes = delegate { return Plugin.Cfg.UnclaimedReturnMinutes.Value; };
            options.VerifyPlayer = VerifyPlayer;
            options.Debug = Log.Debug;
            options.Info = Log.Info;
            // The item check reads AllowNonTeleportable on each call, so toggling it also applies
            // at once.
            _server = new StashServer(data,
                options,
                entry => ItemCodec.Validate(entry, Plugin.Cfg.AllowNonTeleportable.Value),
                Persist,
                Net.SendToClient,
                PlayerName);
            // Logs each withdrawal still awaiting confirmation, so the host sees them at load.
            foreach (string claim in _server.DescribeMailboxes())
            {
                Log.Info("Unconfirmed team stash withdrawal: " + claim);
            }
            _loaded = true;
            return true;
        }

        /// <summary>
        /// Returns false when there is no path or when Save reports a problem; Save returns null on
        /// success.
        /// </summary>
        private static bool Persist(StashData data)
        {
            if (_path == null) return false;
            byte[] body = StashFile.Serialize(data);
            string problem = StashFileStorage.Save(_path, body);
            if (problem == null)
            {
                Log.Debug("Saved the team stash to " + _path);
                return true;
            }
            Log.Error("Could not save the team stash to " + _path + ": " + problem + " The change was refused and undone.");
            return false;
        }

        /// <summary>
        /// The host's own session ID maps to the local player's name, or to "Host" when no local
        /// player exists. A connected peer with a name gives that name; anything else gives
        /// "player".
        /// </summary>
        public static string PlayerName(long uid)
        {
            ZNet znet = ZNet.instance;
            if (znet == null) return "player";
            if (uid == ZDOMan.GetSessionID())
            {
                return Player.m_localPlayer == null ? "Host" : Player.m_localPlayer.GetPlayerName();
            }
            foreach (ZNetPeer peer in znet.GetPeers())
            {
                if (peer.m_uid == uid && !string.IsNullOrEmpty(peer.m_playerName)) return peer.m_playerName;
            }
            return "player";
        }

        /// <summary>
        /// Accepts the host and any peer whose RPC passed the version handshake. Peers that are
        /// connected but not yet validated are rejected.
        /// </summary>
        public static bool KnownSender(long sender)
        {
            ZNet znet = ZNet.instance;
            if (znet == null) return false;
            if (sender == ZDOMan.GetSessionID()) return true;   // the host itself
            foreach (ZNetPeer peer in znet.GetPeers())
            {
                if (peer.m_uid == sender && peer.m_rpc != null && VersionHandshake.IsValidated(peer.m_rpc)) return true;
            }
            return false;
        }

        /// <summary>
        /// The claimed player must match the sender: the local player's ID for the host, or the
        /// playerID stored on the peer's character ZDO. For example, a peer whose ZDO holds 42
        /// passes for 42 and fails for 43.
        /// </summary>
        private static bool VerifyPlayer(long sender, long player)
        {
            ZNet znet = ZNet.instance;
            if (znet == null || player == 0) return false;
            if (sender == ZDOMan.GetSessionID())
            {
                Player local = Player.m_localPlayer;
                return local != null && local.GetPlayerID() == player;
            }
            foreach (ZNetPeer peer in znet.GetPeers())
            {
                if (peer.m_uid != sender) continue;
                if (peer.m_characterID == ZDOID.None || ZDOMan.instance == null) return false;
                ZDO character = ZDOMan.instance.GetZDO(peer.m_characterID);
                return character != null && character.GetLong(ZDOVars.s_playerID, 0) == player;
            }
            return false;
        }

        /// <summary>
        /// Unlike KnownSender, this checks only connection, not the version handshake.
        /// </summary>
        private static bool PeerPresent(long uid)
        {
            ZNet znet = ZNet.instance;
            if (znet == null) return false;
            if (uid == ZDOMan.GetSessionID()) return true;
            foreach (ZNetPeer peer in znet.GetPeers())
            {
                if (peer.m_uid == uid) return true;
            }
            return false;
        }

        public static void Tick(float now)
        {
            // For example, with _nextWatch at 10.0, a call at 10.3 runs and sets it to 11.3. A
            // call at 10.8 then returns at once.
            if (_server == null || now < _nextWatch) return;
            _nextWatch = now + 1f;
            foreach (long sender in _server.BoundSenders)
            {
                if (!PeerPresent(sender)) _server.Disconnect(sender);
            }
            long holder = _server.HolderId;
            // A HolderId of 0 means no holder, so nothing is checked.
            if (holder != 0 && !PeerPresent(holder)) _server.Disconnect(holder);
            // The server tick follows the same once-a-second schedule and runs after departed
            // peers are disconnected.
            _server.Tick(now);
        }
    }
}
