using System;
using BepInEx.Logging;

namespace PeldeBex.Core
{
    // The mod's log. Before Init every call goes nowhere, so nothing throws for lack of a logger.
    public static class Log
    {
        private static ManualLogSource _source;
        private static Func<bool> _debugOn;

        // Called again when the plug-in is loaded again; the new logger replaces the old one.
        public static void Init(ManualLogSource source, Func<bool> debugOn)
        {
            _source = source;
            _debugOn = debugOn;
        }

        public static void Info(string message)
        {
            ManualLogSource source = _source;
            if (source != null) source.LogInfo(message);
        }

        public static void Warning(string message)
        {
            ManualLogSource source = _source;
            if (source != null) source.LogWarning(message);
        }

        public static void Error(string message)
        {
            ManualLogSource source = _source;
            if (source != null) source.LogError(message);
        }

        // Written only while debugOn says so. It is asked on every call, so turning it on or off
        // takes effect at once.
        public static void Debug(string message)
        {
            ManualLogSource source = _source;
            Func<bool> debugOn = _debugOn;
            if (source == null || debugOn == null || !debugOn()) return;
            source.LogDebug(message);
        }
    }
}
