// Stand-in for the frontend's language reader (valleza.Plugins.LanguageReader): a plug-in's language
// file, read and written by XPath as a ConfigReader. The frontend's own texts (GetText) come from
// System/language.xml under CFTools.AppDataPath, which the run provides.
using System;
using System.IO;
using System.Xml;
using System.Xml.XPath;

namespace valleza.Plugins
{
    public class LanguageReader : ConfigReader
    {
        public LanguageReader(string file)
            : base(file)
        {
        }

        /// <summary>
        /// The frontend's text for a key: an XPath such as "/APPLANG/SETUP/TITLE", or an id as written,
        /// such as "[188]", on an element's ID attribute. A missing key reads as "".
        /// </summary>
        public static string GetText(string key)
        {
            string file = Path.Combine(Path.Combine(CFTools.AppDataPath, "System"), "language.xml");
            if (!File.Exists(file)) return "";
            XmlDocument doc = new XmlDocument();
            doc.Load(file);
            XmlNode node;
            try
            {
                node = doc.SelectSingleNode(key);
            }
            catch (XPathException)
            {
                node = doc.SelectSingleNode("//*[@ID='" + key.Replace("'", "") + "']");
            }
            return node == null ? "" : node.InnerText;
        }
    }
}
