using System;
using System.Collections.Generic;
using System.ComponentModel;
using BepInEx.Configuration;

namespace PeldeBex.Core
{
    // What SyncedConfig needs of an entry without knowing its type.
    internal interface ISyncedEntry
    {
        string Section { get; }
        string Key { get; }
        bool Overridden { get; }

        // The entry's value in this machine's own file, as an invariant string.
        string LocalText();

        // The value in force, as an invariant string.
        string ValueText();

        // Puts the server's value in force. Returns true when the value in force changed. Throws
        // when the text cannot be read.
        bool SetServerValue(string text);

        // Puts this machine's own value back in force. Returns true when the value in force
        // changed.
        bool ClearServerValue();
    }

    // One setting that the server decides for everyone. Its own entry in the plug-in's file is the
    // value on a server and on a client that is not connected; a connected client follows the
    // server's value without writing it to its file.
    public sealed class SyncedEntry<T> : ISyncedEntry
    {
        private static readonly TypeConverter Converter = TypeDescriptor.GetConverter(typeof(T));

        private readonly string _section;
        private readonly string _key;
        private readonly ConfigEntry<T> _local;
        private readonly AcceptableValueBase _acceptable;
        private bool _overridden;
        private T _server;

        internal SyncedEntry(string section, string key, ConfigEntry<T> local, AcceptableValueBase acceptable)
        {
            _section = section;
            _key = key;
            _local = local;
            _acceptable = acceptable;
        }

        // The value in force: the server's while connected to one, otherwise the local one.
        public T Value
        {
            get { return _overridden ? _server : _local.Value; }
        }

        string ISyncedEntry.Section
        {
            get { return _section; }
        }

        string ISyncedEntry.Key
        {
            get { return _key; }
        }

        bool ISyncedEntry.Overridden
        {
            get { return _overridden; }
        }

        string ISyncedEntry.LocalText()
        {
            return Converter.ConvertToInvariantString(_local.Value);
        }

        string ISyncedEntry.ValueText()
        {
            return Converter.ConvertToInvariantString(Value);
        }

        bool ISyncedEntry.SetServerValue(string text)
        {
            object read = Converter.ConvertFromInvariantString(text);
            if (!(read is T)) throw new FormatException("'" + text + "' is not a " + typeof(T).Name);
            // A value outside the entry's own range is clamped into it, as the file's value would be.
            if (_acceptable != null)
            {
                object clamped = _acceptable.Clamp(read);
                if (!Equals(clamped, read))
                {
                    Log.Warning("The server's " + _section + "." + _key + " of " + text + " is out of range; " +
                                Converter.ConvertToInvariantString(clamped) + " is used instead.");
                }
                read = clamped;
            }
            T before = Value;
            _server = (T)read;
            _overridden = true;
            return !EqualityComparer<T>.Default.Equals(before, Value);
        }

        bool ISyncedEntry.ClearServerValue()
        {
            if (!_overridden) return false;
            T before = Value;
            _overridden = false;
            _server = default(T);
            return !EqualityComparer<T>.Default.Equals(before, Value);
        }
    }
}
