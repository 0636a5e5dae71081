using MelonLoader;

namespace BiggerLobbies.Utils
{
    /// <summary>The mod's ordinary log lines. Warnings and errors go to MelonLogger directly and are
    /// always written.</summary>
    public static class Log
    {
        /// <summary>
        /// Null until Init, so lines written before it always show.
        /// </summary>
        private static MelonPreferences_Entry<bool> _enabled;

        public static void Init(MelonPreferences_Category cat)
        {
            _enabled = cat.CreateEntry("LogInfo", true, "Log info lines",
                "Write the mod's ordinary progress lines to the log. Warnings and errors are always written.");
        }

        public static void Info(string message)
        {
            if (_enabled != null && !_enabled.Value) return;
            MelonLogger.Msg(message);
        }
    }
}
