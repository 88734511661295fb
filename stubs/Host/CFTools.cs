// Stand-in for the frontend's tools (valleza.Plugins.CFTools). Its data folder is the one that the
// environment variable VALLEZA_APPDATA names; logs go to valleza.log there.
using System;
using System.Globalization;
using System.IO;

namespace valleza.Plugins
{
    public static class CFTools
    {
        private static readonly object logLock = new object();

        public static string AppDataPath
        {
            get
            {
                string path = Environment.GetEnvironmentVariable("VALLEZA_APPDATA");
                if (string.IsNullOrEmpty(path))
                    path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Valleza", "Valleza Auto", "User1");
                return path;
            }
        }

        /// <summary>The system's 12/24-hour display setting: the time format of the current culture (LANG).</summary>
        public static bool OSDisplay24Hr()
        {
            return CultureInfo.CurrentCulture.DateTimeFormat.ShortTimePattern.Contains("H");
        }

        public static void writeError(string message, string stackTrace)
        {
            writeLine("ERROR\t" + message + "\t" + stackTrace);
        }

        private static void writeLine(string line)
        {
            lock (logLock)
            {
                Directory.CreateDirectory(AppDataPath);
                File.AppendAllText(Path.Combine(AppDataPath, "valleza.log"), DateTime.Now.ToString("s") + "\t" + line + Environment.NewLine);
            }
        }
    }
}
