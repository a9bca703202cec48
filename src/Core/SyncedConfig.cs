using System;
using System.Collections.Generic;
using BepInEx.Configuration;

namespace PeldeBex.Core
{
    // The settings the server decides for everyone.
    //
    // Each entry is a normal entry in the plug-in's own file. On a server or a listen host the
    // local values are in force; they go to each client when the version handshake validates it,
    // and again whenever one changes. A connected client follows the server's values and has its
    // own back when it leaves.
    public sealed class SyncedConfig
    {
        // Carries every synced value from the server to a validated client after a change.
        internal const string ConfigRpc = "Config";

        private readonly ModInfo _mod;
        private readonly ConfigFile _file;
        private readonly List<ISyncedEntry> _entries = new List<ISyncedEntry>();

        // Set when a value changed on the server; Tick then sends every value to the clients.
        private bool _dirty;

        // Raised whenever a value in force changes, by a local edit or by the server.
        public event Action Changed;

        public SyncedConfig(ModInfo mod, ConfigFile file)
        {
            _mod = mod;
            _file = file;
        }

        public SyncedEntry<T> Bind<T>(string section, string key, T defaultValue, string description,
                                      AcceptableValueBase acceptableValues = null)
        {
            ConfigEntry<T> local = _file.Bind(section, key, defaultValue,
                                              new ConfigDescription(description, acceptableValues));
            SyncedEntry<T> entry = new SyncedEntry<T>(section, key, local, acceptableValues);
            _entries.Add(entry);
            local.SettingChanged += delegate { OnLocalChanged(entry); };
            return entry;
        }

        // Called every frame. Changes made on the server since the last call go out as one message
        // to each validated client.
        public void Tick(float now)
        {
            VersionHandshake.Poll(now);
            if (!_dirty) return;
            _dirty = false;
            ZNet net = ZNet.instance;
            if (net == null || !net.IsServer()) return;
            List<ZRpc> peers = VersionHandshake.ValidatedPeers();
            foreach (ZRpc rpc in peers)
            {
                try
                {
                    ZPackage pkg = new ZPackage();
                    Write(pkg);
                    rpc.Invoke(_mod.RpcName(ConfigRpc), pkg);
                }
                catch (Exception e)
                {
                    Log.Debug("Could not send the synced settings to a client: " + e.Message);
                }
            }
            if (peers.Count > 0) Log.Info("Sent the changed synced settings to " + peers.Count + " client(s).");
        }

        // Every entry as section, key and this machine's own value: what a server sends.
        internal void Write(ZPackage pkg)
        {
            pkg.Write(_entries.Count);
            foreach (ISyncedEntry entry in _entries)
            {
                pkg.Write(entry.Section);
                pkg.Write(entry.Key);
                pkg.Write(entry.LocalText());
            }
        }

        // Puts the values the server sent in force on this client.
        internal void ApplyServerValues(ZPackage pkg)
        {
            bool changed = false;
            try
            {
                int count = pkg.ReadInt();
                for (int i = 0; i < count; i++)
                {
                    string section = pkg.ReadString();
                    string key = pkg.ReadString();
                    string text = pkg.ReadString();
                    ISyncedEntry entry = Find(section, key);
                    if (entry == null)
                    {
                        Log.Debug("The server sent " + section + "." + key + ", which this mod does not have.");
                        continue;
                    }
                    try
                    {
                        if (entry.SetServerValue(text))
                        {
                            changed = true;
                            Log.Info(section + "." + key + " follows the server: " + entry.ValueText() +
                                     " (this machine's own: " + entry.LocalText() + ").");
                        }
                        else
                        {
                            Log.Debug(section + "." + key + " from the server: " + entry.ValueText() + ".");
                        }
                    }
                    catch (Exception e)
                    {
                        Log.Warning("The server's value '" + text + "' for " + section + "." + key +
                                    " could not be read (" + e.Message + "); it is left as it was.");
                    }
                }
            }
            catch (Exception e)
            {
                Log.Warning("The server's synced settings could not be read: " + e.Message);
            }
            if (changed) RaiseChanged();
        }

        // Drops every value the server set, so this machine's own are in force again.
        internal void ClearServerValues()
        {
            bool changed = false;
            foreach (ISyncedEntry entry in _entries)
            {
                if (!entry.ClearServerValue()) continue;
                changed = true;
                Log.Info(entry.Section + "." + entry.Key + " is back to this machine's own value: " +
                         entry.ValueText() + ".");
            }
            if (changed) RaiseChanged();
        }

        private ISyncedEntry Find(string section, string key)
        {
            foreach (ISyncedEntry entry in _entries)
            {
                if (entry.Section == section && entry.Key == key) return entry;
            }
            return null;
        }

        private void OnLocalChanged(ISyncedEntry entry)
        {
            // While the server's value is in force a local edit changes nothing that is in force.
            if (entry.Overridden)
            {
                Log.Info(entry.Section + "." + entry.Key + " was changed here to " + entry.LocalText() +
                         ", but the server's " + entry.ValueText() + " stays in force while connected.");
                return;
            }
            ZNet net = ZNet.instance;
            bool server = net != null && net.IsServer();
            Log.Info(entry.Section + "." + entry.Key + " is now " + entry.ValueText() +
                     (server ? "; the clients get it." : "."));
            if (server) _dirty = true;
            RaiseChanged();
        }

        private void RaiseChanged()
        {
            Action handler = Changed;
            if (handler == null) return;
            try
            {
                handler();
            }
            catch (Exception e)
            {
                Log.Error("A handler of a synced settings change failed: " + e);
            }
        }
    }
}
