// Stand-in for the frontend's tools (valleza.Plugins.CFTools). Its data folder is the one that the
// environment variable VALLEZA_APPDATA names; logs go to valleza.log there.
using System;
using System.Globalization;
using System.IO;
using System.Xml;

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

        public enum DebugLevel
        {
            Low,
            High
        }

        public static void writeError(string message, string stackTrace)
        {
            writeLine("ERROR\t" + message + "\t" + stackTrace);
        }

        public static void writeError(string message)
        {
            writeLine("ERROR\t" + message);
        }

        public static void writeLog(string section, string text)
        {
            writeLine("LOG\t" + section + "\t" + text);
        }

        public static void writeLog(string section, string action, string text)
        {
            writeLine("LOG\t" + section + "\t" + action + "\t" + text);
        }

        public static void writeLog(string section, string action, string text, DebugLevel level)
        {
            writeLog(section, action, text);
        }

        /// <summary>The number's digits, with a leading '+' kept: "+1 (555) 010-99" gives "+155501099".</summary>
        public static string UnformattedPhoneNumber(string number)
        {
            System.Text.StringBuilder digits = new System.Text.StringBuilder();
            foreach (char c in number)
                if (char.IsDigit(c) || (c == '+' && digits.Length == 0)) digits.Append(c);
            return digits.ToString();
        }

        public static string UrlEncode(string text)
        {
            return System.Uri.EscapeDataString(text);
        }

        public static string HtmlEncode(string text)
        {
            return System.Net.WebUtility.HtmlEncode(text);
        }

        public static string HtmlDecode(string text)
        {
            return System.Net.WebUtility.HtmlDecode(text);
        }

        /// <summary>Sets an element's text by a path of element names, making the missing ones.</summary>
        public static void writeXMLField(XmlDocument doc, string xpath, string value)
        {
            XmlNode node = doc;
            foreach (string name in xpath.Split(new char[] { '/' }, StringSplitOptions.RemoveEmptyEntries))
            {
                XmlNode child = node.SelectSingleNode(name);
                if (child == null) child = node.AppendChild(doc.CreateElement(name));
                node = child;
            }
            node.InnerText = value;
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
