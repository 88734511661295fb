// Stand-in for the frontend's XML readers (valleza.Plugins.ConfigReader and LanguageReader): an
// XML file read and written by XPath. A write creates missing nodes and saves the file.
using System.IO;
using System.Xml;

namespace valleza.Plugins
{
    public class ConfigReader
    {
        private readonly string file;
        private readonly XmlDocument doc = new XmlDocument();

        public ConfigReader(string file)
        {
            this.file = file;
            if (File.Exists(file)) doc.Load(file);
        }

        /// <summary>The node's text, or "" when it is missing.</summary>
        public string ReadField(string xpath)
        {
            XmlNode node = doc.SelectSingleNode(xpath);
            return node == null ? "" : node.InnerText;
        }

        public void WriteField(string xpath, string value)
        {
            CFTools.writeXMLField(doc, xpath, value);
            Save();
        }

        public void Save()
        {
            Directory.CreateDirectory(Path.GetDirectoryName(file));
            doc.Save(file);
        }
    }
}
