// Stand-in for the frontend's XML readers (valleza.Plugins.ConfigReader and LanguageReader): an
// XML file read and written by XPath. Reads see the file; writes are kept, over the file as it was
// at the first of them, until Save (the setup window saves them on OK and drops them on Cancel).
using System.IO;
using System.Xml;

namespace valleza.Plugins
{
    public class ConfigReader
    {
        private readonly string file;
        private XmlDocument doc;
        private bool changed;

        public ConfigReader(string file)
        {
            this.file = file;
        }

        /// <summary>The file, with the changes not saved yet.</summary>
        private XmlDocument Document
        {
            get
            {
                if (!changed)
                {
                    doc = new XmlDocument();
                    if (File.Exists(file)) doc.Load(file);
                }
                return doc;
            }
        }

        /// <summary>The node's text, or "" when it is missing.</summary>
        public string ReadField(string xpath)
        {
            XmlNode node = Document.SelectSingleNode(xpath);
            return node == null ? "" : node.InnerText;
        }

        public void WriteField(string xpath, string value)
        {
            CFTools.writeXMLField(Document, xpath, value);
            changed = true;
        }

        public void Save()
        {
            if (!changed) return;
            Directory.CreateDirectory(Path.GetDirectoryName(file));
            doc.Save(file);
            changed = false;
        }

        /// <summary>Drops the changes not saved.</summary>
        internal void Discard()
        {
            changed = false;
        }
    }
}
