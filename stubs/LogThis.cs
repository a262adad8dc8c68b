// Stand-in for the LogThis logging library: appends timestamped lines to the file at LogPath.
using System;
using System.IO;

namespace LogThis
{
    public enum eloglevel { elevatedebug, verbose, info, warn, error }

    public enum elogheaderlevel { version, Level_1 }

    public static class Log
    {
        public static string LogPath = "";
        public static string LogName = "";
        public static eloglevel Level = eloglevel.info;

        public static void UseSensibleDefaults()
        {
            UseSensibleDefaults(eloglevel.info);
        }

        public static void UseSensibleDefaults(eloglevel level)
        {
            Level = level;
            LogName = System.Reflection.Assembly.GetEntryAssembly()?.GetName().Name ?? "Log";
        }

        public static void LogHeader(string text, elogheaderlevel level)
        {
            Write("==== " + text);
        }

        public static void LogThis(string text, eloglevel level)
        {
            if (level >= Level)
            {
                Write(level + ": " + text);
            }
        }

        static void Write(string line)
        {
            if (string.IsNullOrEmpty(LogPath))
            {
                return;
            }
            File.AppendAllText(LogPath, DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss ") + line + Environment.NewLine);
        }
    }
}
